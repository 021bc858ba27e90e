/*
 * Exposes file commands that take a loosely typed parameter dictionary, check the path, and hand
 * the work to the injected file insights service (hashing is done locally instead). Each result is
 * turned into a Spanish summary plus the raw data inside a CommandResult. FormatHelpers reads
 * typed values from the dictionary, falling back to defaults, and formats byte counts for display.
 * Commands share no state beyond the service, and bad parameters come back as a failed result
 * rather than an exception.
 */
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Optimizer.Executors;

/// <summary>
/// Ejecuta acciones reales sobre archivos y carpetas.
/// Nunca actúa sin parámetros claros.
/// </summary>
public sealed class FileActionsExecutor
{
    /// <summary>
    /// Every command except hashing delegates its file-system work to this service.
    /// </summary>
    private readonly IFileInsightsService _files;

    public FileActionsExecutor(IFileInsightsService files)
    {
        _files = files;
    }

    public async Task<CommandResult> ListLargestFilesAsync(
        IReadOnlyDictionary<string, object?> p, CancellationToken ct)
    {
        var path = FormatHelpers.GetString(p, "path");
        // A value that is neither an int nor parseable text falls back to 20.
        var top = FormatHelpers.GetInt(p, "top", 20);
        // GetString turns whitespace-only values into null, so this check also rejects blank
        // paths.
        if (string.IsNullOrEmpty(path))
        {
            return new CommandResult(false, "Parámetro 'path' requerido.");
        }
        if (!Directory.Exists(path))
        {
            return new CommandResult(false, $"La carpeta '{path}' no existe.");
        }

        var files = await _files.FindLargestFilesAsync(path, top, ct);
        // The header uses the returned count, which can be smaller than top when the folder has
        // fewer files.
        var lines = new System.Text.StringBuilder($"Top {files.Count} archivos más grandes en '{path}':\n");
        var i = 1;
        foreach (var f in files)
        {
            lines.AppendLine($"{i++}. {FormatHelpers.FormatBytes(f.SizeBytes)} — {f.Path}");
        }
        return new CommandResult(true, lines.ToString().TrimEnd(), Data: files);
    }

