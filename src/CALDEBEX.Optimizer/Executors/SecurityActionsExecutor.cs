using System.Security.Cryptography;
using System.Text;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Tools.Windows;

namespace CALDEBEX.Optimizer.Executors;

/// <summary>
/// Ejecuta las herramientas de red, firewall, Windows Defender y amenazas sobre sus servicios reales.
/// </summary>
public sealed class SecurityActionsExecutor
{
    /// <summary>
    /// Used in place of a null parameter map, so every lookup falls back to its default instead of
    /// failing on null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoParams = new Dictionary<string, object?>();

    private readonly IPortScannerService _ports;
    private readonly IFirewallService _firewall;
    private readonly INetworkToolsService _networkTools;
    private readonly IDefenderService _defender;
    private readonly IThreatScanner _scanner;

    public SecurityActionsExecutor(
        IPortScannerService ports,
        IFirewallService firewall,
        INetworkToolsService networkTools,
        IDefenderService defender,
        IThreatScanner scanner)
    {
        _ports = ports;
        _firewall = firewall;
        _networkTools = networkTools;
        _defender = defender;
        _scanner = scanner;
    }

    /// <summary>
    /// A threat found by scan_path_threats, with the SHA-256 of its file (null when unreadable).
    /// </summary>
    public sealed record ThreatWithHash(ThreatInfo Threat, string? Sha256);

    /// <summary>
    /// Listening TCP or UDP ports with their process; TCP by default.
    /// </summary>
    public async Task<CommandResult> ListOpenPortsAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // A missing protocol means TCP. Upper-casing lets "tcp" and "Udp" match, and any other
        // value fails before the service is queried.
        var protocol = (FormatHelpers.GetString(p ?? NoParams, "protocol") ?? "TCP").ToUpperInvariant();
        IReadOnlyList<ListeningPortInfo> ports;
        switch (protocol)
        {
            case "TCP":
                ports = await _ports.GetListeningTcpPortsAsync(ct);
                break;
            case "UDP":
                ports = await _ports.GetListeningUdpPortsAsync(ct);
                break;
            default:
                return new CommandResult(false, $"Protocolo '{protocol}' no válido (TCP o UDP).");
        }

