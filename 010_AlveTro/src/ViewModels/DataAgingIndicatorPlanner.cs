using System;
using System.Collections.Generic;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels;

/// <summary>
/// PURE - Store-closing data-freshness indicator classification. Given
/// when the store last received data from each parent, decides whether to
/// show a warning indicator and, more importantly, whether the condition is
/// bad enough to alarm the user.
///
/// Two independently-flagged checks are OR-combined:
/// 1. Vendor data age &gt;= VendorThresholdDays - skipped when
/// VendorCheckApplies is false. Day counting honors VendorUpdatesWeekdaysOnly:
/// when set, the Vendor site is assumed to be updated only on weekdays
/// (Mon-Fri), so Saturday/Sunday don't count against the threshold.
/// 2. POS import age &gt;= PosThresholdDays - skipped when PosCheckApplies
/// is false.
///
/// No I/O - the caller builds the Inputs. Warning only fires when at least
/// one applicable check is stale. Alarm only fires when the POS check is
/// stale; a stale vendor check on its own only warns.
/// </summary>
public static class DataAgingIndicatorPlanner
{
	public sealed record Inputs(
		DateTime Today,
		DateTime? LastVendorSync,
		DateTime? LastPosImport,
		int VendorThresholdDays,
		int PosThresholdDays,
		bool VendorCheckApplies,
		bool PosCheckApplies,
		bool VendorUpdatesWeekdaysOnly);

	public sealed record Result(
		bool ShowWarning,
		bool IsAlarm,
		string Tooltip,
		int? VendorAgeDays,
		int? PosAgeDays,
		bool VendorIsStale,
		bool PosIsStale,
		bool VendorAgeIsBusinessDays);

	/// <summary>
	/// Builds the Inputs from the saved settings the way the main window's badge does: the
	/// LastVendorSync / LastPOSImport dates (never saved = null), the DataAging* thresholds, the
	/// vendor check for the catalog vendors that show the aging view and the POS check for every POS
	/// but the DRAVEZA vendor feed. POS data fetched earlier in this session counts as current.
	/// </summary>
	public static Result Evaluate(ApplicationSettingsService settings, bool posFetchedSometimeThisSession)
	{
		var lastVendorSync = settings.GetValue<DateTime>(ApplicationSettingKey.LastVendorSync, DateTime.MinValue);
		var lastPosImport = settings.GetValue<DateTime>(ApplicationSettingKey.LastPOSImport, DateTime.MinValue);
		return Evaluate(new Inputs(
			DateTime.Today,
			lastVendorSync > DateTime.MinValue ? lastVendorSync : null,
			lastPosImport > DateTime.MinValue ? lastPosImport : null,
			settings.GetValue<int>(ApplicationSettingKey.DataAgingVendorSyncDays, 1),
			settings.GetValue<int>(ApplicationSettingKey.DataAgingPOSImportDays, 5),
			settings.CatalogVendorType() is VendorTypeEnum.SybefenZone or VendorTypeEnum.ProvigoAffiliated or VendorTypeEnum.Other,
			!posFetchedSometimeThisSession && settings.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.DRAVEZAVendor,
			settings.PrimaryVendorType.UsesDravezaCatalog()));
	}

