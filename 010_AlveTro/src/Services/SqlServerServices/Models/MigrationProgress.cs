/*
 * Carries one migration progress update: the current step and its description, its number out of
 * TotalSteps, a percentage, a message, and whether progress is indeterminate.
 */
namespace AlveTro.Services.SqlServerServices.Models;

public class MigrationProgress
{
    public MigrationStep  CurrentStep    { get; set; }
    public string         StepDescription { get; set; } = string.Empty;
    public int            StepNumber     { get; set; }
    public int            TotalSteps     { get; set; }
    public double         PercentComplete { get; set; }
    public string         Message        { get; set; } = string.Empty;
    public bool           IsIndeterminate { get; set; }
}
