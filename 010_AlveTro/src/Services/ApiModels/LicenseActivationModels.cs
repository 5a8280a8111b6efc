namespace AlveTro.Common.Models.Licensing
{
    /// <summary>
    /// The LorraBex server's price estimate for activating the licence of this store's organization:
    /// the lines due at activation and the recurring ones, the totals, the install fee terms and the
    /// store count the estimate is based on. IsAvailable is false (with a reason) when no estimate
    /// can be given.
    /// </summary>
    public class LicenseActivationEstimate
    {
        public bool IsAvailable { get; set; }
        public string? UnavailableReason { get; set; }

        public int StoreCount { get; set; }
        public string? BillingTermName { get; set; }
        public bool IsAnnual { get; set; }

        public List<LicenseActivationEstimateLine> InitialLines { get; set; } = new();
        public List<LicenseActivationEstimateLine> RecurringLines { get; set; } = new();
        public decimal InitialTotal { get; set; }
        public decimal RecurringTotal { get; set; }
        public DateTime? RecurringStartDate { get; set; }

        public bool HasInstallFee { get; set; }
        public decimal InstallFeeAmount { get; set; }
        public bool InstallFeeWaived { get; set; }
        public decimal InstallFeeDiscountPercent { get; set; }
        public decimal InstallFeeDiscountAmount { get; set; }

        public string? SubscriptionsUrl { get; set; }
        public string? LicenseAgreementUrl { get; set; }
    }

    /// <summary>One priced line of an estimate.</summary>
    public class LicenseActivationEstimateLine
    {
        public string Description { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// An activation as the merchant accepted it: what started it, who accepted on which machine,
    /// and the estimate figures that were shown (null when none was shown).
    /// </summary>
    public class LicenseActivationRequest
    {
        public LicenseActivationTrigger Trigger { get; set; }
        public string? AcceptedBy { get; set; }
        public string? ComputerName { get; set; }
        public string? ActivatedBy { get; set; }
        public string? AppVersion { get; set; }

        public int? EstimateStoreCount { get; set; }
        public string? EstimateBillingTermName { get; set; }
        public decimal? EstimateInitialTotal { get; set; }
        public decimal? EstimateRecurringTotal { get; set; }
        public decimal? EstimateInstallFeeDiscountPercent { get; set; }
    }

    /// <summary>The server's answer to an activation: whether it took, the licence status it now has, and the new expiry.</summary>
    public class LicenseActivationResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int? LicenseStatusId { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
