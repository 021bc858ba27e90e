using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace CALDEBEX.Tools.Windows;

/// <summary>One location a cleanup category covers: its path, how many files it holds and their size.</summary>
public sealed record CleanupLocationDetail(string Path, int FileCount, long SizeBytes);

/// <summary>What a set of locations holds: total bytes, total files and how many of the paths exist.</summary>
public sealed record PathAnalysisResult(long TotalBytes, int TotalItems, int PathsFound);

/// <summary>
/// The known temp, cache and AI-cache locations, and the measuring and deleting of their contents.
/// Walks never follow symlinks or reparse points.
/// </summary>
public static class FileOperations
{
    private static readonly EnumerationOptions Options = new() { IgnoreInaccessible = true, AttributesToSkip = 0 };

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The user temp folder and %WINDIR%\Temp.</summary>
    public static IReadOnlyList<string> GetKnownTempPaths() =>
        [Path.TrimEndingDirectorySeparator(Path.GetTempPath()), Path.Combine(PathSafetyGuard.WindowsDirectory, "Temp")];

    /// <summary>Chrome, Edge and Firefox profile caches, the Windows Update download folder and Prefetch.</summary>
    public static IReadOnlyList<string> GetKnownCachePaths()
    {
        var paths = new List<string>();
        foreach (var userData in new[] { Path.Combine(LocalAppData, "Google", "Chrome", "User Data"), Path.Combine(LocalAppData, "Microsoft", "Edge", "User Data") })
        {
            foreach (var profile in SubFolders(userData).Where(p => Path.GetFileName(p) is var n && (n == "Default" || n.StartsWith("Profile ", StringComparison.Ordinal))))
            {
                paths.Add(Path.Combine(profile, "Cache"));
                paths.Add(Path.Combine(profile, "Code Cache"));
                paths.Add(Path.Combine(profile, "GPUCache"));
            }
        }

        paths.AddRange(SubFolders(Path.Combine(LocalAppData, "Mozilla", "Firefox", "Profiles")).Select(p => Path.Combine(p, "cache2")));
        paths.Add(Path.Combine(PathSafetyGuard.WindowsDirectory, "SoftwareDistribution", "Download"));
        paths.Add(Path.Combine(PathSafetyGuard.WindowsDirectory, "Prefetch"));
        return paths;
    }

    /// <summary>Hugging Face, torch, pip and Stable Diffusion caches.</summary>
    public static IReadOnlyList<string> GetKnownAiCachePaths() =>
    [
        Path.Combine(UserProfile, ".cache", "huggingface"),
        Path.Combine(UserProfile, ".cache", "torch"),
        Path.Combine(LocalAppData, "pip", "Cache"),
        Path.Combine(UserProfile, "stable-diffusion-webui", "cache"),
    ];

    /// <summary>
    /// Deletes everything it can inside <paramref name="path"/>, which itself stays. Locked or denied
    /// entries are skipped. Returns the bytes and files really removed.
    /// </summary>
    public static Task<(long Bytes, int Items)> DeleteDirectoryContentsAsync(string path, CancellationToken cancellationToken = default) =>
        Task.Run(() => DeleteInside(new DirectoryInfo(path), cancellationToken), cancellationToken);

    /// <summary>Measures the given locations without deleting anything.</summary>
    public static async Task<PathAnalysisResult> AnalyzePathsAsync(IEnumerable<string> paths, CancellationToken cancellationToken = default)
    {
        var details = await AnalyzePathDetailsAsync(paths, cancellationToken);
        return new PathAnalysisResult(details.Sum(d => d.SizeBytes), details.Sum(d => d.FileCount), details.Count);
    }

