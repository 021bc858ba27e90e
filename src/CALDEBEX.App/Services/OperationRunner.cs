using CALDEBEX.App.Dialogs;
using System.Windows;

namespace CALDEBEX.App.Services;

public sealed record OperationStatusStep(string Message, double? Progress = null);

public readonly record struct OperationRunResult<T>(bool WasCancelled, T? Value);

public sealed class OperationProgressContext
{
    private readonly OperationProgressDialog _dialog;

    internal OperationProgressContext(OperationProgressDialog dialog)
    {
        _dialog = dialog;
    }

    public CancellationToken CancellationToken => _dialog.CancellationToken;

    public Task ReportAsync(string message, double? progress = null)
    {
        return _dialog.ReportAsync(message, progress);
    }

    public Task DelayAsync(TimeSpan delay)
    {
        return Task.Delay(delay, CancellationToken);
    }

    /// <summary>
    /// Work starts before the first message. Every 850 ms without completion the next step message
    /// is shown, staying on the last step once reached.
    /// </summary>
    public async Task<T> RunTrackedAsync<T>(Func<CancellationToken, Task<T>> workFactory, params OperationStatusStep[] steps)
    {
        var progressSteps = steps.Length > 0
            ? steps
            : [new OperationStatusStep("Procesando solicitud")];

        var operationTask = workFactory(CancellationToken);
        var stepIndex = 0;

        await ReportAsync(progressSteps[stepIndex].Message, progressSteps[stepIndex].Progress);

        while (!operationTask.IsCompleted)
        {
            var completedTask = await Task.WhenAny(operationTask, Task.Delay(TimeSpan.FromMilliseconds(850), CancellationToken));
            if (completedTask == operationTask)
            {
                break;
            }

            // A cancelled token completes the delay at once; throwing here ends the wait even if
            // the work ignores the token.
            CancellationToken.ThrowIfCancellationRequested();

            if (stepIndex < progressSteps.Length - 1)
            {
                stepIndex++;
            }

            await ReportAsync(progressSteps[stepIndex].Message, progressSteps[stepIndex].Progress);
        }

        // Awaiting the task surfaces its result or exception to the caller.
        return await operationTask;
    }
}

public static class OperationRunner
{
    public static Window? ResolveOwner(FrameworkElement element)
    {
        return Window.GetWindow(element) ?? Application.Current?.MainWindow;
    }

    public static async Task<OperationRunResult<T>> RunAsync<T>(Window? owner, string title, string summary, Func<OperationProgressContext, Task<T>> action)
    {
        var dialog = new OperationProgressDialog(title, summary)
        {
            Owner = owner,
            WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };

        // The owner is re-enabled only if this call disabled it, so a window that was already
        // disabled stays that way.
        var ownerWasEnabled = owner?.IsEnabled ?? false;
        if (ownerWasEnabled && owner is not null)
        {
            owner.IsEnabled = false;
        }

        dialog.Show();
        var context = new OperationProgressContext(dialog);

        try
        {
            var result = await action(context);
            await dialog.ReportAsync("Finalizando la operación", 100);
            await dialog.EnsureMinimumDurationAsync();
            return new OperationRunResult<T>(false, result);
        }
        catch (OperationCanceledException)
        {
            await dialog.ReportAsync("Operación cancelada por el usuario");
            await dialog.EnsureMinimumDurationAsync();
            return new OperationRunResult<T>(true, default);
        }
        catch
        {
            await dialog.ReportAsync("Se produjo un error durante la operación");
            await dialog.EnsureMinimumDurationAsync();
            throw;
        }
        finally
        {
            // The owner is re-enabled before the dialog closes.
            if (ownerWasEnabled && owner is not null)
            {
                owner.IsEnabled = true;
            }

            await dialog.CloseSafelyAsync();
        }
    }
}
