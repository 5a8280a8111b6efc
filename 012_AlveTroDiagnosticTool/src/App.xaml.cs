/*
 * Builds the application's host and logging and then runs its startup sequence. The constructor
 * sets up the global Serilog logger and builds a generic host whose container holds the services,
 * the diagnostic modules and the view models. OnStartup then goes through a password gate, starts
 * the host, sets up store identity, shows the main window and starts the view model's background
 * work. OnExit stops the host and flushes the log. Resolving a view model through the container
 * returns a DevExpress-generated subclass of it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using AlveTro.Common.Helper;

using AlveTro.DiagnosticTool.Modules.Core;
using AlveTro.DiagnosticTool.Modules.AlveTro;
using AlveTro.DiagnosticTool.Modules.Network;
using AlveTro.DiagnosticTool.Modules.Pos;
using AlveTro.DiagnosticTool.Modules.PowerShell;
using AlveTro.DiagnosticTool.Modules.SqlServer;
using AlveTro.DiagnosticTool.Services;
using AlveTro.DiagnosticTool.Views;
using AlveTro.Services.Logging;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;

using AlveTro.Common.Enums;

namespace AlveTro.DiagnosticTool
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Stays null if host construction fails in the constructor, which is why OnExit checks it
        /// before stopping.
        /// </summary>
        private static IHost _host = null!;

        public App()
        {
            try
            {
                // The logger is configured before the host is built so that a failure while
                // building can still be written by Log.Error in the catch below.
                ConfigureLogger();

                _host = Host.CreateDefaultBuilder()
                    .UseSerilog()
                    .UseDefaultServiceProvider(options =>
                    {
                        // With both checks off, the container does not verify scope use or whether
                        // registrations can be resolved when it is built; a bad registration only
                        // fails when that service is first requested.
                        options.ValidateScopes = false;
                        options.ValidateOnBuild = false;
                    })
                    .ConfigureServices((_, services) => ConfigureServices(services))
                    .Build();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Diagnostics startup failed");
                System.Windows.MessageBox.Show($"Startup failed: {ex.Message}", "AlveTro Diagnostics",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // Exit code 1 marks a startup failure, while a cancelled password prompt exits
                // with 0.
                Shutdown(1);
            }
        }

        /// <summary>
        /// Returns the Serilog logger configuration without creating a logger.
        /// </summary>
        public static LoggerConfiguration GetLoggerConfiguration()
        {
            // Creates the log folder if it is missing, then deletes earlier DiagnosticTool log
            // files so each launch starts with fresh ones. A file that cannot be deleted, for
            // example one still open in another process, is skipped without error.
            var logDirectory = Path.Combine(
                PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro),
                "DiagnosticTool", "Logs");
            Directory.CreateDirectory(logDirectory);

            foreach (var oldFile in Directory.GetFiles(logDirectory, "DiagnosticTool-*.log"))
            {
                try { File.Delete(oldFile); } catch { }
            }

            // With daily rolling, Serilog inserts the date between the hyphen and the extension,
            // which is why the cleanup pattern above matches DiagnosticTool-*.log.
            var logFilePath = Path.Combine(logDirectory, "DiagnosticTool-.log");

            LogEventLevel minLevel;
            // Debug-level events are kept only while a debugger is attached. Otherwise Information
            // is the minimum, and the Microsoft and System namespaces are limited to Warning in
            // both cases.
            if (Debugger.IsAttached)
                minLevel = LogEventLevel.Debug;
            else
                minLevel = LogEventLevel.Information;

            return new LoggerConfiguration()
                .MinimumLevel.Is(minLevel)
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System", LogEventLevel.Warning)
                .Enrich.WithMachineName()
                .Enrich.WithEnvironmentName()
                .Enrich.FromLogContext()
                    .WriteTo.Debug(
                            outputTemplate: LoggerManager.OutputTemplate)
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

        /// <summary>
        /// Services are singletons, so each container shares one instance of them. Each diagnostic
        /// module is transient, so every resolve of the IDiagnosticModule set creates new
        /// instances.
        /// </summary>
        private static void ConfigureServices(IServiceCollection services)
        {
            services.AddLogging();
            services.AddHttpClient("DiagnosticApi");
            services.AddSingleton<DiagnosticApiClient>();
            services.AddSingleton<IStoreIdentityService, StoreIdentityService>();
            services.AddSingleton<ILocalDataToolHandler, LocalDataToolHandler>();
            services.AddSingleton<IClaudeAnalysisService, ClaudeAnalysisService>();
            services.AddSingleton<DiagnosticModuleRegistry>();
            services.AddSingleton<DiagnosticSessionLogger>();
            services.AddSingleton<SqlInstanceProber>();
            services.AddSingleton<PowerShellEngine>();

            // Diagnostic modules — each implements IDiagnosticModule and are registered here
            services.AddTransient<IDiagnosticModule, SqlServerInstallModule>();
            services.AddTransient<IDiagnosticModule, SsmsInstallModule>();
            services.AddTransient<IDiagnosticModule, AlveTroHealthModule>();
            services.AddTransient<IDiagnosticModule, LogAnalyzerModule>();
            services.AddTransient<IDiagnosticModule, NetworkCloudModule>();
            services.AddTransient<IDiagnosticModule, PosConnectivityModule>();
            services.AddTransient<IDiagnosticModule, PosFileFormatModule>();
            services.AddTransient<IDiagnosticModule, PowerShellRunnerModule>();

            // MainViewModel is a singleton, so the instance OnStartup initializes is the same one
            // MainWindow receives. The identity view model is transient, so each dialog gets a new
            // one.
            services.AddSingletonPOCOViewModel<ViewModels.MainViewModel>();
            services.AddTransientPOCOViewModel<ViewModels.StoreIdentityViewModel>();

            services.AddSingleton<MainWindow>(sp => new MainWindow(sp.GetRequiredService<ViewModels.MainViewModel>()));
            services.AddTransient<StoreIdentityDialog>(sp => new StoreIdentityDialog(sp.GetRequiredService<ViewModels.StoreIdentityViewModel>()));
        }

        /// <summary>
        /// async void: every exception has to be caught here, because none can reach a caller. Any
        /// failure shows a message box and shuts down with code 1.
        /// </summary>
        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                // Without the command-line flag or an attached debugger, the user must pass the
                // password dialog. Any result other than true, including closing the dialog, ends
                // the app with code 0.
                var isAuthorized = IsAuthorized(e.Args);

                if (!isAuthorized)
                {
                    var passwordDialog = new PasswordDialog();
                    var authResult = passwordDialog.ShowDialog();

                    if (authResult != true)
                    {
                        Shutdown(0);
                        return;
                    }
                }

                await _host.StartAsync();

                var identity = _host.Services.GetRequiredService<IStoreIdentityService>();

                // Try loading from existing config before prompting
                var loadedFromConfig = await identity.TryLoadFromExistingConfigAsync();

                // The identity prompt appears only when no existing configuration could be loaded.
                // The identity is stored and cached only if the dialog returns true and the view
                // model has both a license and a selected vendor; otherwise startup continues
                // without one, and the log shows "none".
                if (!loadedFromConfig)
                {
                    var identityDialog = _host.Services.GetRequiredService<StoreIdentityDialog>();

                    var dialogResult = identityDialog.ShowDialog();
                    if (dialogResult == true
                        && identityDialog.DataContext is ViewModels.StoreIdentityViewModel identityViewModel
                        && identityViewModel.LicenseDetail is not null
                        && identityViewModel.SelectedVendor is not null)
                    {
                        identity.SetFromLicense(identityViewModel.LicenseDetail, identityViewModel.SelectedVendor.Id);
                        identity.SaveCache();
                    }
                }

                var viewModel = _host.Services.GetRequiredService<ViewModels.MainViewModel>();
                // Initialize runs before the window is resolved and shown, so the view model is
                // ready when bindings first read it.
                viewModel.Initialize();

                var mainWindow = _host.Services.GetRequiredService<MainWindow>();
                MainWindow = mainWindow;
                mainWindow.Show();

                // RunStartupAsync does its own work in the background —
                // don't await it here so the window stays interactive.
                viewModel.RunStartupAsync();

                Log.Information("AlveTro Diagnostics started (authorized={IsAuthorized}, identity={Identity})",
                    isAuthorized, identity.StoreNumber ?? "none");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to start Diagnostics");
                System.Windows.MessageBox.Show($"Failed to start: {ex.Message}", "AlveTro Diagnostics",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Because of the await, base.OnExit runs only after the host stops or the 5-second timeout
        /// expires. CloseAndFlush in the finally block drains the async file sink even if stopping
        /// throws.
        /// </summary>
        protected override async void OnExit(System.Windows.ExitEventArgs e)
        {
            try
            {
                Log.Information("AlveTro Diagnostics shutting down");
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
                Log.CloseAndFlush();
            }

            base.OnExit(e);
        }

        private static bool IsAuthorized(string[] args)
        {
            // The flag is compared case-insensitively, so "--MM-AUTHORIZED" is accepted as well.
            return Debugger.IsAttached || args.Contains("--mm-authorized", StringComparer.OrdinalIgnoreCase);
        }
    }

    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers T as the service type with the DevExpress POCO-generated subclass as its
        /// implementation, so resolving T returns the generated type rather than T itself.
        /// </summary>
        public static IServiceCollection AddTransientPOCOViewModel<T>(this IServiceCollection services) where T : class
        {
            services.AddTransient(typeof(T), DevExpress.Mvvm.POCO.ViewModelSource.GetPOCOType(typeof(T)));
            return services;
        }

        public static IServiceCollection AddSingletonPOCOViewModel<T>(this IServiceCollection services) where T : class
        {
            services.AddSingleton(typeof(T), DevExpress.Mvvm.POCO.ViewModelSource.GetPOCOType(typeof(T)));
            return services;
        }
    }
}