    public async Task<CommandResult> FindDuplicatesAsync(
        IReadOnlyDictionary<string, object?> p, CancellationToken ct)
    {
        var path = FormatHelpers.GetString(p, "path");
        if (string.IsNullOrEmpty(path))
        {
            return new CommandResult(false, "Parámetro 'path' requerido.");
        }
        if (!Directory.Exists(path))
        {
            return new CommandResult(false, $"La carpeta '{path}' no existe.");
        }

        var groups = await _files.FindDuplicatesAsync(path, ct);
        if (groups.Count == 0)
        {
            return new CommandResult(true, "No se detectaron duplicados con hashing rápido.");
        }

        // One copy per group is kept, so each group wastes size times (count - 1); three 10 MB
        // copies give 20 MB.
        var totalWasted = groups.Sum(g => g.SizeBytes * (g.Files.Count - 1));
        var sb = new System.Text.StringBuilder($"Duplicados detectados: {groups.Count} grupo(s). Espacio recuperable aproximado: {FormatHelpers.FormatBytes(totalWasted)}.\n");
        // Only the first 10 groups and 4 files per group are listed; a group of 6 adds the line
        // "... y 2 más". The total and the data still cover every group.
        foreach (var g in groups.Take(10))
        {
            sb.AppendLine($"- {FormatHelpers.FormatBytes(g.SizeBytes)} x {g.Files.Count}");
            foreach (var f in g.Files.Take(4))
            {
                sb.AppendLine($"  · {f}");
            }
            if (g.Files.Count > 4)
            {
                sb.AppendLine($"  · ... y {g.Files.Count - 4} más");
            }
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), totalWasted, groups);
    }

    public async Task<CommandResult> OrganizeFolderAsync(
        IReadOnlyDictionary<string, object?> p, CancellationToken ct)
    {
        var path = FormatHelpers.GetString(p, "path");
        // Defaults to true, so files are only moved when the caller explicitly passes
        // dry_run=false.
        var dryRun = FormatHelpers.GetBool(p, "dry_run", true);
        if (string.IsNullOrEmpty(path))
        {
            return new CommandResult(false, "Parámetro 'path' requerido.");
        }
        if (!Directory.Exists(path))
        {
            return new CommandResult(false, $"La carpeta '{path}' no existe.");
        }

        var result = await _files.OrganizeByExtensionAsync(path, dryRun, ct);
        var sb = new System.Text.StringBuilder(
            dryRun
                ? $"Simulación: se moverían {result.FilesMoved} archivo(s) ({result.FilesSkipped} ignorados)."
                : $"Se movieron {result.FilesMoved} archivo(s) ({result.FilesSkipped} ignorados).");
        sb.AppendLine();
        // Categories are listed from the most files to the fewest.
        foreach (var kvp in result.CountByCategory.OrderByDescending(k => k.Value))
        {
            sb.AppendLine($"  {kvp.Key}: {kvp.Value}");
        }
        if (dryRun)
        {
            sb.AppendLine("\nLlámame otra vez con dry_run=false para ejecutarlo de verdad.");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: result);
    }

    public async Task<CommandResult> AnalyzeFolderSizeAsync(
        IReadOnlyDictionary<string, object?> p, CancellationToken ct)
    {
        var path = FormatHelpers.GetString(p, "path");
        if (string.IsNullOrEmpty(path))
        {
            return new CommandResult(false, "Parámetro 'path' requerido.");
        }
        if (!Directory.Exists(path))
        {
            return new CommandResult(false, $"La carpeta '{path}' no existe.");
        }

        var folders = await _files.AnalyzeFolderSizeAsync(path, ct);
        // The total sums every returned folder, not only the 20 that are listed below.
        var total = folders.Sum(f => f.SizeBytes);
        var sb = new System.Text.StringBuilder($"Uso de disco en '{path}' (total ~{FormatHelpers.FormatBytes(total)}):\n");
        foreach (var f in folders.Take(20))
        {
            sb.AppendLine($"- {FormatHelpers.FormatBytes(f.SizeBytes)} ({f.FileCount} arch) — {f.Path}");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), total, folders);
    }

    public async Task<CommandResult> SafeDeleteAsync(
        IReadOnlyDictionary<string, object?> p, CancellationToken ct)
    {
        var path = FormatHelpers.GetString(p, "path");
        // Only emptiness is checked here; whether the path exists is left to the service, whose
        // boolean picks the message.
        if (string.IsNullOrEmpty(path))
        {
            return new CommandResult(false, "Parámetro 'path' requerido.");
        }
        var ok = await _files.SafeDeleteAsync(path, ct);
        return new CommandResult(ok, ok
            ? $"Archivo '{path}' enviado a la papelera de reciclaje."
            : $"No se pudo enviar '{path}' a la papelera.");
    }

    public async Task<CommandResult> HashFileAsync(
        IReadOnlyDictionary<string, object?> p, CancellationToken ct)
    {
        var path = FormatHelpers.GetString(p, "path");
        // A missing path and a missing file produce the same message.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return new CommandResult(false, $"El archivo '{path}' no existe.");
        }
        try
        {
            await using var fs = File.OpenRead(path);
            using var sha = System.Security.Cryptography.SHA256.Create();
            // ToHexString yields 64 uppercase hex characters for the 32-byte digest.
            var hash = Convert.ToHexString(await sha.ComputeHashAsync(fs, ct));
            return new CommandResult(true, $"SHA-256 de '{path}': {hash}", Data: hash);
        }
        catch (Exception ex)
        {
            return new CommandResult(false, $"Error calculando hash: {ex.Message}");
        }
    }
}

internal static class FormatHelpers
{
    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, then prints up to two
    /// decimals. For example, 1536 gives "1.5 KB" and 5 gives "5 B". Negative input skips the loop
    /// and stays in B.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var i = 0;
        double v = bytes;
        while (v >= 1024 && i < units.Length - 1)
        {
            v /= 1024;
            i++;
        }
        return $"{v:0.##} {units[i]}";
    }

    public static int GetInt(IReadOnlyDictionary<string, object?> parameters, string key, int defaultValue)
    {
        if (parameters.TryGetValue(key, out var v) && v != null)
        {
            // A boxed int is returned as is; any other type is parsed from its text, so "7" or a
            // long 7 both give 7.
            if (v is int i) return i;
            if (int.TryParse(v.ToString(), out var n)) return n;
        }
        return defaultValue;
    }

    public static string? GetString(IReadOnlyDictionary<string, object?> parameters, string key)
    {
        if (parameters.TryGetValue(key, out var v) && v != null)
        {
            var s = v.ToString();
            // Blank text becomes null, so callers need only test for null or empty.
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        return null;
    }

    public static bool GetBool(IReadOnlyDictionary<string, object?> parameters, string key, bool defaultValue)
    {
        if (parameters.TryGetValue(key, out var v) && v != null)
        {
            if (v is bool b) return b;
            // bool.TryParse accepts only "true" or "false", ignoring case; "1" or "yes" fall back
            // to the default.
            if (bool.TryParse(v.ToString(), out var p)) return p;
        }
        return defaultValue;
    }
}
