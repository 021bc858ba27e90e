/*
 * Lists the machine's active network connections as a read-only list.
 */
namespace CALDEBEX.Core.Contracts;

public interface INetworkMonitor
{
    Task<IReadOnlyList<NetworkConnection>> GetActiveConnectionsAsync(CancellationToken cancellationToken = default);
}
