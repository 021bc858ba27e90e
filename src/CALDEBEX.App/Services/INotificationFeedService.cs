using CALDEBEX.Core.Models;

namespace CALDEBEX.App.Services;

/// <summary>
/// The news feed as the main window's badge and the Notifications page read it.
/// </summary>
public interface INotificationFeedService
{
    /// <summary>Raised after every refresh attempt and after a mark-as-read that changed something.</summary>
    event EventHandler? FeedUpdated;

    Task<NotificationFeedSnapshot> GetSnapshotAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);

    Task<NotificationFeedSnapshot> MarkAllAsReadAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The list as last fetched, its unread count, when it last loaded and the error of the latest
/// failed attempt (null after a success).
/// </summary>
public sealed record NotificationFeedSnapshot(
    IReadOnlyList<SystemNotification> Notifications,
    int UnreadCount,
    DateTimeOffset? LastSuccessfulRefreshUtc,
    string? ErrorMessage);
