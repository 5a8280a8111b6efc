/*
 * Backs the check-for-updates dialog. InitializeAsync asks the API client for the latest version
 * info, stores it in Latest, and raises change notifications so the version texts, update message
 * and availability flag recompute from it. Each derived property picks the BETA or the
 * general-release fields depending on whether the running assembly is BETA. Until InitializeAsync
 * finishes, Latest is null and every property falls back to a default. UpdateNow records the
 * user's choice in PerformUpdate and closes the document, while Navigate and CopyToClipboard both
 * act on URLUpdate.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services;
using System.Windows;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class CheckForUpdatesViewModel : ViewModelBase, IDocumentContent
{
	private readonly ILogger<CheckForUpdatesViewModel> logger;
	private readonly IApiClientService apiClientService;

	public virtual LatestApplicationVersionInfo Latest { get; set; }

	/// <summary>
	/// A BETA build compares against UpdateToBETA and any other build against UpdateToGeneral. A
	/// null Latest gives false.
	/// </summary>
	public virtual bool UpdateAvailable => Latest?.ExecutingAssemblyIsBETA == true ? Latest?.UpdateToBETA == true : Latest?.UpdateToGeneral == true;

	private string urlUpdate = string.Empty;

	public CheckForUpdatesViewModel(
		ILogger<CheckForUpdatesViewModel> logger,
		IGlobalFileConfigService globalFileConfigService,
		IApiClientService apiClientService)
	{
		this.logger = logger;
		this.apiClientService = apiClientService;

		PerformUpdate = false;
	}

	public IDocumentOwner DocumentOwner { get; set; }

	public virtual string LatestVersion => Latest?.ExecutingAssemblyIsBETA == true ? Latest?.ApplicationVersionBETA?.Version ?? "NA" : Latest?.ApplicationVersion?.Version ?? "NA";

	public virtual string LatestVersionText => Latest?.ExecutingAssemblyIsBETA == true ? "Latest BETA Version" : "Latest General Release";

	public IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();

	public virtual bool PerformUpdate { get; set; }

	/// <summary>
	/// Shows the version reported with Latest, with a BETA suffix when it applies. It falls back to
	/// the local SystemVersion until Latest holds a version.
	/// </summary>
	public virtual string RunningVersion
	{
		get
		{
			var l = Latest;
			if (l?.ExecutingAssemblyVersion is not null)
			{
				if (l.ExecutingAssemblyIsBETA)
				{
					return $"{l.ExecutingAssemblyVersion} BETA";
				}
				else
				{
					return $"{l.ExecutingAssemblyVersion}";
				}
			}
			return AlveTroVersionSettings.SystemVersion.ToString();
		}
	}

	public object Title => "Check for Updates";

	public virtual string UpdateMessage => Latest?.UpdateMessage ?? "Unable to get Version from Web";

	/// <summary>
	/// The getter replaces an empty value with the built-in installer address and stores it.
	/// Because of this, URLUpdate never returns empty.
	/// </summary>
	public virtual string URLUpdate
	{
		get
		{
			if (string.IsNullOrEmpty(urlUpdate))
			{
				urlUpdate = "https://downloads.example/alvetroautoupdate/AlveTro-win-Setup.exe";
			}

			return urlUpdate;
		}
		set
		{
			urlUpdate = value;
			RaisePropertyChanged("URLUpdate");
		}
	}

	protected IDispatcherService DispatcherService => GetService<IDispatcherService>();

	#region Other Methods

	/// <summary>
	/// Refreshes the latest application version info from the API.
	/// Called when returning from the update dialog to pick up the newly added version.
	/// </summary>
	public async Task RefreshAsync()
	{
		await InitializeAsync();
	}

	public async Task InitializeAsync()
	{
		Latest = await apiClientService.GetLatestApplicationVersionInfoAsync(true);
		if (Latest?.ApplicationVersion is not null)
		{
			// Only the general-release URL is copied, even when the running build is BETA. A
			// missing URL keeps the current value.
			if (!string.IsNullOrEmpty(Latest?.ApplicationVersion?.URL))
			{
				URLUpdate = Latest.ApplicationVersion.URL;
			}

			logger.LogInformation("Latest General Release: " + Latest?.ApplicationVersion?.Version);

			logger.LogInformation("Latest BETA Version: " + Latest?.ApplicationVersionBETA?.Version);
		}
		// The computed properties raise no notifications of their own, so this refresh is what
		// updates the bound texts after a load.
		RaisePropertiesChanged();
	}

	public bool CanUpdateNow()
	{
		// With a debugger attached, updating is always allowed, whatever the version info says.
		if (Debugger.IsAttached)
		{
			return true;
		}

		return UpdateAvailable;
	}

	public void CopyToClipboard()
	{
		var ok = ClipboardHelper.TrySetText(URLUpdate);
		MessageBox.Show(ok ? "Url copied to clipboard!" : "Could not copy — the clipboard is in use by another application.", "Url Copied");
	}

	public void MakeCurrent()
	{
	}

	public void Navigate()
	{
		// UseShellExecute must be true so the address is handed to the shell's default handler
		// instead of being run as a program.
		Process.Start(new ProcessStartInfo(URLUpdate) { UseShellExecute = true });
	}

	public void OnClose(CancelEventArgs e)
	{
	}

	public void OnDestroy()
	{
	}

	public void UpdateNow()
	{
		// Set before closing so the flag is already true when the document owner handles the
		// close.
		PerformUpdate = true;
		DocumentOwner.Close(this, true);
	}

	#endregion Other Methods
}
