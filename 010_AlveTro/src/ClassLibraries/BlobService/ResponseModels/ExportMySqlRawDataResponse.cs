/*
 * Holds an export flag and a path, defaulting to false and empty.
 */
namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class ExportMySqlRawDataResponse
{
    public bool ExportMySqlRawData { get; set; }
    public string Path { get; set; } = string.Empty;
}
