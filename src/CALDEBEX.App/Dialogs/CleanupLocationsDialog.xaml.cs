using System.Windows;
using CALDEBEX.App.Services;
using CALDEBEX.Tools.Windows;

namespace CALDEBEX.App.Dialogs;

/// <summary>Lists the locations a cleanup category found, each with its file count and size.</summary>
public partial class CleanupLocationsDialog : Window
{
    public CleanupLocationsDialog(string title, string subtitle, IReadOnlyList<CleanupLocationDetail> details)
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        CloseButton.Content = LocalizationService.T("dlg.locations.close");

        // With no details, the count line reads as none, the empty notice is shown, and the list
        // is bound to an empty sequence.
        CountText.Text = details.Count == 0
            ? LocalizationService.T("dlg.locations.none")
            : LocalizationService.Tf("dlg.locations.count", details.Count);

        if (details.Count == 0)
        {
            EmptyText.Text = LocalizationService.T("dlg.locations.empty");
            EmptyText.Visibility = Visibility.Visible;
        }

        var filesLabel = LocalizationService.T("dlg.locations.files");
        // N0 groups digits by the current culture. For example, 12345 files show as 12,345 under
        // en-US.
        LocationsList.ItemsSource = details
            .Select(d => new { d.Path, Summary = $"{d.FileCount:N0} {filesLabel} · {Views.CleanPage.FormatBytes(d.SizeBytes)}" })
            .ToList();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
