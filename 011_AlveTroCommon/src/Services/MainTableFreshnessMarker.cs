/*
 * Extension that clears the freshness marker setting by writing an empty string under its fixed
 * key.
 */
namespace AlveTro.Common.Services
{
	public static class MainTableFreshnessMarker
	{
		public const string Key = "MainTableFreshnessVendorMarker";

		public static Task ResetMainTableFreshnessMarkerAsync(this IApplicationSettingsService svc) =>
			svc.SetValueAsync<string>(Key, string.Empty);
	}
}
