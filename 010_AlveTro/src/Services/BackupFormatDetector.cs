/*
 * Checks whether a backup file is a JSON document, or a ZIP archive holding one, and works out
 * which backup format version the JSON follows. AnalyzeBackupFileAsync checks that the file exists
 * and what its extension is. For a ZIP it has ExtractJsonFromZipAsync copy the first JSON entry
 * into a new temp directory, then reads the text and passes it to DetectFormatVersion. Failures
 * come back as a result with Success false and an ErrorMessage instead of being thrown. Any temp
 * directory recorded on the result stays on disk until CleanupTempFiles is called with that
 * result.
 */
using AlveTro.Common.Helper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.IO.Compression;

namespace AlveTro.Services
{
    /// <summary>
    /// Detects backup file format versions by analyzing JSON structure
    /// </summary>
    public class BackupFormatDetector(ILogger<BackupFormatDetector> logger) : IBackupFormatDetector
    {
        /// <summary>
        /// Fills one result object step by step, so an early return still carries what was learned
        /// up to that point. After a ZIP is extracted, the result's TempDirectory is set even if
        /// format detection later fails, so it can be passed to CleanupTempFiles.
        /// </summary>
        public async Task<BackupFileAnalysisResult> AnalyzeBackupFileAsync(string filePath)
        {
            var result = new BackupFileAnalysisResult();

            try
            {
                if (!File.Exists(filePath))
                {
                    result.ErrorMessage = $"File not found: {filePath}";
                    logger.LogWarning("Backup file not found: {FilePath}", filePath);
                    return result;
                }

                // The extension is lowercased before comparing, so "Backup.ZIP" gives ".zip" and
                // "data.JSON" gives ".json", and both are accepted.
                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                var actualJsonPath = filePath;

                // Handle ZIP files
                if (extension == ".zip")
                {
                    var extractionResult = await ExtractJsonFromZipAsync(filePath);
                    if (!extractionResult.Success)
                    {
                        result.ErrorMessage = extractionResult.ErrorMessage;
                        result.Exception = extractionResult.Exception;
                        return result;
                    }
                    actualJsonPath = extractionResult.JsonFilePath;
                    result.WasExtractedFromZip = true;
                    result.TempDirectory = extractionResult.TempDirectory;
                }
                else if (extension != ".json")
                {
                    result.ErrorMessage = $"Unsupported file extension: {extension}. Expected .zip or .json";
                    logger.LogWarning("Unsupported backup file extension: {Extension}", extension);
                    return result;
                }

                // For a ZIP this is the path of the extracted copy inside the temp directory, not
                // the archive path.
                result.JsonFilePath = actualJsonPath;

                // Read and analyze JSON content
                var jsonContent = await File.ReadAllTextAsync(actualJsonPath);
                // The raw text is kept on the result before detection, so it is available even
                // when the version turns out to be Unknown.
                result.JsonContent = jsonContent;

                // Detect format version
                result.FormatVersion = DetectFormatVersion(jsonContent);

                // An Unknown version leaves Success false, although JsonContent and JsonFilePath
                // are already filled in.
                if (result.FormatVersion == BackupFormatVersion.Unknown)
                {
                    result.ErrorMessage = "Unable to determine backup format version";
                    logger.LogWarning("Unable to determine backup format version for: {FilePath}", filePath);
                    return result;
                }

                result.Success = true;
                logger.LogInformation(
                    "Backup file analyzed: {FilePath}, Format: {FormatVersion}, ExtractedFromZip: {WasExtracted}",
                    filePath, result.FormatVersion, result.WasExtractedFromZip);
            }
            catch (Exception ex)
            {
                // Catches read failures and any exception thrown by DetectFormatVersion other than
                // JSON parse errors, which that method handles itself.
                result.ErrorMessage = $"Error analyzing backup file: {ex.Message}";
                result.Exception = ex;
                logger.LogError(ex, "Error analyzing backup file: {FilePath}", filePath);
            }

            return result;
        }

        /// <summary>
        /// Does nothing when no temp directory was recorded or it no longer exists, so a second
        /// call on the same result has no effect. A delete failure is logged as a warning and not
        /// rethrown.
        /// </summary>
        public void CleanupTempFiles(BackupFileAnalysisResult result)
        {
            if (!string.IsNullOrEmpty(result.TempDirectory) && Directory.Exists(result.TempDirectory))
            {
                try
                {
                    Directory.Delete(result.TempDirectory, recursive: true);
                    logger.LogDebug("Cleaned up temp directory: {TempDir}", result.TempDirectory);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to clean up temp directory: {TempDir}", result.TempDirectory);
                }
            }
        }

