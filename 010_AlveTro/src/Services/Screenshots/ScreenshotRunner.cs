using AlveTro.ViewModels;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System.Reflection;
using System.Windows;
using System.Windows.Threading;

using Window = System.Windows.Window;

namespace AlveTro.Services.Screenshots;

/// <summary>
/// Drives the app through the screens listed in a manifest and has
/// <see cref="VisualCapture"/> write each one to disk, then returns an exit code.
///
/// The whole UI-automation surface is reflection over <c>set</c>/<c>invoke</c> entries:
/// adding a new documentable screen means adding a few manifest lines, not new C#,
/// as long as the view model is already plain MVVM (properties + async commands).
/// </summary>
public static class ScreenshotRunner
{
	private static readonly TimeSpan StartupTimeout = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan DialogTimeout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Pause after any UI change, so WPF and DevExpress have rendered before
	/// the measurement happens.
	/// </summary>
	private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(400);

	public static async Task<int> RunAsync(Window mainWindow, ScreenshotOptions options, IServiceProvider services)
	{
		var logger = services.GetRequiredService<ILogger<MainMMViewModel>>();
		var manifest = ScreenshotManifest.Load(options.ManifestPath);
		var viewModel = (MainMMViewModel)mainWindow.DataContext;

		// Fix the capture geometry. The window is shown at the origin; every
		// coordinate in the manifest is relative to it, so screen resolution
		// differences do not move the crops.
		mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
		mainWindow.Left = 0;
		mainWindow.Top = 0;
		mainWindow.Width = manifest.Window.Width;
		mainWindow.Height = manifest.Window.Height;
		mainWindow.WindowState = WindowState.Normal;
		mainWindow.ShowActivated = true;

		// Continuations run asynchronously, so the startup event handler does not resume this
		// method inline on the event's own stack.
		var startupDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

		// Subscribed before Show, so a startup that completes during Show is not missed.
		viewModel.OnStartupComplete += (_, _) => startupDone.TrySetResult();

		logger.LogInformation("Screenshot mode: showing the main window at {W}x{H}",
			manifest.Window.Width, manifest.Window.Height);

		mainWindow.Show();

		if(!await AlveTro.Common.Helper.TaskTimeoutHelper.WaitOrTimeoutAsync(startupDone.Task, StartupTimeout))
		{
			logger.LogError("Screenshot mode: startup did not complete within {Timeout}", StartupTimeout);
			// Exit codes: 0 means every screen was captured, 1 means a timeout or at least one
			// failed or skipped screen, and 3 means the selection matched nothing.
			return 1;
		}

		await SettleAsync();

		// Differences between POS systems would make the same screen render
		// differently, so a screen can pin the POS it needs and be skipped
		// (loudly) on the others, instead of silently producing the wrong image.
		var posName = services.GetRequiredService<AlveTro.Common.Services.ApplicationSettingsService>()
			.PointOfSaleSystem?.DisplayName ?? string.Empty;

		var failures = 0;
		var screens = options.Select(manifest).ToList();

		if(screens.Count == 0)
		{
			logger.LogError("Screenshot mode: --only={Only} matched no screen or shot in the manifest",
				string.Join(',', options.Only));

			return 3;
		}

		foreach(var screen in screens)
		{
			if(!string.IsNullOrWhiteSpace(screen.RequirePos)
				&& !screen.RequirePos.Equals(posName, StringComparison.OrdinalIgnoreCase))
			{
				logger.LogWarning("Screenshot '{Name}' skipped: needs POS '{Need}', store is '{Have}'",
					screen.Name, screen.RequirePos, posName);

				// A skipped screen counts as a failure, so the exit code is 1 even if all other
				// screens succeed.
				failures++;
				continue;
			}

			try
			{
				logger.LogInformation("Screenshot '{Name}': open={Open}", screen.Name, screen.Open);
				await RunScreenAsync(mainWindow, viewModel, manifest, screen, options.OutputRoot, logger);
			}
			catch(Exception ex)
			{
				failures++;
				logger.LogError(ex, "Screenshot '{Name}' failed", screen.Name);
			}
		}

		logger.LogInformation("Screenshot mode: {Done} of {Total} screens captured", screens.Count - failures, screens.Count);

		return failures is 0 ? 0 : 1;
	}

