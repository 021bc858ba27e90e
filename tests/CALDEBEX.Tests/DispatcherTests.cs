using System.Security.Cryptography;
using System.Text.Json;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Services;
using CALDEBEX.Optimizer;
using CALDEBEX.Optimizer.Executors;
using CALDEBEX.Tools.Windows;

namespace CALDEBEX.Tests;

public class DispatcherTests
{
    /// <summary>
    /// Fake that records every request and answers each one with the approve and restorePoint flags
    /// fixed at construction.
    /// </summary>
    private sealed class Confirmation(bool approve, bool restorePoint) : IOperationConfirmationService
    {
        public List<(string Operation, ToolRiskLevel Risk)> Calls { get; } = [];

        public Task<ConfirmationResult> RequestConfirmationAsync(string operation, ToolRiskLevel risk, bool requiresAdmin,
            IReadOnlyDictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            Calls.Add((operation, risk));
            return Task.FromResult(new ConfirmationResult(approve, restorePoint));
        }
    }

    /// <summary>
    /// Fake whose Calls records only creations that returned. A throw from the default leaves Calls
    /// unchanged.
    /// </summary>
    private sealed class RestorePoint(Func<string, bool>? onCreate = null) : IRestorePointService
    {
        public List<(string Description, bool Result)> Calls { get; } = [];

        public Task<RestorePointResult> CreateAsync(string description, CancellationToken cancellationToken = default)
        {
            // Without onCreate it fails the way a restore point fails without admin rights.
            var ok = onCreate?.Invoke(description) ?? throw new InvalidOperationException("sin permisos");
            Calls.Add((description, ok));
            return Task.FromResult(new RestorePointResult(ok, "ok"));
        }
    }

    /// <summary>The dispatcher wired as App.xaml.cs wires it, with the audit log in its own scratch folder.</summary>
    internal static (ToolDispatcher Dispatcher, ToolsPolicyEngine Policy, string Log) Build(
        IOperationConfirmationService? confirmation = null, IRestorePointService? restorePoint = null)
    {
        // Each Build gets its own log file, so LogEntries sees only this dispatcher's records.
        var log = Path.Combine(Scratch.NewFolder("audit"), "actions.log.json");
        // Building the Windows-only services runs nothing of Windows; no test calls their tools.
#pragma warning disable CA1416
        var policy = new ToolsPolicyEngine(log);
        var scanner = new ThreatScannerService(new DefenderService());
        var optimizer = new SystemOptimizerService();
        var aiCache = new AICacheCleanerService();
        var processes = new ProcessMonitorService();
        var power = new PowerProfileService();
        var clean = new CleaningCommandExecutor(optimizer, scanner, aiCache, new OptimizationOrchestrator(optimizer, scanner, aiCache));
        var system = new SystemActionsExecutor(new SystemHealthService(), processes, new StartupItemsService(), new ServicesManagerService(),
            restorePoint ?? new RestorePointService(), new NetworkToolsService(), new GamerModeService(processes, power), power);
        var security = new SecurityActionsExecutor(new PortScannerService(), new FirewallService(), new NetworkToolsService(),
            new DefenderService(), scanner);
        // confirmation and restorePoint may both be null here.
        var dispatcher = new ToolDispatcher(policy, clean, system, new FileActionsExecutor(new FileInsightsService()), security,
            confirmation, restorePoint);
#pragma warning restore CA1416
        return (dispatcher, policy, log);
    }

