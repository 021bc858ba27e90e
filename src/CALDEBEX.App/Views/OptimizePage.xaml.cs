/*
 * Runs two user actions, a quick system optimization and a gaming-mode toggle. Each handler
 * resolves its service from App.ServiceProvider at click time and stops with an error box if the
 * service is missing. It then plays a short press animation and hands the work to
 * OperationRunner.RunAsync, which supplies a progress object. The real work runs inside
 * progress.RunTrackedAsync with two status steps carrying rising percentages. A cancelled run
 * shows an information box and returns, and any exception in a handler is shown in an error box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CALDEBEX.Core.Contracts;
using CALDEBEX.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CALDEBEX.App.Views
{
    public partial class OptimizePage : Page
    {
        public OptimizePage()
        {
            InitializeComponent();
        }

        private async void QuickOptimize_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            try
            {
                // Resolved on every click rather than stored, so a null result is handled here
                // each time.
                var optimizer = App.ServiceProvider.GetService<ISystemOptimizer>();
                if (optimizer == null) { MessageBox.Show(LocalizationService.T("msg.opt.unavailable"), LocalizationService.T("msg.error"), MessageBoxButton.OK, MessageBoxImage.Error); return; }
                await AnimateButtonClickAsync(button);
                var runResult = await OperationRunner.RunAsync(
                    OperationRunner.ResolveOwner(this),
                    "Optimización del sistema",
                    "CALDEBEX está ejecutando una optimización segura en segundo plano y te irá mostrando el progreso.",
                    async progress =>
                    {
                        // The percentages rise through 8, 28, 48, 68 and 88 across both tracked
                        // calls, so the bar only moves forward.
                        await progress.ReportAsync("Preparando entorno de optimización", 8);
                        await progress.DelayAsync(TimeSpan.FromMilliseconds(250));

                        // Temp cleanup and cache cleanup run one after the other, each on a
                        // thread-pool thread through Task.Run. Both receive the same token, so
                        // cancelling stops the sequence.
                        var tempResult = await progress.RunTrackedAsync(
                            ct => Task.Run(async () => await optimizer.CleanTempFilesAsync(ct), ct),
                            new OperationStatusStep("Analizando archivos temporales del sistema", 28),
                            new OperationStatusStep("Eliminando temporales innecesarios", 48));
                        var cacheResult = await progress.RunTrackedAsync(
                            ct => Task.Run(async () => await optimizer.CleanCacheAsync(ct), ct),
                            new OperationStatusStep("Detectando cachés prescindibles", 68),
                            new OperationStatusStep("Liberando espacio y ajustando cachés", 88));

                        // Merges the two partial results: bytes and item counts are added, and the
                        // two action names are listed.
                        return new OptimizationResult(
                            tempResult.BytesFreed + cacheResult.BytesFreed,
                            tempResult.ItemsDeleted + cacheResult.ItemsDeleted,
                            ["Limpieza de temporales", "Limpieza de caché"]);
                    });

                if (runResult.WasCancelled)
                {
                    MessageBox.Show(LocalizationService.T("msg.clean.cancelled"), LocalizationService.T("msg.optimize.system"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var result = runResult.Value;
                // A run that is not cancelled but returns no value ends without any message.
                if (result == null)
                {
                    return;
                }

                // Bytes are divided by 1024 twice to give mebibytes, and N0 prints that with no
                // decimals. For example, 314,572,800 bytes shows as 300 MB.
                var mb = result.BytesFreed / 1024 / 1024;
                // The summary shows megabytes, items cleaned and the number of actions, which is
                // always 2 from this handler.
                var summary = $"{mb:N0} MB · {result.ItemsCleaned} · {result.ActionsPerformed.Count}";
                MessageBox.Show(summary, LocalizationService.T("msg.optimize.system"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message ?? "", LocalizationService.T("msg.error"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void GamingMode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var gameMode = App.ServiceProvider.GetService<IGamerModeService>();
                if (gameMode == null) { MessageBox.Show(LocalizationService.T("msg.opt.unavailable"), LocalizationService.T("msg.error"), MessageBoxButton.OK, MessageBoxImage.Error); return; }
                // The sender may not be a Button, in which case the animation is skipped but the
                // toggle still runs.
                var button = sender as Button;
                if (button != null) await AnimateButtonClickAsync(button);
                // The direction is read once before the work starts, so the titles, step texts,
                // final message and checkbox all follow the same choice.
                var activating = !gameMode.IsActive;
                var runResult = await OperationRunner.RunAsync(
                    OperationRunner.ResolveOwner(this),
                    activating ? "Activando modo gaming" : "Desactivando modo gaming",
                    activating
                        ? "CALDEBEX está aplicando un perfil de alto rendimiento para priorizar juegos."
                        : "CALDEBEX está restaurando la configuración previa del sistema.",
                    async progress =>
                    {
                        await progress.ReportAsync(activating ? "Preparando perfil de alto rendimiento" : "Recuperando configuración anterior", 12);
                        await progress.DelayAsync(TimeSpan.FromMilliseconds(300));

                        await progress.RunTrackedAsync(
                            async ct =>
                            {
                                if (activating)
                                {
                                    await Task.Run(async () => await gameMode.ActivateAsync(ct), ct);
                                }
                                else
                                {
                                    await Task.Run(async () => await gameMode.DeactivateAsync(ct), ct);
                                }

                                // The boolean only satisfies the tracked call's result type, and
                                // the value is not used.
                                return true;
                            },
                            new OperationStatusStep(activating ? "Ajustando plan de energía" : "Restaurando plan de energía", 45),
                            new OperationStatusStep(activating ? "Confirmando modo gaming activo" : "Confirmando modo gaming desactivado", 85));

                        return true;
                    });

                if (runResult.WasCancelled)
                {
                    MessageBox.Show(LocalizationService.T("msg.clean.cancelled"), LocalizationService.T("opt.cat.gaming.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (activating)
                {
                    MessageBox.Show(LocalizationService.T("msg.gamer.on"), LocalizationService.T("opt.cat.gaming.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    // The checkbox is updated only after a completed run, so cancellation or an
                    // exception leaves it unchanged.
                    ChkGameMode.IsChecked = true;
                }
                else
                {
                    MessageBox.Show(LocalizationService.T("msg.gamer.off"), LocalizationService.T("opt.cat.gaming.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    ChkGameMode.IsChecked = false;
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message ?? "", LocalizationService.T("msg.error"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Scales the button to 95% around its centre for 100 ms, then clears RenderTransform.
        /// Callers await it so the press shows before the long operation begins.
        /// </summary>
        private static async Task AnimateButtonClickAsync(Button button)
        {
            var scaleTransform = new ScaleTransform(0.95, 0.95);
            button.RenderTransform = scaleTransform;
            button.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            await Task.Delay(100);

            button.RenderTransform = null;
        }
    }
}
