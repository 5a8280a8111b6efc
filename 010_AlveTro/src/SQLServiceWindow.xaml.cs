/*
 * Decides when the window is created whether to check SQL Server at all, using a
 * VerifySQLatStartup.txt flag file. If the check is on, it scans the machine's services for a
 * running default or SQLEXPRESS instance and for the FenteBexervice background service. Results
 * are exposed as read-only flags. Callers read SQLAborted and the service flags after Cancel or
 * Retry hides the window.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.ServiceProcess;
using System.Windows;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;

namespace AlveTro;

public partial class SQLServiceWindow : Window
{
    /// <summary>
    /// Rebuilt on every scan, and holds only the matching SQL services that were found running.
    /// </summary>
    private ObservableCollection<ServiceController> SQLServices = new();

    public SQLServiceWindow()
    {
        InitializeComponent();

        // With the flag off, no scan runs and SQLAborted is true, so every service flag stays
        // false.
        if (VerifySQLatStartup)
        {
            GetRunningSQLServersServices();
            SQLAborted = false;
        }
        else
        {
            SQLAborted = true;
        }
    }


    public bool FenteBexerviceExists { get; private set; }

    public bool FenteBexerviceRunning { get; private set; }
    public bool SQLAborted { get; private set; }
    public bool SQLRunningServersExists { get; private set; }

    private bool VerifySQLatStartup
    {
        get
        {
            var fDelpoyVerify = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro),
                "VerifySQLatStartup.txt");

            // This default is returned when the file is missing, empty or unreadable.
            var verify = true;

            if (File.Exists(fDelpoyVerify))
            {
                try
                {
                    var text = File.ReadAllText(fDelpoyVerify);
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Text other than "true" or "false" (in any case) fails to parse and sets
                        // verify to false, so a file containing "yes" turns the check off.
                        bool.TryParse(text, out verify);
                        return verify;
                    }
                }
                catch (Exception)
                {
                    // A read failure resets the file to "true", and the property then returns
                    // true.
                    File.Delete(fDelpoyVerify);
                    File.WriteAllText(fDelpoyVerify, "true");
                }
            }
            else
            {
                File.WriteAllText(fDelpoyVerify, "true");
            }

            return verify;
        }
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        SQLAborted = true;
        Hide();
    }

    private void btnRetry_Click(object sender, RoutedEventArgs e)
    {
        // Retry rescans but leaves SQLAborted as it was, so a window created with the flag off
        // still reports aborted.
        GetRunningSQLServersServices();
        Hide();
    }

    private void GetRunningSQLServersServices()
    {
        SQLServices = new ObservableCollection<ServiceController>();

        var scServices = ServiceController.GetServices();

        // Collect the running SQL Server services.
        foreach (var sqlService in scServices.Where(x => x.ServiceName.Contains("SQL", StringComparison.CurrentCultureIgnoreCase)))
        {
            // Default SQL Instance service name
            if (sqlService.ServiceName.Contains("MSSQLSERVER", StringComparison.CurrentCultureIgnoreCase))
            {
                if (sqlService.Status == ServiceControllerStatus.Running)
                {
                    SQLRunningServersExists = true;
                    SQLServices.Add(sqlService);
                }
            }
            // Named SQL Instance service name (SQLEXPRESS)
            else if (sqlService.ServiceName.Contains("MSSQL$SQLEXPRES", StringComparison.CurrentCultureIgnoreCase))
            {
                if (sqlService.Status == ServiceControllerStatus.Running)
                {
                    SQLRunningServersExists = true;
                    SQLServices.Add(sqlService);
                }
            }
        }

        // Application background service
        foreach (var mmService in scServices.Where(x => x.ServiceName == "FenteBexervice"))
        {
            // This flag and the ones above are only ever set to true, so a rescan cannot clear a
            // result from an earlier scan.
            FenteBexerviceExists = true;

            if (mmService.Status == ServiceControllerStatus.Running) FenteBexerviceRunning = true;
        }
    }
}
