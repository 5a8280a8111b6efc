/*
 * Names three points at which a script can run relative to an import.
 */
namespace AlveTro.ClassLibraries.ExcelImporter.Helpers;
public enum ScriptRunTime
{
    AfterImport, BeforeImport, Never
}
