/*
 * Holds the outcome of the export confirmation: whether to proceed and which records to upload.
 */
namespace AlveTro.ViewModels;

public class DRAVEZAFinalizeAndExportConfirmationResult
{
    public bool Continue { get; set; }
    public DRAVEZARecordsToUploadType RecordsToUpload { get; set; }
}
