using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Database.Extensions;
using AlveTro.DXSplashScreen;
using AlveTro.Extensions;
using AlveTro.Services.Background;
using AlveTro.Services.Headless;
using AlveTro.Services.Logging;
using AlveTro.Services.Screenshots;
using AlveTro.Startup;
using AlveTro.Startup.Services;
using AlveTro.Startup.ViewModels;
using AlveTro.ViewModels;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Serilog;
using Serilog.Events;

using Velopack;

namespace AlveTro
{
    /// <summary>
    /// The desktop app's start. <c>AlveTro.exe</c> opens the splash screen, runs the startup checks and
    /// shows the main window; <c>AlveTro.exe --headless &lt;command&gt;</c> runs one job with no window and
    /// exits with its code (<see cref="HeadlessRunner"/>).
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private static IHost _host = null!;
        private readonly string[] _args;
        private readonly HeadlessCommand _command;
        private readonly bool _headless;

        public App()
        {
            // Velopack's install, update and uninstall hooks run first; they may end the process.
            VelopackApp.Build().Run();

            _args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            _command = HeadlessRunner.ParseCommand(_args);
            // --headless with no command it knows still runs without a window, so HeadlessRunner
            // can end it with the bad-command code.
            _headless = _command != HeadlessCommand.None
                || _args.Any(arg => arg.Trim().TrimStart('-', '/').Equals("headless", StringComparison.OrdinalIgnoreCase));
            // Before the host starts, so a connection formed while a singleton is built carries the
            // right name.
            HeadlessRunner.ApplyLaunchContext(_command, _args);
            ScreenshotMode.IsActive = _command == HeadlessCommand.Screenshot;

            try
            {
                ConfigureLogger();

                _host = Host.CreateDefaultBuilder()
                    .UseContentRoot(AppContext.BaseDirectory)
                    .UseSerilog()
                    .UseDefaultServiceProvider(options =>
                    {
                        options.ValidateScopes = false;
                        options.ValidateOnBuild = false;
                    })
                    .ConfigureServices((_, services) => ConfigureServices(services))
                    .Build();

                // Before any XAML using {DISource} loads.
                DISource.Resolver = Resolve;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AlveTro startup failed");
                if (!_headless)
                {
                    MessageBox.Show($"Startup failed: {ex.Message}", "AlveTro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Shutdown(HeadlessRunner.ExitFailed);
            }
        }

        /// <summary>
        /// Returns the Serilog logger configuration without creating a logger; the log files are
        /// AlveTro-yyyyMMdd.log in the AlveTro log folder.
        /// </summary>
        public static LoggerConfiguration GetLoggerConfiguration()
        {
            var logFilePath = Path.Combine(
                PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro),
                "AlveTro-.log");

            return new LoggerConfiguration()
                .MinimumLevel.Is(Debugger.IsAttached ? LogEventLevel.Debug : LogEventLevel.Information)
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System", LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .WriteTo.Debug(outputTemplate: LoggerManager.OutputTemplate)
                .WriteTo.Async(x => x.File(logFilePath, outputTemplate: LoggerManager.OutputTemplate,
                    fileSizeLimitBytes: 50_000_000, rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 14,
                    shared: true, flushToDiskInterval: TimeSpan.FromSeconds(1),
                    rollingInterval: RollingInterval.Day));
        }

        public static void ConfigureLogger()
        {
            Log.Logger = GetLoggerConfiguration().CreateLogger();
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // LoggingManagementService rebuilds the logger with this after clearing the log files.
            services.AddSingleton<Func<LoggerConfiguration>>(_ => GetLoggerConfiguration);
            services.AddAppCoreServices(Dispatcher);
            services.AddMMServiceClasses();
            services.AddViews();
            services.AddStartupServices();
            services.AddDelegateFactories();
            services.AddMultiTableSyncService();
            services.AddDatabaseManagement();
            services.AddSqlDatabaseServices();
            services.LogDebugDetails();
        }

        /// <summary>
        /// The lookup behind {DISource} and DI.Get/GetNamed/GetKeyed: a keyed registration under the
        /// key (or name) when one exists, else the type's own registration.
        /// </summary>
        private static object? Resolve(Type type, object? key, string? name)
        {
            var serviceKey = key ?? name;
            if (serviceKey is not null
                && _host.Services is IKeyedServiceProvider keyed
                && keyed.GetKeyedService(type, serviceKey) is { } keyedService)
            {
                return keyedService;
            }

            return _host.Services.GetService(type);
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (_host is null)
            {
                return;
            }

            try
            {
                await _host.StartAsync();

                if (_headless)
                {
                    // No window decides the end of a headless run: the process exits with the run's code.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    Shutdown(await RunHeadlessAsync(_host.Services));
                    return;
                }

                // Tells the background service and headless runs that the app is open; released on exit.
                InteractiveSessionPresence.Acquire();

                var splashViewModel = _host.Services.GetRequiredService<SplashScreenNewViewModel>();
                var splash = new SplashScreenView { DataContext = splashViewModel };
                splashViewModel.SetSplashWindow(splash);
                _host.Services.GetRequiredService<IStartupCheckService>().SetStartupWindow(splash);
                splash.Show();

                // Runs the startup checks, then shows the main window and closes the splash.
                await splashViewModel.InitializeAsync();

                var mainWindow = Windows.OfType<MainMMWindow>().FirstOrDefault();
                if (mainWindow is null)
                {
                    // The checks failed; the splash view model has already reported it and shut down.
                    return;
                }

                MainWindow = mainWindow;
                await _host.Services.GetRequiredService<MainMMViewModel>().InitializeAsync();

                Log.Information("AlveTro started");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to start AlveTro");
                if (!_headless)
                {
                    MessageBox.Show($"Failed to start: {ex.Message}", "AlveTro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Shutdown(HeadlessRunner.ExitFailed);
            }
        }

        /// <summary>
        /// One headless command. Exit codes: 0 success, 1 failed, 2 locked, 3 bad command.
        /// </summary>
        private async Task<int> RunHeadlessAsync(IServiceProvider services)
        {
            var logger = services.GetRequiredService<ILogger<App>>();
            logger.LogInformation("Headless run: {Command}", _command);

            try
            {
                switch (_command)
                {
                    // No known command: HeadlessRunner ends the run with the bad-command code.
                    case HeadlessCommand.None:
                    // The update runs without the store database: it takes its own lock and
                    // restarts the background service on the new build.
                    case HeadlessCommand.InstallUpdates:
                        return await HeadlessRunner.RunAsync(services, _command, HeadlessRunner.ParseOwnerKind(_args), HeadlessRunner.ParseVendorOnly(_args));

                    // The successor of an InstallUpdates run brings the background service back up.
                    case HeadlessCommand.PostUpdateStartService:
                        return BackgroundWindowsServiceController.TryStartServiceNoElevation(TimeSpan.FromSeconds(60), logger)
                            ? HeadlessRunner.ExitSuccess
                            : HeadlessRunner.ExitFailed;
                }

                // The windowed start's checks, with no dialogs: database, configuration, licence.
                await services.GetRequiredService<IStartupCheckService>().RunStartupChecksAsync(
                    progress => logger.LogInformation("Startup: {Message}", progress.Message),
                    CancellationToken.None,
                    headless: true);

                return _command switch
                {
                    HeadlessCommand.Parity => await ParityRunner.RunAsync(services, HeadlessRunner.ParseParityOptions(_args)),
                    HeadlessCommand.Screenshot => await ScreenshotRunner.RunAsync(CreateMainWindow(services), HeadlessRunner.ParseScreenshotOptions(_args), services),
                    HeadlessCommand.Record => await RecordRunner.RunAsync(CreateMainWindow(services), HeadlessRunner.ParseRecordOptions(_args), services),
                    _ => await HeadlessRunner.RunAsync(services, _command, HeadlessRunner.ParseOwnerKind(_args), HeadlessRunner.ParseVendorOnly(_args)),
                };
            }
            catch (ArgumentException ex)
            {
                logger.LogError(ex, "Headless command {Command}: bad arguments", _command);
                return HeadlessRunner.ExitBadCommand;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Headless run failed: {Command}", _command);
                return HeadlessRunner.ExitFailed;
            }
        }

        /// <summary>
        /// The main window for the screenshot and recording runs. The runners show it and wait for
        /// the view model's startup, which begins once the window has loaded.
        /// </summary>
        private MainMMWindow CreateMainWindow(IServiceProvider services)
        {
            var mainWindow = services.GetRequiredService<MainMMWindow>();
            var viewModel = (MainMMViewModel)mainWindow.DataContext;
            MainWindow = mainWindow;
            mainWindow.Loaded += async (_, _) =>
            {
                try
                {
                    await viewModel.InitializeAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Main window startup failed");
                }
            };
            return mainWindow;
        }

        protected override async void OnExit(ExitEventArgs e)
        {
            try
            {
                Log.Information("AlveTro shutting down");
                if (_host is not null)
                {
                    await _host.StopAsync(TimeSpan.FromSeconds(5));
                    _host.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during shutdown");
            }
            finally
            {
                InteractiveSessionPresence.Release();
                Log.CloseAndFlush();
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Removes the desktop and Start-menu shortcuts the old AlveTro version leaves behind once it
        /// is uninstalled: every AlveTro shortcut (all users and this user) whose target no longer
        /// exists. Shortcuts to the installed version keep their target and stay.
        /// </summary>
        public static void CleanupLegacyShortcuts()
        {
            var folders = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            };

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return;
            }

            dynamic shell = Activator.CreateInstance(shellType)!;
            foreach (var folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
            {
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
                foreach (var shortcut in Directory.EnumerateFiles(folder, "*AlveTro*.lnk", options))
                {
                    try
                    {
                        string target = shell.CreateShortcut(shortcut).TargetPath;
                        if (!string.IsNullOrEmpty(target) && !File.Exists(target))
                        {
                            File.Delete(shortcut);
                            Log.Information("Removed legacy shortcut {Shortcut} (target {Target} is gone)", shortcut, target);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Could not remove legacy shortcut {Shortcut}", shortcut);
                    }
                }
            }
        }
    }
}
