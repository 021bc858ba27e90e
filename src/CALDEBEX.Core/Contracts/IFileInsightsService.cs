namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Read-only analysis: what's taking up space, what's duplicated. Stays inside
/// <see cref="PathSafetyGuard"/> — won't follow symlinks or descend outside the given root.
/// </summary>
public interface IFileInsightsService
{
    /// <summary>Largest files under <paramref name="rootPath"/>, descending, capped at <paramref name="top"/>.</summary>
    Task<IReadOnlyList<FileSizeInfo>> FindLargestFilesAsync(string rootPath, int top, CancellationToken cancellationToken = default);

    /// <summary>Groups byte-identical candidates by size first, then confirms wasted space via SHA-256.</summary>
    Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(string rootPath, CancellationToken cancellationToken = default);

    /// <summary>Per-folder disk footprint, descending by size, for the top-level children of <paramref name="rootPath"/>.</summary>
    Task<IReadOnlyList<FolderSizeInfo>> AnalyzeFolderSizeAsync(string rootPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sorts loose files into subfolders by lowercase extension ("pdf/", "jpg/", "_sin-extension/"
    /// for extensionless). <paramref name="dryRun"/> previews without touching anything — existing
    /// name collisions in the target subfolder are skipped, never overwritten.
    /// </summary>
    Task<OrganizeResult> OrganizeByExtensionAsync(string rootPath, bool dryRun, CancellationToken cancellationToken = default);

    /// <summary>Moves a file to the Recycle Bin instead of permanently deleting it. Refuses system/protected paths.</summary>
    Task<bool> SafeDeleteAsync(string path, CancellationToken cancellationToken = default);
}
