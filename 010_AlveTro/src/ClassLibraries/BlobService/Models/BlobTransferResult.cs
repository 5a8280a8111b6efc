/*
 * Holds the request and outcome of one blob transfer. The direction, file name, container,
 * subfolder and file limit are fixed by the primary constructor. Success and any exception are set
 * afterwards by anyone, while elapsed time and removed-file count can be set only inside this
 * assembly.
 */
namespace AlveTro.ClassLibraries.BlobService.Models;
public class BlobTransferResult(BlobTransferResult.DirectionType upload, string fileNameToUpload, string containerName, string subFolder, int maxFiles)
{
    public bool Success { get; set; }
    public DirectionType Upload { get; } = upload;
    public string FileNameToUpload { get; } = fileNameToUpload;
    public string ContainerName { get; } = containerName;
    public string SubFolder { get; } = subFolder;
    public int MaxFiles { get; } = maxFiles;

    public TimeSpan ElapsedTime { get; internal set; }

    public Exception? Exception { get; set; }

    public int RemovedFileCount { get; internal set; }

    public enum DirectionType
    {
        Upload,
        Download
    }
}
