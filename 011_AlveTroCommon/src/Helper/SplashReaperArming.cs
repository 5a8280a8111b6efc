namespace AlveTro.Common.Helper;

/// <summary>
/// State machine for the watchdog-armed teardown of the splash window:
/// <list type="bullet">
///   <item><description><see cref="IsSplashOnScreen"/> — whether the splash window
///   is currently shown.</description></item>
///   <item><description><see cref="IsWatchdogArmed"/> — whether the heartbeat-driven
///   watchdog may currently escalate.</description></item>
///   <item><description><see cref="CloseAttempts"/> — how many closes have been
///   requested since the splash was last verified closed.</description></item>
/// </list>
/// </summary>
public sealed class SplashReaperArming
{
	/// <summary>True while the splash window is on screen (after its Shown, before its close is verified done).</summary>
	public bool IsSplashOnScreen { get; private set; }

	/// <summary>True while the heartbeat watchdog is allowed to escalate to force-close the splash window.</summary>
	public bool IsWatchdogArmed { get; private set; }

	/// <summary>
	/// How many splash-close attempts have been requested. Reset to 0 when the splash
	/// is verified closed.
	/// </summary>
	public int CloseAttempts { get; private set; }

	/// <summary>Called when the splash window is shown: arm the watchdog.</summary>
	public void OnShow()
	{
		IsSplashOnScreen = true;
		IsWatchdogArmed = true;
	}

	/// <summary>
	/// Records one more splash-close attempt. A vetoed close (see
	/// <see cref="OnCloseVerified"/> with <c>closed: false</c>) does not reset the
	/// counter, so retries keep escalating instead of starting over.
	/// </summary>
	public void OnCloseRequested() => CloseAttempts++;

	/// <summary>
	/// Called after a close returns. When <paramref name="closed"/> is
	/// <see langword="true"/> the splash actually closed — disarm, clear the visible
	/// flag and reset <see cref="CloseAttempts"/> to 0. When it is
	/// <see langword="false"/> the splash vetoed its close and is still on screen — keep
	/// the watchdog armed and keep the attempt count.
	/// </summary>
	public void OnCloseVerified( bool closed )
	{
		// A vetoed close leaves CloseAttempts as it is, so ShouldEscalate can still be reached on
		// later attempts.
		if( !closed )
		{
			// Both flags are set again because the splash is known to be visible, even if a
			// heartbeat death had cleared the armed flag before.
			IsSplashOnScreen = true;
			IsWatchdogArmed = true;
			return;
		}
		IsSplashOnScreen = false;
		IsWatchdogArmed = false;
		// Only a verified close clears the attempts, so the next show starts counting from zero.
		CloseAttempts = 0;
	}

	/// <summary>
	/// Called when the heartbeat has died: the watchdog disarms, and rearms only if the
	/// splash is still on screen, so the next heartbeat tick can escalate again.
	/// </summary>
	public void OnHeartbeatDied()
	{
		// Clearing first means the watchdog ends up armed exactly when the splash is still on
		// screen.
		IsWatchdogArmed = false;
		if( IsSplashOnScreen )
		{
			// The splash is still on screen — keep the watchdog armed so the
			// NEXT heart tick escalates.
			IsWatchdogArmed = true;
		}
	}

	/// <summary>
	/// True while the splash is on screen and at least
	/// <paramref name="attemptsBeforeEscalation"/> close attempts have been made.
	/// </summary>
	public bool ShouldEscalate( int attemptsBeforeEscalation ) =>
		IsSplashOnScreen && CloseAttempts >= attemptsBeforeEscalation;
}
