namespace AlveTro.Common.Services;

using AlveTro.Common.Enums;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Text.Json;

/// <summary>
/// The canonical conventions for values stored in dbo.ApplicationSettings, shared by the WPF-side
/// <c>SettingsService</c> and the backend-side <c>BackendSettingsService</c> so the two can never
/// drift again.
///
/// Storage convention: a value is saved as text plus a ValueType tag — the CLR type name
/// ("bool"/"int"/"double"/"decimal"/"datetime"/"string"), the enum type name, "encrypted:<base-type>"
/// for AES-protected values, or "json" for anything else.
/// </summary>
public static class ApplicationSettingsConventions
{
	public const string EncryptedTypePrefix = "encrypted:";

	public static bool IsEncrypted(string valueType) => valueType?.StartsWith(EncryptedTypePrefix, StringComparison.Ordinal) == true;

	/// <summary>The ValueType tag for a value of dataType, marked for encryption when asked.</summary>
	public static string ValueTypeFor(string dataType, bool needsEncryption) => needsEncryption ? EncryptedTypePrefix + dataType : dataType;

	/// <summary>Maps a .NET value to its stored (value, valueType) pair.</summary>
	public static (string value, string valueType) Serialize<T>(T value)
	{
		// A null value is stored as empty text tagged "string", whatever T is; readers treat empty
		// as absent and return their default, so null cannot round-trip as a distinct value.
		if (value == null) return (string.Empty, "string");

		var type = typeof(T);
		// bool.ToString gives "True"/"False"; lowering keeps the stored text stable, and
		// bool.TryParse reads it back case-insensitively.
		if (type == typeof(bool)) return (value.ToString().ToLowerInvariant(), "bool");
		if (type == typeof(int)) return (((int)(object)value).ToString(CultureInfo.InvariantCulture), "int");
		if (type == typeof(double)) return (((double)(object)value).ToString(CultureInfo.InvariantCulture), "double");
		if (type == typeof(decimal)) return (((decimal)(object)value).ToString(CultureInfo.InvariantCulture), "decimal");
		// The round-trip "o" format keeps ticks and Kind, e.g. 2024-01-02T03:04:05.0000000Z, so
		// reading it back loses no precision.
		if (type == typeof(DateTime)) return (((DateTime)(object)value).ToString("o"), "datetime");
		if (type == typeof(string)) return ((string)(object)value, "string");
		// Enums store their member name, tagged with the enum type name rather than a fixed tag;
		// renaming a member orphans values already stored under the old name.
		if (type.IsEnum) return (value.ToString(), type.Name);
		// Anything without its own branch, including nullable primitives like int?, falls through
		// to JSON.
		return (JsonSerializer.Serialize(value), "json");
	}

	/// <summary>Converts a stored string back to <typeparamref name="T"/>, falling back to <paramref name="defaultValue"/>.</summary>
	public static T Convert<T>(string stringValue, T defaultValue, ILogger logger = null)
	{
		var type = typeof(T);
		try
		{
			if (type == typeof(string)) return (T)(object)stringValue;
			// int and DateTime parse with the current culture, unlike double and decimal, which
			// Serialize writes invariantly; int text has no separators, but a "datetime" value
			// written as "o" text still parses.
			if (type == typeof(bool)) return bool.TryParse(stringValue, out var b) ? (T)(object)b : defaultValue;
			if (type == typeof(int)) return int.TryParse(stringValue, out var i) ? (T)(object)i : defaultValue;
			if (type == typeof(double)) return double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (T)(object)d : defaultValue;
			if (type == typeof(decimal)) return decimal.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var dec) ? (T)(object)dec : defaultValue;
			if (type == typeof(DateTime)) return DateTime.TryParse(stringValue, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind, out var dt) ? (T)(object)dt : defaultValue;
			// Enum parsing ignores case; a numeric string such as "7" also parses, even when it
			// names no defined member.
			if (type.IsEnum) return Enum.TryParse(type, stringValue, true, out var e) && e != null ? (T)e : defaultValue;

			// Anything else: try JSON (the "json" valueType).
			var json = JsonSerializer.Deserialize<T>(stringValue);
			// JSON "null" deserializes to null, which falls through to defaultValue rather than
			// being returned.
			if (json != null) return json;
		}
		catch (Exception ex)
		{
			logger?.LogWarning(ex, "Failed to convert value '{Value}' to type {Type}", stringValue, type.Name);
		}

