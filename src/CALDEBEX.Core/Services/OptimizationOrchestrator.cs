using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Core.Services;

public class OptimizationOrchestrator
{
    private readonly ISystemOptimizer _optimizer;
    private readonly IThreatScanner _scanner;
    private readonly IAICacheCleaner _aiCacheCleaner;

    public OptimizationOrchestrator(
        ISystemOptimizer optimizer,
        IThreatScanner scanner,
        IAICacheCleaner aiCacheCleaner)
    {
        _optimizer = optimizer;
        _scanner = scanner;
        _aiCacheCleaner = aiCacheCleaner;
    }

    /// <summary>
    /// Steps run in order: system tuning, then AI cache cleanup, then the scan, and any exception
    /// from one step skips the rest, with no partial result returned.
    /// </summary>
    public async Task<OrchestrationResult> RunFullOptimizationAsync(CancellationToken cancellationToken = default)
    {
        var actions = new List<string>();
        long totalBytes = 0;

        // Bytes freed and actions from every step are summed into one total for the result.
        var optResult = await _optimizer.OptimizeAsync(cancellationToken);
        totalBytes += optResult.BytesFreed;
        actions.AddRange(optResult.ActionsPerformed);

        var aiResult = await _aiCacheCleaner.CleanAsync(cancellationToken);
        totalBytes += aiResult.BytesFreed;
        // This action is added even when nothing was deleted, so it always appears in the report.
        actions.Add($"Limpieza caché IA: {aiResult.ItemsDeleted} elementos");

        // The scan covers the whole user profile folder and frees no space; it only adds a warning
        // action.
        var scanResult = await _scanner.ScanAsync(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            cancellationToken);

        if (scanResult.ThreatsFound)
        {
            // Threats are only counted here, not removed; the action points the user to the
            // antivirus view.
            actions.Add($"Amenazas detectadas: {scanResult.Threats.Count} - Revisar en Antivirus");
        }

        return new OrchestrationResult(totalBytes, actions, scanResult.ThreatsFound);
    }
}

public record OrchestrationResult(long BytesFreed, IReadOnlyList<string> Actions, bool ThreatsFound);
