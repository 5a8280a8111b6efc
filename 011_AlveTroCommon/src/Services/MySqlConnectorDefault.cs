using AlveTro.Common.Enums;

namespace AlveTro.Common.Services
{
	public static class MySqlConnectorDefault
	{
		// The single source of the driver default.
		public const bool Value = true;

		/// <summary>
		/// Returns true only when a stored false was flipped to the connector default.
		/// </summary>
		public static bool Migrate(IApplicationSettingsService svc)
		{
			// One-shot: never re-apply once done, so a later explicit reversion to Oracle survives.
			if (svc.GetValue<bool>(ApplicationSettingKey.MySqlConnectorDefaultApplied, false))
			{
				return false;
			}

			bool parsed;
			// Only an explicitly stored false counts; a missing or unparsable value already falls
			// back to the default.
			bool storedFalse = bool.TryParse(svc.GetValue<string>(ApplicationSettingKey.UseMySqlConnector, string.Empty), out parsed) && !parsed;
			if (storedFalse)
			{
				svc.SetValue<bool>(ApplicationSettingKey.UseMySqlConnector, Value);
			}

			// The marker is written even when nothing changed, so this runs at most once per
			// settings store.
			svc.SetValue<bool>(ApplicationSettingKey.MySqlConnectorDefaultApplied, true);
			return storedFalse;
		}
	}
}
