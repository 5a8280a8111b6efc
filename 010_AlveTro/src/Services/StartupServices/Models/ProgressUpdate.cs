/*
 * Step progress record; IsComplete is true once the percentage reaches 100.
 */
namespace AlveTro.Services.StartupServices.Models;

public record ProgressUpdate(double StepPercentComplete = 0, string Message = "", int DelayMs = 0)
{
    public bool IsComplete => StepPercentComplete >= 100;
}
