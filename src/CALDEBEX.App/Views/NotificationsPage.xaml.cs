/*
 * Shows the notification feed from INotificationFeedService on a page that binds to itself, with
 * every bound property raising PropertyChanged through SetField. On Loaded the page attaches its
 * FeedUpdated handler once, then forces a fetch and marks everything read. Unloaded detaches the
 * handler. A feed update reloads on the UI dispatcher without forcing a fetch or marking items
 * read, and the refresh button forces a fetch but also leaves read state alone. Every snapshot
 * rebuilds the list and recomputes the counters, the last-sync text and the status line.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CALDEBEX.App.Services;
using CALDEBEX.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CALDEBEX.App.Views
{
    /// <summary>
    /// Muestra las novedades publicadas por CALDEBEX y marca el feed remoto como leído.
    /// </summary>
    public partial class NotificationsPage : Page, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved with GetService, so it is null when no implementation is registered. Every path
        /// that uses it checks for null first.
        /// </summary>
        private readonly INotificationFeedService? _notificationFeedService;
        private string _syncStatus = LocalizationService.T("notif.loading");
        private string _lastSyncText = LocalizationService.T("notif.notSynced");
        /// <summary>
        /// Records whether FeedUpdated is attached, so a repeated Loaded (navigating back to the
        /// page) does not attach the handler twice and Unloaded only detaches what was attached.
        /// </summary>
        private bool _isSubscribed;
        private int _totalNotifications;
        private int _unreadNotifications;
        private bool _hasNotifications;
        private bool _showEmptyState;

        public ObservableCollection<SystemNotification> Notifications { get; } = new();

        public NotificationsPage()
        {
            InitializeComponent();
            // The page is its own DataContext, so the XAML bindings read the properties declared
            // below.
            DataContext = this;

            _notificationFeedService = App.ServiceProvider.GetService<INotificationFeedService>();

            Loaded += NotificationsPage_Loaded;
            Unloaded += NotificationsPage_Unloaded;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string SyncStatus
        {
            get => _syncStatus;
            private set => SetField(ref _syncStatus, value);
        }

        public string LastSyncText
        {
            get => _lastSyncText;
            private set => SetField(ref _lastSyncText, value);
        }

        public int TotalNotifications
        {
            get => _totalNotifications;
            private set => SetField(ref _totalNotifications, value);
        }

        public int UnreadNotifications
        {
            get => _unreadNotifications;
            private set => SetField(ref _unreadNotifications, value);
        }

        public bool HasNotifications
        {
            get => _hasNotifications;
            private set => SetField(ref _hasNotifications, value);
        }

        public bool ShowEmptyState
        {
            get => _showEmptyState;
            private set => SetField(ref _showEmptyState, value);
        }

        private async void NotificationsPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_notificationFeedService == null)
            {
                SyncStatus = LocalizationService.T("notif.unavailable");
                ShowEmptyState = true;
                return;
            }

            if (!_isSubscribed)
            {
                _notificationFeedService.FeedUpdated += NotificationFeedService_FeedUpdated;
                _isSubscribed = true;
            }

            // Opening the page is the one path that both forces a fetch and marks the feed as
            // read.
            await LoadNotificationsAsync(forceRefresh: true, markAsReadAfterLoad: true);
        }

        private void NotificationsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_notificationFeedService != null && _isSubscribed)
            {
                _notificationFeedService.FeedUpdated -= NotificationFeedService_FeedUpdated;
                _isSubscribed = false;
            }
        }

        private async void NotificationFeedService_FeedUpdated(object? sender, EventArgs e)
        {
            // Updates that arrive while the page is unloaded are ignored, because it will reload
            // on its next Loaded anyway.
            if (!IsLoaded)
            {
                return;
            }

            // The reload is queued through the Dispatcher so the ObservableCollection and the
            // bound properties change on the UI thread.
            await Dispatcher.InvokeAsync(async () => await LoadNotificationsAsync(forceRefresh: false, markAsReadAfterLoad: false));
        }

        /// <summary>
        /// Sets the syncing status, applies the fetched snapshot, and when asked marks all as read
        /// and applies the snapshot that call returns. On failure it shows the error and shows the
        /// empty state only if nothing was loaded before, so earlier items stay visible.
        /// </summary>
        private async Task LoadNotificationsAsync(bool forceRefresh, bool markAsReadAfterLoad)
        {
            if (_notificationFeedService == null)
            {
                return;
            }

            try
            {
                SyncStatus = LocalizationService.T("notif.syncing");

                var snapshot = await _notificationFeedService.GetSnapshotAsync(forceRefresh);
                ApplySnapshot(snapshot);

                // Skips the mark-as-read call when there is nothing unread to mark.
                if (markAsReadAfterLoad && snapshot.Notifications.Count > 0 && snapshot.UnreadCount > 0)
                {
                    snapshot = await _notificationFeedService.MarkAllAsReadAsync();
                    ApplySnapshot(snapshot);
                }
            }
            catch (Exception ex)
            {
                SyncStatus = LocalizationService.Tf("notif.loadFail", ex.Message);
                ShowEmptyState = Notifications.Count == 0;
            }
        }

        private void ApplySnapshot(NotificationFeedSnapshot snapshot)
        {
            // The collection is cleared and refilled on every update rather than merged.
            Notifications.Clear();

            foreach (var notification in snapshot.Notifications)
            {
                Notifications.Add(notification);
            }

            // Example: 5 notifications with 2 unread and no error give Total 5, Unread 2,
            // HasNotifications true, ShowEmptyState false and the loadedCount status with 5.
            TotalNotifications = snapshot.Notifications.Count;
            UnreadNotifications = snapshot.UnreadCount;
            HasNotifications = snapshot.Notifications.Count > 0;
            ShowEmptyState = snapshot.Notifications.Count == 0;
            // The UTC refresh time is shown in local time, and a null time falls back to the
            // not-synced text.
            LastSyncText = snapshot.LastSuccessfulRefreshUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")
                ?? LocalizationService.T("notif.notSynced");

            if (string.IsNullOrWhiteSpace(snapshot.ErrorMessage))
            {
                SyncStatus = snapshot.Notifications.Count == 0
                    ? LocalizationService.T("notif.noPublished")
                    : LocalizationService.Tf("notif.loadedCount", snapshot.Notifications.Count);
            }
            else
            {
                // With an error and no items, the bare error message becomes the status. With
                // items still present, the error is passed into the lastAvailable text.
                SyncStatus = snapshot.Notifications.Count == 0
                    ? snapshot.ErrorMessage
                    : LocalizationService.Tf("notif.lastAvailable", snapshot.ErrorMessage);
            }
        }

        private async void RefreshNotifications_Click(object sender, RoutedEventArgs e)
        {
            // A manual refresh forces a fetch but does not mark items as read.
            await LoadNotificationsAsync(forceRefresh: true, markAsReadAfterLoad: false);
        }

        private void OpenNotificationUrl_Click(object sender, RoutedEventArgs e)
        {
            // The link comes from the clicked button's Tag, and a missing or blank Tag does
            // nothing.
            if (sender is not Button button || button.Tag is not string url || string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                // UseShellExecute lets the shell open the URL with its default handler. A failure
                // is shown in a warning box instead of propagating.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationService.Tf("msg.linkFail", ex.Message), LocalizationService.T("msg.linkUnavailable"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // PropertyChanged is raised only when Equals reports a real change, and
            // CallerMemberName supplies the calling property's name.
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
