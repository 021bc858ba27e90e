using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.App.Services;

/// <summary>
/// Asks the user on the UI thread, in a modal dialog, whether a High/Destructive AI tool may run:
/// risk level and its description, operation, parameters, admin note and the restore-point
/// checkbox.
/// </summary>
public sealed class WpfOperationConfirmationService : IOperationConfirmationService
{
    public Task<ConfirmationResult> RequestConfirmationAsync(
        string operation,
        ToolRiskLevel risk,
        bool requiresAdmin,
        IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        // Marshals to the UI thread so any thread may call this. The task completes once the
        // dialog is closed. Application.Current must exist.
        return Application.Current.Dispatcher.InvokeAsync(
            () => ShowDialog(operation, risk, requiresAdmin, parameters)).Task;
    }

    private static ConfirmationResult ShowDialog(
        string operation,
        ToolRiskLevel risk,
        bool requiresAdmin,
        IReadOnlyDictionary<string, object> parameters)
    {
        var panel = new StackPanel { Margin = new Thickness(24) };

        // High and any higher level use the error brush, and lower levels use the warning brush.
        var riskBrushKey = risk >= ToolRiskLevel.High ? "ErrorBrush" : "WarningBrush";
        panel.Children.Add(Text($"{LocalizationService.T("dlg.confirm.risk")}: {risk.ToString().ToUpperInvariant()}", riskBrushKey, 11, FontWeights.Bold));
        panel.Children.Add(Text(LocalizationService.Tf("dlg.confirm.runOp", operation), "PrimaryTextBrush", 17, FontWeights.SemiBold, 0, 4));
        // The key is built from the enum name, so High gives "dlg.confirm.descHigh". Every risk
        // value needs such a key.
        panel.Children.Add(Text(LocalizationService.T($"dlg.confirm.desc{risk}"), "SecondaryTextBrush", 12, FontWeights.Normal, 0, 8));
        panel.Children.Add(Text(LocalizationService.Tf("dlg.confirm.operation", operation), "PrimaryTextBrush", 12, FontWeights.Normal, 0, 12));

        // The pattern also skips a null dictionary.
        if (parameters is { Count: > 0 })
        {
            // Each value is shown through its ToString, one "key = value" per line. A null value
            // prints as empty.
            var lines = string.Join(Environment.NewLine, parameters.Select(p => $"{p.Key} = {p.Value}"));
            var box = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 8, 0, 0),
                Child = Text(lines, "PrimaryTextBrush", 12, FontWeights.Normal)
            };
            // Resource references rather than fixed brushes let the box follow a theme change
            // while it is open.
            box.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            box.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
            ((TextBlock)box.Child).FontFamily = new System.Windows.Media.FontFamily("Consolas");
            panel.Children.Add(box);
        }

        if (requiresAdmin)
        {
            // Elevation is checked when the dialog is built, not when the tool later runs.
            var elevated = IsElevated();
            panel.Children.Add(Text(
                LocalizationService.T(elevated ? "dlg.confirm.adminOk" : "dlg.confirm.adminWarn"),
                elevated ? "SecondaryTextBrush" : "WarningBrush", 12, FontWeights.Normal, 0, 12));
        }

        var restorePoint = new CheckBox
        {
            Content = LocalizationService.T("dlg.confirm.restorePoint"),
            Margin = new Thickness(0, 14, 0, 0)
        };
        restorePoint.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        panel.Children.Add(restorePoint);

        var execute = new Button
        {
            Content = LocalizationService.T("dlg.confirm.execute"),
            Padding = new Thickness(16, 6, 16, 6),
            MinWidth = 100,
            Margin = new Thickness(0, 0, 8, 0)
        };
        var cancel = new Button
        {
            Content = LocalizationService.T("dlg.confirm.cancel"),
            Padding = new Thickness(16, 6, 16, 6),
            MinWidth = 100,
            IsCancel = true,
            IsDefault = true
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        buttons.Children.Add(execute);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        var owner = Application.Current.MainWindow;
        // WPF throws when Owner is set to a window that has never been shown, so a main window
        // that is not visible is not used as owner.
        var dialog = new Window
        {
            Title = LocalizationService.T("dlg.confirm.title"),
            Content = panel,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = owner is { IsVisible: true } ? owner : null,
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };
        dialog.SetResourceReference(Control.BackgroundProperty, "CardBackgroundBrush");

        // Cancel is the default button, so Enter or Esc never runs the tool by accident.
        execute.Click += (_, _) => dialog.DialogResult = true;

        // Closing with Cancel, Esc or the title bar leaves DialogResult false or null, which
        // counts as a refusal.
        var approved = dialog.ShowDialog() == true;
        // A restore point is requested only when the run is approved.
        return new ConfirmationResult(approved, approved && restorePoint.IsChecked == true);
    }

    private static TextBlock Text(string text, string brushKey, double size, FontWeight weight, double top = 0, double bottom = 0)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, bottom)
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>
    /// Under UAC an administrator account running without elevation is not in the Administrator
    /// role here, so the warning still shows.
    /// </summary>
    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
