namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Read-only malware detection — classifies suspicious files and artifacts but never deletes
/// anything itself (the IA/tool layer may propose a destructive action, but a human
/// confirms it; this layer only reports).
/// </summary>
public interface IThreatScanner
{
    /// <summary>Recursive scan of a single file or directory tree.</summary>
    Task<ScanResult> ScanAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Walks every canonical Windows location, streaming progress as it goes.</summary>
    IAsyncEnumerable<ScanProgress> ScanFullAsync(CancellationToken cancellationToken = default);
}
