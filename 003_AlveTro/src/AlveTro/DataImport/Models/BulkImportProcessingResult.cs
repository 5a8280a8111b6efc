/*
 * Holds the outcome of one bulk import: the file and type name, success and error details, records
 * imported and timing. StartTime is set when the object is built, and EndTime stays default until
 * Stop is called.
 */
using System;

namespace AlveTro.DataImport.Models;

public class BulkImportProcessingResult(string dataFileName, string posTypeName)
{
    public BulkImportProcessingResult(Type type, string dataFileName) : this(dataFileName, type.Name)
    {
    }

    /// <summary>
    /// Leaves DataFileName empty, and TypeName is the type's short Name.
    /// </summary>
    public BulkImportProcessingResult(Type type) : this(string.Empty, type.Name)
    {
    }

    public bool BulkUploadSuccess { get; set; } = false;

    public string DataFileName { get; set; } = dataFileName;

    public DateTime EndTime { get; set; }

    public string ErrorMessage { get; set; }

    public string ErrorsFileName { get; set; }

    public bool HasErrors { get; set; } = false;

    public long RecordsImported { get; set; } = 0;

    public string SQL_InsertIntoPos_Store_StoreFromPos_Store_Current { get; internal set; }

    public DateTime StartTime { get; set; } = DateTime.Now;

    public string TypeName { get; set; } = posTypeName;

    public void Stop()
    {
        this.EndTime = System.DateTime.Now;
    }
}
