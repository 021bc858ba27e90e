using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.Json;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Tools.Windows;

/// <summary>
/// Microsoft Defender through its PowerShell module (Defender): Get-MpComputerStatus, Start-MpScan,
/// Get-MpThreatDetection and Update-MpSignature.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DefenderService : IDefenderService
{
    /// <summary>
    /// The update time is converted to UTC in round-trip ("o") form so parsing does not depend on
    /// the machine's culture.
    /// </summary>
    private const string StatusScript =
        "Get-MpComputerStatus | Select-Object AntivirusEnabled, RealTimeProtectionEnabled, AntispywareEnabled, " +
        "AntivirusSignatureVersion, AMEngineVersion, IsTamperProtected, " +
        "@{ n = 'SignatureUpdatedUtc'; e = { $_.AntivirusSignatureLastUpdated.ToUniversalTime().ToString('o') } } | ConvertTo-Json";

    /// <summary>Defender is available when its service (WinDefend) exists and is running.</summary>
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var service = new ServiceController("WinDefend");
            return Task.FromResult(service.Status == ServiceControllerStatus.Running);
        }
        catch (InvalidOperationException)
        {
            // The service is not installed.
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Throws when PowerShell fails or prints nothing. Missing or non-boolean flags read as false,
    /// and missing text fields read as "".
    /// </summary>
    public async Task<DefenderStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var (exitCode, output) = await ProcessRunner.RunPowerShellAsync(StatusScript, cancellationToken);
        if (exitCode != 0 || string.IsNullOrWhiteSpace(output))
            throw new InvalidOperationException("Get-MpComputerStatus no respondió; Defender puede estar desactivado o ausente.");

        var json = JsonDocument.Parse(output).RootElement;
        bool Flag(string name) => json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        string Text(string name) => json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

        // A missing or unparseable timestamp becomes null instead of failing the status call.
        DateTime? updated = DateTime.TryParse(Text("SignatureUpdatedUtc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var u) ? u : null;
        return new DefenderStatus(
            Flag("AntivirusEnabled"), Flag("RealTimeProtectionEnabled"), Flag("AntispywareEnabled"),
            Text("AntivirusSignatureVersion"), updated, Text("AMEngineVersion"), Flag("IsTamperProtected"));
    }

    public Task<DefenderScanResult> RunQuickScanAsync(CancellationToken cancellationToken = default) =>
        ScanAsync("-ScanType QuickScan", "rápido", cancellationToken);

    public Task<DefenderScanResult> RunFullScanAsync(CancellationToken cancellationToken = default) =>
        ScanAsync("-ScanType FullScan", "completo", cancellationToken);

    /// <summary>The path must be an existing file or folder outside the protected system locations.</summary>
    public Task<DefenderScanResult> RunCustomScanAsync(string path, CancellationToken cancellationToken = default)
    {
        if (PathSafetyGuard.IsProtected(path) || (!File.Exists(path) && !Directory.Exists(path)))
            return Task.FromResult(new DefenderScanResult(false, $"Ruta no válida o protegida: {path}", 0));

        // The full path goes inside single quotes so spaces and $ in it are passed literally.
        return ScanAsync($"-ScanType CustomScan -ScanPath '{EscapeSingleQuoted(Path.GetFullPath(path))}'", "personalizado", cancellationToken);
    }

    public async Task<bool> UpdateSignaturesAsync(CancellationToken cancellationToken = default)
    {
        var (exitCode, _) = await ProcessRunner.RunPowerShellAsync("Update-MpSignature", cancellationToken);
        return exitCode == 0;
    }

    /// <summary>
    /// Runs Start-MpScan (which returns when the scan ends) and counts the detections made since it
    /// started. Cancelling kills the PowerShell process that waits for the scan.
    /// </summary>
    private static async Task<DefenderScanResult> ScanAsync(string scanArguments, string kind, CancellationToken cancellationToken)
    {
        // The start time is taken before the scan, so only detections from this run are counted.
        // @() makes .Count work for zero, one or many results.
        var script = "$start = Get-Date; Start-MpScan " + scanArguments + "; " +
                     "@(Get-MpThreatDetection | Where-Object { $_.InitialDetectionTime -ge $start }).Count";
        var (exitCode, output) = await ProcessRunner.RunPowerShellAsync(script, cancellationToken);
        if (exitCode != 0)
            return new DefenderScanResult(false, $"El escaneo {kind} de Defender no se completó.", 0);

        // Only the last output line is parsed, so earlier text from Start-MpScan is ignored. For
        // example, "aviso\r\n2" gives 2; a non-numeric last line gives 0.
        var threats = int.TryParse(output.Trim().Split('\n').LastOrDefault()?.Trim(), out var n) ? n : 0;
        return new DefenderScanResult(true, $"Escaneo {kind} completado: {threats} amenaza(s) detectada(s).", threats);
    }

    // PowerShell closes a single-quoted string on ' and on the typographic quotes ‘ ’ ‚ ‛; each is doubled.
    private static string EscapeSingleQuoted(string value) =>
        string.Concat(value.Select(c => c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B' ? $"{c}{c}" : c.ToString()));
}
