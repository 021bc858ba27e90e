using CALDEBEX.Core.Models;
using CALDEBEX.Security;

namespace CALDEBEX.Tests;

public class StoreTests
{
    private sealed record Sample(string Name, int Count);

    [Fact]
    public async Task ConfigRepository_SavesLoadsAndKeepsKeysInsideItsFolder()
    {
        var folder = Scratch.NewFolder("config");
        var repository = new JsonConfigRepository(folder);

        await repository.SaveAsync("config", new AppConfig { DarkMode = true, Language = "en" });
        var loaded = await repository.LoadAsync<AppConfig>("config");
        Assert.True(loaded!.DarkMode);
        Assert.Equal("en", loaded.Language);

        Assert.Null(await repository.LoadAsync<AppConfig>("missing"));

        // A key with ".." still lands inside the folder. The 2 files are "config" and this key.
        await repository.SaveAsync("../../escape/x", new Sample("a", 1));
        Assert.Equal(new Sample("a", 1), await repository.LoadAsync<Sample>("../../escape/x"));
        Assert.False(Directory.Exists(Path.Combine(folder, "..", "..", "escape")));
        Assert.Equal(2, Directory.GetFiles(folder, "*.json").Length);
    }

    [Fact]
    public async Task UsageLog_ReplacesBySameIdAndKeepsNewestTwoHundred()
    {
        var store = new JsonAIUsageLogStore(new JsonConfigRepository(Scratch.NewFolder("usage")));
        var entry = new AIUsageLogEntry { UserPrompt = "hola", RequestedAtUtc = DateTime.UtcNow.AddDays(-1) };
        await store.SaveEntryAsync(entry);
        // Saving with the same Id replaces the earlier record instead of adding one.
        entry.Status = "Completada";
        await store.SaveEntryAsync(entry);

        var one = await store.GetEntriesAsync(0);
        Assert.Single(one);
        Assert.Equal("Completada", one[0].Status);

        var start = DateTime.UtcNow.AddHours(-1);
        for (var i = 0; i < 205; i++)
        {
            await store.SaveEntryAsync(new AIUsageLogEntry { UserPrompt = $"p{i}", RequestedAtUtc = start.AddSeconds(i) });
        }

        // 206 entries saved, newest 200 kept by RequestedAtUtc. p204 is first and p5 last; the
        // day-old entry and p0–p4 are dropped.
        var all = await store.GetEntriesAsync(1000);
        Assert.Equal(200, all.Count);
        Assert.Equal("p204", all[0].UserPrompt);
        Assert.Equal("p5", all[^1].UserPrompt);
        Assert.DoesNotContain(all, e => e.Id == entry.Id);
    }
}
