using System.Runtime.Versioning;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Tools.Windows;

/// <summary>
/// Windows Firewall state through PowerShell's NetSecurity module and on/off through
/// <c>netsh advfirewall</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FirewallService : IFirewallService
{
    // netsh prints its state words translated (ON/EIN/ACTIVAR), so the state is read from
    // Get-NetFirewallProfile, whose profile names and values are never localized.
    private const string StatusScript =
        "Get-NetFirewallProfile -PolicyStore ActiveStore | ForEach-Object { $_.Name + '=' + $_.Enabled }; " +
        "'Inbound=' + @(Get-NetFirewallRule -Direction Inbound).Count; " +
        "'Outbound=' + @(Get-NetFirewallRule -Direction Outbound).Count";

    public async Task<FirewallStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var (exitCode, output) = await ProcessRunner.RunPowerShellAsync(StatusScript, cancellationToken);
        if (exitCode != 0)
            throw new InvalidOperationException("No se pudo leer el estado del firewall.");

        var values = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('=', 2))
            .Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);

        bool Enabled(string profile) => values.GetValueOrDefault(profile) == "True";
        int Count(string direction) => int.TryParse(values.GetValueOrDefault(direction), out var n) ? n : 0;

        return new FirewallStatus(Enabled("Domain"), Enabled("Private"), Enabled("Public"), Count("Inbound"), Count("Outbound"));
    }

    public Task<bool> EnableAllProfilesAsync(CancellationToken cancellationToken = default) =>
        SetAllProfilesAsync("on", cancellationToken);

    public Task<bool> DisableAllProfilesAsync(CancellationToken cancellationToken = default) =>
        SetAllProfilesAsync("off", cancellationToken);

    // Needs admin rights; without them netsh answers with a non-zero exit code.
    private static async Task<bool> SetAllProfilesAsync(string state, CancellationToken cancellationToken)
    {
        var (exitCode, _) = await ProcessRunner.RunAsync("netsh", $"advfirewall set allprofiles state {state}", cancellationToken);
        return exitCode == 0;
    }
}
