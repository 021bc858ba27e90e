using System.Security.Cryptography;
using CALDEBEX.Core.Contracts;
using Microsoft.VisualBasic.FileIO;

namespace CALDEBEX.Tools.Windows;

/// <summary>
/// Largest files, duplicates, folder sizes, organizing by extension and recycle-bin deletes. Every
/// walk goes through <see cref="FileOperations.EnumerateFiles"/>: no symlinks, no reparse points,
/// never outside the given root.
/// </summary>
public sealed class FileInsightsService : IFileInsightsService
{
    public Task<IReadOnlyList<FileSizeInfo>> FindLargestFilesAsync(string rootPath, int top, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<FileSizeInfo>>(() => FileOperations.EnumerateFiles(rootPath, cancellationToken)
            .Select(f => new FileSizeInfo(f.FullName, FileOperations.SafeLength(f), f.LastWriteTimeUtc))
            .OrderByDescending(f => f.SizeBytes)
            .Take(top)
            .ToList(), cancellationToken);

    public Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(string rootPath, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<DuplicateGroup>>(() =>
        {
            var groups = new List<DuplicateGroup>();
            // Only files sharing a size are hashed; empty files waste nothing and are left out.
            var sameSize = FileOperations.EnumerateFiles(rootPath, cancellationToken)
                .Select(f => (File: f, Size: FileOperations.SafeLength(f)))
                .Where(f => f.Size > 0)
                .GroupBy(f => f.Size)
                .Where(g => g.Count() > 1);
            foreach (var sizeGroup in sameSize)
            {
                var byHash = new Dictionary<string, List<string>>();
                foreach (var (file, _) in sizeGroup)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        using var stream = file.OpenRead();
                        var hash = Convert.ToHexString(SHA256.HashData(stream));
                        if (!byHash.TryGetValue(hash, out var list))
                        {
                            byHash[hash] = list = [];
                        }

                        list.Add(file.FullName);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }

                groups.AddRange(byHash.Where(h => h.Value.Count > 1).Select(h => new DuplicateGroup(h.Key, sizeGroup.Key, h.Value)));
            }

            return groups.OrderByDescending(g => g.SizeBytes * (g.Files.Count - 1)).ToList();
        }, cancellationToken);

    public Task<IReadOnlyList<FolderSizeInfo>> AnalyzeFolderSizeAsync(string rootPath, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<FolderSizeInfo>>(() => new DirectoryInfo(rootPath)
            .EnumerateDirectories("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 })
            .Where(d => !PathSafetyGuard.IsReparsePoint(d))
            .Select(d =>
            {
                var files = FileOperations.EnumerateFiles(d.FullName, cancellationToken).ToList();
                return new FolderSizeInfo(d.FullName, files.Sum(FileOperations.SafeLength), files.Count);
            })
            .OrderByDescending(f => f.SizeBytes)
            .ToList(), cancellationToken);

    public Task<OrganizeResult> OrganizeByExtensionAsync(string rootPath, bool dryRun, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            int moved = 0, skipped = 0;
            var byCategory = new Dictionary<string, int>();
            var files = new DirectoryInfo(rootPath)
                .GetFiles("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(f => !PathSafetyGuard.IsReparsePoint(f));
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var extension = file.Extension.TrimStart('.').ToLowerInvariant();
                var category = extension.Length == 0 ? "_sin-extension" : extension;
                var folder = Path.Combine(rootPath, category);
                var target = Path.Combine(folder, file.Name);
                // An existing name in the target folder is skipped, never overwritten.
                if (File.Exists(target) || Directory.Exists(target))
                {
                    skipped++;
                    continue;
                }

                if (!dryRun)
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                        file.MoveTo(target, overwrite: false);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        skipped++;
                        continue;
                    }
                }

                moved++;
                byCategory[category] = byCategory.GetValueOrDefault(category) + 1;
            }

            return new OrganizeResult(moved, skipped, byCategory, dryRun);
        }, cancellationToken);

    /// <summary>Sends one file to the Recycle Bin (Windows only). Refuses protected paths, links and what isn't a file.</summary>
    public Task<bool> SafeDeleteAsync(string path, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows() || PathSafetyGuard.IsProtected(path) || !File.Exists(path) || PathSafetyGuard.IsReparsePoint(new FileInfo(path)))
            {
                return false;
            }

            try
            {
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                return false;
            }
        }, cancellationToken);
}
