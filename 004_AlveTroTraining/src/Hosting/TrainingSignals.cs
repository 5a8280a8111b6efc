using System;

namespace AlveTro.Training.Hosting;

// The host's announcements to a running lesson. What nothing else
// reveals — a menu fly-out, an Options tab — is reported here by the
// host under a stable key.
public static class TrainingSignals
{
    public static event Action<string> Raised;

    // Optional trace output, so a training run can be followed
    // without a debugger.
    public static Action<string> Trace { get; set; }

    public static void Raise(string key)
    {
        // Blank keys are dropped and are neither traced nor delivered.
        if (string.IsNullOrWhiteSpace(key)) return;
        Trace?.Invoke("signal " + key);
        // Raised is static, so handlers stay attached until they unsubscribe. A disposed player
        // must detach its own handlers.
        Raised?.Invoke(key);
    }
}
