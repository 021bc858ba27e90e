/*
 * Starts the WPF application. It first hooks handlers for unhandled exceptions from the AppDomain,
 * the UI dispatcher and the task scheduler. It then builds a container of singleton services,
 * exposed through the static ServiceProvider, and sets Spanish as the starting language. Next it
 * shows the main window and queues a deferred step at idle priority. That step loads the saved
 * config and applies its language and theme, so the window can appear before config is read.
 */
using System.Windows;
using System.Windows.Threading;
using CALDEBEX.Core.Contracts;
using System;
using Microsoft.Extensions.DependencyInjection;
using CALDEBEX.Tools.Windows;
using CALDEBEX.Optimizer.Executors;
using CALDEBEX.App.Services;

namespace CALDEBEX.App;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnStartup. It holds null, despite the null-forgiving initializer, until
    /// BuildServiceProvider returns, so any static read before that point gets null.
    /// </summary>
    public static IServiceProvider ServiceProvider { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        StartupDiagnostics.Log("OnStartup begin");
        // This handler only logs and shows a message. It cannot mark the exception handled, so it
        // runs as the process is already failing.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // logged through its string form instead.
            if (args.ExceptionObject is Exception ex)
            {
                StartupDiagnostics.Log("AppDomain unhandled exception", ex);
            }
            else
            {
                StartupDiagnostics.Log($"AppDomain unhandled exception object: {args.ExceptionObject}");
            }

            MessageBox.Show($"Error no controlado: {args.ExceptionObject}", "Error Fatal", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // Exceptions raised on the UI thread end up here. Setting Handled keeps the application
        // running after the message box closes.
        DispatcherUnhandledException += (_, args) =>
        {
            StartupDiagnostics.Log("Dispatcher unhandled exception", args.Exception);
            MessageBox.Show($"Error: {args.Exception.Message}\n\n{args.Exception.StackTrace}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            StartupDiagnostics.Log("TaskScheduler unobserved task exception", args.Exception);
            // Marking the exception observed stops the task scheduler from escalating it further
            // once it has been logged.
            args.SetObserved();
        };

        base.OnStartup(e);

        // The application exits when the main window closes, even if other windows are still open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        try
        {
            // Built before MainWindow is created, so window code that resolves services through
            // the static provider finds it set.
            ServiceProvider = BuildServiceProvider();
            StartupDiagnostics.Log("Service provider built");
            
            // Initialize localization
            LocalizationService.Initialize("es");
            
            // Localization has already been set to "es" at this point. The deferred step may
            // switch it to the saved language later.
            var mainWindow = new MainWindow
            {
                ShowInTaskbar = true,
                WindowState = WindowState.Normal
            };
            
            StartupDiagnostics.Log("MainWindow created");
            
            MainWindow = mainWindow;
            mainWindow.Show();
            mainWindow.Activate();
            mainWindow.Focus();

            StartupDiagnostics.Log("MainWindow shown");
            
            // Turning Topmost on and then off lifts the window above other applications without
            // leaving it pinned there.
            mainWindow.Topmost = true;
            mainWindow.Topmost = false;

            BeginDeferredInitialization();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Startup failed", ex);
            MessageBox.Show(
                $"Error al iniciar la aplicación: {ex.Message}\n\n{ex.StackTrace}\n\nLog: {StartupDiagnostics.LogPath}",
                "Error de Inicio",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Exit code 1 marks a failed start, after the message box has shown the error and the
            // log path.
            Shutdown(1);
        }
    }

    /// <summary>
    /// Every registration is a singleton, so each service is created once, on first resolve, and
    /// shared. ISecretStore maps to FileDpapiSecretStore, while CredentialManagerSecretStore can
    /// only be resolved by its concrete type.
    /// </summary>
    private static IServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();

        // Security & Config
        services.AddSingleton<CALDEBEX.Security.CredentialManagerSecretStore>();
        services.AddSingleton<ISecretStore, CALDEBEX.Security.FileDpapiSecretStore>();
        services.AddSingleton<IConfigRepository, CALDEBEX.Security.JsonConfigRepository>();
        services.AddSingleton<IAIUsageLogStore, CALDEBEX.Security.JsonAIUsageLogStore>();

        // App services
        services.AddSingleton<INotificationFeedService, NotificationFeedService>();
        services.AddSingleton<IAdvertisingService, AdvertisingService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IProcessMonitor, CALDEBEX.Tools.Windows.ProcessMonitorService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.INetworkMonitor, CALDEBEX.Tools.Windows.NetworkMonitorService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IPowerProfileService, CALDEBEX.Tools.Windows.PowerProfileService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IToolsPolicyEngine, CALDEBEX.Tools.Windows.ToolsPolicyEngine>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IThreatScanner, CALDEBEX.Optimizer.ThreatScannerService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.ISystemOptimizer, CALDEBEX.Optimizer.SystemOptimizerService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IAICacheCleaner, CALDEBEX.Optimizer.AICacheCleanerService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IGamerModeService, CALDEBEX.Optimizer.GamerModeService>();
        services.AddSingleton<Core.Services.OptimizationOrchestrator>();
        services.AddSingleton<CALDEBEX.Core.Contracts.ISystemHealthService, CALDEBEX.Tools.Windows.SystemHealthService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IFileInsightsService, CALDEBEX.Tools.Windows.FileInsightsService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IPortScannerService, CALDEBEX.Tools.Windows.PortScannerService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IFirewallService, CALDEBEX.Tools.Windows.FirewallService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IDefenderService, CALDEBEX.Tools.Windows.DefenderService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IServicesManager, CALDEBEX.Tools.Windows.ServicesManagerService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IStartupItemsService, CALDEBEX.Tools.Windows.StartupItemsService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IRestorePointService, CALDEBEX.Tools.Windows.RestorePointService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.INetworkToolsService, CALDEBEX.Tools.Windows.NetworkToolsService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.ICleaningCommandExecutor, CALDEBEX.Optimizer.CleaningCommandExecutor>();
        // The three executors are registered by concrete type, so consumers must ask for the class
        // itself, not an interface.
        services.AddSingleton<SystemActionsExecutor>();
        services.AddSingleton<FileActionsExecutor>();
        services.AddSingleton<SecurityActionsExecutor>();
        services.AddSingleton<IOperationConfirmationService, WpfOperationConfirmationService>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IToolDispatcher, ToolDispatcher>();
        services.AddSingleton<CALDEBEX.Core.Contracts.IPromptLibrary, PromptLibrary>();

        // AI Service
        services.AddSingleton<CALDEBEX.Core.Contracts.IAIChatService, CALDEBEX.AI.OpenAIChatService>();

        return services.BuildServiceProvider();
    }


    private void BeginDeferredInitialization()
    {
        // ApplicationIdle priority makes the work run only after queued input and rendering work,
        // including the first paint of the window, has been processed.
        Dispatcher.BeginInvoke(new Action(InitializeAfterStartupAsync), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The method is async void, so nothing awaits it. The surrounding catch logs every failure, so
    /// none reaches the dispatcher handler and no error is shown to the user.
    /// </summary>
    private async void InitializeAfterStartupAsync()
    {
        try
        {
            StartupDiagnostics.Log("Deferred startup initialization begin");

            // GetService returns null for an unregistered type, and the pattern match then skips
            // config handling entirely.
            if (ServiceProvider.GetService(typeof(IConfigRepository)) is IConfigRepository repository)
            {
                var loaded = await repository.LoadAsync<CALDEBEX.Core.Models.AppConfig>("config");
                StartupDiagnostics.Log("Config loaded during deferred initialization");

                // A missing config or a blank language leaves the "es" set during startup in
                // place.
                if (!string.IsNullOrWhiteSpace(loaded?.Language))
                {
                    LocalizationService.Initialize(loaded.Language);
                }

                // When the window set in OnStartup is a MainWindow, that window applies the theme
                // itself. It gets false when the config is null or DarkMode is not true.
                if (MainWindow is MainWindow mainWindow)
                {
                    mainWindow.ApplyInitialTheme(loaded?.DarkMode == true);
                    mainWindow.RefreshLanguageUi();
                }
                else if (loaded?.DarkMode == true)
                {
                    SwitchTheme(darkMode: true);
                }
            }

            StartupDiagnostics.Log("Deferred startup initialization end");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Deferred startup initialization failed", ex);
        }
    }

    public void SwitchTheme(bool darkMode)
    {
        try
        {
            StartupDiagnostics.Log($"SwitchTheme called. DarkMode={darkMode}");
            var dict = Resources;
            // Clearing removes every merged dictionary, including any added elsewhere. The theme
            // is added first and Styles second, because WPF searches later merged dictionaries
            // first.
            dict.MergedDictionaries.Clear();
            dict.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri(darkMode ? "/CALDEBEX.App;component/Themes/DarkTheme.xaml" : "/CALDEBEX.App;component/Themes/LightTheme.xaml", UriKind.Relative)
            });
            dict.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/CALDEBEX.App;component/Themes/Styles.xaml", UriKind.Relative)
            });
        }
        catch { }
    }
}
