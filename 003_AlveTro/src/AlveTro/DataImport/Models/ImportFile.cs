using System;
using AlveTro.DataImport.Abstractions;

namespace AlveTro.DataImport.Models;

/// <summary>
/// One data file handed to the import: its full path and the write time of the layout (.map)
/// file it was matched with, which is recorded in FileHelperMappingVersions.
/// </summary>
public class ImportFile : IImportFileInfo
{
    public ImportFile(string fullName, DateTime mapFileDate)
    {
        FullName = fullName;
        MapFileDate = mapFileDate;
    }

    public ImportFile(IImportFileInfo importFileInfo) : this(importFileInfo.FullName, importFileInfo.MapFileDate)
    {
    }

    public string FullName { get; }

    public DateTime MapFileDate { get; }
}
