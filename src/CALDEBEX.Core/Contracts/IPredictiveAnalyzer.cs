namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Scans recent event logs (System, Application) for repeated error patterns — disk errors, failing
/// drivers/services, app crashes. Read-only; doesn't diagnose, just surfaces what warrants a look.
/// </summary>
public interface IPredictiveAnalyzer
{
    /// <summary>Reads up to ~100 of the newest System and Application log entries, in that order.</summary>
    Task<IReadOnlyList<PredictiveIssue>> AnalyzeAsync(CancellationToken cancellationToken = default);
}
