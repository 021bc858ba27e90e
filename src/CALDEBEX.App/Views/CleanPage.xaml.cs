/*
 * Shows how much disk space four cleanup categories use (temporary files, browser and system
 * caches, local AI caches, and the recycle bin) and lets the user clean them or browse their
 * locations. RefreshCleanupAnalysisAsync runs the four size analyses at once, fills the
 * per-category and total labels, and runs on Loaded and then every 15 seconds; the `_isRefreshing`
 * flag keeps two runs from overlapping, and Unloaded cancels the run in flight.
 * ExecuteCleanupAsync reads the checkboxes, runs the chosen cleaners inside OperationRunner with
 * staged progress, and then refreshes the analysis. ViewLocations_Click maps a button's Tag to a
 * category descriptor and shows that category's detected paths in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CALDEBEX.App.Dialogs;
using CALDEBEX.App.Services;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Tools.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace CALDEBEX.App.Views
{
    /// <summary>
    /// Página de Limpieza Profunda
    /// </summary>
    public partial class CleanPage : Page
    {
        /// <summary>
        /// Timer that repeats the analysis while the page is shown. Each Loaded creates a new one,
        /// and Unloaded stops it.
        /// </summary>
        private DispatcherTimer? _updateTimer;
        /// <summary>
        /// Source for the token of the current analysis. It is replaced on every refresh, cancelled
        /// and disposed on Unloaded, then set to null.
        /// </summary>
        private CancellationTokenSource? _refreshCts;
        /// <summary>
        /// Guard against overlapping refreshes. A timer tick or post-cleanup refresh that arrives
        /// while one is running returns at once and does nothing.
        /// </summary>
        private bool _isRefreshing;

        public CleanPage()
        {
            // Both handlers are hooked up here because a WPF page can be unloaded and loaded
            // again, for example by frame navigation. Each pass must stop and restart its own
            // timer and analysis.
            InitializeComponent();
            Loaded += CleanPage_Loaded;
            Unloaded += CleanPage_Unloaded;
        }

        private async void CleanPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The first analysis finishes before the timer exists, so the first tick comes 15
            // seconds after that analysis completes, not after the page loads.
            await RefreshCleanupAnalysisAsync();

            // A page left during the first analysis starts no timer, and a page loaded again
            // stops its previous one; Loaded starts it again.
            if (!IsLoaded)
            {
                return;
            }

            _updateTimer?.Stop();
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // Each tick runs a full refresh. A tick that lands during a running refresh is dropped
            // by the `_isRefreshing` guard.
            _updateTimer.Tick += UpdateTimer_Tick;
            _updateTimer.Start();
        }

        private void CleanPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stopping the timer and cancelling the token keep a left page from writing to its
            // controls or running further scans.
            _updateTimer?.Stop();
            _refreshCts?.Cancel();
            _refreshCts?.Dispose();
            // Setting the field to null keeps the next refresh from calling Cancel on a source
            // that is already disposed, which would throw ObjectDisposedException.
            _refreshCts = null;
        }

        private async void UpdateTimer_Tick(object? sender, EventArgs e)
        {
            await RefreshCleanupAnalysisAsync();
        }

        private async Task RefreshCleanupAnalysisAsync()
        {
            // The flag is checked and set on the UI thread before the first await, so a second
            // caller always sees it set.
            if (_isRefreshing)
            {
                return;
            }

            _isRefreshing = true;

            _refreshCts?.Cancel();
            _refreshCts?.Dispose();
            // Each analysis gets a fresh source, so the token passed to the four scans is the one
            // Unloaded will cancel.
            _refreshCts = new CancellationTokenSource();
            var cancellationToken = _refreshCts.Token;

            try
            {
                // This early return sits inside the try, so the finally still clears
                // `_isRefreshing`.
                if (!IsLoaded)
                {
                    return;
                }

                // Placeholder texts stay visible until all four results are in. If the run is
                // cancelled, they are never replaced.
                CleanableSpaceText.Text = LocalizationService.T("clean.status.analyzing");
                CleanableItemsText.Text = LocalizationService.T("clean.estimate.detail");

                // All four analyses are started before any is awaited, so they progress together
                // instead of one after another.
                var tempTask = FileOperations.AnalyzePathsAsync(FileOperations.GetKnownTempPaths(), cancellationToken);
                var cacheTask = FileOperations.AnalyzePathsAsync(FileOperations.GetKnownCachePaths(), cancellationToken);
                var aiTask = FileOperations.AnalyzePathsAsync(FileOperations.GetKnownAiCachePaths(), cancellationToken);
                var recycleTask = FileOperations.AnalyzeRecycleBinAsync(cancellationToken);

                // If any analysis throws, this await throws. Cancellation surfaces as
                // OperationCanceledException (TaskCanceledException derives from it) and is
                // swallowed below; any other error takes the generic catch.
                await Task.WhenAll(tempTask, cacheTask, aiTask, recycleTask);

                // Checked again after the await, because the page may have been left while the
                // scans ran. Touching the controls then would update a page that is not shown.
                if (cancellationToken.IsCancellationRequested || !IsLoaded)
                {
                    return;
                }

                // All four tasks have completed by this point, so Result returns at once without
                // blocking the UI thread.
                var tempAnalysis = tempTask.Result;
                var cacheAnalysis = cacheTask.Result;
                var aiAnalysis = aiTask.Result;
                var recycleAnalysis = recycleTask.Result;

                TempFilesSize.Text = FormatBytes(tempAnalysis.TotalBytes);
                // Every language switch in this page gives English for "en", the romanized Chinese
                // text for "zh", and Spanish for any other value. Only the zero-item temp text
                // comes from a localization key.
                TempFilesDesc.Text = tempAnalysis.TotalItems == 0
                    ? LocalizationService.T("clean.status.noTemp")
                    : LocalizationService.CurrentLanguage switch
                    {
                        "en" => $"{tempAnalysis.TotalItems:N0} temporary files detected",
                        "zh" => $"Jiance dao {tempAnalysis.TotalItems:N0} ge linshi wenjian",
                        _ => $"{tempAnalysis.TotalItems:N0} archivos temporales detectados"
                    };

                // Cache and AI descriptions also report PathsFound, the number of locations where
                // the scan found content, next to the file count.
                BrowserCacheSize.Text = FormatBytes(cacheAnalysis.TotalBytes);
                BrowserCacheDesc.Text = cacheAnalysis.TotalItems == 0
                    ? LocalizationService.CurrentLanguage switch
                    {
                        "en" => "No browser or system caches detected",
                        "zh" => "Wei jiance dao liulanqi huo xitong huancun",
                        _ => "No se detectaron cachés de navegador o sistema"
                    }
                    : LocalizationService.CurrentLanguage switch
                    {
                        "en" => $"{cacheAnalysis.TotalItems:N0} files in {cacheAnalysis.PathsFound:N0} real locations",
                        "zh" => $"{cacheAnalysis.TotalItems:N0} ge wenjian zai {cacheAnalysis.PathsFound:N0} ge shiji weizhi",
                        _ => $"{cacheAnalysis.TotalItems:N0} archivos en {cacheAnalysis.PathsFound:N0} ubicaciones reales"
                    };

                AICacheSize.Text = FormatBytes(aiAnalysis.TotalBytes);
                AICacheDesc.Text = aiAnalysis.TotalItems == 0
                    ? LocalizationService.CurrentLanguage switch
                    {
                        "en" => "No local AI caches detected",
                        "zh" => "Wei jiance dao bendi AI huancun",
                        _ => "No se detectaron cachés de IA locales"
                    }
                    : LocalizationService.CurrentLanguage switch
                    {
                        "en" => $"{aiAnalysis.TotalItems:N0} files in {aiAnalysis.PathsFound:N0} AI locations",
                        "zh" => $"{aiAnalysis.TotalItems:N0} ge wenjian zai {aiAnalysis.PathsFound:N0} ge AI weizhi",
                        _ => $"{aiAnalysis.TotalItems:N0} archivos en {aiAnalysis.PathsFound:N0} ubicaciones IA"
                    };

                RecycleBinSize.Text = FormatBytes(recycleAnalysis.TotalBytes);
                RecycleBinDesc.Text = recycleAnalysis.TotalItems == 0
                    ? LocalizationService.CurrentLanguage switch
                    {
                        "en" => "Recycle bin is empty",
                        "zh" => "Huishouzhan wei kong",
                        _ => "La papelera está vacía"
                    }
                    : LocalizationService.CurrentLanguage switch
                    {
                        "en" => $"{recycleAnalysis.TotalItems:N0} real items in the recycle bin",
                        "zh" => $"Huishouzhan zhong you {recycleAnalysis.TotalItems:N0} ge xiangmu",
                        _ => $"{recycleAnalysis.TotalItems:N0} elementos reales en la papelera"
                    };

                // Grand totals add the four categories. Example: 1,048,576 temp bytes, 524,288
                // cache bytes, 0 AI bytes and 524,288 recycle bytes sum to 2,097,152, which
                // FormatBytes shows as "2.0 MB".
                var totalBytes = tempAnalysis.TotalBytes + cacheAnalysis.TotalBytes + aiAnalysis.TotalBytes + recycleAnalysis.TotalBytes;
                var totalItems = tempAnalysis.TotalItems + cacheAnalysis.TotalItems + aiAnalysis.TotalItems + recycleAnalysis.TotalItems;
                CleanableSpaceText.Text = FormatBytes(totalBytes);
                CleanableItemsText.Text = LocalizationService.CurrentLanguage switch
                {
                    "en" => $"{totalItems:N0} items detected",
                    "zh" => $"Jiance dao {totalItems:N0} ge xiangmu",
                    _ => $"{totalItems:N0} elementos detectados"
                };

                // IsChecked is a nullable bool, so `!= false` keeps true and indeterminate.
                // Result: an empty recycle bin always unchecks the box; a non-empty one stays
                // checked unless the user had unchecked it, in which case it stays unchecked.
                ChkRecycleBin.IsChecked = recycleAnalysis.TotalItems > 0 && ChkRecycleBin.IsChecked != false;
            }
            catch (OperationCanceledException)
            {
                // Se cancela al abandonar la vista.
            }
            catch
            {
                // Only the totals are replaced with "not available". The per-category labels are
                // left as they were, so they may still show an earlier run's values.
                CleanableSpaceText.Text = LocalizationService.CurrentLanguage switch
                {
                    "en" => "Not available",
                    "zh" => "Bu keyong",
                    _ => "No disponible"
                };
                CleanableItemsText.Text = LocalizationService.CurrentLanguage switch
                {
                    "en" => "Could not analyze real storage",
                    "zh" => "Wufa fenxi shiji cunchu",
                    _ => "No se pudo analizar el almacenamiento real"
                };
            }
            finally
            {
                // Runs on every exit path, including the early returns and both catches, so a
                // failed or cancelled run never blocks later refreshes.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches TB, then prints one decimal.
        /// Examples: 1536 gives "1.5 KB", 0 gives "0.0 B", and 1,125,899,906,842,624 stops at the
        /// last unit as "1024.0 TB". The decimal separator follows the current culture.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;

            // A negative value never enters the loop and is printed in bytes, for example "-5.0
            // B".
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            return $"{size:F1} {sizes[order]}";
        }

        private async void CleanAll_Click(object sender, RoutedEventArgs e)
        {
            // Clean-all ignores the checkboxes: every category is cleaned, apart from AI when no
            // AI cleaner is registered.
            await ExecuteCleanupAsync(sender as Button, forceAll: true);
        }

        private async void CleanSelected_Click(object sender, RoutedEventArgs e)
        {
            // Clean-selected honours only checkboxes that are checked exactly true.
            await ExecuteCleanupAsync(sender as Button, forceAll: false);
        }

        private async Task ExecuteCleanupAsync(Button? button, bool forceAll)
        {
            // A sender that is not a Button ends the handler with no feedback.
            if (button == null) return;
            // The 100 ms press animation finishes before the checkboxes are read.
            await AnimateButtonClickAsync(button);

            try
            {
                // Unlike the recycle-bin rule during analysis, here an indeterminate (null)
                // checkbox counts as not selected.
                var cleanTempFiles  = forceAll || ChkTempFiles.IsChecked == true;
                var cleanAiCache    = forceAll || ChkAICache.IsChecked == true;
                var cleanBrowserCache = forceAll || ChkBrowserCache.IsChecked == true;
                var cleanRecycleBin = forceAll || ChkRecycleBin.IsChecked == true;

                // This branch can only be reached in selected mode, because forceAll makes all
                // four flags true.
                if (!cleanTempFiles && !cleanAiCache && !cleanBrowserCache && !cleanRecycleBin)
                {
                    var noSelectionMessage = LocalizationService.CurrentLanguage switch
                    {
                        "en" => "Select at least one category to clean.",
                        "zh" => "Zhiyu xuanze yige leibie jinxing qingli.",
                        _ => "Selecciona al menos una categoría para limpiar."
                    };
                    var noSelectionTitle = LocalizationService.CurrentLanguage switch
                    {
                        "en" => "No selection",
                        "zh" => "Wei xuanze",
                        _ => "Sin selección"
                    };
                    System.Windows.MessageBox.Show(noSelectionMessage, noSelectionTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The optimizer is required and aborts the cleanup when missing. The AI cleaner is
                // optional: without it, the AI category is skipped with no message.
                var optimizer = App.ServiceProvider.GetService<ISystemOptimizer>();
                var aiCleaner = App.ServiceProvider.GetService<IAICacheCleaner>();

                if (optimizer == null)
                {
                    System.Windows.MessageBox.Show(
                        LocalizationService.T("msg.clean.unavailable"),
                        LocalizationService.T("msg.error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // The title also prefixes the completion message shown later.
                var opTitle = forceAll
                    ? (LocalizationService.CurrentLanguage switch { "en" => "Full cleanup", "zh" => "Wanzheng qingli", _ => "Limpieza completa" })
                    : (LocalizationService.CurrentLanguage switch { "en" => "Selected cleanup", "zh" => "Yixuan qingli", _ => "Limpieza seleccionada" });

                var opDescription = forceAll
                    ? (LocalizationService.CurrentLanguage switch
                    {
                        "en" => "CALDEBEX will clean every category, even unchecked, using real system paths and emptying the actual recycle bin.",
                        "zh" => "CALDEBEX jiang qingli suoyou leibie (jishi weixuan), shiyong shiji xitong lujing bing qingkong zhenshi huishouzhan.",
                        _ => "CALDEBEX va a limpiar todas las categorías, aunque no estén marcadas, usando rutas reales del sistema y vaciado real de la papelera."
                    })
                    : (LocalizationService.CurrentLanguage switch
                    {
                        "en" => "CALDEBEX is running only the marked cleanup using real system paths and emptying the actual recycle bin.",
                        "zh" => "CALDEBEX zhengzai zhixing yixuan qingli, shiyong shiji xitong lujing bing qingkong zhenshi huishouzhan.",
                        _ => "CALDEBEX está ejecutando solo la limpieza marcada con rutas reales del sistema y vaciado real de la papelera."
                    });

                // OperationRunner receives the owner window, title, description and a delegate
                // that gets a progress object. It returns an outcome with WasCancelled and, when
                // not cancelled, the delegate's return value.
                var operation = await OperationRunner.RunAsync(
                    OperationRunner.ResolveOwner(this),
                    opTitle,
                    opDescription,
                    async progress =>
                    {
                        // Running totals across every cleaner that ran, returned as the
                        // operation's value.
                        long recoveredBytes = 0;
                        int removedItems = 0;

                        // 1. Temp files and recycle bin (SystemOptimizer), each only when checked
                        if (cleanTempFiles || cleanRecycleBin)
                        {
                            // ReportAsync takes the status text and a progress percentage. The
                            // steps used here go 20, 35, 70, 80, 90, 96.
                            await progress.ReportAsync(LocalizationService.CurrentLanguage switch
                            {
                                "en" => "Cleaning temp files and recycle bin",
                                "zh" => "Qingli linshi wenjian he huishouzhan",
                                _ => "Limpiando archivos temporales y papelera"
                            }, 20);

                            // The status steps at 35 and 70 are shown while the tracked calls run.
                            if (cleanTempFiles)
                            {
                                // RunTrackedAsync calls the delegate with its own cancellation
                                // token and shows the given status step while it runs.
                                var tempResult = await progress.RunTrackedAsync(
                                    ct => optimizer.CleanTempFilesAsync(ct),
                                    new OperationStatusStep(
                                        LocalizationService.CurrentLanguage switch
                                        {
                                            "en" => "Scanning temporary file paths",
                                            "zh" => "Saomiao linshi wenjian lujing",
                                            _ => "Escaneando rutas de archivos temporales"
                                        },
                                        35));

                                // Each cleaner result adds its BytesFreed and ItemsDeleted to the
                                // totals.
                                recoveredBytes += tempResult.BytesFreed;
                                removedItems += tempResult.ItemsDeleted;
                            }

                            if (cleanRecycleBin)
                            {
                                var recycleResult = await progress.RunTrackedAsync(
                                    ct => optimizer.CleanRecycleBinAsync(ct),
                                    new OperationStatusStep(
                                        LocalizationService.CurrentLanguage switch
                                        {
                                            "en" => "Emptying the recycle bin",
                                            "zh" => "Qingkong huishouzhan",
                                            _ => "Vaciando la papelera"
                                        },
                                        70));

                                recoveredBytes += recycleResult.BytesFreed;
                                removedItems += recycleResult.ItemsDeleted;
                            }
                        }

                        // 2. Browser/system cache (SystemOptimizer) and AI cache (AI cleaner), each only when checked
                        if (cleanBrowserCache || (cleanAiCache && aiCleaner != null))
                        {
                            // This outer check matches the inner ones, so the 80% message appears
                            // only when at least one of the two cleaners will really run.
                            await progress.ReportAsync(LocalizationService.CurrentLanguage switch
                            {
                                "en" => "Analyzing real browser and AI caches",
                                "zh" => "Fenxi shiji liulanqi he AI huancun",
                                _ => "Analizando cachés reales del navegador y de IA"
                            }, 80);

                            if (cleanBrowserCache)
                            {
                                var cacheResult = await progress.RunTrackedAsync(
                                    ct => optimizer.CleanCacheAsync(ct),
                                    new OperationStatusStep(
                                        LocalizationService.CurrentLanguage switch
                                        {
                                            "en" => "Cleaning browser caches",
                                            "zh" => "Qingli liulanqi huancun",
                                            _ => "Limpiando cachés de todos los navegadores"
                                        },
                                        90));

                                recoveredBytes += cacheResult.BytesFreed;
                                removedItems += cacheResult.ItemsDeleted;
                            }

                            if (cleanAiCache && aiCleaner != null)
                            {
                                var aiResult = await progress.RunTrackedAsync(
                                    ct => aiCleaner.CleanAsync(ct),
                                    new OperationStatusStep(
                                        LocalizationService.CurrentLanguage switch
                                        {
                                            "en" => "Cleaning AI model caches",
                                            "zh" => "Qingli AI moxing huancun",
                                            _ => "Limpiando cachés de modelos de IA"
                                        },
                                        96));

                                recoveredBytes += aiResult.BytesFreed;
                                removedItems += aiResult.ItemsDeleted;
                            }
                        }

                        // The tuple is unnamed, so callers read bytes as Item1 and items as Item2.
                        return (recoveredBytes, removedItems);
                    });

                // A cancelled operation shows a message and skips the refresh, even if some
                // cleaners had already finished.
                if (operation.WasCancelled)
                {
                    var cancelledMessage = LocalizationService.T("msg.clean.cancelled");
                    var cancelledTitle = LocalizationService.CurrentLanguage switch
                    {
                        "en" => "Cleanup cancelled",
                        "zh" => "Qingli yi quxiao",
                        _ => "Limpieza cancelada"
                    };
                    System.Windows.MessageBox.Show(cancelledMessage, cancelledTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A run that freed no bytes and removed no items ends silently, with no refresh
                // and no dialog. Example: selected mode with only an already empty recycle bin
                // checked gives (0, 0).
                var result = operation.Value;
                if (result.Item1 == 0 && result.Item2 == 0)
                {
                    return;
                }

                // Refreshing before the dialog updates the sizes behind it. If a timer refresh is
                // already running, the guard makes this call return at once.
                await RefreshCleanupAnalysisAsync();

                var doneTitle = LocalizationService.CurrentLanguage switch
                {
                    "en" => "Cleanup completed",
                    "zh" => "Qingli wancheng",
                    _ => "Limpieza completada"
                };
                // operation.Value is the same tuple as result: Item1 is shown through FormatBytes,
                // Item2 as a raw count.
                var doneMessage = LocalizationService.CurrentLanguage switch
                {
                    "en" => $"{opTitle} completed.\n\nSpace freed: {FormatBytes(operation.Value.Item1)}\nItems removed: {operation.Value.Item2}",
                    "zh" => $"{opTitle} wancheng.\n\nShifang kongjian: {FormatBytes(operation.Value.Item1)}\nShanchu xiangmu: {operation.Value.Item2}",
                    _ => $"{opTitle} completada.\n\nEspacio liberado: {FormatBytes(operation.Value.Item1)}\nElementos eliminados: {operation.Value.Item2}"
                };

                System.Windows.MessageBox.Show(
                    doneMessage,
                    doneTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception thrown while setting up or awaiting the operation, or while
                // building the result messages, ends up here and is shown with its message text.
                var errorPrefix = LocalizationService.CurrentLanguage switch
                {
                    "en" => "Error during cleanup: ",
                    "zh" => "Qingli shi chuxian cuowu: ",
                    _ => "Error durante la limpieza: "
                };
                System.Windows.MessageBox.Show(
                    errorPrefix + ex.Message,
                    LocalizationService.T("msg.error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void ViewLocations_Click(object sender, RoutedEventArgs e)
        {
            // Only Buttons carry the Tag that selects a category.
            if (sender is not Button button)
            {
                return;
            }

            await AnimateButtonClickAsync(button);

            try
            {
                // A missing Tag becomes an empty string, which matches no category, so the handler
                // returns with no message.
                var category = button.Tag?.ToString() ?? string.Empty;
                var descriptor = GetCategoryDescriptor(category);
                if (descriptor is null)
                {
                    return;
                }

                // Only the title from the descriptor is built into the progress heading. Its
                // description becomes the progress text.
                var analyzingTitle = LocalizationService.CurrentLanguage switch
                {
                    "en" => "Analyzing " + descriptor.Value.Title,
                    "zh" => "Fenxi zhong " + descriptor.Value.Title,
                    _ => "Analizando " + descriptor.Value.Title
                };

                var operation = await OperationRunner.RunAsync(
                    OperationRunner.ResolveOwner(this),
                    analyzingTitle,
                    descriptor.Value.Description,
                    async progress =>
                    {
                        // English and Spanish lower-case the title with ToLowerInvariant; the "zh"
                        // text keeps it as is.
                        await progress.ReportAsync(
                            LocalizationService.CurrentLanguage switch
                            {
                                "en" => "Preparing analysis of " + descriptor.Value.Title.ToLowerInvariant(),
                                "zh" => "Zhunbei fenxi " + descriptor.Value.Title,
                                _ => "Preparando análisis de " + descriptor.Value.Title.ToLowerInvariant()
                            },
                            12);
                        // A short pause after the 12% step before the real scan starts.
                        await progress.DelayAsync(TimeSpan.FromMilliseconds(250));

                        // The loader's list becomes the operation's value. The three steps at 42,
                        // 78 and 94 are shown while that single call runs.
                        return await progress.RunTrackedAsync(
                            descriptor.Value.Loader,
                            new OperationStatusStep(
                                LocalizationService.CurrentLanguage switch
                                {
                                    "en" => "Looking up real detected locations",
                                    "zh" => "Chazhao shiji jiance weizhi",
                                    _ => "Buscando ubicaciones reales detectadas"
                                },
                                42),
                            new OperationStatusStep(
                                LocalizationService.CurrentLanguage switch
                                {
                                    "en" => "Computing files and size per path",
                                    "zh" => "Jisuan mei tiao lujing de wenjian he daxiao",
                                    _ => "Calculando archivos y tamaño por ruta"
                                },
                                78),
                            new OperationStatusStep(
                                LocalizationService.CurrentLanguage switch
                                {
                                    "en" => "Sorting results for display",
                                    "zh" => "Paixu jieguo yi xianshi",
                                    _ => "Ordenando resultados para mostrarlos"
                                },
                                94));
                    });

                if (operation.WasCancelled)
                {
                    var cancelledMessage = LocalizationService.CurrentLanguage switch
                    {
                        "en" => "Location analysis was cancelled.",
                        "zh" => "Weizhi fenxi yi quxiao.",
                        _ => "El análisis de ubicaciones fue cancelado."
                    };
                    var cancelledTitle = LocalizationService.CurrentLanguage switch
                    {
                        "en" => "Analysis cancelled",
                        "zh" => "Fenxi yi quxiao",
                        _ => "Análisis cancelado"
                    };
                    System.Windows.MessageBox.Show(cancelledMessage, cancelledTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A null list is replaced with an empty one, so the dialog always gets a
                // collection.
                var details = operation.Value ?? Array.Empty<CleanupLocationDetail>();
                var dialog = new CleanupLocationsDialog(
                    LocalizationService.CurrentLanguage switch
                    {
                        "en" => descriptor.Value.Title + " locations",
                        "zh" => descriptor.Value.Title + " weizhi",
                        _ => "Ubicaciones de " + descriptor.Value.Title
                    },
                    descriptor.Value.Subtitle,
                    details)
                {
                    // The owner is resolved again here instead of reusing the one passed to the
                    // progress operation.
                    Owner = OperationRunner.ResolveOwner(this)
                };

                // Without an owner, the dialog centres on the screen.
                dialog.WindowStartupLocation = dialog.Owner is not null
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen;

                // ShowDialog is modal and returns only when the dialog is closed.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                var errorPrefix = LocalizationService.CurrentLanguage switch
                {
                    "en" => "Could not load locations: ",
                    "zh" => "Wufa jiazai weizhi: ",
                    _ => "No se pudieron cargar las ubicaciones: "
                };
                System.Windows.MessageBox.Show(
                    errorPrefix + ex.Message,
                    LocalizationService.T("msg.error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Scales the button to 95% around its centre for 100 ms. Whatever RenderTransform the
        /// button had before is replaced by Identity afterwards.
        /// </summary>
        private static async Task AnimateButtonClickAsync(Button button)
        {
            var scaleTransform = new ScaleTransform(0.95, 0.95);
            button.RenderTransform = scaleTransform;
            button.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            await Task.Delay(100);

            button.RenderTransform = Transform.Identity;
        }

        /// <summary>
        /// Maps a button Tag to a title, a progress description, a dialog subtitle and a loader
        /// that takes the token passed in by RunTrackedAsync. Unknown tags give null.
        /// </summary>
        private static (string Title, string Description, string Subtitle, Func<CancellationToken, Task<IReadOnlyList<CleanupLocationDetail>>> Loader)? GetCategoryDescriptor(string category)
        {
            // The language is read once, so all texts are fixed when the descriptor is built. The
            // loaders run only when invoked.
            var lang = LocalizationService.CurrentLanguage;
            return category switch
            {
                "TempFiles"    => (
                    LocalizationService.T("clean.cat.temp.title"),
                    lang switch { "en"=>"CALDEBEX is locating the real system temporary paths so you know exactly what could be cleaned.", "zh"=>"CALDEBEX zhengzai dingwei xitong shiji linshi lujing, rang ni zhidao juti keyi qingli shenme.", _=>"CALDEBEX está localizando las rutas temporales reales del sistema para que sepas exactamente qué podría limpiar."},
                    lang switch { "en"=>"Real temporary paths detected by CALDEBEX before deleting anything are shown.", "zh"=>"Qingli qian xianshi CALDEBEX jiance dao de shiji linshi lujing.", _=>"Se muestran las rutas temporales reales detectadas por CALDEBEX antes de borrar nada."},
                    c => FileOperations.AnalyzePathDetailsAsync(FileOperations.GetKnownTempPaths(), c)),
                "BrowserCache" => (
                    LocalizationService.T("clean.cat.browsers.title"),
                    lang switch { "en"=>"CALDEBEX is analyzing real browser and system caches to show you which locations contain cleanable files.", "zh"=>"CALDEBEX zhengzai fenxi shiji liulanqi he xitong huancun, zhanshi na xie weizhi baohan ke qingli wenjian.", _=>"CALDEBEX está analizando cachés reales de navegador y del sistema para mostrarte qué ubicaciones contienen archivos limpiables."},
                    lang switch { "en"=>"These are the real cache paths detected in browsers and system components.", "zh"=>"Zhexie shi liulanqi he xitong zujian zhong jiance dao de shiji huancun lujing.", _=>"Estas son las rutas reales de caché detectadas en navegadores y componentes del sistema."},
                    c => FileOperations.AnalyzePathDetailsAsync(FileOperations.GetKnownCachePaths(), c)),
                "AICache"      => (
                    LocalizationService.T("clean.cat.ai.title"),
                    lang switch { "en"=>"CALDEBEX is reviewing local AI model and cache paths that might take up disk space.", "zh"=>"CALDEBEX zhengzai jiancha keneng zhanyong kongjian de bendi AI moxing he huancun lujing.", _=>"CALDEBEX está revisando las rutas locales de modelos y cachés de IA que podrían ocupar espacio en disco."},
                    lang switch { "en"=>"These are the real AI cache locations detected on your machine.", "zh"=>"Zhexie shi ben ji jiance dao de shiji AI huancun weizhi.", _=>"Estas son las ubicaciones reales de caché IA detectadas en tu equipo."},
                    c => FileOperations.AnalyzePathDetailsAsync(FileOperations.GetKnownAiCachePaths(), c)),
                "RecycleBin"   => (
                    LocalizationService.T("clean.cat.recycle.title"),
                    lang switch { "en"=>"CALDEBEX is checking the real recycle bin locations for the current user across the available drives.", "zh"=>"CALDEBEX zhengzai jiancha dangqian yonghu zai ge ke yong qudongqi shang de shiji huishouzhan weizhi.", _=>"CALDEBEX está comprobando las ubicaciones reales de la papelera del usuario actual en las unidades disponibles."},
                    lang switch { "en"=>"These are the real recycle bin locations detected on your drives.", "zh"=>"Zhexie shi ni qudongqi shang jiance dao de shiji huishouzhan weizhi.", _=>"Estas son las ubicaciones reales de la papelera detectadas en tus unidades."},
                    AnalyzeRecycleBinDetailsAsync),
                _ => null
            };
        }

        /// <summary>
        /// Gives the recycle-bin loader the same signature as the path-based loaders, so it fits
        /// the descriptor's Loader slot.
        /// </summary>
        private static Task<IReadOnlyList<CleanupLocationDetail>> AnalyzeRecycleBinDetailsAsync(CancellationToken cancellationToken)
        {
            // On operating systems other than Windows, this returns an already completed empty
            // list without calling FileOperations.
            if (!OperatingSystem.IsWindows())
            {
                return Task.FromResult<IReadOnlyList<CleanupLocationDetail>>(Array.Empty<CleanupLocationDetail>());
            }

            return FileOperations.AnalyzeRecycleBinDetailsAsync(cancellationToken);
        }
    }
}
