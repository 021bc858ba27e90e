namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Network/system tools Windows exposes nowhere but command lines and native APIs: DNS cache flush,
/// hosts-file inspection, Windows Update history, event-log clearing.
/// </summary>
public interface INetworkToolsService
{
    /// <summary><c>ipconfig /flushdns</c> — clears the resolver's DNS client cache.</summary>
    Task<bool> FlushDnsAsync(CancellationToken cancellationToken = default);

    /// <summary>Reads <c>%windir%\System32\drivers\etc\hosts</c>, flagging entries redirecting browser traffic to non-local hosts (a common adware/phishing indicator).</summary>
    Task<HostsFileReport> InspectHostsFileAsync(CancellationToken cancellationToken = default);

    /// <summary>Recent Windows Update installations via the Windows Update Agent API — <see cref="WindowsUpdatesReport.Checked"/> is false where WUA isn't exposed (rare, but surfaced honestly rather than faked).</summary>
    Task<WindowsUpdatesReport> CheckWindowsUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Clears event logs — one-way, cannot be reversed, so the caller (CommandPreview/UI) must warn about it up front.</summary>
    Task<int> ClearEventLogsAsync(CancellationToken cancellationToken = default);
}
