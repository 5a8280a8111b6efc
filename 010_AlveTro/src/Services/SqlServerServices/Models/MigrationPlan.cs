namespace AlveTro.Services.SqlServerServices.Models;

/// <summary>
/// What a SQL Server Express migration will do: the versions, the databases moved and the ordered steps.
/// </summary>
public class MigrationPlan
{
    public string       CurrentVersion           { get; set; } = string.Empty;
    public string       TargetVersion            { get; set; } = string.Empty;
    public string       NewInstanceName          { get; set; } = string.Empty;
    public List<string> DatabasesToBackup        { get; set; } = new();
    public List<string> DatabasesToRestore       { get; set; } = new();
    public bool         CanUninstallOldInstance  { get; set; }
    /// <summary>
    /// Set by the UI when the user opts in; the uninstall step is optional and runs only then.
    /// </summary>
    public bool         WillUninstallOldInstance { get; set; }
    /// <summary>
    /// True when the existing instance is not ours, so a separate instance is installed beside it.
    /// </summary>
    public bool         RequiresSeparateInstance { get; set; }
    public List<MigrationPlanStep> Steps         { get; set; } = new();
    public List<string> Warnings                 { get; set; } = new();
}

/// <summary>
/// One step of a <see cref="MigrationPlan"/>.
/// </summary>
public class MigrationPlanStep
{
    public MigrationStep Step          { get; set; }
    public string        Description   { get; set; } = string.Empty;
    public string        EstimatedTime { get; set; } = string.Empty;
    public bool          IsOptional    { get; set; }
}
