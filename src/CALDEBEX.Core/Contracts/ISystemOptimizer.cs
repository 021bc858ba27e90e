namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Cleanups deliberately limited to areas the user can already clean from Windows' own UI
/// (Storage sense, Disk Cleanup) — never registry-level "performance tweaks", per the
/// "not a mutant" rule this whole project follows.
/// </summary>
public interface ISystemOptimizer
{
    /// <summary>
    /// Runs the temp, cache and recycle bin cleanups together.
    /// </summary>
    Task<OptimizationResult> OptimizeAsync(CancellationToken cancellationToken = default);
    Task<CleanupResult> CleanTempFilesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Covers Windows Update and Prefetch caches only.
    /// </summary>
    Task<CleanupResult> CleanCacheAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Emptying the Recycle Bin is permanent, so confirm with the user first.
    /// </summary>
    Task<CleanupResult> CleanRecycleBinAsync(CancellationToken cancellationToken = default);
}