        var sb = new StringBuilder($"Puertos {protocol} en escucha ({ports.Count}):\n");
        // Sorting by port affects only the text. Data keeps the order the service returned.
        foreach (var x in ports.OrderBy(x => x.LocalPort))
        {
            sb.AppendLine($"- {x.LocalAddress}:{x.LocalPort} — {x.ProcessName} (PID {x.ProcessId})");
        }
        // TrimEnd removes the newline left by the last AppendLine. With no ports, the message is
        // just the header.
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: ports);
    }

    public async Task<CommandResult> ListActiveConnectionsAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var connections = await _ports.GetActiveTcpConnectionsAsync(ct);
        var sb = new StringBuilder($"Conexiones TCP establecidas ({connections.Count}):\n");
        foreach (var c in connections)
        {
            sb.AppendLine($"- {c.LocalAddress}:{c.LocalPort} → {c.RemoteAddress}:{c.RemotePort} — {c.ProcessName} (PID {c.ProcessId})");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: connections);
    }

    public async Task<CommandResult> GetFirewallStatusAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var s = await _firewall.GetStatusAsync(ct);
        var message = $"Firewall — Dominio: {OnOff(s.DomainEnabled)}, Privado: {OnOff(s.PrivateEnabled)}, Público: {OnOff(s.PublicEnabled)}. " +
                      $"Reglas: {s.InboundRulesCount} de entrada, {s.OutboundRulesCount} de salida.";
        return new CommandResult(true, message, Data: s);
    }

    public async Task<CommandResult> EnableFirewallAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var ok = await _firewall.EnableAllProfilesAsync(ct);
        return new CommandResult(ok, ok
            ? "Firewall activado en los perfiles de dominio, privado y público."
            : "No se pudo activar el firewall (requiere permisos de administrador).");
    }

    public async Task<CommandResult> FlushDnsAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var ok = await _networkTools.FlushDnsAsync(ct);
        return new CommandResult(ok, ok ? "Caché DNS vaciada." : "No se pudo vaciar la caché DNS.");
    }

    /// <summary>
    /// Runs <c>netsh winsock reset</c> (Windows only); the change takes effect after a restart.
    /// </summary>
    public async Task<CommandResult> ResetNetworkAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Only exit code 0 counts as success. Any other code is reported with netsh's trimmed
        // output.
        var (exitCode, output) = await ProcessRunner.RunAsync("netsh", "winsock reset", ct);
        return exitCode == 0
            ? new CommandResult(true, "Winsock restablecido. Reinicia el equipo para completar el cambio.")
            : new CommandResult(false, $"netsh winsock reset falló (código {exitCode}): {output.Trim()}");
    }

    public async Task<CommandResult> CheckHostsFileAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var report = await _networkTools.InspectHostsFileAsync(ct);
        // With no suspicious entries, only the totals are reported. The line list is built only
        // when there is something to show.
        if (report.SuspiciousEntries == 0)
        {
            return new CommandResult(true, $"Archivo hosts: {report.TotalEntries} entrada(s), ninguna sospechosa.", Data: report);
        }
        var sb = new StringBuilder($"Archivo hosts: {report.TotalEntries} entrada(s), {report.SuspiciousEntries} sospechosa(s):\n");
        foreach (var line in report.SuspiciousLines)
        {
            sb.AppendLine($"- {line}");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: report);
    }

    public Task<CommandResult> RunDefenderQuickScanAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
        => RunDefenderScanAsync("rápido", _defender.RunQuickScanAsync, ct);

    public Task<CommandResult> RunDefenderFullScanAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
        => RunDefenderScanAsync("completo", _defender.RunFullScanAsync, ct);

    public async Task<CommandResult> UpdateDefenderSignaturesAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // Checking availability first means a missing or disabled Defender gets one uniform
        // message instead of a failed update.
        if (!await _defender.IsAvailableAsync(ct))
        {
            return DefenderUnavailable();
        }
        var ok = await _defender.UpdateSignaturesAsync(ct);
        return new CommandResult(ok, ok
            ? "Firmas de Windows Defender actualizadas."
            : "No se pudieron actualizar las firmas de Windows Defender.");
    }

    public async Task<CommandResult> GetDefenderStatusAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        if (!await _defender.IsAvailableAsync(ct))
        {
            return DefenderUnavailable();
        }
        var s = await _defender.GetStatusAsync(ct);
        var sb = new StringBuilder("Windows Defender:\n");
        sb.AppendLine($"- Antivirus: {OnOff(s.AntivirusEnabled)}");
        sb.AppendLine($"- Protección en tiempo real: {OnOff(s.RealTimeProtectionEnabled)}");
        sb.AppendLine($"- Antispyware: {OnOff(s.AntispywareEnabled)}");
        sb.AppendLine($"- Protección contra alteraciones: {OnOff(s.IsTamperProtected)}");
        // The last-update time is optional. When present, it is shown in local time with the short
        // "g" format; otherwise nothing is appended.
        sb.AppendLine($"- Firmas: {s.AntivirusSignatureVersion}{(s.AntivirusSignatureLastUpdatedUtc is { } at ? $" (actualizadas {at.ToLocalTime():g})" : "")}");
        sb.AppendLine($"- Motor: {s.EngineVersion}");
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: s);
    }

    /// <summary>
    /// Quarantine lives on ThreatScannerService only, not on IThreatScanner.
    /// </summary>
    public async Task<CommandResult> QuarantineFileAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        var path = FormatHelpers.GetString(p ?? NoParams, "path");
        if (string.IsNullOrEmpty(path))
        {
            return new CommandResult(false, "Parámetro 'path' requerido.");
        }
        // QuarantineAsync exists only on the concrete type. Any other IThreatScanner gets a
        // failure result instead of an exception.
        if (_scanner is not ThreatScannerService scanner)
        {
            return new CommandResult(false, "La cuarentena no está disponible con este escáner.");
        }
        var ok = await scanner.QuarantineAsync(path, ct);
        return new CommandResult(ok, ok
            ? $"Archivo '{path}' movido a cuarentena."
            : $"No se pudo mover '{path}' a cuarentena.");
    }

    /// <summary>
    /// Scans a file or folder (the user profile by default) and lists each threat with its SHA-256.
    /// </summary>
    public async Task<CommandResult> ScanPathForThreatsAsync(IReadOnlyDictionary<string, object?>? p, CancellationToken ct)
    {
        // When no path is given, the user's profile folder is scanned.
        var path = FormatHelpers.GetString(p ?? NoParams, "path")
                   ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A path is accepted if it names either a folder or a file. Anything else fails before the
        // scanner runs.
        if (!Directory.Exists(path) && !File.Exists(path))
        {
            return new CommandResult(false, $"La ruta '{path}' no existe.");
        }

        var result = await _scanner.ScanAsync(path, ct);
        if (result.Threats.Count == 0)
        {
            return new CommandResult(true, $"Escaneo de '{path}' completado. No se detectaron amenazas.");
        }

        var threats = new List<ThreatWithHash>();
        var sb = new StringBuilder($"Se detectaron {result.Threats.Count} posible(s) amenaza(s) en '{path}':\n");
        foreach (var t in result.Threats)
        {
            // Files are hashed one at a time. A file that cannot be read gets a null hash and is
            // still listed, so one bad file never aborts the report.
            var hash = await HashOrNullAsync(t.Path, ct);
            threats.Add(new ThreatWithHash(t, hash));
            sb.AppendLine($"- {t.Path} — {t.Type}: {t.Description} (riesgo {t.Level}), SHA-256 {hash ?? "no disponible"}");
        }
        return new CommandResult(true, sb.ToString().TrimEnd(), Data: threats);
    }

    private async Task<CommandResult> RunDefenderScanAsync(
        string kind, Func<CancellationToken, Task<DefenderScanResult>> scan, CancellationToken ct)
    {
        if (!await _defender.IsAvailableAsync(ct))
        {
            return DefenderUnavailable();
        }
        var r = await scan(ct);
        // Success follows Completed. An incomplete scan is a failed result, but its details still
        // go in Data.
        return new CommandResult(r.Completed, r.Completed
            ? $"Escaneo {kind} de Windows Defender completado: {r.ThreatsDetected} amenaza(s). {r.Summary}"
            : $"El escaneo {kind} de Windows Defender no se completó: {r.Summary}", Data: r);
    }

    private static CommandResult DefenderUnavailable() =>
        new(false, "Windows Defender no está disponible o está desactivado en este equipo.");

    private static string OnOff(bool on) => on ? "activo" : "inactivo";

    private static async Task<string?> HashOrNullAsync(string? path, CancellationToken ct)
    {
        // Cancellation propagates to the caller. Any other error, including a null path or a file
        // deleted since the scan, yields null.
        try
        {
            await using var fs = File.OpenRead(path!);
            return Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }
}
