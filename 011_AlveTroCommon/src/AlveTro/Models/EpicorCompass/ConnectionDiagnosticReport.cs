namespace AlveTro.Models.EpicorCompass
{
	/// <summary>
	/// The ordered list of checks for one connection test, plus the identifying
	/// context shown in the report header (server/DB, store, machine).
	/// </summary>
	public class ConnectionDiagnosticReport
	{
		/// <summary>
		/// Steps are appended in the order the checks ran, and the report prints them in that
		/// order.
		/// </summary>
		public List<ConnectionDiagnosticStep> Steps { get; } = [];

		// ── report identity ───────────────────────────────────

		/// <summary>
		/// What the connection is, lowercased, for prose — "the MySQL connection looks healthy".
		/// Not used for the heading, which is <see cref="ReportHeading"/>.
		/// </summary>
		public string SubjectNoun { get; set; } = "MySQL connection";

		/// <summary>The full heading naming the service — "MySQL Connection Diagnostics".</summary>
		public string ReportHeading { get; set; } = "MySQL Connection Diagnostics";

		// ── context (shown in the report header) ──
		public string? ServerHost { get; set; }
		public int? Port { get; set; }
		public string? Database { get; set; }
		public string? StoreNumber { get; set; }
		public DateTime GeneratedAt { get; set; } = DateTime.Now;
		public string? MachineName { get; set; }
		public string? AppVersion { get; set; }
		public string? ProviderName { get; set; }

		/// <summary>
		/// The worst status across every step. <see cref="DiagnosticStatus.Skipped"/> for an empty report.
		/// </summary>
		public DiagnosticStatus Overall =>
			Steps.Count == 0 ? DiagnosticStatus.Skipped : Steps.Max(s => s.Status);

		/// <summary>
		/// A glyph for the overall result.
		/// </summary>
		public string OverallGlyph => Overall switch
		{
			DiagnosticStatus.Pass => "✓",
			DiagnosticStatus.Warn => "⚠",
			DiagnosticStatus.Fail => "✗",
			_ => "•",
		};

		/// <summary>Plain-English verdict for the overall result.</summary>
		public string OverallLine => Overall switch
		{
			DiagnosticStatus.Pass => $"All checks passed — the {SubjectNoun} looks healthy.",
			DiagnosticStatus.Warn => "Connection works, but one or more checks need attention (see below).",
			DiagnosticStatus.Fail => "The connection cannot be established — see the failed check(s) below.",
			_ => "No checks were run.",
		};

		/// <summary>
		/// Appends a step and returns it.
		/// </summary>
		public ConnectionDiagnosticStep Add(
			string name,
			DiagnosticStatus status,
			string detail,
			string? remedy = null,
			int? durationMs = null)
		{
			// The step is returned so the caller can update its status, detail, remedy or timing
			// after adding it.
			var step = new ConnectionDiagnosticStep(name, status, detail, remedy, durationMs);
			Steps.Add(step);
			return step;
		}

		/// <summary>
		/// A plain-text rendering of the report, including every step and its remedy.
		/// </summary>
		public string ToPlainText()
		{
			var sb = new System.Text.StringBuilder();

			var heading = "AlveTro — " + ReportHeading;
			sb.AppendLine(heading);
			// The underline length matches the heading, so the two stay aligned when ReportHeading
			// changes.
			sb.AppendLine(new string('=', heading.Length));
			sb.AppendLine($"Generated : {GeneratedAt:yyyy-MM-dd HH:mm:ss}");
			if (!string.IsNullOrWhiteSpace(StoreNumber)) sb.AppendLine($"Store     : {StoreNumber}");
			if (!string.IsNullOrWhiteSpace(MachineName)) sb.AppendLine($"Machine   : {MachineName}");
			if (!string.IsNullOrWhiteSpace(AppVersion)) sb.AppendLine($"Version   : {AppVersion}");

			// The Server line is always printed, even when no host is set, while the other
			// optional lines are omitted when blank.
			var server = ServerHost ?? "(not set)";
			// Appends the port only when it is set, for example "db01:3306".
			if (Port is { } port) server += $":{port}";
			sb.AppendLine($"Server    : {server}");
			if (!string.IsNullOrWhiteSpace(Database)) sb.AppendLine($"Database  : {Database}");
			if (!string.IsNullOrWhiteSpace(ProviderName)) sb.AppendLine($"Driver    : {ProviderName}");

			sb.AppendLine($"Result    : {OverallGlyph} {OverallLine}");
			sb.AppendLine();

			foreach (var step in Steps)
			{
				// Steps without a timing print no parentheses.
				var timing = step.DurationMs is { } ms ? $" ({ms} ms)" : string.Empty;
				sb.AppendLine($"{step.StatusGlyph} {step.Name}{timing}");
				if (!string.IsNullOrWhiteSpace(step.Detail))
					sb.AppendLine($"    {step.Detail}");
				// Each line of the remedy is printed separately with an arrow. TrimEnd removes the
				// '\r' left over from CRLF text.
				if (step.HasRemedy)
					foreach (var line in step.Remedy!.Split('\n'))
						sb.AppendLine($"    → {line.TrimEnd()}");
			}

			return sb.ToString();
		}
	}
}
