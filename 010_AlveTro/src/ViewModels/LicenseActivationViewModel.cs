using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models.Licensing;
using AlveTro.Services;

namespace AlveTro.ViewModels;

/// <summary>
/// View model for the pre-activation pricing dialog. Describes exactly what triggered
/// the dialog and fetches the caller's own billing estimate from the portal, so the
/// merchant sees real amounts before consenting.
/// </summary>
[POCOViewModel]
public class LicenseActivationViewModel
{
	private readonly IApiClientService apiClientService;
	private readonly ILogger<LicenseActivationViewModel> logger;

	protected LicenseActivationViewModel(IApiClientService apiClientService, ILogger<LicenseActivationViewModel> logger)
	{
		this.apiClientService = apiClientService;
		this.logger = logger;
	}

	public virtual string Headline { get; protected set; } = "";
	public virtual string EstimateUnavailableText { get; protected set; } = "";
	public virtual LicenseActivationTrigger Trigger { get; protected set; }
	public virtual bool IsLoading { get; protected set; }
	public virtual LicenseActivationEstimate? Estimate { get; protected set; }
	public virtual List<LicenseActivationEstimateLine> InitialLines { get; protected set; } = new();
	public virtual List<LicenseActivationEstimateLine> RecurringLines { get; protected set; } = new();
	public virtual string InitialTotalText { get; protected set; } = "";
	public virtual string RecurringTotalText { get; protected set; } = "";
	public virtual string InstallFeeNote { get; protected set; } = "";
	public virtual bool HasEstimate { get; protected set; }
	public virtual bool ShowEstimateUnavailable { get; protected set; }
	public virtual bool ShowInstallFeeNote { get; protected set; }
	public virtual string StoreCountText { get; protected set; } = "This estimate is based on the stores in your organization.";

	/// <summary>
	/// Page listing the subscription prices. Replaced by the estimate's own link
	/// when it provides one.
	/// </summary>
	public virtual string SubscriptionsUrl { get; protected set; } = "https://www.vendor-portal.example/subscriptions";

	/// <summary>The license agreement the merchant is consenting to. Same fallback rule.</summary>
	public virtual string LicenseAgreementUrl { get; protected set; } = "https://www.vendor-portal.example/eula";

	/// <summary>Label for the consent primary button. Every trigger other than a plain
	/// activation uses "Activate and Continue"; a plain activation keeps the
	/// confirmation button.</summary>
	public string ContinueCaption =>
		Trigger != LicenseActivationTrigger.Activation ? "Activate and Continue" : "Activate My License";

	/// <summary>
	/// Describes the trigger and starts fetching the estimate. <paramref name="recordCount"/>
	/// is the number of records about to be sent.
	/// </summary>
	public void Initialize(LicenseActivationTrigger trigger, int? recordCount = null)
	{
		Trigger = trigger;

		// A record count shows as, for example, "1,234 records"; with no count the text reads
		// "your prices".
		var count = recordCount is int n ? $"{n:N0} records" : "your prices";
		Headline = trigger == LicenseActivationTrigger.Activation
			? "Activating will change your AlveTro license from demo to active and begin billing."
			: $"{LicenseActivationPolicy.ActionName(trigger)} would send {count} out of AlveTro. " +
			  "A demo license can send up to 3 records per export. " +
			  "Continuing will change your AlveTro license from demo to active and begin billing.";

		// Fire-and-forget: Initialize returns at once, and the loading and failure states are
		// reported through IsLoading and the flags the task sets.
		_ = LoadEstimateAsync();
	}

