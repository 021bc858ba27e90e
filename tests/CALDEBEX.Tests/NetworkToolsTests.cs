using CALDEBEX.Tools.Windows;

namespace CALDEBEX.Tests;

public class NetworkToolsTests
{
    [Fact]
    public async Task HostsFile_CountsEntriesAndFlagsPublicNamesSentOffTheLocalNetwork()
    {
        // WINDIR is the scratch folder for the whole run (Scratch.cs); only this test writes its hosts file.
        var etc = Path.Combine(Environment.GetEnvironmentVariable("WINDIR")!, "System32", "drivers", "etc");
        Directory.CreateDirectory(etc);
        await File.WriteAllLinesAsync(Path.Combine(etc, "hosts"),
        [
            "# 203.0.113.9 www.example.com (commented out)",
            "",
            "127.0.0.1       localhost",
            "::1             localhost",
            "0.0.0.0         ads.tracker.com      # blocked",
            "192.168.1.20    nas.example.com",
            "8.8.8.8         printer",
            "10.0.0.5        build.corp.local",
            "203.0.113.7     www.mybank.com",
            "  2001:db8::1   login.example.org",
        ]);

        var report = await new NetworkToolsService().InspectHostsFileAsync();

        // 8 = every line that is neither blank nor a comment.
        Assert.Equal(8, report.TotalEntries);
        Assert.Equal(2, report.SuspiciousEntries);
        // Leading whitespace is trimmed from reported lines; inner spacing is kept.
        Assert.Equal(["203.0.113.7     www.mybank.com", "2001:db8::1   login.example.org"], report.SuspiciousLines);
    }
}
