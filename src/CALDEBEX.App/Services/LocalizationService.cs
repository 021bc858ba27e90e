using System.Windows;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CALDEBEX.App.Services;

/// <summary>
/// Current interface language ("es", "en" or "zh") and its texts from <see cref="Strings"/>.
/// Every key is also published as the application resource "L_&lt;key&gt;" so DynamicResource
/// texts follow a language change.
/// </summary>
public static class LocalizationService
{
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = new()
    {
        ["es"] = Strings.BuildSpanish(),
        ["en"] = Strings.BuildEnglish(),
        ["zh"] = Strings.BuildChinesePinyin()
    };

    private static IReadOnlyDictionary<string, string> _current = Tables["es"];

    public static string CurrentLanguage { get; private set; } = "es";

    public static event EventHandler? LanguageChanged;

    /// <summary>Text in the current language, else the Spanish text, else the key itself.</summary>
    public static string T(string key)
    {
        if (_current.TryGetValue(key, out var text))
        {
            return text;
        }

        return Tables["es"].TryGetValue(key, out var spanish) ? spanish : key;
    }

    public static string Tf(string key, params object?[] args) => string.Format(T(key), args);

    /// <summary>
    /// Switches to the given language ("es" when unknown), publishes every key as "L_&lt;key&gt;"
    /// directly in Application.Current.Resources (not in the merged theme dictionaries, which
    /// App.SwitchTheme clears) and raises LanguageChanged.
    /// </summary>
    public static void Initialize(string lang)
    {
        CurrentLanguage = Tables.ContainsKey(lang) ? lang : "es";
        _current = Tables[CurrentLanguage];

        if (Application.Current is { } app)
        {
            foreach (var key in Tables["es"].Keys)
            {
                app.Resources["L_" + key] = T(key);
            }
        }

        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Applies the language and keeps it in config.json (AppConfig.Language), which App reads at
    /// the next start. Other saved settings are kept.
    /// </summary>
    public static async Task SetLanguageAsync(string lang)
    {
        Initialize(lang);

        try
        {
            var configRepo = App.ServiceProvider?.GetService<IConfigRepository>();
            if (configRepo is not null)
            {
                var config = await configRepo.LoadAsync<AppConfig>("config") ?? new AppConfig();
                config.Language = CurrentLanguage;
                await configRepo.SaveAsync("config", config);
            }
        }
        catch (Exception ex)
        {
            // The language stays applied for this session even when it cannot be saved.
            StartupDiagnostics.Log("Saving language preference failed", ex);
        }
    }
}
