using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Tools.Windows;

namespace CALDEBEX.Tests;

public class PolicyEngineTests
{
    /// <summary>
    /// Shared by every test, so no call may add to it.
    /// </summary>
    private static readonly Dictionary<string, object> None = new();

    [Fact]
    public async Task Validate_RefusesUnknownTools_AndAsksConfirmationByRisk()
    {
        var engine = new ToolsPolicyEngine(Path.Combine(Scratch.NewFolder("policy"), "actions.log.json"));

        var unknown = await engine.ValidateAsync("format_disk", None);
        Assert.False(unknown.Allowed);
        Assert.NotNull(unknown.Reason);

        // Tool names match regardless of case.
        var low = await engine.ValidateAsync("GET_SYSTEM_HEALTH", None);
        Assert.True(low.Allowed);
        Assert.False(low.RequiresConfirmation);

        var destructive = await engine.ValidateAsync("empty_recycle_bin", None);
        Assert.True(destructive.Allowed);
        Assert.True(destructive.RequiresConfirmation);
        Assert.Equal(ToolRiskLevel.Destructive, destructive.Risk);

        // A Realtime priority raises the tool to High risk and to asking confirmation.
        var realtime = await engine.ValidateAsync("set_process_priority", new Dictionary<string, object> { ["pid"] = 1234L, ["priority"] = "Realtime" });
        Assert.True(realtime.RequiresConfirmation);
        Assert.Equal(ToolRiskLevel.High, realtime.Risk);
    }

    [Fact]
    public async Task Validate_RefusesBadParametersWithReason()
    {
        var engine = new ToolsPolicyEngine(Path.Combine(Scratch.NewFolder("policy"), "actions.log.json"));
        var refused = new (string Tool, Dictionary<string, object> Args)[]
        {
            ("kill_process", new() { ["pid"] = 4L }),
            ("kill_process", None),
            ("organize_folder_by_extension", new() { ["path"] = Path.Combine(PathSafetyGuard.WindowsDirectory, "System32") }),
            ("stop_service", new() { ["name"] = "WinDefend" }),
            ("set_power_plan", new() { ["plan"] = "turbo" }),
        };
        foreach (var (tool, args) in refused)
        {
            var result = await engine.ValidateAsync(tool, args);
            Assert.False(result.Allowed, tool);
            Assert.False(string.IsNullOrWhiteSpace(result.Reason), tool);
        }

        // A pid given as double is accepted like a long.
        Assert.True((await engine.ValidateAsync("kill_process", new Dictionary<string, object> { ["pid"] = 1234.0 })).Allowed);
        Assert.True((await engine.ValidateAsync("list_largest_files", new Dictionary<string, object> { ["path"] = Scratch.NewFolder("big") })).Allowed);
    }

    [Fact]
    public async Task LogAction_ChainsRecords_AndAChangedRecordBreaksTheChain()
    {
        var log = Path.Combine(Scratch.NewFolder("audit"), "actions.log.json");
        var engine = new ToolsPolicyEngine(log);
        await engine.LogActionAsync("kill_process", new Dictionary<string, object> { ["pid"] = 4L }, false);
        await engine.LogActionAsync("flush_dns", None, true);

        var lines = File.ReadAllLines(log);
        Assert.Equal(2, lines.Length);
        Assert.True(ChainHolds(lines));

        // Changing one value inside a record's entry no longer matches its stored hash.
        lines[0] = lines[0].Replace("\"pid\":4", "\"pid\":5");
        Assert.False(ChainHolds(lines));
    }

    [Fact]
    public async Task LogAction_WritesTheRecordEvenWhenTheTokenIsCancelled()
    {
        var log = Path.Combine(Scratch.NewFolder("audit"), "actions.log.json");
        // The record is written even with a cancelled token, so a finished action is never left
        // unlogged.
        await new ToolsPolicyEngine(log).LogActionAsync("flush_dns", None, true, new CancellationToken(canceled: true));

        Assert.Single(File.ReadAllLines(log));
    }

    /// <summary>Recomputes each record's hash from the previous hash and its entry text.</summary>
    private static bool ChainHolds(string[] lines)
    {
        // The first record's prevHash is 64 '0' characters, the length of a hex SHA-256.
        var previous = new string('0', 64);
        foreach (var line in lines)
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // hash = SHA-256 of the previous hex hash followed by the entry's raw JSON text, as
            // uppercase hex. Any change to that text, even spacing, breaks the chain.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(previous + root.GetProperty("entry").GetRawText())));
            if (root.GetProperty("prevHash").GetString() != previous || root.GetProperty("hash").GetString() != hash)
            {
                return false;
            }

            previous = hash;
        }

        return true;
    }
}
