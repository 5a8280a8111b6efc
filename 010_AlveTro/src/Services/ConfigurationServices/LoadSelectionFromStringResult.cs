/*
 * Holds the outcome of loading saved selections from a string: the count loaded, names with
 * validity flags, excluded box names, and boxes that could not be loaded.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Services.ConfigurationServices;

public class LoadSelectionFromStringResult
{
	public int SelectionsLoadedCount { get; set; }

	/// <summary>
	/// Lookups in this set ignore case under ordinal comparison.
	/// </summary>
	public HashSet<string> ExcludeSelectionBoxNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	public string Name { get; set; } = string.Empty;

	public string RoundingSchemeName { get; set; } = string.Empty;

	public bool RoundingSchemeValid { get; set; } = true;

	public string CostBreakName { get; set; } = string.Empty;

	public bool CostBreakValid { get; set; } = true;

	public Dictionary<string, string> UnableToLoadSelectionBoxNames { get; set; } = new Dictionary<string, string>();
}
