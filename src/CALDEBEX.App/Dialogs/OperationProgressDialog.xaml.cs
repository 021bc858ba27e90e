using System.Diagnostics;
using System.Windows;
using CALDEBEX.App.Services;

namespace CALDEBEX.App.Dialogs;

/// <summary>
/// Modeless progress window OperationRunner shows while an operation runs: current state,
/// progress bar, the steps reported so far and a Cancel button that cancels
/// <see cref="CancellationToken"/>.
/// </summary>
public partial class OperationProgressDialog : Window
{
    private static readonly TimeSpan MinimumDuration = TimeSpan.FromMilliseconds(900);
    private const int MaxActivityLines = 5;

    private readonly CancellationTokenSource _cts = new();
    private readonly Stopwatch _sinceShown = new();
    private readonly List<string> _activity = [];
    private bool _closed;

    public OperationProgressDialog(string title, string summary)
    {
        InitializeComponent();

        Title = string.IsNullOrWhiteSpace(title) ? LocalizationService.T("dlg.progress.title") : title;
        TitleText.Text = Title;
        SummaryText.Text = summary;
        StateLabel.Text = LocalizationService.T("dlg.progress.currentState");
        StateText.Text = LocalizationService.T("dlg.progress.prepare");
        ProgressLabel.Text = LocalizationService.T("dlg.progress.progress");
        ActivityLabel.Text = LocalizationService.T("dlg.progress.activity");
        CancelButton.Content = LocalizationService.T("dlg.progress.cancel");

        Loaded += (_, _) => _sinceShown.Restart();
        Closed += (_, _) => _closed = true;
    }

    public CancellationToken CancellationToken => _cts.Token;

    /// <summary>
    /// Shows the message as the current state and as the latest activity line; a progress value
    /// (0-100) moves the bar, null leaves it as it is.
    /// </summary>
    public Task ReportAsync(string message, double? progress = null)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            StateText.Text = message;
            AddActivity(message);

            if (progress is double value)
            {
                value = Math.Clamp(value, 0, 100);
                Progress.IsIndeterminate = false;
                Progress.Value = value;
                PercentText.Text = value >= 100 ? LocalizationService.T("dlg.progress.completed") : $"{value:0}%";
                if (value >= 100)
                {
                    CancelButton.IsEnabled = false;
                }
            }
        }).Task;
    }

    /// <summary>
    /// Waits out the rest of the minimum display time, so a fast operation does not flash the
    /// window. Not tied to the cancellation token, because it also runs after a cancel.
    /// </summary>
    public async Task EnsureMinimumDurationAsync()
    {
        var remaining = MinimumDuration - _sinceShown.Elapsed;
        if (remaining > TimeSpan.Zero)
        {
            await Task.Delay(remaining);
        }
    }

    /// <summary>Closes the window once; later calls, or a window the user already closed, do nothing.</summary>
    public Task CloseSafelyAsync()
    {
        return Dispatcher.InvokeAsync(() =>
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            try
            {
                Close();
            }
            catch (InvalidOperationException)
            {
                // The window is already closing.
            }
        }).Task;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        RequestCancel();
    }

    /// <summary>Closing the window by hand cancels the operation; OperationRunner then closes it.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_closed)
        {
            e.Cancel = true;
            RequestCancel();
        }

        base.OnClosing(e);
    }

    private void RequestCancel()
    {
        if (_cts.IsCancellationRequested)
        {
            return;
        }

        _cts.Cancel();
        StateText.Text = LocalizationService.T("dlg.progress.cancelling");
        AddActivity(LocalizationService.T("dlg.progress.userCancel"));
        CancelButton.Content = LocalizationService.T("dlg.progress.cancellingShort");
        CancelButton.IsEnabled = false;
    }

    /// <summary>Appends a line to the activity text, keeping the last few and skipping repeats.</summary>
    private void AddActivity(string message)
    {
        if (_activity.Count > 0 && _activity[^1] == message)
        {
            return;
        }

        _activity.Add(message);
        if (_activity.Count > MaxActivityLines)
        {
            _activity.RemoveAt(0);
        }

        ActivityText.Text = string.Join(Environment.NewLine, _activity);
    }
}
