namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Exposes each CALDEBEX cleaner as a self-contained no-arg method that directly performs an
/// action and wraps its result in a <see cref="CommandResult"/>.
/// </summary>
public interface ICleaningCommandExecutor
{
    /// <summary>Cleans Windows temp + user temp files — <see cref="ISystemOptimizer.CleanTempFilesAsync"/>.</summary>
    Task<CommandResult> CleanTempFilesAsync(CancellationToken cancellationToken = default);

    /// <summary>Cleans Windows Update + Prefetch caches — <see cref="ISystemOptimizer.CleanCacheAsync"/>.</summary>
    Task<CommandResult> CleanCacheAsync(CancellationToken cancellationToken = default);

    /// <summary>Cleans CALDEBEX's own AI caches (<see cref="IAICacheCleaner.CleanAsync"/>).</summary>
    Task<CommandResult> CleanAiCacheAsync(CancellationToken cancellationToken = default);

    /// <summary>Full optimization (<see cref="ISystemOptimizer.OptimizeAsync"/>) — temp files, cache, and recycle bin.</summary>
    Task<CommandResult> FullOptimizeAsync(CancellationToken cancellationToken = default);

    /// <summary>Runs a threat scan and wraps its result.</summary>
    Task<CommandResult> ScanThreatsAsync(CancellationToken cancellationToken = default);

    /// <summary>Empties the Recycle Bin via <see cref="ISystemOptimizer.CleanRecycleBinAsync"/>.</summary>
    Task<CommandResult> EmptyRecycleBinAsync(CancellationToken cancellationToken = default);
}
