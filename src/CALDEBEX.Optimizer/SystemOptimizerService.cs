/*
 * Cleans the known temp and cache directories by deleting their contents and totalling the bytes
 * and items freed. It also empties the recycle bin through a Windows-only helper. OptimizeAsync
 * runs temp cleaning and then cache cleaning, one after the other, and records a label for each
 * step that freed bytes.
 */
using System.Runtime.Versioning;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Tools.Windows;

namespace CALDEBEX.Optimizer;

public sealed class SystemOptimizerService : ISystemOptimizer
{
    public async Task<OptimizationResult> OptimizeAsync(CancellationToken cancellationToken = default)
    {
        var actions = new List<string>();
        long totalBytes = 0;
        int totalItems = 0;

        var tempResult = await CleanTempFilesAsync(cancellationToken);
        totalBytes += tempResult.BytesFreed;
        totalItems += tempResult.ItemsDeleted;
        // A step that deleted only zero-byte items still adds to the item total but gets no action
        // label.
        if (tempResult.BytesFreed > 0)
        {
            actions.Add("Limpieza de archivos temporales");
        }

        var cacheResult = await CleanCacheAsync(cancellationToken);
        totalBytes += cacheResult.BytesFreed;
        totalItems += cacheResult.ItemsDeleted;
        if (cacheResult.BytesFreed > 0)
        {
            actions.Add("Limpieza de caché");
        }

        return new OptimizationResult(totalBytes, totalItems, actions);
    }

    public async Task<CleanupResult> CleanTempFilesAsync(CancellationToken cancellationToken = default)
    {
        long freed = 0;
        int count = 0;

        // Distinct drops repeated temp paths, so the same directory is not cleaned twice. The
        // cache path list has no such step.
        IEnumerable<string> tempPaths = FileOperations.GetKnownTempPaths().Distinct();

        foreach (var path in tempPaths.Where(Directory.Exists))
        {
            // If cancellation happens here, the exception skips the return, so the totals from
            // directories already cleaned are not reported.
            cancellationToken.ThrowIfCancellationRequested();
            var (bytes, items) = await FileOperations.DeleteDirectoryContentsAsync(path, cancellationToken: cancellationToken);
            freed += bytes;
            count += items;
        }

        return new CleanupResult(freed, count);
    }

    public async Task<CleanupResult> CleanCacheAsync(CancellationToken cancellationToken = default)
    {
        long freed = 0;
        int count = 0;

        IEnumerable<string> cachePaths = FileOperations.GetKnownCachePaths();

        foreach (var path in cachePaths.Where(Directory.Exists))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (bytes, items) = await FileOperations.DeleteDirectoryContentsAsync(path, cancellationToken: cancellationToken);
            freed += bytes;
            count += items;
        }

        return new CleanupResult(freed, count);
    }

    /// <summary>
    /// This attribute makes platform analyzers warn when the method is called from code that is not
    /// limited to Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task<CleanupResult> CleanRecycleBinAsync(CancellationToken cancellationToken = default)
    {
        var (freed, items) = await FileOperations.EmptyRecycleBinAsync(cancellationToken);
        return new CleanupResult(freed, items);
    }
}
