/*
 * Runs an action while a splash screen is shown. SplashScope sets the optional status and shows
 * the splash on creation, then hides it on dispose. Because of the using declaration, the splash
 * is hidden when the action completes or throws.
 */
namespace AlveTro.Common.Services
{
	public static class ProgressUpdaterServiceExtensions
	{
		public static async Task RunWithSplashAsync(this IProgressUpdaterService updater, Func<Task> action, string? status = null, string? substatus = null)
		{
			// Disposal happens after the awaited action finishes, not when the task is first
			// returned.
			using var scope = new SplashScope(updater, status, substatus);
			updater.ShowSplashScreen();
			await action();
		}

		public static async Task<T> RunWithSplashAsync<T>(this IProgressUpdaterService updater, Func<Task<T>> action, string? status = null, string? substatus = null)
		{
			using var scope = new SplashScope(updater, status, substatus);
			updater.ShowSplashScreen();
			return await action();
		}
		///<inheritdoc cref="RunWithSplashAsync(IProgressUpdaterService, System.Func{System.Threading.Tasks.Task}, string?, string?)"/>
		public static void RunWithSplash(this IProgressUpdaterService updater, Action action, string? status = null, string? substatus = null)
		{
			using var scope = new SplashScope(updater, status, substatus);
			updater.ShowSplashScreen();
			action();
		}

		public static T RunWithSplash<T>(this IProgressUpdaterService updater, Func<T> action, string? status = null, string? substatus = null)
		{
			using var scope = new SplashScope(updater, status, substatus);
			updater.ShowSplashScreen();
			return action();
		}
	}

	/// <summary>
	/// Ties the splash screen's visibility to a using block.
	/// </summary>
	public sealed class SplashScope : IDisposable
	{
		private readonly IProgressUpdaterService _updater;
		private readonly string? _status;
		private readonly string? _substatus;
		private bool _disposed;

		public SplashScope(IProgressUpdaterService updater, string? status = null, string? substatus = null)
		{
			// A null updater throws before any splash call is made.
			_updater   = updater ?? throw new ArgumentNullException(nameof(updater));
			_status    = status;
			_substatus = substatus;

			// The status is sent only when it is non-empty; a null substatus is sent as empty.
			if (!string.IsNullOrEmpty(_status))
				_updater.SetSplashScreenState(_status, _substatus ?? string.Empty);

			_updater.ShowSplashScreen();
		}

		public void Dispose()
		{
			// Repeated Dispose calls hide the splash only once.
			if (_disposed) return;
			_updater.HideSplashScreen();
			_disposed = true;
		}
	}
}
