/*
 * Forwards splash-screen calls to the shared IProgressService, adding the source name this
 * instance holds. It adds no behaviour of its own.
 */
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services
{
	public class ProgressUpdaterService : IProgressUpdaterService
	{
		private readonly ILogger<ProgressUpdaterService> logger;
		private readonly IProgressService progressService;

		public ProgressUpdaterService(ILogger<ProgressUpdaterService> logger , IProgressService progressService)
		{
			this.logger = logger;
			this.progressService = progressService;
		}
		/// <summary>
		/// Empty until SetSource is called, so calls made earlier are sent with an empty source.
		/// </summary>
		private string source = string.Empty;
		public void SetSource(string source) => this.source = source;
		public void ShowSplashScreen()
		{
			this.progressService.ShowSplashScreen(this.source);
		}

		public void HideSplashScreen()
		{
			this.progressService.HideSplashScreen(this.source);
		}

		public void SetSplashScreenState(string status, string substatus = "")
		{
			this.progressService.SetSplashScreenState(this.source,status, substatus);
		}

		public void SetSplashScreenProgress(SetSplashScreenProgressEventArgs splashScreenProgressEventArgs)
		{
			this.progressService.SetSplashScreenProgress(source,splashScreenProgressEventArgs);
		}

		public void SetSplashScreenProgress(double progress, double maxProgress = 100)
		{
			this.progressService.SetSplashScreenProgress(this.source,progress, maxProgress);
		}
	}
}
