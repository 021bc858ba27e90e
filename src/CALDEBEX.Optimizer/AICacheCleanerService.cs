/*
 * Finds the known AI cache directories that currently exist and either deletes their contents,
 * totalling the bytes and items freed, or previews them by adding up the sizes of every file
 * beneath them without deleting anything. Both operations check for cancellation between
 * directories.
 */
using CALDEBEX.Core.Contracts;
using CALDEBEX.Tools.Windows;

namespace CALDEBEX.Optimizer;

public sealed class AICacheCleanerService : IAICacheCleaner
{
    public async Task<CleanupResult> CleanAsync(CancellationToken cancellationToken = default)
    {
        long totalFreed = 0;
        int totalCount = 0;
        // The existence filter runs once, and ToList fixes the set of directories before any
        // deletion starts.
        var paths = FileOperations.GetKnownAiCachePaths().Where(Directory.Exists).ToList();

        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (freed, count) = await FileOperations.DeleteDirectoryContentsAsync(path, cancellationToken: cancellationToken);
            totalFreed += freed;
            totalCount += count;
        }

        return new CleanupResult(totalFreed, totalCount);
    }

    public async Task<CleanupPreview> PreviewAsync(CancellationToken cancellationToken = default)
    {
        // Task.Run moves the synchronous recursive enumeration off the caller's thread.
        return await Task.Run(() =>
        {
            var paths = new List<string>();
            long totalBytes = 0;
            foreach (var path in FileOperations.GetKnownAiCachePaths().Where(Directory.Exists))
            {
                cancellationToken.ThrowIfCancellationRequested();
                paths.Add(path);
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    // A file that disappears or cannot be read before its size is taken is skipped
                    // rather than aborting the preview, so the total can come out lower than the
                    // real size.
                    try { totalBytes += new FileInfo(file).Length; } catch { }
                }
            }
            return new CleanupPreview(totalBytes, paths);
        }, cancellationToken);
    }
}