	public static Result Evaluate(Inputs inputs)
	{
		List<string> warningLines = [];
		bool isAlarm = false;
		int? vendorAge = null;
		int? posAge = null;
		bool vendorIsStale = false;
		bool posIsStale = false;

		if (inputs.VendorCheckApplies)
		{
			if (inputs.LastVendorSync is null)
			{
				warningLines.Add("Vendor data has never been synced.");
				vendorIsStale = true;
			}
			else
			{
				int age = AgeInDays(inputs.Today, inputs.LastVendorSync.Value, inputs.VendorUpdatesWeekdaysOnly);
				vendorAge = age;
				// Uses >=, so a threshold of 0 or less marks any synced vendor data stale, even
				// data synced today.
				if (age >= inputs.VendorThresholdDays)
				{
					warningLines.Add(
						$"Vendor data is {DayPhrase(age, inputs.VendorUpdatesWeekdaysOnly)} old " +
						$"(threshold {DayPhrase(inputs.VendorThresholdDays, inputs.VendorUpdatesWeekdaysOnly)}).");
					vendorIsStale = true;
				}
			}
		}

		if (inputs.PosCheckApplies)
		{
			if (inputs.LastPosImport is null)
			{
				warningLines.Add("POS data has never been imported.");
				// Missing or stale POS data raises the alarm. Vendor staleness only adds a warning
				// line.
				isAlarm = true;
				posIsStale = true;
			}
			else
			{
				int age = AgeInDays(inputs.Today, inputs.LastPosImport.Value, weekdaysOnly: false);
				posAge = age;
				if (age >= inputs.PosThresholdDays)
				{
					warningLines.Add($"POS data is {DayPhrase(age, businessDays: false)} old (threshold {DayPhrase(inputs.PosThresholdDays, businessDays: false)}).");
					isAlarm = true;
					posIsStale = true;
				}
			}
		}

		// When nothing is stale, the ages are still returned so the caller can show them. The
		// tooltip is then empty.
		if (warningLines.Count == 0)
		{
			return new Result(false, false, string.Empty, vendorAge, posAge, vendorIsStale, posIsStale, inputs.VendorUpdatesWeekdaysOnly);
		}

		// The details hint depends on whether the vendor check applies, not on vendor staleness.
		// So a POS-only warning still gets it whenever the vendor check is enabled.
		if (inputs.VendorCheckApplies)
		{
			warningLines.Add("Click for details.");
		}

		return new Result(
			true,
			isAlarm,
			string.Join(Environment.NewLine, warningLines),
			vendorAge,
			posAge,
			vendorIsStale,
			posIsStale,
			inputs.VendorUpdatesWeekdaysOnly);
	}

	/// <summary>
	/// Calendar days from <paramref name="last"/> to <paramref name="today"/>
	/// when weekdaysOnly is false. When weekdaysOnly is true, only
	/// Monday-Friday days count: a last sync on Friday evaluated on Monday is
	/// age 1 (Saturday and Sunday don't count), not 3. A sync that lands on
	/// today is age 0, matching the calendar-day path.
	/// </summary>
	internal static int AgeInDays(DateTime today, DateTime last, bool weekdaysOnly)
	{
		DateTime lastDay = last.Date;
		today = today.Date;
		// A sync dated today or later (clock skew, future timestamp) is age 0, never negative.
		// Only the date part counts, so 23:59 yesterday to 00:01 today is age 1.
		if (lastDay >= today)
		{
			return 0;
		}

		if (!weekdaysOnly)
		{
			// TotalDays is whole here because both sides are midnight, so the cast drops nothing.
			return (int)(today - lastDay).TotalDays;
		}

		int businessDays = 0;
		// Counts weekdays in (lastDay, today]: the sync day is excluded and today included.
		// Example: Friday sync, evaluated Monday, gives 1; Saturday sync, evaluated Monday, also
		// gives 1. The loop runs once per calendar day of the gap.
		for (DateTime d = lastDay.AddDays(1); d <= today; d = d.AddDays(1))
		{
			DayOfWeek dow = d.DayOfWeek;
			if (dow is DayOfWeek.Saturday or DayOfWeek.Sunday)
			{
				continue;
			}

			businessDays++;
		}

		return businessDays;
	}

	/// <summary>
	/// Running age counter - when businessDays is set, every phrase
	/// that describes an aging count uses the same denominator (e.g.
	/// "5 business days" everywhere, never "5 days" in one bullet and
	/// "5 business days" in the next).
	/// </summary>
	public static string DayPhrase(int days, bool businessDays)
	{
		// Only a count of exactly 1 takes the singular, so 0 and negative counts read as plural
		// ("0 days").
		string unit = businessDays
			? (days == 1 ? "business day" : "business days")
			: (days == 1 ? "day" : "days");
		return $"{days} {unit}";
	}
}
