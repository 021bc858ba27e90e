/*
 * Contract for querying Defender status and running scans; the three scan methods differ only in
 * scope and share one result type.
 */
namespace CALDEBEX.Core.Contracts;

public interface IDefenderService
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
    Task<DefenderStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<DefenderScanResult> RunQuickScanAsync(CancellationToken cancellationToken = default);
    Task<DefenderScanResult> RunFullScanAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Scans only the given path, unlike the quick and full scans.
    /// </summary>
    Task<DefenderScanResult> RunCustomScanAsync(string path, CancellationToken cancellationToken = default);
    Task<bool> UpdateSignaturesAsync(CancellationToken cancellationToken = default);
}
