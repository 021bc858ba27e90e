using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Tools.Windows;

/// <summary>
/// DNS cache flush (ipconfig), hosts-file inspection, Windows Update check (Windows Update Agent COM
/// API) and event-log clearing (wevtutil).
/// </summary>
public sealed class NetworkToolsService : INetworkToolsService
{
    private static readonly string[] ClearedLogs = ["Application", "System"];

    // Name endings that never leave the local network.
    private static readonly string[] LocalSuffixes = [".local", ".localhost", ".localdomain", ".lan", ".internal", ".home.arpa"];

    [SupportedOSPlatform("windows")]
    public async Task<bool> FlushDnsAsync(CancellationToken cancellationToken = default)
    {
        var (exitCode, _) = await ProcessRunner.RunAsync("ipconfig", "/flushdns", cancellationToken);
        return exitCode == 0;
    }

    /// <summary>
    /// Counts the entry lines (blank and comment lines aside) of %WINDIR%\System32\drivers\etc\hosts
    /// and flags each entry that maps a public name (dotted, not a local suffix) to an address off
    /// this machine and its local network. A missing file reads as empty.
    /// </summary>
    public async Task<HostsFileReport> InspectHostsFileAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(PathSafetyGuard.WindowsDirectory, "System32", "drivers", "etc", "hosts");
        if (!File.Exists(path))
            return new HostsFileReport(0, 0, []);

        var total = 0;
        var suspicious = new List<string>();
        foreach (var raw in await File.ReadAllLinesAsync(path, cancellationToken))
        {
            var commentStart = raw.IndexOf('#');
            var fields = (commentStart >= 0 ? raw[..commentStart] : raw).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0)
                continue;

            total++;
            if (IPAddress.TryParse(fields[0], out var address) && !IsLocal(address) && fields.Skip(1).Any(IsPublicName))
                suspicious.Add(raw.Trim());
        }

        return new HostsFileReport(total, suspicious.Count, suspicious);
    }

    /// <summary>
    /// Asks the Windows Update Agent (Microsoft.Update.Session) for updates not yet installed.
    /// Checked is false when the agent is missing or refuses the search.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public Task<WindowsUpdatesReport> CheckWindowsUpdatesAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (sessionType is null)
                return new WindowsUpdatesReport(false, 0, "El Agente de Windows Update no está disponible en este equipo.");

            try
            {
                dynamic session = Activator.CreateInstance(sessionType)!;
                dynamic searcher = session.CreateUpdateSearcher();
                dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0");
                int count = result.Updates.Count;
                var titles = new List<string>();
                for (var i = 0; i < Math.Min(count, 5); i++)
                    titles.Add((string)result.Updates[i].Title);

                var summary = count == 0
                    ? "No hay actualizaciones pendientes."
                    : $"{count} actualización(es) pendiente(s): {string.Join("; ", titles)}{(count > 5 ? "; ..." : "")}";
                return new WindowsUpdatesReport(true, count, summary);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                return new WindowsUpdatesReport(false, 0, $"No se pudo consultar Windows Update: {ex.Message}");
            }
        }, cancellationToken);
    }

    /// <summary>Runs <c>wevtutil cl</c> on the Application and System logs (admin needed) and returns how many were cleared.</summary>
    [SupportedOSPlatform("windows")]
    public async Task<int> ClearEventLogsAsync(CancellationToken cancellationToken = default)
    {
        var cleared = 0;
        foreach (var log in ClearedLogs)
        {
            var (exitCode, _) = await ProcessRunner.RunAsync("wevtutil", $"cl {log}", cancellationToken);
            if (exitCode == 0)
                cleared++;
        }
        return cleared;
    }

    // Loopback, unspecified (0.0.0.0 and ::, the usual "block" targets) and private or link-local ranges.
    private static bool IsLocal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal || address.IsIPv6SiteLocal;

        var b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    private static bool IsPublicName(string name) =>
        name.Contains('.') && !LocalSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
}
