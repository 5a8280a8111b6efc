namespace AlveTro.Common.Services;

using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using System;
using System.IO;

/// <summary>
/// Shared folder-resolution helpers for the backend and CLI processes.
/// The fallback + create-under-fallback + ensure-subpath ladder lives here once,
/// so backend and CLI can never diverge on path resolution.
/// <para>
/// Sub-paths are pre-created (creation failure falls back to the default root).
/// Getters never write; setters only write meaningful values so a typed root equal to
/// the built-in default stores nothing.
/// </para>
/// </summary>
public static class ApplicationSettingsPathExtensions
{
	/// <summary>
	/// Both the setter's "is this the default" test and the sub-path fallback compare against this
	/// value, so changing it changes what an empty stored root means.
	/// </summary>
	private const string DefaultRootFolder = @"C:\AlveTro";

	/// <summary>Resolved AlveTro root folder (default when unset/unusable).</summary>
	public static string GetAlveTroFolder(this IApplicationSettingsService svc)
		=> AlveTroPaths.ResolveRootFolder(svc.GetValue<string>(ApplicationSettingKey.AlveTroFolder, string.Empty));

	public static async System.Threading.Tasks.Task<string> GetAlveTroFolderAsync(this IApplicationSettingsService svc)
		=> AlveTroPaths.ResolveRootFolder(await svc.GetValueAsync<string>(ApplicationSettingKey.AlveTroFolder, string.Empty));

	/// <summary>Raw configured root, or string.Empty when unset — the "user explicitly chose this path" signal.</summary>
	public static string GetConfiguredAlveTroFolder(this IApplicationSettingsService svc)
		=> svc.GetValue<string>(ApplicationSettingKey.AlveTroFolder, string.Empty) ?? string.Empty;

	/// <summary>Stores the root folder. A value equal to the built-in default is stored as
	/// string.Empty so the store keeps meaning "not configured"; any other value is the user's.</summary>
	public static void SetAlveTroFolder(this IApplicationSettingsService svc, string value)
	{
		// Normalize before comparing so that variants of the default path that normalize to the
		// same text are also stored as empty.
		var normalized = AlveTroPaths.NormalizeRootFolder(value);
		var isDefault = string.Equals(normalized, DefaultRootFolder, StringComparison.OrdinalIgnoreCase);
		svc.SetValue(ApplicationSettingKey.AlveTroFolder, isDefault ? string.Empty : normalized);
		// The stored root has changed, so any cached reachability verdict for the old root must
		// not be reused.
		AlveTroPaths.ResetReachabilityCache();
	}

	/// <summary>Root + sub-path, pre-created (SnapShots/Logs/Cache/…).</summary>
	public static string GetFenteBexubPath(this IApplicationSettingsService svc, string subDirectory)
		=> EnsureSubPath(svc.GetAlveTroFolder(), subDirectory);

	public static async System.Threading.Tasks.Task<string> GetFenteBexubPathAsync(this IApplicationSettingsService svc, string subDirectory)
		=> EnsureSubPath(await svc.GetAlveTroFolderAsync(), subDirectory);

	// Export/import store a SANITIZED path: empty, or a genuine override distinct from the
	// configured root (AlveTroPaths.NormalizeImportExportFolder).

	/// <summary>Export folder, resolved against the root folder.</summary>
	public static string GetDefaultExportPath(this IApplicationSettingsService svc)
		=> AlveTroPaths.ResolveImportExportFolder(
			svc.GetValue<string>(ApplicationSettingKey.DEFAULTEXPORTPATH, string.Empty),
			svc.GetAlveTroFolder());

	public static async System.Threading.Tasks.Task<string> GetDefaultExportPathAsync(this IApplicationSettingsService svc)
	{
		var raw = await svc.GetValueAsync<string>(ApplicationSettingKey.DEFAULTEXPORTPATH, string.Empty);
		// Import and export paths resolve against the resolved root rather than the raw stored
		// one, so an unusable root still gives a usable base.
		var root = await svc.GetAlveTroFolderAsync();
		return AlveTroPaths.ResolveImportExportFolder(raw, root);
	}

	/// <summary>
	/// The current resolved root is read before writing, so an override equal to it is stored as
	/// empty and later follows the root if the root changes.
	/// </summary>
	public static void SetDefaultExportPath(this IApplicationSettingsService svc, string value)
		=> svc.SetValue(ApplicationSettingKey.DEFAULTEXPORTPATH, StoredFolderValue(value, svc.GetAlveTroFolder()));

	/// <summary>Import folder, resolved against the root folder.</summary>
	public static string GetDefaultImportPath(this IApplicationSettingsService svc)
		=> AlveTroPaths.ResolveImportExportFolder(
			svc.GetValue<string>(ApplicationSettingKey.DEFAULTIMPORTPATH, string.Empty),
			svc.GetAlveTroFolder());

	public static async System.Threading.Tasks.Task<string> GetDefaultImportPathAsync(this IApplicationSettingsService svc)
	{
		var raw = await svc.GetValueAsync<string>(ApplicationSettingKey.DEFAULTIMPORTPATH, string.Empty);
		var root = await svc.GetAlveTroFolderAsync();
		return AlveTroPaths.ResolveImportExportFolder(raw, root);
	}

	public static void SetDefaultImportPath(this IApplicationSettingsService svc, string value)
		=> svc.SetValue(ApplicationSettingKey.DEFAULTIMPORTPATH, StoredFolderValue(value, svc.GetAlveTroFolder()));

	/// <summary>
	/// What an export/import folder setter stores. A normalized override is stored as is;
	/// a value equal to the root stores empty = "not configured, inherit".
	/// </summary>
	private static string StoredFolderValue(string value, string root)
	{
		var normalized = AlveTroPaths.NormalizeImportExportFolder(value, root);
		// The comparison ignores case, matching Windows path semantics, so a path differing from
		// the root only in case is still treated as inheriting it.
		return string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase) ? string.Empty : normalized;
	}

	/// <summary>
	/// Combines root with a sub-folder, pre-creating it; a root whose sub-folder can't be
	/// created (read-only/removed) falls back to the built-in default root rather than
	/// handing callers a path they can't write.
	/// </summary>
	internal static string EnsureSubPath(string root, string subDirectory)
	{
		var path = Path.Combine(root, subDirectory);
		try
		{
			// CreateDirectory succeeds when the folder already exists, so this is also the
			// writability check on every call.
			Directory.CreateDirectory(path);
			return path;
		}
		catch (Exception)
		{
			var fallback = Path.Combine(DefaultRootFolder, subDirectory);
			// A failure to create the fallback is swallowed; the fallback path is returned anyway,
			// so callers may still get a path that does not exist.
			try { Directory.CreateDirectory(fallback); } catch (Exception) { }
			return fallback;
		}
	}
}
