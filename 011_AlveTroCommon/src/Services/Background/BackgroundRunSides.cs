namespace AlveTro.Common.Services.Background
{
    /// <summary>
    /// The "which side(s) does a background/scheduled job act on" value, stored as a plain string, and
    /// the helpers that read/combine it.
    ///
    /// Value convention: "Vendor" = vendor side, "POS" = POS side, "Vendor+POS" = both, "None" =
    /// neither side.
    /// </summary>
    public static class BackgroundRunSides
    {
        /// <summary>Act on the vendor side only.</summary>
        public const string Vendor = "Vendor";

        /// <summary>Act on the POS side only.</summary>
        public const string Pos = "POS";

        /// <summary>Act on both sides.</summary>
        public const string Both = "Vendor+POS";

        /// <summary>Neither side — skip safely. Distinct from null (=&gt; derive from BackgroundJobType).</summary>
        public const string None = "None";

        /// <summary>Combines the vendor/POS membership of one pair into the stored sides string. The caller
        /// knows group membership and passes it in; this only does the string combination.</summary>
        public static string Compose(bool vendor, bool pos) => (vendor, pos) switch
        {
            (true, true) => Both,
            (true, false) => Vendor,
            (false, true) => Pos,
            (false, false) => None,
        };

        /// <summary>True when the <c>sides</c> value means "act on the vendor side" — either the vendor
        /// side or both.</summary>
        public static bool HasVendor(string sides) => sides == Vendor || sides == Both;

        /// <summary>True when the <c>sides</c> value means "act on the POS side" — either the POS side or
        /// both.</summary>
        public static bool HasPos(string sides) => sides == Pos || sides == Both;

        /// <summary>True when the <c>sides</c> value is the explicit "neither side" value.</summary>
        public static bool IsNone(string sides) => sides == None;

        /// <summary>The human noun for what a background pass acts on, for progress/status display — a
        /// pass that covers both sides reads "Vendor + POS Data", not just "POS".
        ///
        /// When <paramref name="sides"/> is null — a job that carries no per-run sides value — the side
        /// is derived from <paramref name="jobType"/> instead: a vendor job reports "Vendor Data", a POS
        /// job reports "<paramref name="posLabel"/> Data". <paramref name="posLabel"/> is the caller's
        /// noun for the POS side. When no side applies the result is the plain "Data" noun.</summary>
        public static string Noun(string sides, BackgroundJobType jobType, string posLabel) => (HasVendor(sides) || (sides == null && jobType == BackgroundJobType.Vendor), HasPos(sides) || (sides == null && jobType == BackgroundJobType.Pos)) switch
        {
            (true, true) => $"Vendor + {posLabel} Data",
            (true, false) => "Vendor Data",
            (false, true) => $"{posLabel} Data",
            (false, false) => "Data",           // neither side — generic "Data" noun
        };
    }
}
