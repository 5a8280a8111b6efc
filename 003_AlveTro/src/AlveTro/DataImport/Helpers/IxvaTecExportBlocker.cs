/*
 * Reasons an IxvaTec export can be blocked; None is the zero default.
 */
namespace AlveTro.DataImport.Helpers;

public enum IxvaTecExportBlocker
{
    None,

    FileMissing,

    ReadOnlyAttribute,

    NoWritePermission,

    LockedByAnotherProcess,

    FolderNotWritable,

    MMImportMissing,

    MMImportNotUpdatable,

    DatabaseOpenedReadOnly,
}
