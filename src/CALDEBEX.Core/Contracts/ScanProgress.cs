/*
 * Immutable scan progress snapshot of file and threat counts plus a nullable current path.
 */
namespace CALDEBEX.Core.Contracts;

public record ScanProgress(int FilesScanned, int ThreatsFound, string? CurrentPath);