		return defaultValue;
	}

	/// <summary>
	/// Builds the dynamic-setting key for a <see cref="DynamicSettingKey"/> + ordered descriptors.
	/// Every DynamicSettingKey has an explicit case. A key with NO case falls back to a
	/// conventional underscore-joined form and logs a warning, instead of silently building a key
	/// nothing else recognizes.
	/// </summary>
	public static string BuildDynamicKey(DynamicSettingKey key, string[] descriptors, ILogger logger = null) => key switch
	{
		DynamicSettingKey.ExecutedScripts => $"ExecutedScripts_{descriptors[0]}",
		DynamicSettingKey.ExecutedScript => $"ExecutedScript_{descriptors[0]}",
		DynamicSettingKey.LastProcessedDate => $"LastProcessedDate_{descriptors[0]}",
		DynamicSettingKey.ProcessingTime => $"ProcessingTime_{descriptors[0]}",
		DynamicSettingKey.BlobAccount => $"BlobAccount_{descriptors[0]}_{descriptors[1]}",
		DynamicSettingKey.IncrementFixNeeded => $"IncrementFixNeeded_{descriptors[0]}",
		DynamicSettingKey.RoundingRight => $"RoundingRight_{descriptors[0]}",
		DynamicSettingKey.RoundingLeft => $"RoundingLeft_{descriptors[0]}",
		DynamicSettingKey.RoundingRange => $"RoundingRange_{descriptors[0]}",
		DynamicSettingKey.RoundingRollBack => $"RoundingRollBack_{descriptors[0]}",
		DynamicSettingKey.RoundingIncrement => $"RoundingIncrement_{descriptors[0]}",
		DynamicSettingKey.SchemeInactive => $"SCHEME_INACTIVE_{descriptors[0]}",
		DynamicSettingKey.SyncBatchSize => $"SyncBatchSize_{descriptors[0]}",
		DynamicSettingKey.AutoUpdatePendingVersion => $"AutoUpdatePendingVersion_{descriptors[0]}",
		DynamicSettingKey.AutoUpdatePendingFromVersion => $"AutoUpdatePendingFromVersion_{descriptors[0]}",
		DynamicSettingKey.AutoUpdateConsecutiveFailures => $"AutoUpdateConsecutiveFailures_{descriptors[0]}",
		DynamicSettingKey.AutoUpdateLastFailureUtc => $"AutoUpdateLastFailureUtc_{descriptors[0]}",
		DynamicSettingKey.AutoUpdateLastFailureTarget => $"AutoUpdateLastFailureTarget_{descriptors[0]}",
		DynamicSettingKey.AutoUpdateLastFailureReason => $"AutoUpdateLastFailureReason_{descriptors[0]}",
		DynamicSettingKey.AutoUpdateProblemPromptLastUtc => $"AutoUpdateProblemPromptLastUtc_{descriptors[0]}",
		DynamicSettingKey.UpdateHealthMigrated => $"UpdateHealthMigrated_{descriptors[0]}",
		_ => BuildConventionalDynamicKey(key, descriptors, logger),
	};

	/// <summary>
	/// Called only for a key without its own case. A null or empty descriptor array yields the bare
	/// enum name, e.g. Foo; ["a","b"] yields Foo_a_b.
	/// </summary>
	private static string BuildConventionalDynamicKey(DynamicSettingKey key, string[] descriptors, ILogger logger)
	{
		var built = descriptors is { Length: > 0 } ? $"{key}_{string.Join("_", descriptors)}" : key.ToString();
		logger?.LogWarning("DynamicSettingKey {Key} has no explicit case in BuildDynamicKey — using the conventional key '{Built}'. Add a case if this key needs a different format.", key, built);
		return built;
	}
}
