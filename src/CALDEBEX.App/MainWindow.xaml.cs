/*
 * The main window hosts a Frame whose pages load from a relative XAML URI built from a sidebar
 * button's Tag. It keeps the sidebar highlight, header text, language buttons and theme icon in
 * step with the current page, language and theme. The constructor resolves an optional
 * notification feed service and an optional advertising service, then wires a timer and the
 * language event. Window_Loaded shows the window, navigates to Home once, starts the five-minute
 * badge refresh and fetches remote banner content. Handlers share _currentPageName,
 * _currentNavButton and _isDarkTheme to re-apply visuals, and OnClosed stops the timer and
 * detaches the constructor's event subscriptions.
 */
using CALDEBEX.App.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace CALDEBEX.App;

/// <summary>
/// Contenedor principal de la aplicación WPF. Maneja la navegación por Frame, la navegación
/// del Sidebar y los alternadores de tema claro/oscuro y de idioma.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Fallback target for the sidebar banner click, used until remote content supplies a link that
    /// passes the http/https check in ApplyAdvertising.
    /// </summary>
    private const string DefaultAdvertisingUrl = "https://cyritor.com/?utm_source=caldebex";

    /// <summary>
    /// Sidebar button currently drawn as active; it starts as BtnHome and becomes null while the
    /// Notifications page is shown, because that page is opened from a button outside the sidebar
    /// list.
    /// </summary>
    private Button? _currentNavButton;
    /// <summary>
    /// Current theme flag: ApplyInitialTheme sets it, ThemeToggle_Click flips it, and
    /// SaveThemePreference persists it.
    /// </summary>
    private bool _isDarkTheme;
    private bool _homePageLoaded;
    /// <summary>
    /// Last page name passed to NavigateToPage, assigned before the navigation attempt, so it
    /// changes even when Navigate throws; the language handlers use it to rebuild the header.
    /// </summary>
    private string _currentPageName = "Home";
    private string _advertisingUrl = DefaultAdvertisingUrl;
    /// <summary>
    /// Both services may be null when they are not registered, and every use below checks for null
    /// first.
    /// </summary>
    private readonly INotificationFeedService? _notificationFeedService;
    private readonly IAdvertisingService? _advertisingService;
    private readonly System.Windows.Threading.DispatcherTimer _notificationRefreshTimer;

    public MainWindow()
    {
        StartupDiagnostics.Log("MainWindow constructor begin");
        InitializeComponent();
        _currentNavButton = BtnHome;
        // GetService returns null instead of throwing for an unregistered service, so the window
        // still works without a notification feed.
        _notificationFeedService = App.ServiceProvider.GetService<CALDEBEX.App.Services.INotificationFeedService>();
        if (_notificationFeedService is not null)
        {
            _notificationFeedService.FeedUpdated += NotificationFeedService_FeedUpdated;
        }

        _advertisingService = App.ServiceProvider.GetService<CALDEBEX.App.Services.IAdvertisingService>();

        // DispatcherTimer ticks on the UI thread; it is created here but only started in
        // Window_Loaded, and only when a feed service exists.
        _notificationRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(5)
        };
        _notificationRefreshTimer.Tick += NotificationRefreshTimer_Tick;
        // LanguageChanged is a static event, so this subscription must be removed in OnClosed or
        // the static event keeps a reference to the closed window.
        LocalizationService.LanguageChanged += OnLocalizationLanguageChanged;
        StartupDiagnostics.Log("MainWindow constructor end");
    }

    /// <summary>Re-aplica el texto del header y el idioma activo al cambiar de idioma.</summary>
    private void OnLocalizationLanguageChanged(object? sender, EventArgs e)
    {
        try
        {
            // Invoke marshals to the UI thread in case the event is raised elsewhere; any
            // exception is swallowed so a failed header refresh never escapes the event.
            Dispatcher.Invoke(() =>
            {
                ApplyPageHeader(_currentPageName);
                HighlightActiveLanguage();
            });
        }
        catch
        {
            // Ignorado: el header se reaplicará en el próximo cambio.
        }
    }

    /// <summary>Aplica el tema inicial guardado.</summary>
    public void ApplyInitialTheme(bool isDark)
    {
        // The flag is stored before applying the theme so the first ThemeToggle_Click flips from
        // the saved value rather than from the default false.
        _isDarkTheme = isDark;
        ApplyTheme(isDark);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        StartupDiagnostics.Log("MainWindow loaded");
        // The window is forced visible and to the front before the opacity fade starts.
        EnsureWindowIsVisible();
        // Animación de entrada suave
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, fadeIn);

        HighlightActiveLanguage();

        // Loaded can fire more than once, for example when the window is re-shown; the flag keeps
        // the Home navigation and its sidebar highlight from running again and resetting the
        // current page.
        if (!_homePageLoaded)
        {
            _homePageLoaded = true;
            SetActiveNavigationButton(BtnHome);
            NavigateToPage("Home");
            StartupDiagnostics.Log("Initial home page navigation completed");
        }

        // The timer starts first, then a forced refresh fills the badge immediately instead of
        // waiting for the first five-minute tick.
        if (_notificationFeedService is not null)
        {
            _notificationRefreshTimer.Start();
            await RefreshNotificationsAsync(forceRefresh: true);
        }

        // Banner loading runs after the notification refresh completes, because both are awaited
        // in sequence.
        await LoadRemoteAdvertisingAsync();
    }

    /// <summary>Consulta el manifiesto de publicidad y, si trae una pieza
    /// activa, actualiza el banner local. Si la red o el manifiesto fallan, se conserva
    /// el banner local.</summary>
    private async System.Threading.Tasks.Task LoadRemoteAdvertisingAsync()
    {
        // Without an advertising service, the banner defined in XAML stays unchanged.
        if (_advertisingService is null)
        {
            return;
        }

        try
        {
            AdvertisingContent? content = await _advertisingService.GetAdvertisingAsync();
            // A null result means the manifest could not be obtained; the local banner and the
            // current link are kept.
            if (content is null)
            {
                StartupDiagnostics.Log("Advertising manifest unavailable; keeping local banner.");
                return;
            }

            ApplyAdvertising(content);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Advertising refresh failed; keeping local banner.", ex);
        }
    }

    /// <summary>Aplica un <see cref="AdvertisingContent"/> al banner real del Sidebar
    /// (<see cref="SidebarAdvertisingButton"/>): imagen y destino del clic.</summary>
    private void ApplyAdvertising(AdvertisingContent content)
    {
        try
        {
            // ApplyTemplate instancia el template del botón; FindName recupera el brush
            // nombrado dentro de ese template (x:Name="SidebarAdvertisingBrush").
            SidebarAdvertisingButton.ApplyTemplate();
            // If the template has no ImageBrush with that name, the image step is skipped but the
            // link is still considered.
            if (SidebarAdvertisingButton.Template?.FindName("SidebarAdvertisingBrush", SidebarAdvertisingButton) is ImageBrush imageBrush)
            {
                // An exception from decoding the bytes jumps to the catch below, so a bad image
                // also leaves the previous link in place.
                var bitmap = new BitmapImage();
                using (var stream = new MemoryStream(content.ImageBytes))
                {
                    bitmap.BeginInit();
                    // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream
                    // when the using block ends does not break the bitmap.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                }
                // Freezing makes the bitmap immutable so the brush can use it without further
                // change tracking.
                bitmap.Freeze();
                imageBrush.ImageSource = bitmap;
            }

            // Only absolute http or https links replace the target; a relative path or a non-web
            // scheme leaves _advertisingUrl as it was.
            if (!string.IsNullOrWhiteSpace(content.Link)
                && Uri.TryCreate(content.Link, UriKind.Absolute, out var linkUri)
                && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
            {
                _advertisingUrl = content.Link;
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Failed to apply remote advertising content.", ex);
        }
    }

    private void EnsureWindowIsVisible()
    {
        StartupDiagnostics.Log("EnsureWindowIsVisible invoked");
        // Restores a minimized or hidden window and gives it focus.
        ShowInTaskbar = true;

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Visibility = Visibility.Visible;
        Activate();
        Focus();
        // Setting Topmost on and then off raises the window to the front of the z-order without
        // leaving it always on top.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>Navegación al hacer clic en un botón del Sidebar.</summary>
    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the page name; a missing Tag falls back to Home. For example,
        // Tag "Clean" leads to "Views/CleanPage.xaml".
        if (sender is Button btn)
        {
            SetActiveNavigationButton(btn);
            string pageName = btn.Tag?.ToString() ?? "Home";
            NavigateToPage(pageName);
        }
    }

    /// <summary>Actualiza la apariencia visual del botón del Sidebar en activo o inactivo.</summary>
    private void SetActiveNavigationButton(Button? button)
    {
        // The old button is reset only when it differs from the new one, so clicking the active
        // button keeps it highlighted and replays its bounce.
        if (_currentNavButton is not null && _currentNavButton != button)
        {
            UpdateNavButtonStyle(_currentNavButton, isActive: false);
        }

        if (button is not null)
        {
            UpdateNavButtonStyle(button, isActive: true);
        }

        _currentNavButton = button;
    }

    /// <summary>
    /// Paints a sidebar button as active (accent background, white text, short bounce) or inactive
    /// (transparent, primary text color). FindResource throws if either brush resource is missing.
    /// </summary>
    private void UpdateNavButtonStyle(Button btn, bool isActive)
    {
        if (isActive)
        {
            btn.Background = (SolidColorBrush)FindResource("AccentBrush");
            btn.Foreground = Brushes.White;

            // Animación sutil en el botón activo
            var scaleTransform = new ScaleTransform(1.0, 1.0);
            btn.RenderTransform = scaleTransform;
            btn.RenderTransformOrigin = new Point(0.5, 0.5);

            // AutoReverse makes the scale go from 1.0 to 1.02 and back, about 300 ms in total; a
            // fresh ScaleTransform replaces any earlier one on each activation.
            var bounce = new DoubleAnimation(1.0, 1.02, TimeSpan.FromMilliseconds(150)) { AutoReverse = true };
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
        }
        else
        {
            btn.Background = Brushes.Transparent;
            btn.Foreground = (SolidColorBrush)FindResource("PrimaryTextBrush");
        }

        // Colorear el ícono SVG asociado al botón
        if (btn.Content is Grid grid && grid.Children.Count > 0)
        {
            if (grid.Children[0] is System.Windows.Shapes.Path path)
            {
                path.Fill = isActive ? Brushes.White : (SolidColorBrush)FindResource("PrimaryTextBrush");
            }
            else if (grid.Children[0] is Border iconBorder && iconBorder.Child is System.Windows.Shapes.Path iconPath)
            {
                iconPath.Fill = isActive ? Brushes.White : (SolidColorBrush)FindResource("PrimaryTextBrush");
            }
        }
    }

    /// <summary>Cambia la vista actual en el Frame de navegación.</summary>
    private void NavigateToPage(string pageName)
    {
        // Pages follow the convention Views/{name}Page.xaml, resolved relative to the application.
        string pageUri = $"Views/{pageName}Page.xaml";
        _currentPageName = pageName;
        try
        {
            StartupDiagnostics.Log($"Navigating to page: {pageName}");
            MainFrame.Navigate(new Uri(pageUri, UriKind.Relative));
            // The header is updated only after Navigate returns; if Navigate throws, the header
            // keeps the previous page's text while _currentPageName already holds the new name.
            ApplyPageHeader(pageName);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log($"Navigation failed for page: {pageName}", ex);
            MessageBox.Show(
                LocalizationService.Tf("msg.navFail", ex.Message),
                LocalizationService.T("msg.error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>Actualiza título y subtítulo del header para la página activa.</summary>
    private void ApplyPageHeader(string pageName)
    {
        // Maps each known page name to its localized title and subtitle keys; any unknown name
        // falls back to the default pair.
        var (titleKey, subtitleKey) = pageName switch
        {
            "Home"          => ("header.home.title", "header.home.subtitle"),
            "Optimize"      => ("header.optimize.title", "header.optimize.subtitle"),
            "Antivirus"     => ("header.antivirus.title", "header.antivirus.subtitle"),
            "Clean"         => ("header.clean.title", "header.clean.subtitle"),
            "ChatAI"        => ("header.chat.title", "header.chat.subtitle"),
            "Notifications" => ("header.notifications.title", "header.notifications.subtitle"),
            "Manual"        => ("header.manual.title", "header.manual.subtitle"),
            "Settings"      => ("header.settings.title", "header.settings.subtitle"),
            _               => ("header.default.title", "header.default.subtitle")
        };

        // Referencia dinámica por clave de recurso; el texto se actualiza en vivo al cambiar de idioma.
        PageTitle.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "L_" + titleKey);
        // Keys get the "L_" prefix, so "Clean" binds to "L_header.clean.title"; as a resource
        // reference, the text follows a language dictionary swap without further code.
        PageSubtitle.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "L_" + subtitleKey);
    }

    /// <summary>Vuelve a aplicar el idioma actual (header y botones de idioma) tras cambiarlo.</summary>
    public void RefreshLanguageUi()
    {
        // Public entry point doing the same refresh as the LanguageChanged handler.
        ApplyPageHeader(_currentPageName);
        HighlightActiveLanguage();
    }

    private async void LangButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string lang)
        {
            // After the language change completes, the header and language buttons are re-applied
            // for the current page.
            await LocalizationService.SetLanguageAsync(lang);
            // Refrescar header tras cambio de idioma.
            ApplyPageHeader(_currentPageName);
            HighlightActiveLanguage();
        }
    }

    private void HighlightActiveLanguage()
    {
        // Only es, en and zh have buttons; any other language code leaves all three drawn
        // inactive.
        string lang = LocalizationService.CurrentLanguage;
        MarkLangButton(LangEsButton, lang == "es");
        MarkLangButton(LangEnButton, lang == "en");
        MarkLangButton(LangZhButton, lang == "zh");
    }

    private void MarkLangButton(Button? button, bool active)
    {
        // A null button is ignored, so a missing language button does not stop the others from
        // updating.
        if (button is null) return;
        if (active)
        {
            button.Background = (SolidColorBrush)FindResource("AccentBrush");
            if (button.Content is System.Windows.Controls.TextBlock tb)
            {
                tb.Foreground = Brushes.White;
            }
        }
        else
        {
            button.Background = Brushes.Transparent;
            if (button.Content is System.Windows.Controls.TextBlock tb)
            {
                tb.Foreground = (SolidColorBrush)FindResource("PrimaryTextBrush");
            }
        }
    }

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Toggle, apply, then persist; the visual change happens even if saving later fails.
        _isDarkTheme = !_isDarkTheme;
        ApplyTheme(_isDarkTheme);

        // Guardar preferencia
        SaveThemePreference();
    }

    private void ApplyTheme(bool isDark)
    {
        // SwitchTheme is called only when the running application is this App type; the icon and
        // button colors are refreshed either way.
        if (Application.Current is App app)
        {
            app.SwitchTheme(isDark);
        }

        // Actualizar ícono del botón de tema
        UpdateThemeIcon(isDark);

        // Refrescar colores de botones inactivos al cambiar tema
        RefreshNavigationTheme();
    }

    /// <summary>Guarda la preferencia de tema en la configuración persistente.</summary>
    private async void SaveThemePreference()
    {
        try
        {
            var configRepo = App.ServiceProvider.GetService<CALDEBEX.Core.Contracts.IConfigRepository>();
            if (configRepo is not null)
            {
                // Load-modify-save keeps the other stored settings; when nothing is stored yet, a
                // new AppConfig supplies defaults before DarkMode is written.
                var config = await configRepo.LoadAsync<CALDEBEX.Core.Models.AppConfig>("config") 
                           ?? new CALDEBEX.Core.Models.AppConfig();
                config.DarkMode = _isDarkTheme;
                await configRepo.SaveAsync("config", config);
            }
        }
        catch
        {
            // Si falla guardar preferencia, no afecta funcionamiento
        }
    }

    private void UpdateThemeIcon(bool isDark)
    {
        if (ThemeIcon is not null)
        {
            // Dark mode uses the inline geometry; light mode uses the SpeedIcon resource.
            ThemeIcon.Data = isDark
                ? Geometry.Parse("M12,3c-4.97,0 -9,4.03 -9,9 0,4.97 4.03,9 9,9 4.97,0 9,-4.03 9,-9C21,7.03 16.97,3 12,3zM12,19c-3.86,0 -7,-3.14 -7,-7 0,-3.86 3.14,-7 7,-7 3.86,0 7,3.14 7,7 0,3.86 -3.14,7 -7,7z")
                : (Geometry)FindResource("SpeedIcon");
        }
    }

    /// <summary>Refresca el color de los botones inactivos al cambiar de tema.</summary>
    private void RefreshNavigationTheme()
    {
        // The Notifications button is not in this list; while _currentNavButton is null, all seven
        // buttons are drawn inactive. The active one replays its bounce on every theme change.
        Button[] navButtons = [BtnHome, BtnOptimize, BtnAntivirus, BtnClean, BtnChatAI, BtnManual, BtnSettings];
        foreach (var btn in navButtons)
        {
            UpdateNavButtonStyle(btn, isActive: btn == _currentNavButton);
        }
    }

    private async void NotificationRefreshTimer_Tick(object? sender, EventArgs e)
    {
        // Each tick forces a fresh fetch rather than reading the cached snapshot.
        await RefreshNotificationsAsync(forceRefresh: true);
    }

    private void NotificationFeedService_FeedUpdated(object? sender, EventArgs e)
    {
        // The feed may raise FeedUpdated off the UI thread, so the badge update is queued on the
        // dispatcher; it reads the snapshot without forcing a refresh.
        Dispatcher.InvokeAsync(async () =>
        {
            if (_notificationFeedService is null)
            {
                return;
            }

            var snapshot = await _notificationFeedService.GetSnapshotAsync(forceRefresh: false);
            UpdateNotificationsBadge(snapshot.UnreadCount);
        });
    }

    private async Task RefreshNotificationsAsync(bool forceRefresh)
    {
        if (_notificationFeedService is null)
        {
            UpdateNotificationsBadge(0);
            return;
        }

        try
        {
            var snapshot = await _notificationFeedService.GetSnapshotAsync(forceRefresh);
            // InvokeAsync guarantees the badge is set on the UI thread wherever the await resumed.
            await Dispatcher.InvokeAsync(() => UpdateNotificationsBadge(snapshot.UnreadCount));
        }
        catch
        {
            // Any failure resets the count to zero, which hides the badge.
            await Dispatcher.InvokeAsync(() => UpdateNotificationsBadge(0));
        }
    }

    private void UpdateNotificationsBadge(int unreadCount)
    {
        if (NotificationsBadge is null || NotificationsBadgeText is null)
        {
            return;
        }

        // Zero hides the badge; for example 5 shows "5" and 150 shows "99+".
        NotificationsBadge.Visibility = unreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        NotificationsBadgeText.Text = unreadCount > 99 ? "99+" : unreadCount.ToString();
    }

    private void NotificationsButton_Click(object sender, RoutedEventArgs e)
    {
        // Notifications is not a sidebar page, so the sidebar highlight is cleared before
        // navigating.
        SetActiveNavigationButton(null);
        NavigateToPage("Notifications");
    }

    private void OpenAdvertisingBanner_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the default whenever the stored link is empty or whitespace.
        var url = string.IsNullOrWhiteSpace(_advertisingUrl) ? DefaultAdvertisingUrl : _advertisingUrl;
        try
        {
            // UseShellExecute lets the operating system open the link in the default browser; on
            // .NET Core, Process.Start cannot open a URL without it.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Tf("msg.adsLinkFail", ex.Message),
                LocalizationService.T("msg.linkUnavailable"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OpenCyritorLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens a fixed site link in the default browser and shows a warning instead of
            // throwing if that fails.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://cyritor.com",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Tf("msg.linkFail", ex.Message),
                LocalizationService.T("msg.linkUnavailable"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        StartupDiagnostics.Log("MainWindow closed");
        // The timer is stopped and the event handlers are detached before base cleanup, so no tick
        // or feed update reaches a closed window.
        _notificationRefreshTimer.Stop();
        if (_notificationFeedService is not null)
        {
            _notificationFeedService.FeedUpdated -= NotificationFeedService_FeedUpdated;
        }
        LocalizationService.LanguageChanged -= OnLocalizationLanguageChanged;
        base.OnClosed(e);
    }
}
