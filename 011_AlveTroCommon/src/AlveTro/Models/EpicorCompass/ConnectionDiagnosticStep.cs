/*
 * Holds one check's name, verdict, detail, optional remedy and optional timing, and derives a
 * display glyph and a remedy flag from them.
 */
namespace AlveTro.Models.EpicorCompass
{
	/// <summary>One check inside a connection diagnostic run — a name, a verdict, and what it means.</summary>
	public class ConnectionDiagnosticStep
	{
		public ConnectionDiagnosticStep(
			string name,
			DiagnosticStatus status,
			string detail,
			string? remedy = null,
			int? durationMs = null)
		{
			Name = name;
			Status = status;
			Detail = detail;
			Remedy = remedy;
			DurationMs = durationMs;
		}

		public string Name { get; }
		public DiagnosticStatus Status { get; set; }
		public string Detail { get; set; }
		public string? Remedy { get; set; }
		public int? DurationMs { get; set; }

		/// <summary>
		/// Any status other than Pass, Warn or Fail, such as Skipped, shows a neutral bullet.
		/// </summary>
		public string StatusGlyph => Status switch
		{
			DiagnosticStatus.Pass => "✓",
			DiagnosticStatus.Warn => "⚠",
			DiagnosticStatus.Fail => "✗",
			_ => "•",
		};

		/// <summary>
		/// Whitespace-only remedy text counts as no remedy.
		/// </summary>
		public bool HasRemedy => !string.IsNullOrWhiteSpace(Remedy);
	}
}
