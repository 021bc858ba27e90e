/*
 * Turns each cleaning command into a Spanish message for the user. Each method awaits the matching
 * optimizer, AI cache cleaner, scanner or orchestrator call and wraps the outcome in a
 * CommandResult. Every method reports success as true, and all except the threat scan pass the
 * freed byte count along. Failures come out as exceptions from the awaited call, not as a false
 * result. FormatBytes scales the byte counts shown in the messages.
 */
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Services;

namespace CALDEBEX.Optimizer;

public sealed class CleaningCommandExecutor : ICleaningCommandExecutor
{
    private readonly ISystemOptimizer _optimizer;
    private readonly IThreatScanner _scanner;
    private readonly IAICacheCleaner _aiCacheCleaner;
    private readonly OptimizationOrchestrator _orchestrator;

    public CleaningCommandExecutor(
        ISystemOptimizer optimizer,
        IThreatScanner scanner,
        IAICacheCleaner aiCacheCleaner,
        OptimizationOrchestrator orchestrator)
    {
        _optimizer = optimizer;
        _scanner = scanner;
        _aiCacheCleaner = aiCacheCleaner;
        _orchestrator = orchestrator;
    }

    public async Task<CommandResult> CleanTempFilesAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) resumes on the captured context, such as a UI thread, so callers
        // can use the result there directly.
        var result = await _optimizer.CleanTempFilesAsync(cancellationToken).ConfigureAwait(true);
        // The branch depends only on bytes freed, so a run that deleted only zero-byte items still
        // reports that nothing was found.
        var message = result.BytesFreed > 0
            ? $"Se eliminaron {FormatBytes(result.BytesFreed)} de archivos temporales ({result.ItemsDeleted} elementos)."
            : "No se encontraron archivos temporales para eliminar.";
        return new CommandResult(true, message, result.BytesFreed);
    }

    public async Task<CommandResult> CleanCacheAsync(CancellationToken cancellationToken = default)
    {
        var result = await _optimizer.CleanCacheAsync(cancellationToken).ConfigureAwait(true);
        var message = result.BytesFreed > 0
            ? $"Se eliminaron {FormatBytes(result.BytesFreed)} de caché ({result.ItemsDeleted} elementos)."
            : "No se encontró caché para eliminar.";
        return new CommandResult(true, message, result.BytesFreed);
    }

    public async Task<CommandResult> CleanAiCacheAsync(CancellationToken cancellationToken = default)
    {
        var result = await _aiCacheCleaner.CleanAsync(cancellationToken).ConfigureAwait(true);
        var message = result.BytesFreed > 0
            ? $"Se eliminaron {FormatBytes(result.BytesFreed)} de caché de IA ({result.ItemsDeleted} elementos)."
            : "No se encontró caché de IA para eliminar.";
        return new CommandResult(true, message, result.BytesFreed);
    }

    public async Task<CommandResult> FullOptimizeAsync(CancellationToken cancellationToken = default)
    {
        var result = await _orchestrator.RunFullOptimizationAsync(cancellationToken).ConfigureAwait(true);
        // The freed space is always shown, even when it is zero, followed by either a threat
        // warning or a clean-system note.
        var message = $"Optimización completada. Espacio liberado: {FormatBytes(result.BytesFreed)}. " +
                      (result.ThreatsFound ? "Se detectaron amenazas - revisar en Antivirus." : "Sistema limpio.");
        return new CommandResult(true, message, result.BytesFreed);
    }

    public async Task<CommandResult> ScanThreatsAsync(CancellationToken cancellationToken = default)
    {
        // The scan is rooted at the current user's profile folder, not at the whole disk.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var result = await _scanner.ScanAsync(userProfile, cancellationToken).ConfigureAwait(true);
        var message = result.ThreatsFound
            ? $"Se detectaron {result.Threats.Count} posible(s) amenaza(s). Revisar en la sección Antivirus."
            : "Escaneo completado. No se detectaron amenazas.";
        // No byte count is passed, because a scan frees no space.
        return new CommandResult(true, message);
    }

    public async Task<CommandResult> EmptyRecycleBinAsync(CancellationToken cancellationToken = default)
    {
        var result = await _optimizer.CleanRecycleBinAsync(cancellationToken).ConfigureAwait(true);
        var message = result.BytesFreed > 0
            ? $"Papelera vaciada ({FormatBytes(result.BytesFreed)}, {result.ItemsDeleted} elementos)."
            : "La papelera ya estaba vacía.";
        return new CommandResult(true, message, result.BytesFreed);
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches GB. For example, 1,572,864
    /// becomes 1536 KB and then 1.5 MB, and the format 0.## turns 2048 into "2 KB". Larger values
    /// stay in GB, so 2 TiB shows as "2048 GB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB"];
        int order = 0;
        double len = bytes;
        // The order cap keeps the index inside the four-entry sizes array.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
