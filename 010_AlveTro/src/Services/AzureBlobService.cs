/*
 * Wraps Azure Blob Storage for one storage account chosen through Initialize: it lists, deletes
 * and uploads blobs and checks whether uploading works. Container clients come from
 * IBlobAccessService with a permission string and a 30 minute lifetime, and container names are
 * lower-cased on the way. Single-file and folder uploads both go through UploadOneAsync, which
 * gets a sas lease, hands the file to the resumable uploader and sends its progress through
 * SplashProgress to the optional splash screen updater. The list, delete, upload and check methods
 * catch exceptions and report them in result objects rather than throwing.
 */
using System.Diagnostics;
using System.Globalization;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Blob;
using Microsoft.Extensions.Logging;
using Enums = AlveTro.Common.Enums;

namespace AlveTro.Services
{
    public class AzureBlobService
    {
        /// <summary>Read and list permissions.</summary>
        public const string ReadPermissions = "rl";

        /// <summary>Read, delete and list permissions.</summary>
        public const string ManagePermissions = "rdl";

        // Read and write permissions used for uploads.
        private const string UploadPermissions = "rw";

        /// <summary>
        /// Set by Initialize; until then it holds the enum's default value, and AccountName turns
        /// whichever value is held into the account name sent to IBlobAccessService.
        /// </summary>
        private Enums.AzureStorageAccountType azureStorageAccountType;
        private readonly ILogger<AzureBlobService> logger;
        private readonly IBlobAccessService blobAccessService;
        private readonly IResumableBlobUploader uploader;
        /// <summary>
        /// Null when the progress service supplies no updater; the tuple's second element is
        /// discarded.
        /// </summary>
        private readonly IProgressUpdaterService? progressUpdater;

        public AzureBlobService(
            ILogger<AzureBlobService> logger,
            IProgressService progressService,
            IBlobAccessService blobAccessService,
            IResumableBlobUploader uploader)
        {
            this.logger = logger;
            this.blobAccessService = blobAccessService;
            this.uploader = uploader;
            (progressUpdater, _) = progressService.GetProgressUpdaterConfiguration("AzureBlobService");
        }

        /// <summary>
        /// Must run before any call that reaches AccountName, which covers container access and
        /// upload leases; calling it again switches the account for later calls.
        /// </summary>
        public void Initialize(Enums.AzureStorageAccountType azureStorageAccountType)
        {
            this.azureStorageAccountType = azureStorageAccountType;
        }

        private string AccountName => azureStorageAccountType.ToString();

        // Container names are always used in lower case.
        private static string Normalize(string containerName) => (containerName ?? "").ToLower(CultureInfo.InvariantCulture);

        /// <summary>
        /// A container client for the current account.
        /// `permissions` explains the caller's intent: management for reads and deletes, upload for writers.
        /// </summary>
        private Task<BlobContainerClient> ContainerAsync(string containerName, string permissions) =>
            blobAccessService.GetContainerClientAsync(AccountName, Normalize(containerName), permissions, TimeSpan.FromMinutes(30));

        /// <summary>
        /// Both splash helpers forward to the updater and do nothing when it is null;
        /// SplashProgress calls them on every progress report.
        /// </summary>
        private void SetSplashScreenProgress(SetSplashScreenProgressEventArgs arg)
        {
            progressUpdater?.SetSplashScreenProgress(arg);
        }

        private void SetSplashScreenState(string status)
        {
            progressUpdater?.SetSplashScreenState(status);
        }

