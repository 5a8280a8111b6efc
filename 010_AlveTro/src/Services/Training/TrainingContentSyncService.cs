using Azure.Storage.Blobs;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Training.Hosting;
using AlveTro.Training.Lessons;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;

namespace AlveTro.Services.Training;

/// <summary>
/// Refreshes the local lesson-content cache from the media storage container. Blobs under {prefix}
/// (catalog.json, the lesson files and their step audio) are mirrored to the content folder when missing
/// or newer; nothing local is deleted. Offline or expired access simply keeps what is cached.
/// </summary>
public sealed class TrainingContentSyncService : ITrainingContentSyncService
{
    private IBlobAccessService blobAccessService;
    private ITrainingHost host;
    private ILogger<TrainingContentSyncService> logger;

    // The media container and the prefix the lesson content is published under.
    private const string ContainerName = "alvetrodownloads";
    private const string Prefix = "training/";

    public TrainingContentSyncService(IBlobAccessService blobAccessService, ITrainingHost host,
        ILogger<TrainingContentSyncService> logger)
    {
        this.blobAccessService = blobAccessService;
        this.host = host;
        this.logger = logger;
    }

    /// <summary>The "content" subfolder of the lesson progress store's folder.</summary>
    public static string ContentFolder => Path.Combine(LessonProgressStore.DefaultFolder, "content");

    public async Task<int> SyncAsync(CancellationToken cancellationToken = default)
    {
        int refreshed = 0;
        try
        {
            // The folder must exist before the catalogue is loaded, even when nothing downloads.
            Directory.CreateDirectory(ContentFolder);
            BlobContainerClient container = await blobAccessService.GetContainerClientAsync(
                AzureStorageAccountType.MM, ContainerName, "rl");

            // The catalogue is mirrored first.
            if (await MirrorAsync(container, "catalog.json", cancellationToken))
                refreshed++;

            // Whatever catalogue is in hand now (fresh, or the cached one when the sync is offline) names
            // the lessons whose assets to keep current; lessons for another audience than this client's
            // context are skipped.
            LessonCatalog catalogue = new LessonContent(ContentFolder).LoadCatalog();
            TrainingContext context = host.Context;
            foreach (LessonCatalogEntry entry in catalogue.Lessons)
            {
                if (!entry.Audience.Matches(context))
                {
                    logger.LogDebug("Training content sync: skipping '{Lesson}' (audience {Audience})",
                        entry.Id, entry.Audience);
                    continue;
                }
                // The lesson file is mirrored before loading, so its audio list comes from the
                // newest copy; if it is neither published nor cached, it is skipped.
                if (await MirrorAsync(container, entry.File, cancellationToken))
                    refreshed++;
                string lessonPath = Path.Combine(ContentFolder, entry.File);
                if (!File.Exists(lessonPath))
                    continue;
                Lesson lesson;
                try
                {
                    lesson = Lesson.Load(lessonPath);
                }
                catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
                {
                    logger.LogWarning(ex, "Training content sync: lesson '{Lesson}' unreadable, audio skipped",
                        entry.Id);
                    continue;
                }
                // Each distinct step audio file is mirrored too.
                foreach (string audio in lesson.Steps
                             .Select(st => st.Audio)
                             .Where(a => !string.IsNullOrWhiteSpace(a))
                             .Distinct())
                {
                    // Audio paths may use backslashes; they become '/' to match the blob name and
                    // are turned back into local separators in MirrorAsync.
                    if (await MirrorAsync(container, audio.Replace('\\', '/'),
                            cancellationToken))
                        refreshed++;
                }
            }
            logger.LogInformation("Training content sync: {Refreshed} file(s) refreshed from {Container}/{Prefix} for {Context}",
                refreshed, ContainerName, Prefix, context);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Offline, expired access, no blob yet: the cached or embedded lessons are used.
            logger.LogWarning(ex, "Training content sync failed - using cached/embedded lessons");
        }
        return refreshed;
    }

    /// <summary>
    /// Copies one blob under the prefix to its local counterpart when it is missing or changed
    /// (blob LastModified past the local file's stamped time - the downloaded file keeps that stamp, so
    /// it matches afterwards and nothing re-downloads).
    /// </summary>
    private async Task<bool> MirrorAsync(BlobContainerClient container, string relative, CancellationToken cancellationToken)
    {
        // Any path containing ".." is refused, so a catalogue or lesson entry cannot write outside
        // the content folder.
        if (relative.Contains(".."))
            return false;
        string local = Path.Combine(ContentFolder, relative.Replace('/', Path.DirectorySeparatorChar));
        BlobClient blob = container.GetBlobClient(Prefix + relative);
        Azure.Response<Azure.Storage.Blobs.Models.BlobProperties> properties;
        try
        {
            properties = await blob.GetPropertiesAsync(cancellationToken: cancellationToken);
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            // Only a 404 is handled here; any other storage error goes to SyncAsync, which ends
            // the whole sync and keeps the count so far.
            return false; // not published - cached/embedded copy stays authoritative
        }
        DateTime blobModified = properties.Value.LastModified.UtcDateTime;
        // The download is skipped unless the blob is newer than the local write time. A local file
        // edited later than the blob is kept, because it looks newer.
        if (File.Exists(local) && blobModified <= File.GetLastWriteTimeUtc(local))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        // Stream to a temp file and swap it in so a run that dies mid-download can never leave a
        // truncated file under the real name.
        string temp = local + ".download";
        await using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write))
        {
            await blob.DownloadToAsync(stream, cancellationToken);
        }
        // The move replaces any existing file, and then the write time is set to the blob's time
        // so the next check compares equal.
        File.Move(temp, local, overwrite: true);
        File.SetLastWriteTimeUtc(local, blobModified);
        return true;
    }
}