	private static async Task RunScreenAsync(
		Window mainWindow,
		MainMMViewModel viewModel,
		ScreenshotManifest manifest,
		ScreenshotScreen screen,
		string outputRoot,
		ILogger logger)
	{
		// Data before the UI: EffectiveDate and friends are re-read when a dialog opens.
		if(screen.Set is { Count: > 0 } set)
		{
			foreach(var (property, value) in screen.Set)
				SetOnViewModel(viewModel, property, value);

			await SettleAsync();
		}

		switch(screen.Open)
		{
			case ScreenshotTarget.Main:
			{
				await CaptureShotsAsync(mainWindow, mainWindow, null, manifest, screen, outputRoot, logger);
				break;
			}
			case ScreenshotTarget.Command:
			{
				// Some commands open a dialog; do not call them without a
				// dialog watcher, or the run hangs.
				if(screen.ExpectsDialog)
				{
					await WhileDialogOpenAsync(
						mainWindow,
						() => InvokeAsync(viewModel, screen.Command!, screen.Argument),
						dialog => CaptureShotsAsync(mainWindow, dialog, DialogViewModel(dialog), manifest, screen, outputRoot, logger));
				}
				else
				{
					await InvokeAsync(viewModel, screen.Command!, screen.Argument);
					await SettleAsync();
					await CaptureShotsAsync(mainWindow, mainWindow, null, manifest, screen, outputRoot, logger);
				}

				break;
			}
			case ScreenshotTarget.Options:
			{
				await WhileDialogOpenAsync(
					mainWindow,
					() => viewModel.OpenOptionsOnTabAsync(null),
					async dialog =>
					{
						if(DialogViewModel(dialog) is not { } optionsViewModel)
							throw new InvalidOperationException("The Options dialog has no view model.");

						var selectedTab = optionsViewModel.GetType().GetProperty("SelectedTab")!;
						var tabs = (IEnumerable<AlveTro.ViewModels.OptionViewModels.Base.OptionsTabViewModelBase>?)optionsViewModel.GetType().GetProperty("Tabs")!.GetValue(optionsViewModel)
							?? [];

						// Tab headers are matched case-insensitively, and hidden tabs are never
						// selected.
						var target = tabs.FirstOrDefault(t => t.TabIsVisible && t.TabHeader.Equals(screen.Tab, StringComparison.OrdinalIgnoreCase))
							?? throw new InvalidOperationException($"Options has no visible tab named '{screen.Tab}'.");

						selectedTab.SetValue(optionsViewModel, target);
						await SettleAsync();
						await CaptureShotsAsync(mainWindow, dialog, target, manifest, screen, outputRoot, logger);
					});

				break;
			}
			case ScreenshotTarget.Print:
			{
				await WhileDialogOpenAsync(
					mainWindow,
					viewModel.PrintAsync,
					dialog => CaptureShotsAsync(mainWindow, dialog, DialogViewModel(dialog), manifest, screen, outputRoot, logger));

				break;
			}
			case ScreenshotTarget.EffectiveDate:
			{
				await WhileDialogOpenAsync(
					mainWindow,
					() =>
					{
						viewModel.GetEffectiveDate(out _);
						return Task.CompletedTask;
					},
					dialog => CaptureShotsAsync(mainWindow, dialog, DialogViewModel(dialog), manifest, screen, outputRoot, logger));

				break;
			}
			case ScreenshotTarget.Menu:
			{
				// Open the BarSubItem chain (File, then its popup entry), then
				// measure the overlay against the full window.
				var openedLinks = new List<object>();

				try
				{
					// The path is read as "Parent/Child". Empty segments and surrounding spaces
					// are dropped, so "File//Export" opens two popups.
					foreach(var itemName in screen.Menu!.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
					{
						var link = FindMenuLink(mainWindow, itemName);
						InvokeOnViewModel(link, "ShowPopup", null);
						openedLinks.Add(link);
						await SettleAsync();
					}

					// Menus are always captured in screen mode, whatever the manifest says,
					// because the popups are separate overlays that are not part of the window's
					// visual tree.
					var windowScreen = new ScreenshotScreen
					{
						Name = screen.Name,
						Capture = ScreenshotCaptureMode.Screen,
						Shots = screen.Shots,
					};

					await CaptureShotsAsync(mainWindow, mainWindow, null, manifest, windowScreen, outputRoot, logger);
				}
				finally
				{
					// Popups are closed in reverse order, innermost first. This also runs when a
					// capture throws, so the next screen does not start with a menu open.
					for(var i = openedLinks.Count - 1 ; i >= 0 ; i--)
						InvokeOnViewModel(openedLinks[i], "ClosePopup", null);
				}

				break;
			}
		}

		await SettleAsync();
	}

	private static async Task CaptureShotsAsync(
		Window mainWindow,
		Window captureWindow,
		object? invokeTarget,
		ScreenshotManifest manifest,
		ScreenshotScreen screen,
		string outputRoot,
		ILogger logger)
	{
		if(screen.SettleMs > 0)
		{
			await Task.Delay(screen.SettleMs);
			await SettleAsync();
		}

		foreach(var shot in screen.Shots)
		{
			var target = invokeTarget ?? mainWindow.DataContext;

			// Set and invoke on a dialog that has no view model would otherwise fall back to the
			// main view model and change the wrong object.
			if((shot.Set is { Count: > 0 } || !string.IsNullOrWhiteSpace(shot.Invoke)) && invokeTarget is null && captureWindow != mainWindow)
				throw new InvalidOperationException($"Shot '{shot.File}' uses set/invoke but the dialog exposes no view model.");

			if(shot.Set is { Count: > 0 } setList)
			{
				foreach(var (property, value) in setList)
					SetOnViewModel(target, property, value);

				await SettleAsync();
			}

			if(!string.IsNullOrWhiteSpace(shot.Invoke) && shot.OpensDialog)
			{
				// Invoking a command opens another window (Record Details
				// beneath the employee list): arm the dialog watcher around
				// the command itself, then capture whatever it left.
				var nestedPath = manifest.ResolveOutputPath(shot.File, outputRoot);

				// Only the output file and image options are copied. Set, Invoke and OpensDialog
				// are left out because they have already been applied to the parent target.
				var nestedShot = new ScreenshotShot
				{
					File = shot.File, Crop = shot.Crop, Redact = shot.Redact,
					Highlight = shot.Highlight
				};

				await WhileDialogOpenAsync(
					mainWindow,
					() => InvokeAsync(target, shot.Invoke, shot.Value),
					async nested =>
					{
						// The nested wait skips SettleAsync, because the watcher has already
						// settled once before calling this.
						if(shot.SettleMs > 0)
							await Task.Delay(shot.SettleMs);

						if(screen.Capture == ScreenshotCaptureMode.Screen)
							VisualCapture.SaveScreen(nested, nestedPath, nestedShot);
						else
							VisualCapture.SaveVisual(nested, nestedPath, manifest.Scale, nestedShot);

						logger.LogInformation("  wrote {Path} (nested '{Title}')", nestedPath, nested.Title);
					});
			}
			else
			{
				if(!string.IsNullOrWhiteSpace(shot.Invoke))
				{
					InvokeOnViewModel(target, shot.Invoke, shot.Value);
					await SettleAsync();
				}

				if(shot.SettleMs > 0)
				{
					await Task.Delay(shot.SettleMs);
					await SettleAsync();
				}

				var outputPath = manifest.ResolveOutputPath(shot.File, outputRoot);

				if(screen.Capture == ScreenshotCaptureMode.Screen)
					VisualCapture.SaveScreen(captureWindow, outputPath, shot);
				else
					VisualCapture.SaveVisual(captureWindow, outputPath, manifest.Scale, shot);

				logger.LogInformation("  wrote {Path}", outputPath);
			}
		}
	}

	/// <summary>
	/// Runs <paramref name="openDialog"/> (which opens a modal dialog and blocks until it is
	/// closed), lets <paramref name="whileOpen"/> drive the dialog, then closes it. The
	/// dialog is found by diffing the window list, which works for any dialog without
	/// the app growing a screenshot seam.
	/// </summary>
	/// <remarks>
	/// Dialog Closing handlers may refuse to close (the Options dialog while
	/// <c>ChangesMade</c> is set). So before closing, the watcher clears such change
	/// flags on the dialog's view model (only ever in the throw-away screenshot process),
	/// then waits a while for the dialog to go away and dismisses anything that opens
	/// in its place.
	/// </remarks>
	internal static async Task WhileDialogOpenAsync(
		Window mainWindow,
		Func<Task> openDialog,
		Func<Window, Task> whileOpen)
	{
		var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

		// Snapshot taken before the dialog opens. Any window missing from this set is a candidate
		// for the dialog.
		var before = new HashSet<Window>(Application.Current.Windows.OfType<Window>());

		// The watcher is queued at Background priority before openDialog runs, so it starts once
		// the modal dialog's own message loop is pumping. Without it, awaiting a call that shows a
		// modal dialog would never return.
		mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
		{
			Window? dialog = null;

			try
			{
				dialog = await WaitForDialogAsync(before);
				await SettleAsync();
				await whileOpen(dialog);
				done.TrySetResult();
			}
			catch(Exception ex)
			{
				done.TrySetException(ex);
			}
			finally
			{
				if(dialog is not null)
					await CloseDialogAsync(dialog, mainWindow);
			}
		}));