	private async Task LoadEstimateAsync()
	{
		IsLoading = true;
		try
		{
			var result = await apiClientService.GetLicenseActivationEstimateAsync();
			if (!result.IsSuccess || result.Value is null)
			{
				logger.LogWarning("Activation estimate unavailable: {Error}", result.ErrorMessage);
				ShowUnavailable("An estimate could not be loaded right now.");
				return;
			}

			var estimate = result.Value;
			// Links from the estimate replace the defaults even when the estimate itself is
			// unavailable, because these assignments come before the IsAvailable check.
			if (!string.IsNullOrWhiteSpace(estimate.SubscriptionsUrl))
			{
				SubscriptionsUrl = estimate.SubscriptionsUrl!;
			}
			if (!string.IsNullOrWhiteSpace(estimate.LicenseAgreementUrl))
			{
				LicenseAgreementUrl = estimate.LicenseAgreementUrl!;
			}

			if (!estimate.IsAvailable)
			{
				ShowUnavailable(estimate.UnavailableReason ?? "An estimate is not available.");
				return;
			}

			Estimate = estimate;
			InitialLines = estimate.InitialLines;
			RecurringLines = estimate.RecurringLines;
			InitialTotalText = $"Due at activation: {estimate.InitialTotal:C}";

			var term = estimate.IsAnnual ? "year" : "month";
			// With a zero or negative recurring total, no recurring line is shown.
			RecurringTotalText = estimate.RecurringTotal > 0
				? $"Then {estimate.RecurringTotal:C} per {term}" +
				  (estimate.RecurringStartDate is DateTime start ? $", starting {start:MMMM d, yyyy}" : "")
				: "";

			(ShowInstallFeeNote, InstallFeeNote) = estimate is { HasInstallFee: true }
				? estimate.InstallFeeWaived
					? (true, $"The {estimate.InstallFeeAmount:C} install/configure fee is waived.")
					: estimate.InstallFeeDiscountPercent > 0
						? (true, $"The install/configure fee is discounted {estimate.InstallFeeDiscountPercent:0.##}% ({estimate.InstallFeeDiscountAmount:C} off).")
						: (false, "")
				: (false, "");

			// Uses the plural "stores" for every count other than 1, zero included.
			StoreCountText = $"This estimate is based on the {estimate.StoreCount} store" +
				(estimate.StoreCount == 1 ? "" : "s") +
				" in your organization. " +
				"Under the AlveTro license agreement, every store in an organization must be licensed.";

			HasEstimate = true;
		}
		catch (Exception ex)
		{
			// All failure modes converge on the same copy.
			logger.LogWarning(ex, "Activation estimate failed", []);
			ShowUnavailable("An estimate could not be loaded right now.");
		}
		finally
		{
			// Runs on every return path, so the loading indicator always clears.
			IsLoading = false;
		}
	}

	private void ShowUnavailable(string reason)
	{
		EstimateUnavailableText = reason + " Support can give you one: support@vendor-portal.example.";
		ShowEstimateUnavailable = true;
		// Replaces the store-count text, since no count is known when there is no estimate.
		StoreCountText = "Pricing is based on the number of stores in your organization. " +
			"Under the AlveTro license agreement, every store in an organization must be licensed.";
	}

	/// <summary>
	/// The request body exactly as displayed: what the merchant agrees to is what gets
	/// recorded. Callers may set ActivatedBy/AppVersion afterwards.
	/// </summary>
	public LicenseActivationRequest BuildRequest()
	{
		var request = new LicenseActivationRequest
		{
			Trigger = Trigger,
			AcceptedBy = Environment.UserName,
			ComputerName = Environment.MachineName,
		};
		// When no estimate loaded, these fields stay null, so the recorded request shows that no
		// amounts were displayed.
		request.EstimateStoreCount = Estimate?.StoreCount;
		request.EstimateBillingTermName = Estimate?.BillingTermName;
		request.EstimateInitialTotal = Estimate?.InitialTotal;
		request.EstimateRecurringTotal = Estimate?.RecurringTotal;
		// A waived fee is recorded as a 100 percent discount, and when there is no install fee the
		// value is null rather than 0.
		request.EstimateInstallFeeDiscountPercent = Estimate is { HasInstallFee: true }
			? (Estimate.InstallFeeWaived ? 100 : Estimate.InstallFeeDiscountPercent)
			: null;
		return request;
	}
}
