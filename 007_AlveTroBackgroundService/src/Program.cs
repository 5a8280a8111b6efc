using AlveTro.BackgroundService;
using AlveTro.BackgroundService.Services;
using AlveTro.Common.Models;
using AlveTro.Common.Services.Background;

var builder = Host.CreateApplicationBuilder(args);

// Runs as the Windows service when the service control manager starts it; as a console process otherwise.
builder.Services.AddWindowsService(options => options.ServiceName = "AlveTroBackgroundService");

// The desktop app's active database, read from its DatabaseConnections.json on every call, so a
// database switched in the app is followed without a restart.
builder.Services.AddSingleton<Func<string>>(_ => () => DatabaseConnections.LoadSettings().ActiveMM3ConnectionString);

builder.Services.AddSingleton<BackgroundSettingsStore>();
builder.Services.AddSingleton<IBackgroundJobLockService>(sp => new BackgroundJobLockService(sp.GetRequiredService<Func<string>>()));
builder.Services.AddSingleton<IBackgroundJobStatusService, BackgroundJobStatusService>();
builder.Services.AddSingleton<IPendingPipelineWorkService, PendingPipelineWorkService>();
builder.Services.AddSingleton<HeadlessLauncher>();
builder.Services.AddSingleton<UpdateFeedChecker>();
builder.Services.AddSingleton<ServiceCheckinClient>();
builder.Services.AddSingleton<ServiceCommandDispatcher>();
builder.Services.AddSingleton<ServiceHeartbeat>();
builder.Services.AddHostedService<Worker>();

builder.Build().Run();