        /// <summary>
        /// Works on its own result object; AnalyzeBackupFileAsync copies the JSON path and temp
        /// directory from it only when Success is true.
        /// </summary>
        private async Task<BackupFileAnalysisResult> ExtractJsonFromZipAsync(string zipFilePath)
        {
            var result = new BackupFileAnalysisResult();

            try
            {
                // Create unique temp directory
                var tempDir = Path.Combine(Path.GetTempPath(), $"MMBackup_{Guid.NewGuid():N}");
                // The "N" Guid format gives 32 hex digits with no hyphens, so each extraction gets
                // its own folder and concurrent analyses do not share files.
                Directory.CreateDirectory(tempDir);
                result.TempDirectory = tempDir;

                logger.LogDebug("Extracting ZIP to temp directory: {TempDir}", tempDir);

                // Read archive info to find JSON file
                var (_, entries) = ZipFileHelper.ReadArchiveInfo(zipFilePath);

                // An archive with no entries is rejected before any extraction, although the temp
                // directory has already been created at this point.
                if (entries.Count == 0)
                {
                    result.ErrorMessage = "ZIP archive is empty or contains no files";
                    logger.LogWarning("ZIP archive is empty: {ZipFile}", zipFilePath);
                    return result;
                }

                // Find first .json file and extract it
                var jsonFilePath = await ZipFileHelper.ExtractFirstEntryByExtensionAsync(
                    zipFilePath,
                    ".json",
                    tempDir,
                    progress: null,
                    cancellationToken: default);

                // A null path from the helper is treated as meaning the archive holds no JSON
                // entry.
                if (jsonFilePath == null)
                {
                    result.ErrorMessage = "No JSON file found in ZIP archive";
                    logger.LogWarning("No JSON file found in ZIP: {ZipFile}", zipFilePath);
                    return result;
                }

                result.JsonFilePath = jsonFilePath;
                result.WasExtractedFromZip = true;
                result.Success = true;

                logger.LogInformation("Extracted JSON from ZIP: {JsonFile}", result.JsonFilePath);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Error extracting ZIP file: {ex.Message}";
                result.Exception = ex;
                logger.LogError(ex, "Error extracting ZIP file: {ZipFile}", zipFilePath);
            }

            return result;
        }

        /// <summary>
        /// Detects backup format version by analyzing JSON structure
        /// </summary>
        private BackupFormatVersion DetectFormatVersion(string jsonContent)
        {
            // Checks in a fixed order: an explicit FormatVersion of 2 or more decides first, then
            // V3 marker fields, then the V2 marker, then V1 markers. For example,
            // {"FormatVersion":2,"CostBreaks":[]} gives V2 because the explicit value wins, while
            // {"FormatVersion":1,"BackupCustomGroups":[]} falls through the explicit check and
            // gives V1_Legacy.
            try
            {
                // Parse JSON to check version indicators
                var jObject = JObject.Parse(jsonContent);

                // Check for explicit FormatVersion property
                if (jObject.TryGetValue("FormatVersion", out var formatVersionToken))
                {
                    // If the token cannot be converted to int, the exception is not a
                    // JsonReaderException, so it leaves this method and is caught in
                    // AnalyzeBackupFileAsync.
                    var explicitVersion = formatVersionToken.Value<int>();

                    // A value of 5 maps to V3_Current and 2 maps to V2_Current. A value of 1, 0 or
                    // a negative number matches neither branch and falls through to the
                    // field-based checks.
                    if (explicitVersion >= 3)
                    {
                        logger.LogDebug("Detected V3 format: FormatVersion = {Version}", explicitVersion);
                        return BackupFormatVersion.V3_Current;
                    }
                    else if (explicitVersion >= 2)
                    {
                        logger.LogDebug("Detected V2 format: FormatVersion = {Version}", explicitVersion);
                        return BackupFormatVersion.V2_Current;
                    }
                }

                // Fallback: Check properties to determine version from structure
                // V3-specific fields (CostBreaks, MinMaxStrategies)
                if (jObject.ContainsKey("CostBreaks") ||
                    jObject.ContainsKey("MinMaxStrategies"))
                {
                    logger.LogDebug("Detected V3 format: V3-specific fields found");
                    return BackupFormatVersion.V3_Current;
                }

                // V2-specific fields (e.g., BackupPricingStrategies)
                if (jObject.ContainsKey("BackupPricingStrategies"))
                {
                    logger.LogDebug("Detected V2 format: BackupPricingStrategies found");
                    return BackupFormatVersion.V2_Current;
                }

                // V1 (legacy) fields (e.g., BackupGlobalFileConfigs, BackupCustomGroups)
                if (jObject.ContainsKey("BackupGlobalFileConfigs") ||
                    jObject.ContainsKey("BackupCustomGroups") ||
                    jObject.ContainsKey("BackupStrategySteps"))
                {
                    logger.LogDebug("Detected V1 (legacy) format");
                    return BackupFormatVersion.V1_Legacy;
                }

                logger.LogWarning("Unable to detect backup format version from JSON structure");
                // None of the known marker properties is at the top level, for example an empty
                // object {}.
                return BackupFormatVersion.Unknown;
            }
            catch (JsonReaderException ex)
            {
                // Malformed JSON gives Unknown instead of an exception. So does text whose root is
                // not an object, such as an array, because JObject.Parse fails on it too.
                logger.LogError(ex, "Invalid JSON content in backup file");
                return BackupFormatVersion.Unknown;
            }
        }
    }
}
