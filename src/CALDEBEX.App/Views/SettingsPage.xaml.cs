using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CALDEBEX.App.Services;
using CALDEBEX.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace CALDEBEX.App.Views;

/// <summary>
/// OpenAI API key, AI usage history, dark mode, language and about texts.
/// </summary>
public partial class SettingsPage : Page
{
    /// <summary>The name OpenAIChatService and ChatAIPage read the key under.</summary>
    private const string ApiKeySecretName = "OpenAI_ApiKey";

    public SettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fills the theme checkbox and language radios first, then the key status, then the usage log.
    /// </summary>
    private async void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        DarkModeCheck.IsChecked = IsDarkThemeLoaded();
        LangEsRadio.IsChecked = LocalizationService.CurrentLanguage == "es";
        LangEnRadio.IsChecked = LocalizationService.CurrentLanguage == "en";
        LangZhRadio.IsChecked = LocalizationService.CurrentLanguage == "zh";

        try
        {
            // Only checks that a key exists; the key itself is never read into the page.
            if (App.ServiceProvider.GetService<ISecretStore>() is { } secretStore &&
                await secretStore.HasSecretAsync(ApiKeySecretName))
            {
                ShowApiKeyStatus(LocalizationService.T("settings.api.saved"), isError: false);
            }
        }
        catch
        {
            // Unreadable store: the status stays blank and saving reports its own error.
        }

        await LoadUsageLogAsync();
    }

    private async void SaveApiKey_Click(object sender, RoutedEventArgs e)
    {
        // An empty or whitespace-only entry returns with no message and leaves the box as it is.
        var apiKey = ApiKeyBox.Password.Trim();
        if (apiKey.Length == 0)
        {
            return;
        }

        try
        {
            // GetRequiredService throws when no store is registered. The catch shows that as a
            // save error.
            var secretStore = App.ServiceProvider.GetRequiredService<ISecretStore>();
            await secretStore.SaveSecretAsync(ApiKeySecretName, apiKey);
            // The box is cleared only after a successful save, so a failed save keeps what was
            // typed.
            ApiKeyBox.Clear();
            ShowApiKeyStatus(LocalizationService.T("settings.api.saved"), isError: false);
        }
        catch (Exception ex)
        {
            ShowApiKeyStatus(LocalizationService.Tf("msg.settings.apiSaveError", ex.Message), isError: true);
        }
    }

    private void ShowApiKeyStatus(string text, bool isError)
    {
        ApiKeyStatus.Text = text;
        // A resource reference, so the colour follows a later theme switch.
        ApiKeyStatus.SetResourceReference(TextBlock.ForegroundProperty, isError ? "ErrorBrush" : "AccentBrush");
    }

    private async void RefreshLog_Click(object sender, RoutedEventArgs e)
    {
        await LoadUsageLogAsync();
    }

    private async Task LoadUsageLogAsync()
    {
        IAIUsageLogStore? logStore;
        try
        {
            // Throwing here (store could not be built) and getting null (not registered) show
            // different texts.
            logStore = App.ServiceProvider.GetService<IAIUsageLogStore>();
        }
        catch
        {
            LogStatusText.Text = LocalizationService.T("settings.log.storageFail");
            return;
        }

        if (logStore is null)
        {
            LogStatusText.Text = LocalizationService.T("settings.log.unavailable");
            return;
        }

        LogStatusText.Text = LocalizationService.T("settings.log.loading");
        try
        {
            // The store keeps at most 200 entries, newest first.
            var entries = await logStore.GetEntriesAsync(200);
            LogEntriesList.ItemsSource = entries;
            LogRequestsText.Text = entries.Count.ToString();
            // Summed as long so a large total cannot overflow int, e.g. three entries of
            // 1,000,000,000 tokens.
            LogTokensText.Text = entries.Sum(entry => (long)entry.TotalTokens).ToString();
            // Entries come newest first, so index 0 is the last use.
            LogLastUseText.Text = entries.Count > 0 ? entries[0].RequestedAtLocalDisplay : LocalizationService.T("settings.log.none");
            LogEmptyPanel.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LogStatusText.Text = LocalizationService.T(entries.Count == 0 ? "settings.log.none.recorded" : "settings.log.loaded");
        }
        catch (Exception ex)
        {
            LogStatusText.Text = string.IsNullOrWhiteSpace(ex.Message)
                ? LocalizationService.T("settings.log.loadFailEmpty")
                : LocalizationService.Tf("settings.log.loadFail", ex.Message);
        }
    }

    private void DarkMode_Click(object sender, RoutedEventArgs e)
    {
        // The header's theme button does the switch and saves the preference in config.json, so
        // this clicks it rather than repeating either step.
        if (Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.ThemeToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        // Re-read from the loaded dictionaries, so with no MainWindow the checkbox goes back to
        // the real theme.
        DarkModeCheck.IsChecked = IsDarkThemeLoaded();
    }

    /// <summary>App.SwitchTheme merges DarkTheme.xaml only in dark mode.</summary>
    private static bool IsDarkThemeLoaded()
    {
        return Application.Current.Resources.MergedDictionaries
            .Any(dictionary => dictionary.Source?.OriginalString.EndsWith("/DarkTheme.xaml", StringComparison.Ordinal) == true);
    }

    private async void Language_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the language code; a radio without a string Tag is ignored.
        if (sender is RadioButton { Tag: string lang })
        {
            await LocalizationService.SetLanguageAsync(lang);
            // Same follow-up as the header's language buttons: page header and active language.
            (Application.Current.MainWindow as MainWindow)?.RefreshLanguageUi();
        }
    }
}
