/*
 * Plain holder of flags recording whether SQL services and servers exist or are running, and
 * whether services need starting.
 */
namespace AlveTro.Workers;
public class SQLStartupResults
{
    public bool NeedToStartServices {get;set;}

    public bool SQLBrowserServiceExists { get; set; }

    public bool SQLBrowserServiceRunning { get; set; }

    public bool SQLServerServiceRunning { get; set; }

    public bool SQLServersExists { get; set; }
}
