using System.Runtime.Versioning;
using System.ServiceProcess;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Tools.Windows;

/// <summary>
/// Lists, stops and starts Windows services through the Service Control Manager (ServiceController).
/// Every stop checks the name against <see cref="ServiceSafety.CanStop"/> first.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServicesManagerService : IServicesManager
{
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);

    public Task<IReadOnlyList<WindowsServiceInfo>> ListAsync(bool onlyRunning, CancellationToken cancellationToken = default)
    {
        var list = new List<WindowsServiceInfo>();
        foreach (var service in ServiceController.GetServices())
        {
            using (service)
            {
                if (onlyRunning && service.Status != ServiceControllerStatus.Running)
                    continue;
                list.Add(new WindowsServiceInfo(
                    service.ServiceName, service.DisplayName, service.Status.ToString(), service.StartType.ToString(),
                    service.CanStop && ServiceSafety.CanStop(service.ServiceName)));
            }
        }
        return Task.FromResult<IReadOnlyList<WindowsServiceInfo>>(list.OrderBy(s => s.DisplayName).ToList());
    }

    public Task<bool> StopAsync(string serviceName, CancellationToken cancellationToken = default) =>
        ChangeAsync(serviceName, ServiceControllerStatus.Stopped, service => service.Stop(), checkSafety: true, cancellationToken);

    public Task<bool> StartAsync(string serviceName, CancellationToken cancellationToken = default) =>
        ChangeAsync(serviceName, ServiceControllerStatus.Running, service => service.Start(), checkSafety: false, cancellationToken);

    /// <summary>
    /// Sends the command and waits up to 30 s for the service to reach the target state. False for a
    /// name on the safety list (when stopping), an unknown service, a refused command (no admin) or a timeout.
    /// </summary>
    private static Task<bool> ChangeAsync(string serviceName, ServiceControllerStatus target, Action<ServiceController> command, bool checkSafety, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serviceName) || (checkSafety && !ServiceSafety.CanStop(serviceName)))
            return Task.FromResult(false);

        return Task.Run(() =>
        {
            try
            {
                using var service = new ServiceController(serviceName.Trim());
                // ServiceController also accepts a display name; the key name it resolves to is checked too.
                if (checkSafety && !ServiceSafety.CanStop(service.ServiceName))
                    return false;
                if (service.Status != target)
                {
                    command(service);
                    service.WaitForStatus(target, WaitTimeout);
                }
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
            {
                return false;
            }
        }, cancellationToken);
    }
}
