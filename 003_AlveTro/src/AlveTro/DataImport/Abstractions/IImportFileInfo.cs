/*
 * Exposes an import file's full name and its MapFileDate.
 */
using System;

namespace AlveTro.DataImport.Abstractions;

public interface IImportFileInfo
{
    string FullName { get; }

    DateTime MapFileDate { get; }
}
