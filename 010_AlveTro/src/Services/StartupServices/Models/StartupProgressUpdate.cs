/*
 * Mutable progress holder: integer percent, step-completed flag, and a message starting as an
 * empty string.
 */
namespace AlveTro.Services.StartupServices.Models;

public class StartupProgressUpdate
{
    public int PercentComplete { get; set; }
    public bool StepCompleted { get; set; }
    public string Message { get; set; } = string.Empty;
}