    /// <summary>Files and bytes of each given location that exists.</summary>
    public static Task<IReadOnlyList<CleanupLocationDetail>> AnalyzePathDetailsAsync(IEnumerable<string> paths, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<CleanupLocationDetail>>(() => paths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .Select(p => Measure(p, cancellationToken))
            .ToList(), cancellationToken);

    /// <summary>Empties the recycle bin of every drive through the shell. Returns what it held.</summary>
    [SupportedOSPlatform("windows")]
    public static Task<(long Bytes, int Items)> EmptyRecycleBinAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var (bytes, items) = QueryRecycleBin();
            if (items == 0)
            {
                return (0L, 0);
            }

            var hr = SHEmptyRecycleBin(IntPtr.Zero, null, SherbNoConfirmation | SherbNoProgressUi | SherbNoSound);
            return hr == 0 ? (bytes, items) : (0L, 0);
        }, cancellationToken);

    /// <summary>Size and item count the shell reports for all recycle bins; PathsFound counts the drives' $Recycle.Bin folders of this user.</summary>
    [SupportedOSPlatform("windows")]
    public static Task<PathAnalysisResult> AnalyzeRecycleBinAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var (bytes, items) = QueryRecycleBin();
            return new PathAnalysisResult(bytes, items, RecycleBinFolders().Count(Directory.Exists));
        }, cancellationToken);

    /// <summary>This user's $Recycle.Bin folder on each fixed drive, with the deleted files it holds.</summary>
    [SupportedOSPlatform("windows")]
    public static Task<IReadOnlyList<CleanupLocationDetail>> AnalyzeRecycleBinDetailsAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<CleanupLocationDetail>>(() => RecycleBinFolders()
            .Where(Directory.Exists)
            .Select(folder =>
            {
                // $I files are the bin's own index entries; $R entries are the deleted items.
                var files = EnumerateFiles(folder, cancellationToken)
                    .Where(f => !f.Name.StartsWith("$I", StringComparison.OrdinalIgnoreCase) && !f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                return new CleanupLocationDetail(folder, files.Count, files.Sum(f => SafeLength(f)));
            })
            .ToList(), cancellationToken);

    /// <summary>Every file under <paramref name="root"/>, skipping symlinks, reparse points and what can't be read, never leaving the root.</summary>
    internal static IEnumerable<FileInfo> EnumerateFiles(string root, CancellationToken cancellationToken)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileSystemInfo[] entries;
            try
            {
                entries = pending.Pop().GetFileSystemInfos("*", Options);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var entry in entries.Where(e => !PathSafetyGuard.IsReparsePoint(e)))
            {
                if (entry is DirectoryInfo sub && PathSafetyGuard.IsSameOrInside(root, sub.FullName))
                {
                    pending.Push(sub);
                }
                else if (entry is FileInfo file)
                {
                    yield return file;
                }
            }
        }
    }

    internal static long SafeLength(FileInfo file)
    {
        try
        {
            return file.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static CleanupLocationDetail Measure(string path, CancellationToken cancellationToken)
    {
        int files = 0;
        long bytes = 0;
        foreach (var file in EnumerateFiles(path, cancellationToken))
        {
            files++;
            bytes += SafeLength(file);
        }

        return new CleanupLocationDetail(path, files, bytes);
    }

    private static (long Bytes, int Items) DeleteInside(DirectoryInfo directory, CancellationToken cancellationToken)
    {
        long bytes = 0;
        int items = 0;
        FileSystemInfo[] entries;
        try
        {
            entries = directory.GetFileSystemInfos("*", Options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (0, 0);
        }

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (entry is DirectoryInfo sub && !PathSafetyGuard.IsReparsePoint(sub))
                {
                    var (subBytes, subItems) = DeleteInside(sub, cancellationToken);
                    bytes += subBytes;
                    items += subItems;
                    // Fails, and is skipped, when something inside could not be deleted.
                    sub.Delete();
                }
                else
                {
                    // A link is removed itself; its target is never touched.
                    var length = entry is FileInfo file && !PathSafetyGuard.IsReparsePoint(file) ? file.Length : 0;
                    entry.Delete();
                    bytes += length;
                    items++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return (bytes, items);
    }

    private static IEnumerable<string> SubFolders(string path) =>
        Directory.Exists(path) ? Directory.EnumerateDirectories(path) : [];

    [SupportedOSPlatform("windows")]
    private static IEnumerable<string> RecycleBinFolders()
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        return sid is null
            ? []
            : DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => Path.Combine(d.RootDirectory.FullName, "$Recycle.Bin", sid))
                .ToList();
    }

    [SupportedOSPlatform("windows")]
    private static (long Bytes, int Items) QueryRecycleBin()
    {
        var info = new ShQueryRbInfo { cbSize = Marshal.SizeOf<ShQueryRbInfo>() };
        return SHQueryRecycleBin(null, ref info) == 0 ? (info.i64Size, (int)info.i64NumItems) : (0L, 0);
    }

    private const uint SherbNoConfirmation = 0x1;
    private const uint SherbNoProgressUi = 0x2;
    private const uint SherbNoSound = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct ShQueryRbInfo
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref ShQueryRbInfo pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);
}
