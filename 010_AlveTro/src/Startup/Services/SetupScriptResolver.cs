/*
 * Turns a setup script name into a local file path, trying a blob download first, then a
 * previously cached file, then the copy embedded in the assembly. Every route writes to or reads
 * from the same cache file, so a later call can reuse what an earlier one stored. When the caller
 * names required parameters, a downloaded or cached script that lacks them is overwritten with the
 * embedded copy.
 */
using System.IO;
using System.Reflection;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.Services;

public class SetupScriptResolver : ISetupScriptResolver
{
	private ILogger<SetupScriptResolver> _logger;
	private IServiceProvider _serviceProvider;

	/// <summary>
	/// Fixed cache location; every path this class returns is this folder combined with the script
	/// name.
	/// </summary>
	private const string CacheFolder = @"C:\ProgramData\LorraBex\AlveTro\Scripts";

	public SetupScriptResolver(
		ILogger<SetupScriptResolver> logger,
		IServiceProvider serviceProvider)
	{
		_logger = logger;
		_serviceProvider = serviceProvider;
	}

	public async Task<string> ResolveAsync(string scriptName, string resourceSubPath,
		string blobPath, IReadOnlyList<string>? requiredParameters = null)
	{
		var localPath = Path.Combine(CacheFolder, scriptName);

		// Try blob first if blob access is available
		var blobAccess = _serviceProvider.GetService<IBlobAccessService>();
		if (blobAccess != null)
		{
			try
			{
				// Any failure from here through the download is caught below and falls through to
				// the cache check.
				var container = await blobAccess.GetContainerClientAsync(AzureStorageAccountType.AlveTroPublic, "alvetrodownloads", "rl");
				var blobClient = container.GetBlobClient(blobPath);

				Directory.CreateDirectory(CacheFolder);

				// Downloading to a side file and then moving it over the cache path keeps an
				// interrupted download from leaving a partial script where the cache check would
				// accept it.
				var tempPath = localPath + ".tmp";
				await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
				{
					await blobClient.DownloadToAsync(stream);
				}
				File.Move(tempPath, localPath, true);

				_logger.LogInformation("Downloaded setup script from blob: {BlobPath} -> {LocalPath}", blobPath, localPath);
				// This call sits inside the try, so if the embedded fallback throws, the catch
				// below logs it and the cache check runs on the file just downloaded.
				return await EnsureCapabilitiesAsync(localPath, scriptName, resourceSubPath, requiredParameters);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Blob download failed for {BlobPath}, checking local cache", blobPath);
			}
		}

		// Check local cache
		if (File.Exists(localPath))
		{
			_logger.LogInformation("Using cached setup script: {Path}", localPath);
			return await EnsureCapabilitiesAsync(localPath, scriptName, resourceSubPath, requiredParameters);
		}

		// Final fallback: extract embedded resource
		return await ExtractEmbeddedAsync(scriptName, resourceSubPath, localPath);
	}

	/// <summary>
	/// The resolved script may be older than the app's embedded copy. When it lacks
	/// a parameter the caller requires, or cannot be probed, the embedded copy is
	/// used instead.
	/// </summary>
	private async Task<string> EnsureCapabilitiesAsync(string resolvedPath, string scriptName,
		string resourceSubPath, IReadOnlyList<string>? requiredParameters)
	{
		// With no requirements, nothing is read and the resolved file is returned as is.
		if (requiredParameters == null || requiredParameters.Count == 0)
		{
			return resolvedPath;
		}

		IReadOnlyList<string> missing;
		string content;

		try
		{
			content = await File.ReadAllTextAsync(resolvedPath);

			// Each name has leading '-' and '$' trimmed, so "-InstanceName" and "$instancename"
			// both count as present if the text contains "$instancename" anywhere, ignoring case.
			missing = requiredParameters
				.Where(p => !content.Contains("$" + p.TrimStart('-', '$'), StringComparison.OrdinalIgnoreCase))
				.ToList();

			if (missing.Count == 0)
			{
				return resolvedPath;
			}

			_logger.LogWarning("Resolved script {Script} is missing required parameter(s) {Missing} (older version on blob/cache); using the embedded copy instead",
				scriptName, string.Join(", ", missing));
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not probe {Script} for required parameters; using the embedded copy", scriptName);
			// A read failure also falls back to the embedded copy, overwriting the same cache
			// file.
			return await ExtractEmbeddedAsync(scriptName, resourceSubPath, Path.Combine(CacheFolder, scriptName));
		}

		// Writes to the cache path, replacing the stale copy.
		return await ExtractEmbeddedAsync(scriptName, resourceSubPath, Path.Combine(CacheFolder, scriptName));
	}

	private async Task<string> ExtractEmbeddedAsync(string scriptName, string resourceSubPath, string localPath)
	{
		// For example, sub-path "Sql" and script "Setup.ps1" give the resource name
		// "AlveTro.Scripts.Sql.Setup.ps1".
		var resourcePath = $"AlveTro.Scripts.{resourceSubPath}.{scriptName}";
		var assembly = Assembly.GetExecutingAssembly();

		// A missing resource throws here rather than returning a path.
		await using var stream = assembly.GetManifestResourceStream(resourcePath)
			?? throw new InvalidOperationException(
				$"Script '{scriptName}' not found. Please check your internet connection or reinstall AlveTro.");

		Directory.CreateDirectory(CacheFolder);

		// FileMode.Create truncates any existing file, which replaces a stale cached copy.
		await using var cacheStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
		await stream.CopyToAsync(cacheStream);

		_logger.LogInformation("Extracted embedded setup script to cache: {LocalPath}", localPath);
		return localPath;
	}
}
