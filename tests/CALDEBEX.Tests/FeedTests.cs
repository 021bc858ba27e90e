using CALDEBEX.App.Services;
using CALDEBEX.Security;
using CALDEBEX.Stubs;

namespace CALDEBEX.Tests;

/// <summary>
/// NotificationFeedService and AdvertisingService (compiled in from the App) against the stand-in
/// serving stubs/web. The URLs go in through the services' internal constructors; the public ones
/// read CALDEBEX_FEED_URL / CALDEBEX_ADS_URL, which no test sets.
/// </summary>
public class FeedTests
{
    [Fact]
    public async Task Feed_ListsHighPriorityFirstUnread_AndMarkAllReadIsKept()
    {
        using var server = StandInServer.Start();
        var folder = Scratch.NewFolder("feed");
        // The constructor takes a list of feed URLs; here there is one.
        string[] feedUrl = [server.BaseUrl + "novedades/listado.php"];

        var feed = new NotificationFeedService(new JsonConfigRepository(folder), feedUrl);
        var snapshot = await feed.GetSnapshotAsync();
        Assert.Null(snapshot.ErrorMessage);
        // Notifications come back ordered high, normal, low, and all three start unread.
        Assert.Equal(["high", "normal", "low"], snapshot.Notifications.Select(n => n.PriorityNormalized));
        Assert.Equal(3, snapshot.UnreadCount);

        // MarkAllAsReadAsync returns the updated snapshot.
        Assert.Equal(0, (await feed.MarkAllAsReadAsync()).UnreadCount);

        // A new service over the same folder still sees everything read, so the read state lives
        // in the repository, not in memory.
        var reopened = await new NotificationFeedService(new JsonConfigRepository(folder), feedUrl).GetSnapshotAsync();
        Assert.Equal(3, reopened.Notifications.Count);
        Assert.Equal(0, reopened.UnreadCount);
    }

    [Fact]
    public async Task Feed_Unreachable_KeepsLastListAndSetsError()
    {
        // No using here, because the server is disposed partway through to make the feed
        // unreachable.
        var server = StandInServer.Start();
        var feed = new NotificationFeedService(new JsonConfigRepository(Scratch.NewFolder("feed")), [server.BaseUrl + "novedades/listado.php"]);
        Assert.Equal(3, (await feed.GetSnapshotAsync()).Notifications.Count);

        server.Dispose();
        // forceRefresh fetches again. On failure the last list is kept and only ErrorMessage is
        // set.
        var snapshot = await feed.GetSnapshotAsync(forceRefresh: true);
        Assert.Equal(3, snapshot.Notifications.Count);
        Assert.False(string.IsNullOrWhiteSpace(snapshot.ErrorMessage));
    }

    [Fact]
    public async Task Feed_FailedLoad_IsNotFetchedAgainByAHandlerThatReadsTheSnapshot()
    {
        var server = StandInServer.Start();
        // The server is disposed before any fetch, so the very first load fails.
        server.Dispose();
        var feed = new NotificationFeedService(new JsonConfigRepository(Scratch.NewFolder("feed")), [server.BaseUrl + "novedades/listado.php"]);
        var updates = 0;
        Task? reread = null;
        // As MainWindow does: every FeedUpdated reads the snapshot again, without forcing a refresh.
        feed.FeedUpdated += (_, _) =>
        {
            // Only the first update reads again. If that read fetched and raised FeedUpdated a
            // second time, updates would reach 2.
            if (++updates == 1)
            {
                reread = feed.GetSnapshotAsync();
            }
        };

        Assert.False(string.IsNullOrWhiteSpace((await feed.GetSnapshotAsync()).ErrorMessage));
        // Awaiting the re-read ensures any second FeedUpdated it raises is counted before the
        // assert.
        await reread!;
        Assert.Equal(1, updates);
    }

    [Fact]
    public async Task Advertising_ReturnsBannerAndLink_NullWhenInactiveOrMissing()
    {
        using var server = StandInServer.Start();

        var content = await new AdvertisingService(server.BaseUrl + "publicidad/manifest.json").GetAdvertisingAsync();
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, content!.ImageBytes[..4]);
        Assert.StartsWith("https://cyritor.com/", content.Link);

        // An inactive manifest and a missing one both give null rather than an exception.
        Assert.Null(await new AdvertisingService(server.BaseUrl + "publicidad/inactive.json").GetAdvertisingAsync());
        Assert.Null(await new AdvertisingService(server.BaseUrl + "publicidad/missing.json").GetAdvertisingAsync());
    }
}
