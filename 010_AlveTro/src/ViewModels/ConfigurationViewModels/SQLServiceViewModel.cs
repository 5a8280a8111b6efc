/*
 * Lists the Windows services whose display name begins with "SQL Server", works out which ones
 * need starting, and starts them through an elevated ServiceStarterWPF.exe helper. GetSQLServices
 * runs from the constructor and from Refresh. It rebuilds SQLServices, sets the existence flags,
 * and puts the browser service and one stopped server service into SQLServicesToStart when they
 * are not running. StartServices passes those names to the helper, waits for it, reads its result
 * file, then refreshes and reports success or lists the services still to start. Close, Quit and
 * Refresh close the view through its document owner.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ServiceProcess;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using System.Diagnostics;
using System.Text;
using System.Windows;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels.ConfigurationViewModels;

[POCOViewModel]
public class SQLServiceViewModel : ViewModelBase, IDocumentContent
{

    #region Fields (2)

    private readonly ILogger<ServiceToProcess> logger;

    /// <summary>
    /// Set when a browser service is found and not cleared at the start of GetSQLServices, so it
    /// keeps its last value across refreshes. SQLBrowserServiceExists and SQLServersExists are
    /// likewise only ever set to true.
    /// </summary>
    private ServiceController SqlBrowserService;

    #endregion Fields

    #region Constructors (1)

    public SQLServiceViewModel(ILogger<ServiceToProcess> logger)
    {
        this.logger = logger;
        GetSQLServices();
    }

    #endregion Constructors

    #region Properties (11)

    public ObservableCollection<ServiceController> SQLServices { get; set; } = [];
    /// <summary>
    /// Replaced on every GetSQLServices call; CanStartServices and the end of StartServices both
    /// depend on its count.
    /// </summary>
    public List<ServiceController> SQLServicesToStart { get; set; } = [];
    public string UserName { get; set; } = string.Empty;

    public virtual object Title => "SQL Services";

    public bool AllowQuit { get; set; }
    public IDocumentOwner DocumentOwner { get; set; }

    public bool ForceQuit { get; set; }
    public ServiceController SelectedSQLService { get; set; }
    public bool SQLBrowserServiceExists { get; set; }
    public bool SQLServersExists { get; set; }

    // Protected Properties (1) 

    protected IMessageBoxService MessageService => this.GetService<IMessageBoxService>();

    #endregion Properties

    #region Methods (12)

    // Public Methods (12) 

    public bool CanQuit() => AllowQuit;

    /// <summary>
    /// True only for a selected service that is stopped and whose display name does not contain
    /// "BROWSER" in any letter case.
    /// </summary>
    public bool CanSetPrimary()
    {
        if (SelectedSQLService != null)
        {
            if (!SelectedSQLService.DisplayName.Contains("BROWSER", StringComparison.CurrentCultureIgnoreCase)
                && SelectedSQLService.Status == ServiceControllerStatus.Stopped)
            {
                return true;
            }
        }
        return false;
    }

    public bool CanStartServices() => SQLServicesToStart.Count > 0;

    public void Close()
    {
        var x = SQLServices.Where(x => x.DisplayName.Contains("BROWSER", StringComparison.CurrentCultureIgnoreCase)==false).ToList()
            .Where(x => x.Status == ServiceControllerStatus.Stopped).ToList();

        // DocumentOwner has to be assigned by the hosting document before Close runs, or this call
        // throws NullReferenceException.
        DocumentOwner.Close(this, true);
    }


    public void MenuAdvanced()
    {
        try
        {
            // The runas verb with shell execute asks Windows for elevation to open the services
            // console in mmc. A refused prompt or other failure is shown as an error box.
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                Verb = "runas",
                FileName = "mmc",
                Arguments = "services.msc"
            });
        }
        catch (Exception msg)
        {
            System.Windows.MessageBox.Show(msg.Message, "SQL Services - Starting services.msc", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

    }

    public void MenuSupport()
    {
        var PS = "http://www.microsoft.com";

        try
        {
            // Shell execute opens the address in the default browser.
            Process.Start(new ProcessStartInfo(PS) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception noBrowser)
        {
            // Only a Win32Exception with this exact ErrorCode shows a message; any other code is
            // caught and ignored.
            if (noBrowser.ErrorCode == -2147467259)
                System.Windows.MessageBox.Show(noBrowser.Message);
        }
        catch (Exception other)
        {
            System.Windows.MessageBox.Show(other.Message);
        }
    }

    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy() {





    }


    public void Quit()
    {
        ForceQuit = true;
        Close();
    }

    /// <summary>
    /// Clears the selection and reloads, then raises change because GetSQLServices replaced the
    /// collection instance.
    /// </summary>
    public void Refresh()
    {
        SelectedSQLService = null;
        GetSQLServices();
        this.RaisePropertyChanged(x => x.SQLServices);
        var x = SQLServices.Where(x => x.DisplayName.Contains("BROWSER", StringComparison.CurrentCultureIgnoreCase)==false).ToList()
            .Where(x => x.Status == ServiceControllerStatus.Stopped).ToList();
        // The condition means at least one non-browser service is stopped; in that case the view
        // closes.
        if (x.Count > 1 || x.Count == 1)
        {
            // If there are any services stoped...just close.
            var services = SQLServices.Where(x => x.DisplayName.Contains("BROWSER", StringComparison.CurrentCultureIgnoreCase)==false).ToList();


            if (services.Count > 0)
            {
                DocumentOwner.Close(this, true);
            }
        }
    }

    public void SetPrimary()
    {
        Close();

    }

    public void StartServices()
    {
        // Counts non-disabled services that are not running. It decides whether the helper is
        // launched and whether the failure message is shown.
        var servicesNotStarted = 0;

        if (SQLServicesToStart.Count == 0)
        {
            MessageService.ShowMessage("No Services need to be started!", "SQL ServiceStarter", MessageButton.OK, MessageIcon.Information);
        }
        else
        {
            // The helper must sit in the application base directory; without it the user is told
            // to start services by hand.
            var sqlServiceDLL = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceStarterWPF.exe");
            if (!System.IO.File.Exists(sqlServiceDLL))
            {
                MessageService.ShowMessage("SQL ServiceStarter not found at"
                 + Environment.NewLine + sqlServiceDLL + "."
                 + Environment.NewLine + Environment.NewLine + "Please start SQL Service(s) manually.", "SQL ServiceStarter Exception", MessageButton.OK, MessageIcon.Information);
            }
            else
            {
                // GetTempFileName creates an empty file whose path is passed to the helper for its
                // results.
                var resultFile = Path.GetTempFileName();

                var arguments = new StringBuilder();
                // For services A and B the arguments become -start='A;B;' -resultfile=<temp path>,
                // with a semicolon after every name.
                arguments.Append("-start='");

                foreach (ServiceController service in SQLServicesToStart)
                {
                    // Disabled services get a message and are kept out of both the argument list
                    // and the count.
                    if (service.StartType == ServiceStartMode.Disabled)
                    {
                        MessageService.ShowMessage(service.ServiceName
                            + " Service has been DISABLED on this computer"
                            + Environment.NewLine + "Services and cannot be started automatically."
                            + Environment.NewLine + Environment.NewLine
                            + "Please start the " + service.ServiceName
                            + " Service(s) manually.", service.ServiceName + " Disabled", MessageButton.OK, MessageIcon.Information);
                    }
                    else
                    {
                        // Services that are already running are still named in the arguments but
                        // do not count toward launching.
                        if (service.Status != ServiceControllerStatus.Running)
                        {
                            servicesNotStarted += 1;
                        }

                        arguments.AppendFormat("{0};", service.ServiceName);
                    }
                }

                arguments.Append("'");
                arguments.Append(" -resultfile=" + resultFile);

                if (servicesNotStarted > 0)
                {
                    // Runas with shell execute requests elevation. WaitForExit then blocks the
                    // calling thread until the helper ends.
                    ProcessStartInfo processInfo = new(sqlServiceDLL)
                    {
                        Verb = "runas",
                        Arguments = arguments.ToString(),
                        UseShellExecute = true
                    };

                    try
                    {
                        var process = new Process() { StartInfo = processInfo };
                        process.Start();
                        process.WaitForExit();
                        process.Close();

                        // Only Win32Exception is caught, for example a refused elevation prompt; a
                        // missing result file or bad JSON throws out of this method.
                        var resultData = System.IO.File.ReadAllText(resultFile);
                        System.IO.File.Delete(resultFile);

                        var results = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ServiceToProcessResult>>(resultData);

                    }
                    catch (System.ComponentModel.Win32Exception w32)
                    {
                        System.Windows.MessageBox.Show(w32.ToString(), "Run As", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageService.ShowMessage("There are no Services than can be"
                               + Environment.NewLine + "started automatically."
                               + Environment.NewLine + "Check this computers service settings to make"
                               + Environment.NewLine + "sure SQL Services are enabled.", "No SQL Services to Start", MessageButton.OK, MessageIcon.Information);
                }

                // Set whenever the helper file exists, whether or not it was launched, which
                // enables CanQuit.
                AllowQuit = true;
            }
        }

        // Rebuilds SQLServicesToStart from current service states and may close the view if a
        // server service is still stopped.
        Refresh();

        // An empty list after refresh counts as success; this is also reached when nothing needed
        // starting on entry.
        if (SQLServicesToStart.Count == 0)
        {
            System.Windows.MessageBox.Show("SQL Services have been started!", "SQL Services", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
            return;
        }

        // If two services were started and one is still stopped after refresh, the count is 1 and
        // the singular wording is used.
        if (servicesNotStarted > 0)
        {
            StringBuilder message = new();
            message.AppendLine("SQL Services FAILED to start.");
            message.AppendLine(string.Empty);
            if (SQLServicesToStart.Count == 1)
            {
                message.AppendLine("  This Windows Service will need to be started manually:");
            }
            else
            {
                message.AppendLine("  These Windows Services will need to be started manually:");
            }
            message.AppendLine(string.Empty);

            foreach (ServiceController service in SQLServicesToStart)
            {
                message.AppendLine(service.DisplayName);
            }

            System.Windows.MessageBox.Show(message.ToString(), "SQL Services", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    #endregion Methods
    #region Methods for SQL Services

    private void GetSQLServices()
    {
        SQLServices = [];

        // Matching uses the display name prefix, ignoring case.
        var services = ServiceController.GetServices().Where(x => x.DisplayName.StartsWith("SQL Server", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (ServiceController service in services)
        {

            logger.LogInformation("SQL Server Service Found: '" + service.DisplayName + "'");
            SQLServices.Add(service);

            // Check to see if any SQL Services exist
            if (service.ServiceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                || (service.ServiceName.StartsWith("MSSQL", StringComparison.OrdinalIgnoreCase)
                    && service.ServiceName.Contains("SQLEXPRESS", StringComparison.OrdinalIgnoreCase))
                || service.DisplayName.StartsWith("SQL Server (", StringComparison.OrdinalIgnoreCase))
            {
                SQLServersExists = true;
            }
            else
            {
                if (service.ServiceName.Contains("Browser", StringComparison.OrdinalIgnoreCase) || service.ServiceName.StartsWith("Server Browser", StringComparison.OrdinalIgnoreCase))
                {
                    SQLBrowserServiceExists = true;
                    SqlBrowserService = service;
                }
            }
        }

        SQLServicesToStart = [];

        // The browser service goes first in the start list, ahead of the server service.
        if (SqlBrowserService != null)
        {
            if (SqlBrowserService.Status != ServiceControllerStatus.Running)
            {
                SQLServicesToStart.Add(SqlBrowserService);
            }
        }

        if (SQLServersExists)
        {
            ServiceController targetService = GetTargetSQLService();

            if (targetService != null)
            {
                if (targetService.Status != ServiceControllerStatus.Running)
                {
                    SQLServicesToStart.Add(targetService);
                }
            }
        }
    }

    /// <summary>
    /// Returns the first stopped service whose name lacks "BROWSER", or null when there is none.
    /// </summary>
    private ServiceController GetTargetSQLService()
    {
        if (!SQLServices.Where(x => x.ServiceName.Contains("BROWSER", StringComparison.CurrentCultureIgnoreCase)==false).Any())
        {
            return null;
        }

        string targetServiceName = null;

        if (string.IsNullOrEmpty(targetServiceName))
        {
            var stoppedService = SQLServices.Where(x => x.ServiceName.Contains("BROWSER", StringComparison.OrdinalIgnoreCase)==false)
                                            .FirstOrDefault(x => x.Status == ServiceControllerStatus.Stopped);
            if (stoppedService != null)
            {
                return stoppedService;
            }
        }

        if (!string.IsNullOrEmpty(targetServiceName))
        {
            return SQLServices.Where(x => x.ServiceName.Equals(targetServiceName, StringComparison.OrdinalIgnoreCase)==false).FirstOrDefault();
        }

        return null;
    }

    #endregion
}

/// <summary>
/// Names one service and whether to start or stop it. ServiceToProcessResult adds an ExitCode, and
/// StartServices deserializes a list of those results from the helper's file.
/// </summary>
public class ServiceToProcess
{
    public enum StartStopType
    {
        Start,
        Stop
    }

    public StartStopType StartStop { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class ServiceToProcessResult : ServiceToProcess
{
    public ExitCode ExitCode { get; set; }
}
