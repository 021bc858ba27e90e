namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Read-only network listener inspection: what's bound to which port and PID — useful for spotting
/// stray services or unexpected remote connections. Separate from <see cref="INetworkMonitor"/> on
/// purpose: that monitors traffic *flow* over time; this is a snapshot of current listeners.
/// </summary>
public interface IPortScannerService
{
    /// <summary>
    /// Each entry pairs a bound port with its owning PID, so a stray listener can be traced to a
    /// process.
    /// </summary>
    Task<IReadOnlyList<ListeningPortInfo>> GetListeningTcpPortsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// UDP is connectionless, so this lists bound sockets only; there is no remote endpoint.
    /// </summary>
    Task<IReadOnlyList<ListeningPortInfo>> GetListeningUdpPortsAsync(CancellationToken cancellationToken = default);

    /// <summary>Established TCP connections with both endpoints and the owning PID.</summary>
    Task<IReadOnlyList<ActiveConnectionInfo>> GetActiveTcpConnectionsAsync(CancellationToken cancellationToken = default);
}
