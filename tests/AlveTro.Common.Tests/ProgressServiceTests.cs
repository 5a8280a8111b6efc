using AlveTro.Common;
using AlveTro.Common.Services;

namespace AlveTro.Common.Tests;

public class ProgressServiceTests
{
    [Fact]
    public void A_status_sent_to_the_splash_is_the_action_the_main_window_shows()
    {
        // Only the event is used on this path, so null constructor arguments are enough.
        var service = new ProgressService(null!, _ => null!);
        ProgressActionEventArgs? raised = null;
        service.OnProgressEvent += (_, e) => raised = e;

        // Any action other than UpdateSplashScreenText would leave the splash text unchanged in
        // the handler noted below.
        service.SetSplashScreenState("Import", "Loading stores");

        // MainMMViewModel's handler writes the splash text on UpdateSplashScreenText.
        Assert.Equal(ProgressAction.UpdateSplashScreenText, raised!.Action);
    }
}
