using System.Diagnostics;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Tools.Windows;

namespace CALDEBEX.Tests;

public class FileToolsTests
{
    private static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        // Names like "sub/b.tmp" need their parent folder created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task FileOperations_AnalyzesWithoutDeletingThenDeletesContents()
    {
        var folder = Scratch.NewFolder("clean");
        Write(folder, "a.tmp", "123");
        Write(folder, Path.Combine("sub", "b.tmp"), "12345");

        // 8 = 3 + 5 bytes over 2 files. The missing path doesn't throw.
        var analysis = await FileOperations.AnalyzePathsAsync([folder, Path.Combine(folder, "missing")]);
        Assert.Equal(new PathAnalysisResult(8, 2, 1), analysis);
        Assert.Equal([new CleanupLocationDetail(folder, 2, 8)], await FileOperations.AnalyzePathDetailsAsync([folder]));
        Assert.True(File.Exists(Path.Combine(folder, "sub", "b.tmp")));

        // An already-cancelled token deletes nothing; the next call still finds all 8 bytes.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FileOperations.DeleteDirectoryContentsAsync(folder, new CancellationToken(true)));
        Assert.Equal((8L, 2), await FileOperations.DeleteDirectoryContentsAsync(folder));
        // The contents go but the folder itself stays.
        Assert.True(Directory.Exists(folder));
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public async Task FileInsights_PairsIdenticalFilesOnly()
    {
        var folder = Scratch.NewFolder("dups");
        var a = Write(folder, "a.txt", "hello");
        var b = Write(folder, Path.Combine("sub", "b.txt"), "hello");
        Write(folder, "c.txt", "world");

        // c.txt has the same 5-byte size as the pair, so grouping must compare content, not size
        // alone.
        var group = Assert.Single(await new FileInsightsService().FindDuplicatesAsync(folder));
        Assert.Equal(5, group.SizeBytes);
        Assert.Equal(new[] { a, b }.Order(), group.Files.Order());
    }

    [Fact]
    public async Task FileInsights_OrganizeDryRunMovesNothingAndRealRunSkipsCollisions()
    {
        var folder = Scratch.NewFolder("organize");
        Write(folder, "report.PDF", "pdf");
        // A file without an extension goes to "_sin-extension".
        Write(folder, "notes", "none");
        Write(folder, "list.txt", "new");
        // txt/list.txt already exists, so the top-level list.txt is skipped and the old file keeps
        // its text. The 2 moved are report.PDF, into lowercase "pdf", and notes.
        Write(folder, Path.Combine("txt", "list.txt"), "old");
        var service = new FileInsightsService();

        var preview = await service.OrganizeByExtensionAsync(folder, dryRun: true);
        Assert.Equal((2, 1, true), (preview.FilesMoved, preview.FilesSkipped, preview.DryRun));
        Assert.True(File.Exists(Path.Combine(folder, "report.PDF")));
        Assert.False(Directory.Exists(Path.Combine(folder, "pdf")));

        var result = await service.OrganizeByExtensionAsync(folder, dryRun: false);
        Assert.Equal((2, 1), (result.FilesMoved, result.FilesSkipped));
        Assert.True(File.Exists(Path.Combine(folder, "pdf", "report.PDF")));
        Assert.True(File.Exists(Path.Combine(folder, "_sin-extension", "notes")));
        Assert.True(File.Exists(Path.Combine(folder, "list.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "txt", "list.txt")));
    }

    [Fact]
    public async Task FileInsights_DoesNotFollowSymlinksOutOfTheRoot()
    {
        var outside = Scratch.NewFolder("outside");
        var big = Write(outside, "big.bin", new string('x', 4096));
        var root = Scratch.NewFolder("root");
        var own = Write(root, Path.Combine("own", "small.txt"), "x");
        // Neither the linked folder nor the linked 4096-byte file may be counted, because both
        // lead outside root.
        Directory.CreateSymbolicLink(Path.Combine(root, "linked"), outside);
        File.CreateSymbolicLink(Path.Combine(root, "big-link.bin"), big);
        var service = new FileInsightsService();

        Assert.Equal([own], (await service.FindLargestFilesAsync(root, 10)).Select(f => f.Path));
        Assert.Equal([Path.Combine(root, "own")], (await service.AnalyzeFolderSizeAsync(root)).Select(f => f.Path));
        // If links were followed, big.bin and big-link.bin would form a duplicate pair.
        Assert.Empty(await service.FindDuplicatesAsync(root));
    }

    [Fact]
    public async Task ProcessMonitor_FindsReprioritizesAndKillsChild()
    {
        // Needs a Unix "sleep" on PATH. The 30 seconds only has to outlast the test.
        using var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        var monitor = new ProcessMonitorService();

        Assert.Contains(await monitor.GetRunningProcessesAsync(), p => p.Id == child.Id && p.Name == "sleep");
        Assert.True(await monitor.SetProcessPriorityAsync(child.Id, ProcessPriority.BelowNormal));
        child.Refresh();
        Assert.Equal(ProcessPriorityClass.BelowNormal, child.PriorityClass);

        Assert.True(await monitor.KillProcessAsync(child.Id));
        Assert.True(child.HasExited);
        // Killing a process that has already exited returns false rather than throwing.
        Assert.False(await monitor.KillProcessAsync(child.Id));
    }
}
