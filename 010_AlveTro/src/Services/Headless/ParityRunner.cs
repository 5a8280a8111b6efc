using System.Diagnostics;
using System.Text.Json;
using DevExpress.Mvvm;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Headless;

/// <summary>
/// Runs one parity measurement: configures the database the way the harness was asked to, then
/// exercises the same main work the windowed flows do — Store Manager build, the vendor/category
/// update, the main-table mode switch, the post-import rebuild pipeline
/// (<see cref="MainMMViewModel.RebuildAfterImportForParityAsync"/>), and a strategy with its
/// validation pass. The stopwatch gives the speed axis of the parity matrix; the JSON result file
/// gives the row-count and state axes.
///
/// <para>Every step calls the windowed view-model's own method, so the headless run drives the
/// same code the windowed flows do.</para>
/// </summary>
public static class ParityRunner
{
	/// <summary>Runs the measurement. Returns the process exit code (0 on success).</summary>
	public static async Task<int> RunAsync(IServiceProvider services, ParityOptions options)
	{
		var logger = services.GetRequiredService<ILogger<MainMMViewModel>>();
		var settings = services.GetRequiredService<ApplicationSettingsService>();
		var databaseService = services.GetRequiredService<DatabaseService>();
		var total = Stopwatch.StartNew();

		var result = new ParityResult
		{
			Database = databaseService.ActiveDatabaseName ?? string.Empty,
			PointOfSale = settings.PointOfSaleSystemTypeName,
			StartedAt = DateTime.Now,
		};
		// Starts as failure and is set to 0 only after every requested step finished, so any throw
		// leaves exit code 1.
		var exitCode = 1;
		try
		{
			var viewModel = services.GetRequiredService<MainMMViewModel>();
			// Head-less: a complete refresh's correction review auto-OKs instead of opening
			// the read-only viewer dialog (which would hang an unattended run).
			viewModel.IsHeadless = true;
			// …and a machine-run, so its confirmations get a fixed answer instead of
			// waiting for someone who will never click them.
			viewModel.HeadlessReporter = new LogHeadlessProgressReporter(logger);
			// Every confirmation answers Abort, so a prompt the run did not plan for stops that
			// action rather than proceeding.
			viewModel.UseHeadlessMessageBox(new HeadlessMessageBoxService(logger, MessageResult.Abort));
			viewModel.InstallMultiTableRebuildHook();

			result.SingleTableBefore = databaseService.UseSingleMainTable;
			result.GroupingBefore = databaseService.UseStoreGrouping;
			logger.LogInformation(
				"Parity run: database {Db}, single-table {Single}, grouping {Grouping}; " +
				"requested single-table={ReqSingle} grouping={ReqGrouping} strategy={Strategy} run={Run}",
				result.Database, result.SingleTableBefore, result.GroupingBefore,
				options.SingleTable, options.Grouping, options.Strategy ?? "(active)", options.RunStrategy);

			// ---- Step 1: grouping setting. Comes before the build steps so a grouped build
			// happens in the requested grouping.
			var groupingChanged = false;
			// A null option or an already-matching value leaves the setting untouched and
			// groupingChanged false.
			if (options.Grouping is bool grouping && grouping != databaseService.UseStoreGrouping)
			{
				// Both the persisted setting and the live service flag are updated, so later steps
				// and a later launch see the same grouping.
				settings.SetValue(Common.Enums.ApplicationSettingKey.UseStoreGrouping, grouping.ToString());
				databaseService.UseStoreGrouping = grouping;
				groupingChanged = true;
				logger.LogInformation("Parity run: store grouping set to {Grouping}", grouping);
			}

			// ---- Step 2: Store Manager — loads or builds the stores and produces the value
			// lookup the strategy runs against.
			if (options.InitStoreManager)
			{
				var sw = Stopwatch.StartNew();
				await services.GetRequiredService<StoreManagerViewModelFactoryDelegate>()(null);
				logger.LogInformation("Parity run: Store Manager initialize finished in {Seconds:F0}s", sw.Elapsed.TotalSeconds);
			}

			// ---- Step 3: the vendor/category update, once, in the current grouping.
			if (options.SyncVendor)
			{
				var sw = Stopwatch.StartNew();
				await viewModel.UpdateVendorData();
				result.SyncSeconds = sw.Elapsed.TotalSeconds;
				logger.LogInformation("Parity run: vendor sync finished in {Seconds:F0}s", result.SyncSeconds);
			}

			// ---- Step 4: the mode switch — switch the main-table mode when it differs from the
			// requested one. Leaves the mode as given.
			if (options.SingleTable is bool single && single != databaseService.UseSingleMainTable)
			{
				var sw = Stopwatch.StartNew();
				// A failed switch throws, so later steps never run against a half-switched
				// database and the result still carries the switch message.
				var switchResult = await viewModel.SwitchMainTableModeCoreAsync(single);
				result.SwitchSeconds = sw.Elapsed.TotalSeconds;
				result.SwitchMessage = switchResult.Message;
				result.RowsBuilt = switchResult.RowsBuilt;
				result.TablesDropped = switchResult.TablesDropped.Count;
				if (!switchResult.Success)
					throw new InvalidOperationException("Main-table mode switch failed: " + switchResult.Message);
			}
			else if (groupingChanged && databaseService.UseSingleMainTable)
			{
				// No mode switch, but the grouping setting changed while the single table stands:
				// the active grain must follow it.
				var sw = Stopwatch.StartNew();
				// A null result means the grain was already present; that counts as success with
				// zero rows built.
				var grainResult = await viewModel.EnsureActiveGrainCoreAsync();
				result.SwitchSeconds = sw.Elapsed.TotalSeconds;
				result.SwitchMessage = grainResult?.Message ?? "Active grain already present; nothing built.";
				result.RowsBuilt = grainResult?.RowsBuilt ?? 0;
				if (grainResult is not null && !grainResult.Success)
					throw new InvalidOperationException("Building the active grain failed: " + grainResult.Message);
			}

			// Re-read the state the recorded numbers must belong to.
			result.SingleTableAfter = databaseService.UseSingleMainTable;
			result.GroupingAfter = databaseService.UseStoreGrouping;

			// ---- Step 5: the rebuild pipeline.
			if (options.Rebuild)
			{
				var sw = Stopwatch.StartNew();
				await viewModel.RebuildAfterImportForParityAsync();
				result.RebuildSeconds = sw.Elapsed.TotalSeconds;
				logger.LogInformation("Parity run: post-import rebuild pipeline finished in {Seconds:F0}s", result.RebuildSeconds);
			}

			// ---- Step 6: activate the strategy ---------------------------------------------
			if (!string.IsNullOrWhiteSpace(options.Strategy))
				await viewModel.SetActiveStrategyForParityAsync(options.Strategy);
			// Read even when no strategy was requested, so the result names whichever strategy was
			// already active.
			result.Strategy = viewModel.ActiveStrategyNameForParity;

			// ---- Step 7: run the strategy + the post-run validation pass ---------------------
			if (options.RunStrategy)
			{
				var sw = Stopwatch.StartNew();
				var summary = await viewModel.ExecuteStrategyForParityAsync();
				result.StrategySeconds = sw.Elapsed.TotalSeconds;
				// A missing summary counts as failure, which throws below and makes the exit code
				// 1.
				result.StrategySucceeded = summary?.WasSuccessful ?? false;
				result.StrategySteps = summary?.Steps.Count ?? 0;
				result.StrategyMessage = summary?.TerminationReason ?? "no summary";
				if (!result.StrategySucceeded)
					throw new InvalidOperationException("Strategy '" + result.Strategy + "' did not complete: " + result.StrategyMessage);
			}

			exitCode = 0;
		}
		catch (Exception ex)
		{
			// Only the message is recorded; the stack trace goes to the log.
			result.Error = ex.Message;
			logger.LogError(ex, "Parity run failed");
		}

		// Total time covers the failed path too, up to the point of failure.
		result.TotalSeconds = total.Elapsed.TotalSeconds;
		result.ExitCode = exitCode;
		logger.LogInformation(
			"Parity run finished: exit {Exit} in {Seconds:F0}s ({Message})", exitCode, result.TotalSeconds, result.Error ?? "ok");

		if (!string.IsNullOrWhiteSpace(options.OutFile))
		{
			// A write failure is only logged; the exit code still reflects the measurement, not
			// the file.
			try
			{
				// GetFullPath makes a bare file name resolve to the current directory, so
				// GetDirectoryName returns a real directory here.
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.OutFile))!);
				await File.WriteAllTextAsync(options.OutFile, JsonSerializer.Serialize(result, new JsonSerializerOptions
				{
					WriteIndented = true,
				}));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Parity run: could not write {File}", options.OutFile);
			}
		}

		return exitCode;
	}

	/// <summary>The JSON envelope a parity run writes: the exact configuration this row is keyed by.</summary>
	public sealed class ParityResult
	{
		public string Database { get; set; } = string.Empty;
		public string PointOfSale { get; set; } = string.Empty;
		public string Strategy { get; set; } = string.Empty;
		public DateTime StartedAt { get; set; }
		public bool SingleTableBefore { get; set; }
		public bool SingleTableAfter { get; set; }
		public bool GroupingBefore { get; set; }
		public bool GroupingAfter { get; set; }
		public double SwitchSeconds { get; set; }
		public string? SwitchMessage { get; set; }
		public long RowsBuilt { get; set; }
		public int TablesDropped { get; set; }
		public double SyncSeconds { get; set; }
		public double RebuildSeconds { get; set; }
		public bool StrategySucceeded { get; set; }
		public int StrategySteps { get; set; }
		public double StrategySeconds { get; set; }
		public string? StrategyMessage { get; set; }
		public double TotalSeconds { get; set; }
		public int ExitCode { get; set; }
		public string? Error { get; set; }
	}
}
