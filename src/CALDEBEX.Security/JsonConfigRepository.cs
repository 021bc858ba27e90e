/*
 * Persists objects as indented JSON files under a base directory, one file per sanitized key.
 * Loads return null when the file is absent, and saves write a temporary file before replacing the
 * real one. Deletes ignore missing files. The parameterless constructor uses the install directory
 * and copies in top-level .json files from a legacy directory that do not already exist there. No
 * locking is done here, so callers must serialize access to the same key.
 */
using System.Text.Json;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Storage;

namespace CALDEBEX.Security;

public sealed class JsonConfigRepository : IConfigRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _basePath;

    public JsonConfigRepository()
        : this(CALDEBEXStoragePaths.InstallDirectory)
    {
        // The chained constructor runs first, so the base path is set and created before migration
        // copies into it.
        TryMigrateLegacyFiles(CALDEBEXStoragePaths.LegacyLocalAppDataDirectory, _basePath);
    }

    public JsonConfigRepository(string basePath)
    {
        _basePath = basePath;
        Directory.CreateDirectory(_basePath);
    }

    private string GetFilePath(string key)
    {
        return Path.Combine(_basePath, $"{SanitizeKey(key)}.json");
    }

    private static string SanitizeKey(string key)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        // Runs of invalid characters become one underscore and leading or trailing ones vanish:
        // "a//b" gives "a_b" and "/a" gives "a". Distinct keys such as "a/b" and "a//b" therefore
        // share a file.
        return string.Join("_", key.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
    }

    public async Task<T?> LoadAsync<T>(string key, CancellationToken cancellationToken = default) where T : class
    {
        string path = GetFilePath(key);

        if (!File.Exists(path))
        {
            return null;
        }

        await using FileStream stream = File.OpenRead(path);
        // A file holding the JSON literal null yields null, and malformed content throws
        // JsonException.
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
    }

    public async Task SaveAsync<T>(string key, T value, CancellationToken cancellationToken = default) where T : class
    {
        string path = GetFilePath(key);
        // Recreated on each save in case the directory was removed after construction.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Write to a temp file first, then swap.
        // This prevents corruption if the process crashes mid-write.
        string tempPath = path + ".tmp";
        // Clears a temporary file left by an earlier interrupted save.
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        await using (FileStream stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken);
        }

        File.Move(tempPath, path, overwrite: true);
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the delete.
        cancellationToken.ThrowIfCancellationRequested();

        string path = GetFilePath(key);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    private static void TryMigrateLegacyFiles(string legacyPath, string newBasePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(legacyPath) || !Directory.Exists(legacyPath))
            {
                return;
            }

            // Comparison ignores case and a trailing separator, so the legacy path and base path
            // naming the same directory skip migration.
            if (Path.GetFullPath(legacyPath).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(Path.GetFullPath(newBasePath).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string[] jsonFiles = Directory.GetFiles(legacyPath, "*.json", SearchOption.TopDirectoryOnly);
            foreach (string sourceFile in jsonFiles)
            {
                string destinationFile = Path.Combine(newBasePath, Path.GetFileName(sourceFile));
                // Files already in the new location win, and legacy files are copied, not moved,
                // so they remain in place.
                if (!File.Exists(destinationFile))
                {
                    // Any error ends migration silently, and files copied before it stay copied.
                    File.Copy(sourceFile, destinationFile, overwrite: false);
                }
            }
        }
        catch
        {
        }
    }
}
