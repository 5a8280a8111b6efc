namespace AlveTro.Common.Services.Background
{
    /// <summary>
    /// A day-of-week + time-of-day schedule for one job: which weekdays to run (empty = never, itself
    /// valid) and what local wall-clock time to run at, plus the last recorded run. At most one run per
    /// selected weekday occurrence.
    ///
    /// Has no scheduler or UI dependency, so its "when is this due / when is the next run" decision
    /// logic is exercisable in tests.
    /// </summary>
    public sealed class BackgroundSchedule
    {
        public bool Enabled { get; set; }
        public HashSet<DayOfWeek> Days { get; set; } = new();
        public TimeSpan TimeOfDay { get; set; } = TimeSpan.FromHours(2);
        public DateTime? LastRunUtc { get; set; }

        /// <summary>True when there is anything to run.</summary>
        public bool IsRunnable => Enabled && Days.Count > 0;

        /// <summary>True when a run is due and nothing has run for it yet: there must be a selected
        /// weekday occurrence within the past week whose run time is at or before
        /// <paramref name="nowUtc"/>, and no run recorded at/after the most recent such occurrence
        /// (checking back for the most recent occurrence covers a missed trigger, such as the app being
        /// closed at the scheduled time, with no separate catch-up mode).
        /// The walk itself works in local DateTime arithmetic; conversion to/from UTC is kept at the
        /// edge only.</summary>
        public bool IsDue(DateTime nowUtc)
        {
            if (!IsRunnable) return false;
            var nowLocal = nowUtc.ToLocalTime();
            var occurrence = MostRecentOccurrenceLocal(nowLocal);
            if (occurrence is null) return false;
            // Only the most recent occurrence is compared. Several missed occurrences therefore
            // give one catch-up run, not one per occurrence.
            return LastRunUtc == null || LastRunUtc.Value < occurrence.Value.ToUniversalTime();
        }

        /// <summary>Walks back from <paramref name="nowLocal"/>'s date one day at a time, today and the
        /// six days before it, checking each date's weekday against the selected days — the first date
        /// whose weekday is selected and whose run time is at or before <paramref name="nowLocal"/> is the
        /// most recent occurrence. Returns null when no such date exists in that range.</summary>
        private DateTime? MostRecentOccurrenceLocal(DateTime nowLocal)
        {
            // Offsets 0–6 only. With a single selected weekday and today's run time still ahead,
            // last week's occurrence is seven days back and not checked, so the result is null.
            for (var backIdx = 0; backIdx <= 6; backIdx++)
            {
                var date = nowLocal.Date.AddDays(-backIdx);
                if (!Days.Contains(date.DayOfWeek)) continue;
                var occurrence = date + TimeOfDay;
                if (occurrence <= nowLocal) return occurrence;
            }
            return null;
        }

        /// <summary>The local time of the next run, for the log line shown when nothing is due. When a
        /// run is currently due, returns the current local time. When nothing is due yet, walks forward
        /// at most one full week looking for the next selected weekday whose run time is still in the
        /// future.</summary>
        public DateTime? NextRunLocal(DateTime nowUtc)
        {
            if (!IsRunnable) return null;

            var nowLocal = nowUtc.ToLocalTime();
            // While a run is due, the current time is returned instead of the occurrence time.
            if (IsDue(nowUtc)) return nowLocal;

            // Offsets 0–7 include today's weekday one week ahead. With a single selected day whose
            // time today has passed, next week's run is still found.
            for (var fwdOffset = 0; fwdOffset <= 7; fwdOffset++)
            {
                var date = nowLocal.Date.AddDays(fwdOffset);
                if (!Days.Contains(date.DayOfWeek)) continue;
                var occurrence = date + TimeOfDay;
                if (occurrence > nowLocal) return occurrence;
            }
            return null;
        }

        /// <summary>Human-readable summary, e.g. "Mon, Fri at 02:00".</summary>
        public string Describe()
        {
            if (!Enabled) return "Disabled";
            if (Days.Count == 0) return "No days selected — will not run";
            if (Days.Count == 7) return "Every day at " + FormatTime(TimeOfDay);
            // Days follow DayOfWeek order, so Sunday comes first: "Sun, Wed at 02:00".
            var abbrev = Enum.GetValues<DayOfWeek>().Where(d => Days.Contains(d)).Select(d => d.ToString().Substring(0, 3));
            return string.Join(", ", abbrev) + " at " + FormatTime(TimeOfDay);
        }

        private static string FormatTime(TimeSpan time) => $"{time.Hours:D2}:{time.Minutes:D2}";

        /// <summary>Parses a comma-separated list of day names/numbers; blank gives an empty set.
        /// Tolerates abbreviations (<c>"Mon"</c>), and day numbers (<c>"1"</c> = Monday per
        /// <c>DayOfWeek</c> numbering).</summary>
        public static HashSet<DayOfWeek> ParseDays(string? raw)
        {
            var result = new HashSet<DayOfWeek>();
            if (string.IsNullOrWhiteSpace(raw)) return result;
            foreach (var token in raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // Full names in any case and numeric strings parse here. A number outside 0–6 also
                // parses, and the resulting value matches no date.
                if (Enum.TryParse<DayOfWeek>(token, true, out var day)) { result.Add(day); continue; }
                // This is a prefix match, and the first day in DayOfWeek order wins: "T" gives
                // Tuesday and "S" gives Sunday. A token matching no prefix is dropped without
                // error.
                var match = Enum.GetValues<DayOfWeek>().Cast<DayOfWeek?>().FirstOrDefault(d => d.Value.ToString().StartsWith(token, StringComparison.OrdinalIgnoreCase));
                if (match.HasValue) result.Add(match.Value);
            }
            return result;
        }

        /// <summary>Canonical text form: day names only, comma-separated, in <c>DayOfWeek</c> order.</summary>
        public static string FormatDays(IEnumerable<DayOfWeek> days)
        {
            // A set passed in is used as is, not copied. It is only read through Contains.
            if (days is not IReadOnlySet<DayOfWeek> accepted) accepted = new HashSet<DayOfWeek>(days);
            return string.Join(",", Enum.GetValues<DayOfWeek>().Where(d => accepted.Contains(d)));
        }

    }
}
