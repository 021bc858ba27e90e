namespace CALDEBEX.Core.Storage;

public static class CALDEBEXStoragePaths
{
    public static string InstallDirectory
    {
        get
        {
            var baseDirectory = AppContext.BaseDirectory;
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                baseDirectory = Environment.CurrentDirectory;
            }

            // Trailing separators are stripped so the path is the directory itself, e.g. "C:\App\"
            // becomes "C:\App"; Path.Combine still inserts one when joining.
            return baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    public static string LegacyLocalAppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALDEBEX");

    /// <summary>
    /// Both data files live beside the executable, so they move with the install directory.
    /// </summary>
    public static string SecretFilePath => Path.Combine(InstallDirectory, "datasecret.ia");
    public static string ToolAuditLogPath => Path.Combine(InstallDirectory, "actions.log.json");
}