		var opening = openDialog();
		// Observed so that a fault in the opening task is not left unobserved while only done.Task
		// is awaited.
		AlveTro.Common.Helper.TaskTimeoutHelper.Observe(opening);
		// Returns only after the watcher has captured and closed the dialog, because openDialog
		// blocks until the modal dialog is closed. An exception thrown by whileOpen surfaces here,
		// and the dialog has already been closed in that case too.
		await done.Task;

		// The opening task ends when its dialog closes. A command that keeps running after that
		// gets at most DialogTimeout before the next screen starts.
		await AlveTro.Common.Helper.TaskTimeoutHelper.WaitOrTimeoutAsync(opening, DialogTimeout);
	}

	private static async Task CloseDialogAsync(Window dialog, Window mainWindow)
	{
		// Windows open before Close is called are not treated as prompts. Only windows that appear
		// during closing are dismissed.
		var known = new HashSet<Window>(Application.Current.Windows.OfType<Window>());

		// The refusal is logic in the dialog's own view model (a Changes Made flag,
		// "IsDirty") that only interactive use can satisfy, so for a throw-away
		// screenshot process it is cleared here, by property name.
		if(DialogViewModel(dialog) is { } dialogViewModel)
		{
			// Only public, writable bool properties that are currently true are cleared. A view
			// model that has none of these names is left unchanged.
			foreach(var property in new[] { "ChangesMade", "IsDirty", "HasChanges", "HasUnsavedChanges" })
			{
				var pi = dialogViewModel.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance);

				if(pi?.CanWrite is true && pi.PropertyType == typeof(bool) && pi.GetValue(dialogViewModel) is true)
				{
					Serilog.Log.Information("Screenshot mode: clearing {Flag} on {Dialog} before closing", property, dialog.Title);
					pi.SetValue(dialogViewModel, false);
				}
			}
		}

		dialog.Close();

		// Five seconds at most. If the dialog is still visible after that, the method returns
		// anyway and the next screen goes ahead regardless.
		var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);

		while(DateTime.UtcNow < deadline)
		{
			await Task.Delay(150);

			// A prompt raised while closing: take it down too and keep waiting.
			var prompt = Application.Current.Windows.OfType<Window>()
				.FirstOrDefault(w => !known.Contains(w) && w != mainWindow && w.IsVisible);

			if(prompt is not null)
			{
				Serilog.Log.Warning("Screenshot mode: dismissed prompt '{Title}' ({Type}) raised while closing '{Dialog}'",
					prompt.Title, prompt.GetType().Name, dialog.Title);

				prompt.Close();
				// Marked as known so that a prompt that has not hidden yet is not closed a second
				// time on the next pass, and so the loop can go on to check the dialog itself.
				known.Add(prompt);
				continue;
			}

			if(!dialog.IsVisible)
				return;
		}
	}

	private static async Task<Window> WaitForDialogAsync(ISet<Window> before)
	{
		var deadline = DateTime.UtcNow + DialogTimeout;

		while(DateTime.UtcNow < deadline)
		{
			var dialog = Application.Current.Windows.OfType<Window>()
				.LastOrDefault(w =>
					!before.Contains(w) &&
					w.IsVisible &&
					w.IsLoaded &&
					// Splash windows are not eligible dialogs.
					!w.GetType().Name.Contains("Splash", StringComparison.OrdinalIgnoreCase));

			if(dialog is not null)
				return dialog;

			await Task.Delay(100);
		}

		// Thrown when no new visible, loaded window appears within DialogTimeout. The screen then
		// counts as a failure in RunAsync.
		throw new TimeoutException("No dialog opened.");
	}

	private static object? DialogViewModel(Window dialog) =>
		dialog.DataContext ?? (dialog.Content as FrameworkElement)?.DataContext;

	private static void SetOnViewModel(object target, string property, string value)
	{
		// 'SelectedOptionsSystem.SelectedPointOfSaleSystem' reaches one more
		// object in; every leg must be a public property.
		foreach(var segment in property.Split('.')[..^1])
			target = (target.GetType().GetProperty(segment, BindingFlags.Public | BindingFlags.Instance)
				?? throw new InvalidOperationException($"{target.GetType().Name} has no public property '{segment}'."))
				.GetValue(target)
				?? throw new InvalidOperationException($"{property}: '{segment}' is null.");

		property = property.Split('.')[^1];

		var pi = target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance)
			?? throw new InvalidOperationException($"{target.GetType().Name} has no public property '{property}'.");

		if(!pi.CanWrite)
			throw new InvalidOperationException($"{target.GetType().Name}.{property} is read-only.");

		// Conversion uses the invariant culture, so manifest numbers and dates read the same on
		// any machine locale. For example, "1.5" becomes 1.5 for a double property, and "true"
		// becomes true for a nullable bool.
		object? converted = pi.PropertyType == typeof(string)
			? value
			: Convert.ChangeType(value, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType, System.Globalization.CultureInfo.InvariantCulture);

		pi.SetValue(target, converted);
	}

	/// <summary>
	/// Calls a public method on the target: none-arg first, then the one-string
	/// overload, and awaits it when it returns a task.
	/// </summary>
	internal static async Task InvokeAsync(object target, string method, string? value = null)
	{
		if(InvokeOnViewModel(target, method, value) is Task task)
			await task;
	}

	/// <summary>
	/// Calls a public method on the target (none-arg first, then one-string) and returns its result.
	/// </summary>
	internal static object? InvokeOnViewModel(object target, string method, string? value = null)
	{
		// The parameterless overload wins. When it exists, the value argument is ignored even if a
		// one-string overload also exists.
		var pi = target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
		object?[] args = [];

		if(pi is null)
		{
			pi = target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance, [typeof(string)])
				?? throw new InvalidOperationException($"{target.GetType().Name} has no public method '{method}' taking no or one string argument.");

			// The value may be null, and it is passed through as the string argument unchanged.
			args = [value];
		}

		return pi.Invoke(target, args);
	}

	/// <summary>
	/// The link control of the <c>BarManager1</c> sub item with the given Name, searched
	/// among the top-level items and then one level down (the File bar item's
	/// entries are also <c>BarSubItem</c>s).
	/// </summary>
	internal static object FindMenuLink(Window mainWindow, string itemName)
	{
		var barManager = mainWindow.FindName("BarManager1") as DevExpress.Xpf.Bars.BarManager
			?? throw new InvalidOperationException("BarManager1 not found on the main window.");

		// Searches top-level sub items first, then their direct children only. Deeper menu levels
		// are not found.
		var item = barManager.Items.OfType<DevExpress.Xpf.Bars.BarSubItem>().FirstOrDefault(i => i.Name == itemName)
			?? barManager.Items.OfType<DevExpress.Xpf.Bars.BarSubItem>()
				.SelectMany(s => s.Items.OfType<DevExpress.Xpf.Bars.BarSubItem>())
				.FirstOrDefault(i => i.Name == itemName)
			?? throw new InvalidOperationException($"No BarSubItem named '{itemName}'.");

		// The first realized link control is used. A sub item whose links have not been shown yet
		// fails here.
		return item.Links.OfType<DevExpress.Xpf.Bars.BarSubItemLink>().Select(l => (object)l.LinkControl).FirstOrDefault(c => c is not null)
			?? throw new InvalidOperationException($"'{itemName}' is not shown on any bar.");
	}

	private static async Task SettleAsync()
	{
		await Task.Delay(SettleDelay);
		// Yielding at ContextIdle lets pending layout and render work run after the delay, before
		// the next step reads the UI.
		await Dispatcher.Yield(DispatcherPriority.ContextIdle);
	}
}
