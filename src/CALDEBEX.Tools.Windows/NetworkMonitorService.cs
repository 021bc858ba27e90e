using System.Runtime.Versioning;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Tools.Windows;

/// <summary>Every TCP connection (listeners included) with its state and owning PID, from the system's connection table.</summary>
public sealed class NetworkMonitorService : INetworkMonitor
{
    [SupportedOSPlatform("windows")]
    public Task<IReadOnlyList<NetworkConnection>> GetActiveConnectionsAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<NetworkConnection>>(() => IpHelper.TcpRows(IpHelper.TcpTableOwnerPidAll)
            .Select(r => new NetworkConnection(r.LocalAddress, r.LocalPort, r.RemoteAddress, r.RemotePort, r.State, r.ProcessId))
            .ToList(), cancellationToken);
}
