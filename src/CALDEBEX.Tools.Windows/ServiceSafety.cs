namespace CALDEBEX.Tools.Windows;

/// <summary>
/// The services that must never be stopped, because Windows, its security or its networking stop
/// working without them. Both the policy engine and ServicesManagerService check names here.
/// </summary>
public static class ServiceSafety
{
    private static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "SamSs", "EventLog", "Winmgmt", "PlugPlay",
        "Power", "ProfSvc", "gpsvc", "Schedule", "CryptSvc", "BFE", "MpsSvc", "WinDefend",
        "SecurityHealthService", "wscsvc", "Dhcp", "Dnscache", "nsi", "LanmanWorkstation",
        "AudioEndpointBuilder", "BrokerInfrastructure", "CoreMessagingRegistrar", "SystemEventsBroker",
        "TrustedInstaller", "wuauserv", "csrss", "wininit", "services", "lsass", "smss",
    };

    /// <summary>False for a blank name or one on the list of services that must never be stopped.</summary>
    public static bool CanStop(string? serviceName) =>
        !string.IsNullOrWhiteSpace(serviceName) && !Critical.Contains(serviceName.Trim());
}
