namespace AlveTro.Models;

/// <summary>
/// Section names of the GlobalFileConfig table, used by their names (ToString()).
/// </summary>
public enum GlobalFilesSection
{
    STRATEGIES
}
