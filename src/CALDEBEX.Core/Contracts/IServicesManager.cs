namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Lists Windows services and stops/starts one by name. Always re-validates the name against
/// <see cref="ServiceSafety.CanStop"/> at decision time — never trusts an index from an earlier
/// <see cref="ListAsync"/> call to still point at the same service.
/// </summary>
public interface IServicesManager
{
    /// <summary>
    /// onlyRunning=false includes stopped and disabled services as well.
    /// </summary>
    Task<IReadOnlyList<WindowsServiceInfo>> ListAsync(bool onlyRunning, CancellationToken cancellationToken = default);
    /// <summary>
    /// The name is re-checked against ServiceSafety.CanStop on every call, not only when listed.
    /// </summary>
    Task<bool> StopAsync(string serviceName, CancellationToken cancellationToken = default);
    Task<bool> StartAsync(string serviceName, CancellationToken cancellationToken = default);
}
