using System.Runtime.CompilerServices;

namespace CALDEBEX.Tests;

/// <summary>
/// Points TMPDIR, HOME, the XDG folders and WINDIR at one scratch folder once, before any test runs, so no
/// test touches the real temp or home. Tests make their own folders under <see cref="NewFolder"/>.
/// </summary>
public static class Scratch
{
    public static string Root { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "caldebex-tests-" + Guid.NewGuid().ToString("N"));
        foreach (var (name, sub) in new[]
                 {
                     ("TMPDIR", "tmp"), ("HOME", "home"), ("XDG_DATA_HOME", "home/.local/share"),
                     ("XDG_CONFIG_HOME", "home/.config"), ("XDG_CACHE_HOME", "home/.cache"), ("WINDIR", "windows"),
                 })
        {
            var path = Path.Combine(Root, sub);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(name, path);
        }
    }

    /// <summary>A new empty folder for one test, under the scratch root's own folder.</summary>
    public static string NewFolder(string name = "t")
    {
        var path = Path.Combine(Root, "work", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