        /// <summary>
        /// Deletes every blob whose name starts with the lower-cased subFolder. It collects the
        /// whole listing first, then deletes the blobs one by one. A blob whose delete throws is
        /// left out of ItemsDeleted and does not stop the rest, so Success can be true while some
        /// blobs remain.
        /// </summary>
        public async Task<DeleteItemsResponseModel> DeleteSubFolderAsync(string containerName, string subFolder)
        {
            var responseModel = new DeleteItemsResponseModel
            {
                ContainerName = containerName,
                SubFolder = subFolder,
                DeleteType = DeleteItemsResponseModel.DeleteTypeEnum.SubFolder,
                ItemsDeleted = new List<BlobItem>()
            };
            try
            {
                var containerClient = await ContainerAsync(containerName, ManagePermissions);
                // The listing is fully collected before any delete, so deletions never interleave
                // with the paged enumeration.
                var blobList = new List<BlobItem>();
                await foreach (var blobItem in containerClient.GetBlobsAsync(BlobTraits.None, BlobStates.None, subFolder.ToLower(), CancellationToken.None))
                {
                    blobList.Add(blobItem);
                }
                foreach (var file in blobList)
                {
                    try
                    {
                        await containerClient.DeleteBlobAsync(file.Name);
                        responseModel.ItemsDeleted.Add(file);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
                responseModel.Success = true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // A 404 means the container does not exist, which counts as a successful delete
                // with an empty ItemsDeleted.
                responseModel.Success = true;
            }
            catch (Exception ex)
            {
                // Only container access or listing can fail here, since per-blob delete errors are
                // caught inside the loop; Success stays false and ItemsDeleted is empty.
                responseModel.Exception = ex;
            }
            return responseModel;
        }

        /// <summary>
        /// Mints a bounded, read only sas URI for one blob.
        /// </summary>
        public Task<string> GetReadLinkAsync(string containerName, string blobName, TimeSpan validFor)
        {
            // Only the container name is lower-cased here; the blob name goes through as given,
            // unlike uploads, which lower-case it, so callers must pass it in the stored case.
            return blobAccessService.GetReadLinkAsync(Normalize(containerName), blobName, validFor);
        }

        /// <summary>
        /// Returns a BlobClient for each listed blob rather than the listing items. The default
        /// prefix "" lists the whole container. A missing container (404) leaves Success false with
        /// no Exception, which tells it apart from other failures.
        /// </summary>
        public async Task<GetContainerBlobsResponseModel> GetContainerBlobsAsync(string containerName, string prefix = "", string permissions = ReadPermissions)
        {
            var responseModel = new GetContainerBlobsResponseModel { ContainerBlobs = new List<BlobClient>() };
            try
            {
                var containerClient = await ContainerAsync(containerName, permissions);
                await foreach (var blobItem in containerClient.GetBlobsAsync(BlobTraits.None, BlobStates.None, prefix, CancellationToken.None))
                {
                    responseModel.ContainerBlobs.Add(containerClient.GetBlobClient(blobItem.Name));
                }

                responseModel.Success = true;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // ignored
            }
            catch (Exception ex)
            {
                responseModel.Exception = ex;
            }
            return responseModel;
        }

        /// <summary>
        /// Uploads each matching file under localPath to a blob named
        /// subFolder/relative-directory/file-name, optionally clearing the subFolder prefix first.
        /// Files go one at a time through UploadOneAsync and each result is recorded. A failed file
        /// does not stop the rest, and Success only means the folder existed and the loop finished.
        /// </summary>
        public async Task<UploadFilesToBlobsResponseModel> UploadDirectoryToBlobAsync(
            string localPath,
            string searchPattern,
            SearchOption searchOption,
            bool deleteExisitngFiles,
            string containerName,
            string subFolder)
        {
            var responseModel = new UploadFilesToBlobsResponseModel(
                localPath,
                searchPattern,
                searchOption,
                deleteExisitngFiles,
                containerName,
                subFolder);
            try
            {
                if (Directory.Exists(localPath))
                {
                    if (deleteExisitngFiles)
                    {
                        // The delete result is not inspected, so a failed delete does not stop the
                        // upload.
                        await DeleteSubFolderAsync(containerName, subFolder);
                    }

                    var files = Directory.GetFiles(localPath, searchPattern, searchOption);
                    foreach (var file in files)
                    {
                        // The relative directory is found by removing localPath from the file's
                        // full directory path, so localPath must be in the form Path.GetFullPath
                        // returns. Example: localPath C:\data and file C:\data\a\b.txt give
                        // C:\data\a, then \a, trimmed to a, so subFolder Sub gives blob
                        // sub/a/b.txt. A file directly in C:\data gives an empty string and the
                        // blob sub/b.txt.
                        var extractPath = Path.GetFullPath(Path.GetDirectoryName(file) ?? string.Empty)
                            .Replace(localPath, string.Empty);
                        var blobClientName = string.IsNullOrEmpty(extractPath)
                            ? $"{subFolder.ToLower()}/{Path.GetFileName(file)}"
                            : $"{subFolder.ToLower()}/{extractPath.TrimStart('\\')}/{Path.GetFileName(file)}";
                        // UploadOneAsync returns a result instead of throwing, so one failed file
                        // still lets the loop continue.
                        var fileTransferResult = await UploadOneAsync(file, blobClientName, containerName);
                        responseModel.FileTransferResults.Add(fileTransferResult);
                    }

                    responseModel.Success = true;
                }
                else
                {
                    responseModel.Exception = new Exception("Local Folder Does Not Exist");
                }
            }
            catch (Exception ex)
            {
                responseModel.Exception = ex;
            }
            return responseModel;
        }

        /// <summary>
        /// Tests upload access by uploading a temporary file from TempFileService under subFolder,
        /// timing only the upload, then deleting the blob. ElapsedTime is set on both success and
        /// failure. On failure it holds however long the stopwatch ran, which is zero if it never
        /// started.
        /// </summary>
        public async Task<CheckUploadAvailabilityResult> CheckUploadAbilityAsync(string containerName, string subFolder)
        {
            var result = new CheckUploadAvailabilityResult();
            var stopwatch = new Stopwatch();
            try
            {
                // The using block disposes the temporary file service after the check, also when
                // an exception is thrown.
                using (var tempFileService = new TempFileService("empty"))
                {
                    // Asks for read, write and delete because the check removes its own blob.
                    var container = await ContainerAsync(containerName, "rwd");
                    var blobClient = container.GetBlobClient(subFolder + "/" + tempFileService.TempFileName);
                    stopwatch.Start();
                    await blobClient.UploadAsync(tempFileService.TempFilePath, true);
                    stopwatch.Stop();

                    result.Success = true;
                    result.ElapsedTime = stopwatch.Elapsed;
                    // The delete runs after Success is set; if it throws, the catch below replaces
                    // the result with Success false and the delete's message.
                    await blobClient.DeleteIfExistsAsync();
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                result.Success = false;
                result.ElapsedTime = stopwatch.Elapsed;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Uploads one local file to a blob, optionally setting metadata key value pairs on the uploaded blob.
        /// </summary>
        public async Task<UploadFilesToBlobsResponseModel> UploadFileToBlobAsync(
            string localFile,
            string containerName,
            string subFolder,
            IDictionary<string, string>? metadata = null)
        {
            var responseModel = new UploadFilesToBlobsResponseModel(
                Path.GetDirectoryName(localFile) ?? string.Empty,
                containerName,
                subFolder);
            try
            {
                if (File.Exists(localFile))
                {
                    // Example: subFolder Reports and file report.PDF give reports/report.PDF,
                    // which UploadOneAsync then lower-cases to reports/report.pdf.
                    var blobClientName = $"{subFolder.ToLower()}/{Path.GetFileName(localFile)}";
                    var uploadResult = await UploadOneAsync(localFile, blobClientName, containerName);
                    responseModel.FileTransferResults.Add(uploadResult);

                    // Metadata is set in a second call only after a successful upload; a null or
                    // empty dictionary skips it.
                    if (uploadResult.Success && metadata != null && metadata.Count > 0)
                    {
                        try
                        {
                            var container = await ContainerAsync(containerName, UploadPermissions);
                            // Lower-casing matches the blob name UploadOneAsync actually wrote.
                            var blobClient = container.GetBlobClient(blobClientName.ToLower());
                            // Keys are lower-cased and null values become empty strings. If two
                            // keys differ only in case they collide, ToDictionary throws, and the
                            // catch below logs a warning.
                            var normalized = metadata.ToDictionary(
                                k => k.Key.ToLowerInvariant(),
                                v => v.Value ?? string.Empty);
                            await blobClient.SetMetadataAsync(normalized);
                        }
                        catch (Exception ex)
                        {
                            // A metadata failure is only logged; the overall result still depends
                            // on the upload alone.
                            logger.LogWarning(ex, "Failed to set metadata on blob {Blob}", blobClientName);
                        }
                    }

                    responseModel.Success = uploadResult.Success;
                    if (!uploadResult.Success)
                    {
                        responseModel.Exception = uploadResult.Exception;
                    }
                }
                else
                {
                    // A missing file leaves FileTransferResults empty and Success false.
                    responseModel.Exception = new Exception("Local File Not Found");
                }
            }
            catch (Exception ex)
            {
                responseModel.Exception = ex;
            }
            return responseModel;
        }

        public async Task<UploadFilesToBlobsResponseModel> UploadFileToBlobAsync(
            string localFile,
            string containerName,
            string subFolder)
        {
            // Same as passing null metadata, which skips the metadata step.
            return await UploadFileToBlobAsync(localFile, containerName, subFolder, null);
        }

        /// <summary>
        /// Uploads one file with the resumable uploader: requests an upload sas, reports progress
        /// to the splash screen and translates the outcome into a transfer result.
        /// </summary>
        private async Task<UploadFileTransferResult> UploadOneAsync(
            string localFile,
            string blobClientName,
            string containerName)
        {
            // Blob and container names are lower-cased once, so the lease, request, log and result
            // all use the same spelling.
            var blobName = blobClientName.ToLower();
            var container = Normalize(containerName);
            var fileTransferResult = new UploadFileTransferResult(blobName, localFile);
            try
            {
                var sasLease = await blobAccessService.GetBlobSasLeaseAsync(AccountName, container, blobName, UploadPermissions);
                // A null lease ends the upload before any splash text is shown, with the message
                // carried in the result.
                if (sasLease == null)
                {
                    fileTransferResult.Exception = new InvalidOperationException(
                        "The server did not issue an upload token. Check the internet connection and try again.");
                    return fileTransferResult;
                }

                var fileName = Path.GetFileName(localFile);
                SetSplashScreenState($"Preparing to upload {fileName} to Azure...");

                // The block size handed to the uploader is 8L * 1024 * 1024 = 8,388,608 bytes. The
                // lease expiry and the server clock at issue travel with the request.
                // RenewSasAsync gives the uploader a way to get a new lease for the same blob,
                // with forceFresh set.
                var request = new ResumableUploadRequest
                {
                    FilePath = localFile,
                    BlobUri = sasLease.BlobUri,
                    BlobName = blobName,
                    UploadTag = BlobSasUri.UploadTagFor(blobName),
                    BlockSizeBytes = 8L * 1024 * 1024,
                    SasExpiresAtUtc = sasLease.ExpiresAtUtc,
                    ServerUtcNowAtIssue = sasLease.ServerUtcNow,
                    RenewSasAsync = _ => blobAccessService.GetBlobSasLeaseAsync(AccountName, container, blobName, UploadPermissions, forceFresh: true)
                };

                // A new SplashProgress per file puts that file's name into every status line.
                var outcome = await uploader.UploadAsync(request, new SplashProgress(this, fileName));

                fileTransferResult.Success = outcome.Success;
                if (!outcome.Success)
                {
                    // The log records the failure kind, Azure status and error code, but the
                    // result keeps only the message, falling back to a generic text.
                    logger.LogError("Upload of {Blob} to {Container} failed: {Kind} {Status} {ErrorCode} {Message}",
                        blobName, container, outcome.FailureKind, outcome.AzureStatus, outcome.AzureErrorCode, outcome.ErrorMessage);
                    fileTransferResult.Exception = new Exception(outcome.ErrorMessage ?? "The upload failed.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lease request or the uploader end up in the result rather
                // than propagating.
                fileTransferResult.Exception = ex;
            }

            return fileTransferResult;
        }

        /// <summary>Maps upload progress to the splash screen's state text and progress value.</summary>
        private sealed class SplashProgress : IProgress<BlobUploadProgress>
        {
            /// <summary>
            /// The owning service is kept so reports can reach its private splash helpers.
            /// </summary>
            private readonly AzureBlobService owner;
            private readonly string fileName;

            public SplashProgress(AzureBlobService owner, string fileName)
            {
                this.owner = owner;
                this.fileName = fileName;
            }

            /// <summary>
            /// Turns one progress report into a status string and a percent value for the splash
            /// screen.
            /// </summary>
            public void Report(BlobUploadProgress value)
            {
                // Reports without a positive total are dropped, which also keeps the division
                // below from dividing by zero.
                if (value.TotalBytes <= 0)
                {
                    return;
                }

                // Example: 3,145,728 of 8,388,608 bytes is 37.5 percent, floored to 37. The clamp
                // keeps the value between 0 and 100 even if the counts overshoot.
                var percent = (int)Math.Clamp(
                    Math.Floor(value.BytesTransferred / (double)value.TotalBytes * 100d), 0d, 100d);

                // Uses 1,048,576 bytes per MB, so 15,728,640 bytes shows as 15.0 with one decimal
                // in the current culture's format.
                var megabytes = value.TotalBytes / 1048576d;
                var megabyteText = megabytes.ToString("N1");
                // Switch arms are tried in order, so the Transferring arm with an estimate must
                // come before the plain Transferring arm; any other phase shows the starting text.
                var state = value.Phase switch
                {
                    BlobUploadPhase.Completed => $"Upload of {fileName} to Azure completed",
                    BlobUploadPhase.Committing or BlobUploadPhase.Uploaded =>
                        $"Finalizing upload of {fileName} to Azure...",
                    BlobUploadPhase.Transferring when value.EstimatedRemaining is { } remaining =>
                        $"Uploading {fileName} ({megabyteText} MB) to Azure\n" +
                        $"Uploaded {value.BlocksCompleted:N0} of {value.TotalBlocks:N0} blocks - {percent}% complete\n" +
                        $"Estimated time remaining: {remaining.ToHumanReadableString()}",
                    BlobUploadPhase.Transferring =>
                        $"Uploading {fileName} ({megabyteText} MB) to Azure - {percent}% complete",
                    _ => $"Starting upload of {fileName} to Azure..."
                };

                owner.SetSplashScreenState(state);
                // Progress is sent as the percent against a maximum of 100.
                owner.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(
                    percent,
                    100d));
            }
        }
    }
}
