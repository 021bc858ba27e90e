using System.IO;
using CALDEBEX.Core.Storage;

namespace CALDEBEX.App.Services;

/// <summary>Appends timestamped startup and crash lines to startup.log beside the program.</summary>
public static class StartupDiagnostics
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(CALDEBEXStoragePaths.InstallDirectory, "startup.log");

    /// <summary>Never throws: a log that cannot be written is skipped.</summary>
    public static void Log(string message, Exception? exception = null)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
            if (exception is not null)
            {
                line += Environment.NewLine + exception;
            }

            lock (Gate)
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never break startup.
        }
    }
}
