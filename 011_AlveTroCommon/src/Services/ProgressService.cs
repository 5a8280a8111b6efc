/*
 * Turns splash-screen requests into ProgressActionEventArgs raised on OnProgressEvent, each tagged
 * with a source name. Per-source updaters obtained through GetProgressUpdaterConfiguration call
 * back into these methods. With no subscribers, every call does nothing.
 */
using AlveTro.Common.Helper;
using Microsoft.Extensions.Logging;
using System;

namespace AlveTro.Common.Services
{
	public class ProgressService : IProgressService
	{
		/// <summary>
		/// Raised synchronously on the calling thread for every splash request.
		/// </summary>
		public event EventHandler<ProgressActionEventArgs> OnProgressEvent;
		private readonly ILogger<ProgressService> _logger;
		private readonly ProgressUpdaterServiceFactory progressUpdaterServiceFactory;

		public ProgressService(ILogger<ProgressService> logger, ProgressUpdaterServiceFactory progressUpdaterServiceFactory)
		{
			this.progressUpdaterServiceFactory = progressUpdaterServiceFactory;
			_logger = logger;
		}

		/// <summary>
		/// Each call creates a new updater through the factory delegate and a new Debouncer for the
		/// given name.
		/// </summary>
		public (IProgressUpdaterService progressUpdater,Debouncer debouncer) GetProgressUpdaterConfiguration(string name)
		{
			IProgressUpdaterService progressUpdateService = this.progressUpdaterServiceFactory.Invoke(name);
			Debouncer debouncer = new Debouncer(name);
			return(progressUpdateService,debouncer);
		}

		public void ShowSplashScreen(string sourceName)
		{
			OnProgressEvent?.Invoke(this, ProgressActionEventArgs.ShowSplashScreen(sourceName));
		}

		public void HideSplashScreen(string sourceName)
		{
			OnProgressEvent?.Invoke(this, ProgressActionEventArgs.HideSplashScreen(sourceName));
		}

		public void SetSplashScreenProgress(string sourceName, SetSplashScreenProgressEventArgs args)
		{
			OnProgressEvent?.Invoke(this, ProgressActionEventArgs.SetSplashScreenProgress(sourceName, args));
		}
		public void SetSplashScreenProgress(string sourceName,double progress, double maxProgress = 100)
		{
			try
			{
				// Progress is clamped to the maximum first.
				progress = progress > maxProgress ? maxProgress : progress;

				// A positive maximum other than 100 is rescaled to a rounded percentage. For
				// example, 30 of 120 becomes 25 of 100, and 150 of 120 clamps to 120 and then
				// becomes 100. A maximum of zero or less is passed on unscaled.
				if(maxProgress > 0 && maxProgress!=100)
				{
					progress = Math.Round((progress / maxProgress) * 100);
					maxProgress = 100;
				}
				OnProgressEvent?.Invoke(this,
					ProgressActionEventArgs.SetSplashScreenProgress(sourceName,
						new SetSplashScreenProgressEventArgs( progress, maxProgress)));
			}
			catch(Exception ex)
			{ 
				// Exceptions, including any thrown by event subscribers, are logged and not
				// rethrown.
				_logger.LogError(ex,"Error updating splash screen progress");
			}
		}

		public void SetSplashScreenState(string sourceName, string status, string substatus = "")
		{
			OnProgressEvent?.Invoke(this, ProgressActionEventArgs.SetState(sourceName, status, substatus));
		}
	}
}
