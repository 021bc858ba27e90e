namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Bytes and item count are reported separately, so a cleanup may delete items yet free zero bytes.
/// </summary>
public record CleanupResult(long BytesFreed, int ItemsDeleted);
public record CleanupPreview(long TotalBytes, IReadOnlyList<string> Paths);
