/*
 * Holds one record of an item feed and turns a CSV column header into a delegate that writes a raw
 * field value into the matching property. GetSetter matches headers exactly and case-sensitively,
 * and returns null for any header it does not know. Text columns are stored as given, while
 * numeric columns are parsed by D first.
 */
using System;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Row model for the BisTrack item feed; <see cref="GetSetter"/> maps CSV column names to property setters.
/// </summary>
internal sealed class BisTrackBcpRow
{
	/// <summary>
	/// Text fields get the raw value unchanged, including any surrounding quotes or spaces; a
	/// property whose column never appears stays null.
	/// </summary>
	public string? Sku { get; set; }
	public string? AltSku { get; set; }
	public string? Store { get; set; }
	public string? Dept { get; set; }
	public string? Class { get; set; }
	public string? Description { get; set; }
	public string? Desc2 { get; set; }
	public string? Location { get; set; }

	/// <summary>
	/// Numeric fields are set only through D, so once their column is applied they hold a number (0
	/// for unparseable text), never null.
	/// </summary>
	public decimal? CurrentPrice { get; set; }
	public decimal? OnHand { get; set; }

	public string? PrimeVendor { get; set; }
	public string? AVendor { get; set; }
	public string? PG { get; set; }
	public string? OM { get; set; }
	public string? RU { get; set; }

	public decimal? H0 { get; set; }
	public decimal? H1 { get; set; }
	public decimal? H2 { get; set; }
	public decimal? H3 { get; set; }
	public decimal? H4 { get; set; }
	public decimal? H5 { get; set; }
	public decimal? H6 { get; set; }
	public decimal? H7 { get; set; }
	public decimal? H8 { get; set; }
	public decimal? H9 { get; set; }
	public decimal? H10 { get; set; }
	public decimal? H11 { get; set; }
	public decimal? H12 { get; set; }

	public decimal? Cost { get; set; }
	public decimal? Comp1 { get; set; }
	public decimal? Comp2 { get; set; }
	public decimal? Comp3 { get; set; }
	public decimal? Comp4 { get; set; }
	public decimal? Comp5 { get; set; }
	public string? CompA { get; set; }
	public string? CompMemo { get; set; }
	public string? SVelocity { get; set; }

	/// <summary>
	/// Parses with invariant culture and NumberStyles.Any, which accepts thousands separators,
	/// exponents and parenthesised negatives: "\"(1,234.50)\"" loses its quotes and becomes
	/// -1234.50. The value passed in must not be null.
	/// </summary>
	private static decimal? D(string? v)
	{
		// Quotes are stripped before whitespace, so they are removed only when they are the
		// outermost characters; a field such as ` "7" ` keeps its quotes and parses to 0.
		var t = v!.Trim('"').Trim();
		// A failed parse yields 0 rather than null, so a blank or malformed field is stored the
		// same as a literal zero.
		return decimal.TryParse(t, System.Globalization.NumberStyles.Any,
			System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;
	}

	/// <summary>Maps CSV column header → (row, value) setter. Returns null for unknown headers.</summary>
	public static Action<BisTrackBcpRow, string?>? GetSetter(string col) => col switch
	{
		"Sku" => (r, v) => r.Sku = v,
		"AltSku" => (r, v) => r.AltSku = v,
		"Store" => (r, v) => r.Store = v,
		"Dept" => (r, v) => r.Dept = v,
		"Class" => (r, v) => r.Class = v,
		"Description" => (r, v) => r.Description = v,
		"Desc2" => (r, v) => r.Desc2 = v,
		"Location" => (r, v) => r.Location = v,
		"CurrentPrice" => (r, v) => r.CurrentPrice = D(v),
		"OnHand" => (r, v) => r.OnHand = D(v),
		"PrimeVendor" => (r, v) => r.PrimeVendor = v,
		"AVendor" => (r, v) => r.AVendor = v,
		"PG" => (r, v) => r.PG = v,
		"OM" => (r, v) => r.OM = v,
		"RU" => (r, v) => r.RU = v,
		"H0" => (r, v) => r.H0 = D(v),
		"H1" => (r, v) => r.H1 = D(v),
		"H2" => (r, v) => r.H2 = D(v),
		"H3" => (r, v) => r.H3 = D(v),
		"H4" => (r, v) => r.H4 = D(v),
		"H5" => (r, v) => r.H5 = D(v),
		"H6" => (r, v) => r.H6 = D(v),
		"H7" => (r, v) => r.H7 = D(v),
		"H8" => (r, v) => r.H8 = D(v),
		"H9" => (r, v) => r.H9 = D(v),
		"H10" => (r, v) => r.H10 = D(v),
		"H11" => (r, v) => r.H11 = D(v),
		"H12" => (r, v) => r.H12 = D(v),
		"Cost" => (r, v) => r.Cost = D(v),
		"Comp1" => (r, v) => r.Comp1 = D(v),
		"Comp2" => (r, v) => r.Comp2 = D(v),
		"Comp3" => (r, v) => r.Comp3 = D(v),
		"Comp4" => (r, v) => r.Comp4 = D(v),
		"Comp5" => (r, v) => r.Comp5 = D(v),
		"CompA" => (r, v) => r.CompA = v,
		"CompMemo" => (r, v) => r.CompMemo = v,
		"SVelocity" => (r, v) => r.SVelocity = v,
		_ => null
	};
}
