/*
 * Runs virus scans from a WPF page and reports the outcome in message boxes. Each button handler
 * plays a short press animation, picks a target folder, and passes RunScan a lambda that calls
 * IThreatScanner.ScanAsync on that folder. RunScan resolves the scanner from the application
 * service provider and builds localized overlay texts. It then runs the lambda through
 * OperationRunner with four labeled progress steps and turns the cancelled, found or clean result
 * into a localized message. Exceptions inside RunScan are caught and shown rather than escaping
 * the async void handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CALDEBEX.Core.Contracts;
using CALDEBEX.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace CALDEBEX.App.Views;

public partial class AntivirusPage : Page
{
    public AntivirusPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Quick scan targets the current user's profile folder, resolved at click time.
    /// </summary>
    private async void QuickScan_Click(object sender, RoutedEventArgs e)
    {
        // The animation is awaited before the scan starts, so the button shrinks for about 100 ms
        // before the overlay appears.
        if (sender is Button button)
            await AnimateButtonClickAsync(button);

        await RunScan("quick", async (scanner, cancellationToken) =>
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return await scanner.ScanAsync(userProfile, cancellationToken);
        });
    }

    /// <summary>
    /// Full scan also resolves and scans the user's profile folder.
    /// </summary>
    private async void FullScan_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
            await AnimateButtonClickAsync(button);

        await RunScan("full", async (scanner, cancellationToken) =>
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return await scanner.ScanAsync(userProfile, cancellationToken);
        });
    }

    private async void CustomScan_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
            await AnimateButtonClickAsync(button);

        // A file dialog is used to choose a folder. CheckFileExists is false and FileName is a
        // placeholder, so the user can open a folder and accept the placeholder name without
        // picking a real file.
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.CurrentLanguage switch
            {
                "en" => "Select folder to scan",
                "zh" => "Xuanze yao saomiao de wenjianjia",
                _ => "Seleccionar carpeta para escanear"
            },
            CheckFileExists = false,
            CheckPathExists = true,
            FileName = LocalizationService.CurrentLanguage switch
            {
                "en" => "Select folder",
                "zh" => "Xuanze wenjianjia",
                _ => "Seleccionar carpeta"
            }
        };

        if (dialog.ShowDialog() == true)
        {
            // The folder is the directory part of the returned name; for example, "C:\Data\Select
            // folder" yields "C:\Data".
            var folderPath = Path.GetDirectoryName(dialog.FileName);
            // GetDirectoryName can return null or empty, for example for a bare root path, and
            // then no scan runs.
            if (!string.IsNullOrEmpty(folderPath))
            {
                await RunScan("custom", async (scanner, cancellationToken) =>
                {
                    return await scanner.ScanAsync(folderPath, cancellationToken);
                });
            }
        }
    }

    // scanKind determina qué etiqueta localizada se usa para el título
    // del overlay.
    private async Task RunScan(string scanKind, Func<IThreatScanner, CancellationToken, Task<ScanResult>> scanFunc)
    {
        try
        {
            // GetService returns null instead of throwing when no IThreatScanner is registered,
            // which the next check handles.
            var scanner = App.ServiceProvider.GetService<IThreatScanner>();
            if (scanner == null)
            {
                MessageBox.Show(
                    LocalizationService.T("msg.av.unavailable"),
                    LocalizationService.T("msg.error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Etiqueta localizada del tipo de escaneo.
            string scanKindLabel = scanKind switch
            {
                "quick"  => LocalizationService.T("av.scan.quick"),
                "full"   => LocalizationService.T("av.scan.full"),
                "custom" => LocalizationService.T("av.scan.custom"),
                _        => scanKind,
            };

            // Compone "<verbo> <tipo>" según idioma.
            var scanTitle = LocalizationService.CurrentLanguage switch
            {
                "en" => $"Scan {scanKindLabel}",
                "zh" => $"Saomiao {scanKindLabel}",
                _    => $"Escaneo {scanKindLabel}",
            };

            // Any language code other than "en" or "zh" falls through to the Spanish texts, as in
            // every switch in this class.
            var scanSubtitle = LocalizationService.CurrentLanguage switch
            {
                "en" => $"CALDEBEX is running a {scanKindLabel} scan and will show progress so the app doesn't look frozen.",
                "zh" => $"CALDEBEX zhengzai zhixing {scanKindLabel} saomiao bing xianshi jindu, yibian yingyong bu kan qilai siji.",
                _    => $"CALDEBEX está realizando un escaneo {scanKindLabel} y te mostrará el avance para que la app no parezca bloqueada.",
            };

            // Cuatro pasos para marcar el progreso del escaneo.
            var stepPrep = LocalizationService.CurrentLanguage switch
            {
                "en" => $"Preparing {scanKindLabel} scan",
                "zh" => $"Zhunbei {scanKindLabel} saomiao",
                _    => $"Preparando escaneo {scanKindLabel}",
            };
            var stepSigs = LocalizationService.CurrentLanguage switch
            {
                "en" => "Loading local signatures and heuristics",
                "zh" => "Jiazai bendi qianming he qifa guize",
                _    => "Cargando firmas y heurísticas locales",
            };
            var stepAnalyze = LocalizationService.CurrentLanguage switch
            {
                "en" => "Analyzing files and critical paths",
                "zh" => "Fenxi wenjian he guanjian lujing",
                _    => "Analizando archivos y rutas críticas",
            };
            var stepSummary = LocalizationService.CurrentLanguage switch
            {
                "en" => "Summarizing analysis results",
                "zh" => "Zongjie fenxi jieguo",
                _    => "Resumiendo resultados del análisis",
            };

            // RunTrackedAsync gets the scan as a function of the cancellation token plus the four
            // step labels, each paired with a number in rising order (12, 32, 62, 90). Task.Run
            // moves the scan off the UI thread, and the same token reaches both Task.Run and the
            // scanner so cancelling can stop it before or during the scan.
            var operation = await OperationRunner.RunAsync<ScanResult>(
                OperationRunner.ResolveOwner(this),
                scanTitle,
                scanSubtitle,
                async progress => await progress.RunTrackedAsync(
                    ct => Task.Run(async () => await scanFunc(scanner, ct), ct),
                    new OperationStatusStep(stepPrep,     12),
                    new OperationStatusStep(stepSigs,     32),
                    new OperationStatusStep(stepAnalyze,  62),
                    new OperationStatusStep(stepSummary,  90)));

            // A cancelled operation shows only an information box and returns before Value is
            // read.
            if (operation.WasCancelled)
            {
                MessageBox.Show(
                    LocalizationService.T("msg.scan.cancelled"),
                    LocalizationService.CurrentLanguage switch
                    {
                        "en" => "Scan cancelled",
                        "zh" => "Saomiao yi quxiao",
                        _    => "Escaneo cancelado",
                    },
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A null result ends the method with no message at all.
            var result = operation.Value;
            if (result == null)
                return;

            // The ThreatsFound flag, not Threats.Count, chooses between the warning and the clean
            // message.
            if (result.ThreatsFound)
            {
                var foundLabel = LocalizationService.CurrentLanguage switch
                {
                    "en" => $"Scan completed.\n\n{result.Threats.Count} threat(s) detected:",
                    "zh" => $"Saomiao wancheng.\n\nJiance dao {result.Threats.Count} ge weixie:",
                    _    => $"Escaneo completado.\n\nSe detectaron {result.Threats.Count} amenaza(s):",
                };
                var foundTitle = LocalizationService.CurrentLanguage switch
                {
                    "en" => "Threats Detected",
                    "zh" => "Jiance dao weixie",
                    _    => "Amenazas Detectadas",
                };
                // Each threat is listed on its own line as "- path (level)" under the localized
                // count header, all in a single message box.
                MessageBox.Show(
                    foundLabel + "\n" + string.Join("\n", result.Threats.Select(t => $"- {t.Path} ({t.Level})")),
                    foundTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                var safeMessage = LocalizationService.CurrentLanguage switch
                {
                    "en" => "Scan completed successfully.\n\nNo threats detected.",
                    "zh" => "Saomiao wancheng.\n\nWei jiance dao weixie.",
                    _    => "Escaneo completado exitosamente.\n\nNo se detectaron amenazas.",
                };
                var safeTitle = LocalizationService.CurrentLanguage switch
                {
                    "en" => "System Safe",
                    "zh" => "Xitong anquan",
                    _    => "Sistema Seguro",
                };
                MessageBox.Show(
                    safeMessage,
                    safeTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Only ex.Message is shown; the exception type and stack are not.
            var errorMessage = LocalizationService.CurrentLanguage switch
            {
                "en" => "Error during scan: " + ex.Message,
                "zh" => "Saomiao chuxian cuowu: " + ex.Message,
                _    => "Error durante el escaneo: " + ex.Message,
            };
            MessageBox.Show(
                errorMessage,
                LocalizationService.T("msg.error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shrinks the button to 95% around its center for 100 ms as press feedback, then resets it.
    /// Any RenderTransform the button already had is replaced, and afterwards it becomes Identity.
    /// </summary>
    private static async Task AnimateButtonClickAsync(Button button)
    {
        var scale = new ScaleTransform(0.95, 0.95);
        button.RenderTransform = scale;
        // An origin of (0.5, 0.5) makes the scale shrink toward the center instead of the top-left
        // corner.
        button.RenderTransformOrigin = new Point(0.5, 0.5);

        // Task.Delay does not block the UI thread, so the page keeps rendering while the button is
        // scaled.
        await Task.Delay(100);

        // Identity is assigned instead of a new scale of 1.0, which also clears the temporary
        // ScaleTransform.
        button.RenderTransform = Transform.Identity;
    }
}