    /// <summary>
    /// Each log line is one JSON object, and only its "entry" is returned. Clone detaches the
    /// element from its JsonDocument so it stays usable. A log file that was never written counts
    /// as no entries.
    /// </summary>
    private static List<JsonElement> LogEntries(string log) =>
        File.Exists(log)
            ? File.ReadAllLines(log).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("entry").Clone()).ToList()
            : [];

    [Fact]
    public async Task CleanTempFiles_EmptiesTheTempFolderAndReportsBytes()
    {
        // On Unix, Path.GetTempPath reads TMPDIR, which Scratch points at the scratch folder. This
        // test therefore empties that folder, not the real temp.
        var temp = Path.GetTempPath();
        Directory.CreateDirectory(Path.Combine(temp, "sub"));
        File.WriteAllBytes(Path.Combine(temp, "a.tmp"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(temp, "sub", "b.tmp"), new byte[500]);

        var result = await Build().Dispatcher.DispatchAsync("clean_temp_files", new Dictionary<string, object?>());

        Assert.True(result.Success, result.Message);
        // The 1500 is 1000 + 500. The check is a lower bound because files other tests left in the
        // same temp folder may be freed too.
        Assert.True(result.BytesFreed >= 1500, result.Message);
        Assert.False(File.Exists(Path.Combine(temp, "a.tmp")));
        Assert.False(File.Exists(Path.Combine(temp, "sub", "b.tmp")));
    }

    [Fact]
    public async Task FileTools_AnswerOnAFolder()
    {
        var folder = Scratch.NewFolder("files");
        // Random content makes a.bin and copy.bin the only identical pair. note.txt is 4 bytes.
        var content = RandomNumberGenerator.GetBytes(3000);
        File.WriteAllBytes(Path.Combine(folder, "a.bin"), content);
        File.WriteAllBytes(Path.Combine(folder, "copy.bin"), content);
        File.WriteAllText(Path.Combine(folder, "note.txt"), "hola");
        var dispatcher = Build().Dispatcher;

        var hash = await dispatcher.DispatchAsync("hash_file", new Dictionary<string, object?> { ["path"] = Path.Combine(folder, "a.bin") });
        Assert.Equal(Convert.ToHexString(SHA256.HashData(content)), hash.Data);

        // With top = 2, the two 3000-byte files must outrank the 4-byte note.
        var largest = await dispatcher.DispatchAsync("list_largest_files", new Dictionary<string, object?> { ["path"] = folder, ["top"] = 2L });
        var files = Assert.IsAssignableFrom<IReadOnlyList<FileSizeInfo>>(largest.Data);
        Assert.Equal(2, files.Count);
        Assert.All(files, f => Assert.Equal(3000, f.SizeBytes));

        var duplicates = await dispatcher.DispatchAsync("find_duplicate_files", new Dictionary<string, object?> { ["path"] = folder });
        // BytesFreed is the space the second copy takes: one 3000 bytes, not both.
        Assert.Equal(3000, duplicates.BytesFreed);
        var group = Assert.Single(Assert.IsAssignableFrom<IReadOnlyList<DuplicateGroup>>(duplicates.Data));
        Assert.Equal(["a.bin", "copy.bin"], group.Files.Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ReadOnlyFileTool_AnswersUnderWindir_ButSafeDeleteThereIsRefused()
    {
        // The random suffix keeps repeated runs from colliding on the same folder.
        var folder = Path.Combine(PathSafetyGuard.WindowsDirectory, "Logs-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "setup.log");
        File.WriteAllText(file, "log");
        var dispatcher = Build().Dispatcher;

        var hash = await dispatcher.DispatchAsync("hash_file", new Dictionary<string, object?> { ["path"] = file });
        // Reading under the protected folder is allowed; only the delete below must be refused.
        Assert.Equal(Convert.ToHexString(SHA256.HashData("log"u8)), hash.Data);

        var deleted = await dispatcher.DispatchAsync("safe_delete_file", new Dictionary<string, object?> { ["path"] = file });
        Assert.False(deleted.Success);
        Assert.Contains("protegida", deleted.Message);
    }

    [Fact]
    public async Task ScanPathThreats_FlagsKeygenExecutableWithItsHash()
    {
        var folder = Scratch.NewFolder("threats");
        // keygen.txt shares the name but must not be flagged, so the single result has to be the
        // .exe.
        File.WriteAllText(Path.Combine(folder, "Office-KeyGen.exe"), "MZ fake");
        File.WriteAllText(Path.Combine(folder, "keygen.txt"), "just text");

        var result = await Build().Dispatcher.DispatchAsync("scan_path_threats", new Dictionary<string, object?> { ["path"] = folder });

        Assert.True(result.Success, result.Message);
        var threat = Assert.Single(Assert.IsAssignableFrom<IReadOnlyList<SecurityActionsExecutor.ThreatWithHash>>(result.Data));
        Assert.Equal("Office-KeyGen.exe", Path.GetFileName(threat.Threat.Path));
        Assert.Equal(Convert.ToHexString(SHA256.HashData("MZ fake"u8)), threat.Sha256);
        Assert.Contains(threat.Sha256!, result.Message);
    }

    [Fact]
    public void EveryRegisteredTool_HasACatalogEntry()
    {
        var (dispatcher, policy, _) = Build();
        var names = dispatcher.GetToolDescriptors().Select(d => d.Name).ToList();

        // Adding or removing a tool means changing this count and adding its catalog entry.
        Assert.Equal(49, names.Count);
        Assert.All(names, n => Assert.True(policy.GetCatalog().ContainsKey(n), n));
    }

    [Fact]
    public async Task UnknownAndRefusedTools_FailWithoutRunning_AndOnlyTheRefusalIsLogged()
    {
        var confirmation = new Confirmation(true, false);
        var (dispatcher, _, log) = Build(confirmation);

        // An unknown tool fails before anything is written to the audit log.
        var unknown = await dispatcher.DispatchAsync("format_disk", new Dictionary<string, object?>());
        Assert.False(unknown.Success);
        Assert.Empty(LogEntries(log));

        // A path in the Windows folder is refused by policy before the handler could say it is missing.
        var refused = await dispatcher.DispatchAsync("quarantine_file",
            new Dictionary<string, object?> { ["path"] = Path.Combine(PathSafetyGuard.WindowsDirectory, "x.exe") });
        Assert.False(refused.Success);
        Assert.Contains("protegida", refused.Message);
        // Policy refuses before confirmation is ever asked.
        Assert.Empty(confirmation.Calls);
        var entry = Assert.Single(LogEntries(log));
        Assert.Equal("quarantine_file", entry.GetProperty("operation").GetString());
        Assert.False(entry.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task DeclinedConfirmation_StopsTheHandler()
    {
        var file = Path.Combine(Scratch.NewFolder("decline"), "suspect.exe");
        File.WriteAllText(file, "x");
        // The user declines but asks for a restore point. No restore point may be taken for a
        // declined operation.
        var confirmation = new Confirmation(false, true);
        var restorePoint = new RestorePoint(_ => true);
        var (dispatcher, _, log) = Build(confirmation, restorePoint);

        var result = await dispatcher.DispatchAsync("quarantine_file", new Dictionary<string, object?> { ["path"] = file });

        Assert.False(result.Success);
        // quarantine_file asks for confirmation at High risk.
        Assert.Equal([("quarantine_file", ToolRiskLevel.High)], confirmation.Calls);
        Assert.Empty(restorePoint.Calls);
        Assert.True(File.Exists(file));
        // The declined attempt is still logged, as a failure.
        Assert.False(Assert.Single(LogEntries(log)).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task RequestedRestorePoint_IsCreatedBeforeTheHandlerRuns()
    {
        var file = Path.Combine(Scratch.NewFolder("restore"), "suspect.exe");
        File.WriteAllText(file, "x");
        // The restore point reports whether the file was still in place when it was taken.
        var restorePoint = new RestorePoint(_ => File.Exists(file));
        var (dispatcher, _, log) = Build(new Confirmation(true, true), restorePoint);

        var result = await dispatcher.DispatchAsync("quarantine_file", new Dictionary<string, object?> { ["path"] = file });

        Assert.True(result.Success, result.Message);
        // The description is "CALDEBEX: antes de " plus the tool name. true proves the point was
        // taken while the file was still there, before the handler moved it.
        Assert.Equal([("CALDEBEX: antes de quarantine_file", true)], restorePoint.Calls);
        Assert.False(File.Exists(file));
        Assert.True(Assert.Single(LogEntries(log)).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task ThrowingHandler_ComesBackFailedAndIsLoggedOnce()
    {
        // create_restore_point's handler calls the restore point service, which throws here.
        var (dispatcher, _, log) = Build(restorePoint: new RestorePoint());

        var result = await dispatcher.DispatchAsync("create_restore_point", new Dictionary<string, object?>());

        Assert.False(result.Success);
        // The message is "Error ejecutando <tool>: " followed by the exception's message.
        Assert.Equal("Error ejecutando create_restore_point: sin permisos", result.Message);
        // Exactly one record, even though the handler threw.
        var entry = Assert.Single(LogEntries(log));
        Assert.False(entry.GetProperty("success").GetBoolean());
    }
}
