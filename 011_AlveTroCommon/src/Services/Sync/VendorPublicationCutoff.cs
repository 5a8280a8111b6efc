using System.Globalization;
using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.Sync;

/// <summary>
/// The time of day before which a vendor's freshly published catalog files are not yet up — a client's completion check uses it to tell
/// "the vendor hasn't refreshed yet" apart from "this connection is failing".
/// </summary>
/// <remarks>
/// <para><b>Which value wins.</b> The override handed in via <see cref="Resolve"/> outranks <see cref="Default"/> when it parses;
/// <see cref="Resolve"/> never returns a value that fails <see cref="TryParse"/>.</para>
///
/// <para>A cutoff is a time of day. It is not a duration and not a date.</para>
/// </remarks>
public static class VendorPublicationCutoff
{
	/// <summary>
	/// The cutoff used when no valid override is given: 9 AM.
	/// </summary>
	public static readonly TimeSpan Default = new(hours: 9, minutes: 0, seconds: 0);

	/// <summary>
	/// The cutoff to work with for a vendor: the override when it parses, <see cref="Default"/> otherwise.
	/// </summary>
	public static TimeSpan Resolve(VendorTypeEnum vendor, string? overrideValue) =>
		TryParse(overrideValue, out var time) ? time : Default;

	/// <summary>Reads a time of day. A blank value is a declined answer rather than a malformed one.</summary>
	/// <remarks>
	/// Leading zeros may be omitted (<c>9:00</c>); the accepted formats are <c>hh:mm</c> and <c>h:mm</c>, parsed with the invariant culture.
	/// </remarks>
	public static bool TryParse(string? value, out TimeSpan cutoff)
	{
		// Default is assigned even on failure so the out value is never left unset for callers
		// that ignore the result.
		cutoff = Default;

		if (string.IsNullOrWhiteSpace(value))
			return false;

		// "9:05" matches h\:mm and "09:05" matches hh\:mm. A seconds part such as "9:05:00"
		// matches neither format and is rejected.
		if (!TimeSpan.TryParseExact(value.Trim(), ["hh\\:mm", "h\\:mm"], CultureInfo.InvariantCulture, out var time))
			return false;

		// The check keeps any accepted value inside a single day, from 00:00 up to but not
		// including 24:00.
		if (time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
			return false;

		cutoff = time;

		return true;
	}
}
