/*
 * Builds the manual page's content in code instead of XAML, and rebuilds it whenever the app
 * language changes. BuildContent clears ContentHost and then appends, in a fixed order, a
 * quick-start grid, module cards, the AI tool card, the stored-files card, troubleshooting cards
 * and a closing summary box. The AddX helpers append straight to ContentHost, while the BuildXCard
 * helpers return a Border that BuildContent places itself. Most visible text is looked up through
 * LocalizationService.T by key; the AI tool names and file names are literal strings. Brushes and
 * CardStyle are fetched from Application.Current.Resources each time content is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CALDEBEX.App.Services;

namespace CALDEBEX.App.Views;

public partial class ManualPage : Page
{
    /// <summary>
    /// Wires the build to Loaded and hooks the static LanguageChanged event. Because that event is
    /// static, it holds a reference to this page until ManualPage_Unloaded removes the handler.
    /// </summary>
    public ManualPage()
    {
        InitializeComponent();
        Loaded += ManualPage_Loaded;
        Unloaded += ManualPage_Unloaded;
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Content is built on Loaded rather than in the constructor. Because BuildContent clears
    /// ContentHost first, a later load rebuilds the page instead of appending a second copy.
    /// </summary>
    private void ManualPage_Loaded(object sender, RoutedEventArgs e)
    {
        BuildContent();
    }

    /// <summary>
    /// Removes the only reference the static event holds to this page, so the handler added in the
    /// constructor no longer fires for it.
    /// </summary>
    private void ManualPage_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Rebuilds every text block so that text already shown switches to the new language.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Dispatcher.Invoke runs BuildContent synchronously on the page's UI thread, whatever
        // thread raised the event. The empty catch discards any exception, so a failed rebuild
        // leaves only the children added before the failure.
        try { Dispatcher.Invoke(BuildContent); } catch { }
    }

    /// <summary>
    /// Produces the whole page. ContentHost's children appear in the order they are appended here,
    /// so moving a block of code moves that section on screen.
    /// </summary>
    private void BuildContent()
    {
        // Without this clear, every language change or reload would stack a full second copy of
        // the manual below the first.
        ContentHost.Children.Clear();

        AddSectionHeader("manual.section.quickStart");
        // Two equal star columns give each quick-start card half the width. The inner margins of
        // 12 on each card (set below) add up to a 24-unit gap between them.
        var steps = new Grid();
        steps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        steps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        steps.Margin = new Thickness(0, 0, 0, 24);

        // Step headings are built as a fixed "1. " to "4. " prefix plus a localized label, so the
        // numbering stays the same in every language. The first three labels reuse the navigation
        // keys, so they match the menu names.
        var firstUseBox = BuildCard(
            LocalizationService.T("manual.firstUse"),
            LocalizationService.T("manual.firstUse.desc"),
            new (string, string)[]
            {
                ("1. " + LocalizationService.T("nav.settings"), LocalizationService.T("manual.step.settings")),
                ("2. " + LocalizationService.T("nav.home"), LocalizationService.T("manual.step.home")),
                ("3. " + LocalizationService.T("nav.clean"), LocalizationService.T("manual.step.clean")),
                ("4. " + LocalizationService.T("manual.step.avopt.title"), LocalizationService.T("manual.step.avopt"))
            });
        // BuildCard returns a Border with no margin, so the caller sets the column and margin
        // here.
        Grid.SetColumn(firstUseBox, 0);
        firstUseBox.Margin = new Thickness(0, 0, 12, 0);
        steps.Children.Add(firstUseBox);

        // BuildBulletCard skips any tip whose translation is empty or whitespace, so a blank tip
        // string drops that line instead of leaving a gap.
        var tipsBox = BuildBulletCard(
            LocalizationService.T("manual.tips"),
            LocalizationService.T("manual.tips.desc"),
            new[]
            {
                LocalizationService.T("manual.tip1"),
                LocalizationService.T("manual.tip2"),
                LocalizationService.T("manual.tip3"),
                LocalizationService.T("manual.tip4"),
                LocalizationService.T("manual.tip5")
            });
        Grid.SetColumn(tipsBox, 1);
        tipsBox.Margin = new Thickness(12, 0, 0, 0);
        steps.Children.Add(tipsBox);
        ContentHost.Children.Add(steps);

        // Each module card reads three keys. The list key holds every bullet for that module in
        // one localized string, separated by "||".
        AddSectionHeader("manual.section.modules");
        AddModuleCard("manual.mod.home.title", "manual.mod.home.desc", "manual.mod.home.list");
        AddModuleCard("manual.mod.optimize.title", "manual.mod.optimize.desc", "manual.mod.optimize.list");
        AddModuleCard("manual.mod.antivirus.title", "manual.mod.antivirus.desc", "manual.mod.antivirus.list");
        AddModuleCard("manual.mod.clean.title", "manual.mod.clean.desc", "manual.mod.clean.list");
        AddModuleCard("manual.mod.chat.title", "manual.mod.chat.desc", "manual.mod.chat.list");
        AddModuleCard("manual.mod.settings.title", "manual.mod.settings.desc", "manual.mod.settings.list");

        AddSectionHeader("manual.section.aiTools");
        // Only the headings of the first six sections are localized. Their bodies are fixed tool
        // identifiers joined with " · " and shown exactly as written. The last two entries take
        // both heading and body from the localization service.
        var aiToolsBox = BuildRichTextCard(
            LocalizationService.T("manual.ai.title"),
            LocalizationService.T("manual.ai.desc"),
            new (string, string)[]
            {
                (LocalizationService.T("manual.ai.perf"), "get_system_health · get_top_cpu_processes · get_top_ram_processes · get_disk_space · get_disk_smart · get_temperature · get_uptime · get_battery_report · list_processes · suggest_processes_to_kill · set_power_plan · enable_gamer_mode · disable_gamer_mode"),
                (LocalizationService.T("manual.ai.processes"), "kill_process · set_process_priority"),
                (LocalizationService.T("manual.ai.files"), "list_largest_files · find_duplicate_files · organize_folder_by_extension · analyze_folder_size · safe_delete_file · hash_file · empty_recycle_bin · clean_temp_files · clean_cache · clean_ai_cache · full_optimize"),
                (LocalizationService.T("manual.ai.network"), "list_open_ports · list_active_connections · get_firewall_status · enable_firewall · flush_dns · reset_network · check_hosts_file"),
                (LocalizationService.T("manual.ai.antivirus"), "scan_threats · scan_path_threats · run_defender_quick_scan · run_defender_full_scan · update_defender_signatures · get_defender_status · quarantine_file"),
                (LocalizationService.T("manual.ai.system"), "list_startup_items · disable_startup_item · list_services · stop_service · start_service · list_scheduled_tasks · create_restore_point · check_windows_updates · clean_event_logs"),
                (LocalizationService.T("manual.ai.confirm.title"), LocalizationService.T("manual.ai.confirm.desc")),
                (LocalizationService.T("manual.ai.gallery.title"), LocalizationService.T("manual.ai.gallery.desc"))
            });
        ContentHost.Children.Add(aiToolsBox);

        AddSectionHeader("manual.section.security");
        // The file names are literal and include their backticks. A TextBlock renders backticks as
        // ordinary characters, so they appear on screen as typed.
        var securityBox = BuildKeyValueCard(
            LocalizationService.T("manual.sec.title"),
            LocalizationService.T("manual.sec.desc"),
            new (string, string)[]
            {
                ("`datasecret.ia`", LocalizationService.T("manual.sec.datasecret")),
                ("`config.json`", LocalizationService.T("manual.sec.config")),
                ("`ai_usage_log.json`", LocalizationService.T("manual.sec.ailog")),
                ("`actions.log.json`", LocalizationService.T("manual.sec.actions"))
            },
            LocalizationService.T("manual.sec.quarantine.title"),
            LocalizationService.T("manual.sec.quarantine.desc"));
        ContentHost.Children.Add(securityBox);

        AddSectionHeader("manual.section.troubleshooting");
        // Each troubleshooting entry becomes its own card with a title and one description, with
        // no bullets.
        AddTroubleshoot("manual.ts.noWindow.title", "manual.ts.noWindow.desc");
        AddTroubleshoot("manual.ts.cleanFail.title", "manual.ts.cleanFail.desc");
        AddTroubleshoot("manual.ts.chatFail.title", "manual.ts.chatFail.desc");
        AddTroubleshoot("manual.ts.noSave.title", "manual.ts.noSave.desc");

        // The summary box does not use CardStyle. It takes its look from SecondaryBackgroundBrush,
        // a 14 corner radius and a 28-unit top margin that separates it from the troubleshooting
        // cards.
        var summaryBox = new Border
        {
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryBackgroundBrush"],
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 28, 0, 0)
        };
        var summaryPanel = new StackPanel();
        summaryPanel.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("manual.summary"),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"]
        });
        summaryPanel.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("manual.summary.desc"),
            FontSize = 13,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        summaryBox.Child = summaryPanel;
        ContentHost.Children.Add(summaryBox);
    }

    /// <summary>
    /// Takes a localization key, not display text, and appends a small muted heading above the
    /// cards that follow.
    /// </summary>
    private void AddSectionHeader(string key)
    {
        ContentHost.Children.Add(new TextBlock
        {
            Text = LocalizationService.T(key),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedTextBrush"],
            Margin = new Thickness(0, 10, 0, 14)
        });
    }

    /// <summary>
    /// Appends a card with a title, a description and one bullet line per "||"-separated segment of
    /// the list string.
    /// </summary>
    private void AddModuleCard(string titleKey, string descKey, string listKey)
    {
        // RemoveEmptyEntries drops only segments of zero length. For example, "A||||B" yields "A"
        // and "B", but "A|| ||B" yields "A", " " and "B", and the blank segment still becomes a
        // bullet. A string with no "||" becomes a single bullet.
        var bullets = LocalizationService.T(listKey).Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = LocalizationService.T(titleKey),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"]
        });
        panel.Children.Add(new TextBlock
        {
            Text = LocalizationService.T(descKey),
            FontSize = 13,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        // Each segment is trimmed before the bullet character is added, so "A || B" renders as "•
        // A" and "• B".
        foreach (var b in bullets)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "• " + b.Trim(),
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
        }
        // The Background set here is a local value, so it takes precedence over any Background
        // setter inside CardStyle.
        var border = new Border
        {
            Style = (Style)System.Windows.Application.Current.Resources["CardStyle"],
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CardBackgroundBrush"],
            Margin = new Thickness(0, 0, 0, 14),
            Child = panel
        };
        ContentHost.Children.Add(border);
    }

    /// <summary>
    /// Same card shape as AddModuleCard but without bullets, with a slightly smaller
    /// title-to-description size drop and a 12-unit bottom gap instead of 14.
    /// </summary>
    private void AddTroubleshoot(string titleKey, string descKey)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = LocalizationService.T(titleKey),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"]
        });
        panel.Children.Add(new TextBlock
        {
            Text = LocalizationService.T(descKey),
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var border = new Border
        {
            Style = (Style)System.Windows.Application.Current.Resources["CardStyle"],
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CardBackgroundBrush"],
            Margin = new Thickness(0, 0, 0, 12),
            Child = panel
        };
        ContentHost.Children.Add(border);
    }

    /// <summary>
    /// Returns a card in which each (Head, Body) pair is drawn inside its own rounded, padded inner
    /// box on SecondaryBackgroundBrush. No outer margin is set, so placement is left to the caller.
    /// An empty steps array leaves only the title, the description and an empty list panel.
    /// </summary>
    private Border BuildCard(string title, string desc, (string Head, string Body)[] steps)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"]
        });
        panel.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 13,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        // The 16-unit top margin separates the step boxes from the description. Each box adds a
        // 10-unit bottom margin, which also follows the last box.
        var list = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        foreach (var step in steps)
        {
            var row = new StackPanel();
            row.Children.Add(new TextBlock
            {
                Text = step.Head,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"]
            });
            row.Children.Add(new TextBlock
            {
                Text = step.Body,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            list.Children.Add(new Border
            {
                Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryBackgroundBrush"],
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = row
            });
        }
        panel.Children.Add(list);
        return new Border
        {
            Style = (Style)System.Windows.Application.Current.Resources["CardStyle"],
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CardBackgroundBrush"],
            Child = panel
        };
    }

    /// <summary>
    /// Returns a card that lists the given strings one per line. Unlike AddModuleCard, it adds no
    /// bullet character, so any marker must already be in the text.
    /// </summary>
    private Border BuildBulletCard(string title, string desc, string[] bullets)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"]
        });
        panel.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 13,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var list = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        foreach (var bullet in bullets)
        {
            // Null, empty and whitespace-only entries are skipped, so the number of lines shown
            // can be lower than the array length.
            if (string.IsNullOrWhiteSpace(bullet)) continue;
            list.Children.Add(new TextBlock
            {
                Text = bullet,
                FontSize = 13,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
        }
        panel.Children.Add(list);
        return new Border
        {
            Style = (Style)System.Windows.Application.Current.Resources["CardStyle"],
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CardBackgroundBrush"],
            Child = panel
        };
    }

    /// <summary>
    /// Returns a card of alternating heading and body lines. The heading's 14-unit top margin
    /// separates one section from the body above it, and the description's 16-unit bottom margin
    /// adds to the first heading's.
    /// </summary>
    private Border BuildRichTextCard(string title, string desc, (string Head, string Body)[] sections)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"]
        });
        panel.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 13,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 16)
        });
        foreach (var section in sections)
        {
            // Headings carry the vertical spacing. Bodies have no margin, so each body sits 4
            // units under its own heading.
            panel.Children.Add(new TextBlock
            {
                Text = section.Head,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"],
                Margin = new Thickness(0, 14, 0, 4)
            });
            panel.Children.Add(new TextBlock
            {
                Text = section.Body,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
                TextWrapping = TextWrapping.Wrap
            });
        }
        return new Border
        {
            Style = (Style)System.Windows.Application.Current.Resources["CardStyle"],
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CardBackgroundBrush"],
            Margin = new Thickness(0, 0, 0, 14),
            Child = panel
        };
    }

    /// <summary>
    /// Returns a card with a two-column table: a fixed 280-unit key column and a star column for
    /// the wrapped description. An extra heading and body follow the table. The outer margin is set
    /// to a 24-unit bottom gap.
    /// </summary>
    private Border BuildKeyValueCard(string title, string desc, (string File, string Body)[] rows, string extraTitle, string extraBody)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"]
        });
        panel.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 13,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // All Auto rows are created before any cell is placed. Grid clamps a row index beyond the
        // last row, so without these rows every pair would land in the same row and overlap.
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        // Row i receives the key in column 0 and the body in column 1. With the four file entries
        // passed by BuildContent, rows 0 to 3 are filled.
        for (int i = 0; i < rows.Length; i++)
        {
            // The key text does not wrap, so a name longer than 280 units is clipped by the fixed
            // column. The 16-unit right margin keeps it apart from the body text.
            var keyText = new TextBlock
            {
                Text = rows[i].File,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"],
                Margin = new Thickness(0, 0, 16, 12)
            };
            Grid.SetRow(keyText, i);
            Grid.SetColumn(keyText, 0);
            grid.Children.Add(keyText);
            var bodyText = new TextBlock
            {
                Text = rows[i].Body,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(bodyText, i);
            Grid.SetColumn(bodyText, 1);
            grid.Children.Add(bodyText);
        }
        panel.Children.Add(grid);
        // The extra heading and body are added after the grid in every case, even when the rows
        // array is empty.
        panel.Children.Add(new TextBlock
        {
            Text = extraTitle,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryTextBrush"],
            Margin = new Thickness(0, 18, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = extraBody,
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SecondaryTextBrush"],
            TextWrapping = TextWrapping.Wrap
        });
        return new Border
        {
            Style = (Style)System.Windows.Application.Current.Resources["CardStyle"],
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CardBackgroundBrush"],
            Margin = new Thickness(0, 0, 0, 24),
            Child = panel
        };
    }
}
