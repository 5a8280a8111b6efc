using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Headless;

/// <summary>
/// The windowed app shows progress in the splash overlay. A headless run has none,
/// so its state/progress/notification calls go to the logger — the machine-run log
/// is then the record of what the run actually did.
/// </summary>
public sealed class LogHeadlessProgressReporter : IHeadlessProgressReporter
{
	private readonly ILogger logger;
	private string lastState = string.Empty;

	public LogHeadlessProgressReporter(ILogger logger)
	{
		this.logger = logger;
	}

	public void State(string status, string? substatus = null)
	{
		// Log a state once; a repeat of the same state is skipped.
		if (string.IsNullOrWhiteSpace(status) || status == lastState) return;
		// Remembered even when a substatus differs, so a repeat of the same status with a new
		// substatus is not logged.
		lastState = status;
		if (string.IsNullOrWhiteSpace(substatus))
			logger.LogInformation("[Headless] {Status}", status);
		else
			logger.LogInformation("[Headless] {Status} — {SubStatus}", status, substatus);
	}

	/// <summary>
	/// Debug level because progress ticks are frequent; they stay out of the normal run log unless
	/// debug is enabled.
	/// </summary>
	public void Progress(double current, double max) =>
		logger.LogDebug("[Headless] Progress {Current}/{Max}", current, max);

	public void Notify(string header, string line1, string line2) =>
		logger.LogInformation("[Headless] {Header}: {Line1} {Line2}", header, line1, line2);
}
