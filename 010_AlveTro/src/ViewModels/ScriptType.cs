/*
 * Two script kinds; PowerShell is first, so it is the zero default.
 */
namespace AlveTro.ViewModels;

public enum ScriptType
{
    PowerShell,
    Sql
}
