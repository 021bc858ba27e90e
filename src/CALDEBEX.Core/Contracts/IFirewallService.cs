/*
 * Reads firewall status and switches every profile on or off together, reporting success as a
 * bool.
 */
namespace CALDEBEX.Core.Contracts;

public interface IFirewallService
{
    Task<FirewallStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<bool> EnableAllProfilesAsync(CancellationToken cancellationToken = default);
    Task<bool> DisableAllProfilesAsync(CancellationToken cancellationToken = default);
}
