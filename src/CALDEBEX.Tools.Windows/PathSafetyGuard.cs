namespace CALDEBEX.Tools.Windows;

/// <summary>
/// The checks that keep file actions safe: no system or protected location, no symlink or
/// reparse point, never outside the root a caller was given.
/// </summary>
public static class PathSafetyGuard
{
    /// <summary>The Windows folder: %WINDIR%, else the system's own answer.</summary>
    public static string WindowsDirectory =>
        Environment.GetEnvironmentVariable("WINDIR") is { Length: > 0 } windir
            ? windir
            : Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    private static IEnumerable<string> ProtectedRoots()
    {
        yield return WindowsDirectory;
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var systemDrive = Path.GetPathRoot(WindowsDirectory);
        if (!string.IsNullOrEmpty(systemDrive))
        {
            yield return Path.Combine(systemDrive, "System Volume Information");
            yield return Path.Combine(systemDrive, "$Recycle.Bin");
            yield return Path.Combine(systemDrive, "Recovery");
            yield return Path.Combine(systemDrive, "Boot");
        }
    }

    /// <summary>True for a blank path, a drive root, or a path in or under a protected system location.</summary>
    public static bool IsProtected(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch
        {
            return true;
        }

        if (string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ProtectedRoots().Where(r => !string.IsNullOrWhiteSpace(r)).Any(r => IsSameOrInside(r, full));
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> itself or lies under it (case-insensitive, as on Windows).</summary>
    public static bool IsSameOrInside(string root, string path)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for a symlink, junction or any other reparse point, and for what can't be read.</summary>
    public static bool IsReparsePoint(FileSystemInfo info)
    {
        try
        {
            return info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return true;
        }
    }
}
