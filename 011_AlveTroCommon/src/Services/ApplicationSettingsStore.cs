namespace AlveTro.Common.Services;

using Dapper;
using AlveTro.Common.Enums;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Async getters/setters for dbo.ApplicationSettings.
/// Mirrors SettingsService.GetValue/SetValue semantics but takes explicit keys,
/// honoring the shared storage conventions (typed value + ValueType tag).
///
/// Connections are opened per call from a connection-string factory — the backend is per-request
/// and has no ambient connection.
/// </summary>
public sealed class ApplicationSettingsStore
{
	/// <summary>
	/// Called once per operation, so a changed connection string takes effect on the next call
	/// without rebuilding the store.
	/// </summary>
	private readonly Func<string> connectionStringFactory;
	private readonly ILogger<ApplicationSettingsStore> logger;

	public ApplicationSettingsStore(Func<string> connectionStringFactory, ILogger<ApplicationSettingsStore> logger = null)
	{
		this.connectionStringFactory = connectionStringFactory;
		this.logger = logger;
	}

	/// <summary>Raw stored string in the first row for key, or null when absent.</summary>
	public static Task<string> ReadRawAsync(SqlConnection connection, string key, CancellationToken ct = default)
		=> connection.ExecuteScalarAsync<string>(new CommandDefinition(
			"SELECT TOP (1) Value FROM dbo.ApplicationSettings WHERE Setting = @Setting ORDER BY ApplicationSettingId;",
			new { Setting = key }, flags: CommandFlags.Buffered, cancellationToken: ct));

	/// <summary>Stored value + ValueType tag for key, or null when absent (for callers that must
	/// branch on the tag).</summary>
	public static Task<(string Value, string ValueType)?> ReadAsync(SqlConnection connection, string key, CancellationToken ct = default)
		=> connection.QueryFirstOrDefaultAsync<(string Value, string ValueType)?>(new CommandDefinition(
			"SELECT TOP (1) Value, ValueType FROM dbo.ApplicationSettings WHERE Setting = @Setting ORDER BY ApplicationSettingId;",
			new { Setting = key }, flags: CommandFlags.Buffered, cancellationToken: ct));

	/// <summary>Upsert raw text for key with its ValueType tag.</summary>
	public static Task<int> WriteRawAsync(SqlConnection connection, string key, string value, string valueType = "string", CancellationToken ct = default)
		=> connection.ExecuteAsync(new CommandDefinition(@"
IF EXISTS (SELECT 1 FROM dbo.ApplicationSettings WHERE Setting = @Setting)
    UPDATE dbo.ApplicationSettings SET Value = @Value, ValueType = @ValueType, LastUpdate = @Now WHERE Setting = @Setting;
ELSE
    INSERT INTO dbo.ApplicationSettings (Setting, Value, ValueType, CreateDate, LastUpdate) VALUES (@Setting, @Value, @ValueType, @Now, @Now);",
			new { Setting = key, Value = value, ValueType = valueType, Now = DateTime.UtcNow }, flags: CommandFlags.Buffered, cancellationToken: ct));

	/// <summary>Raw stored string in the first row for key, or null when absent.</summary>
	public async Task<string> GetRawAsync(string key, CancellationToken ct = default)
	{
		// await using disposes the connection asynchronously and returns it to the pool after
		// every call; no connection is held between calls.
		await using var connection = new SqlConnection(connectionStringFactory());
		await connection.OpenAsync(ct).ConfigureAwait(false);
		return await ReadRawAsync(connection, key, ct).ConfigureAwait(false);
	}

	/// <summary>Upsert raw text for key with the given ValueType tag.</summary>
	public async Task SetRawAsync(string key, string value, string valueType = "string", CancellationToken ct = default)
	{
		await using var connection = new SqlConnection(connectionStringFactory());
		await connection.OpenAsync(ct).ConfigureAwait(false);
		await WriteRawAsync(connection, key, value, valueType, ct).ConfigureAwait(false);
	}

	/// <summary>Typed getter for a static key — key name is the enum name (the SettingsService.GetValue convention).</summary>
	public Task<T> GetValueAsync<T>(ApplicationSettingKey key, T defaultValue = default, CancellationToken ct = default)
		=> GetValueAsync(key.ToString(), defaultValue, ct);

	/// <summary>Typed getter by raw key name; converts via the shared ApplicationSettingsConventions.</summary>
	public async Task<T> GetValueAsync<T>(string key, T defaultValue = default, CancellationToken ct = default)
	{
		var raw = await GetRawAsync(key, ct).ConfigureAwait(false);
		// Both null (no row) and empty text (a stored null, or a cleared value) return
		// defaultValue without being converted.
		return string.IsNullOrEmpty(raw) ? defaultValue : ApplicationSettingsConventions.Convert(raw, defaultValue, logger);
	}

	/// <summary>Typed setter for a static key (key name is the enum name).</summary>
	public Task SetValueAsync<T>(ApplicationSettingKey key, T value, CancellationToken ct = default)
		=> SetValueAsync(key.ToString(), value, ct);

	/// <summary>Typed setter by raw key name; serializes via the shared ApplicationSettingsConventions.</summary>
	public Task SetValueAsync<T>(string key, T value, CancellationToken ct = default)
	{
		// The ValueType tag is written alongside the text, but GetValueAsync never reads it;
		// conversion is driven only by T.
		var (stringValue, valueType) = ApplicationSettingsConventions.Serialize(value);
		return SetRawAsync(key, stringValue, valueType, ct);
	}

	/// <summary>Typed getter for a dynamic key — the key is built from a DynamicSettingKey + ordered descriptors.</summary>
	public Task<T> GetDynamicValueAsync<T>(DynamicSettingKey key, T defaultValue, string[] descriptors, CancellationToken ct = default)
		=> GetValueAsync(ApplicationSettingsConventions.BuildDynamicKey(key, descriptors, logger), defaultValue, ct);

	/// <summary>Typed setter for a dynamic key — the key is built from a DynamicSettingKey + ordered descriptors.</summary>
	public Task SetDynamicValueAsync<T>(DynamicSettingKey key, T value, string[] descriptors, CancellationToken ct = default)
		=> SetValueAsync(ApplicationSettingsConventions.BuildDynamicKey(key, descriptors, logger), value, ct);
}
