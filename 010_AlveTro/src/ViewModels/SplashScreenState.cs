/*
 * Two text lines, a cancel flag and an optional token source shown and used by a splash screen.
 */
using System.Threading;

namespace AlveTro.ViewModels
{
    public class SplashScreenState
    {
        public bool AllowCancel { get; set; }
        public string Line1 { get; set; } = string.Empty;
        public string Line2 { get; set; } = string.Empty;

        public CancellationTokenSource? TokenSource { get; set; }
    }
}
