/*
 * Backs an editor for one SQL Server connection. The form fields are kept as properties and turned
 * into a connection string on demand by BuildConnectionString, which ShowConnectionString, Test
 * and the ConnectionString property all call. The constructor fills the fields either with
 * defaults or from an existing connection string. Test runs a validity check and, on failure,
 * probes the server's TCP port to write a more specific message into ConnectionStatus and
 * ConnectionStatusSuccessful. MakeActive hands the built string to the connection string provider
 * and relaunches the application.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class SQLConnectionConfigurationViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// Receives the built connection string in MakeActive; it is stored as passed in and not
    /// checked for null here.
    /// </summary>
    private readonly IConnectionStringProvider connectionStringProvider;

    /// <summary>
    /// Use this instead of the protected constructor, so that ViewModelSource builds the POCO proxy
    /// that raises change notification for the virtual properties.
    /// </summary>
    public static SQLConnectionConfigurationViewModel Create(string title, string connectionString, IConnectionStringProvider connectionStringProvider)
    {
        return ViewModelSource.Create(() => new SQLConnectionConfigurationViewModel(title, connectionString, connectionStringProvider));
    }

    #region Public Properties

    public virtual string ConnectionTitle { get; set; }
    public virtual string ConnectionName { get; set; } = string.Empty;
    public virtual string ServerName { get; set; } = string.Empty;
    public virtual string DatabaseName { get; set; } = string.Empty;
    public virtual string UserName { get; set; } = string.Empty;
    public virtual string Password { get; set; } = string.Empty;
    public virtual int AuthenticationModeSelectedIndex { get; set; }
    public virtual bool TrustServerCertificateChecked { get; set; }
    public virtual bool MultipleActiveResultSetsChecked { get; set; }
    public virtual bool ConnectionStatusSuccessful { get; set; }
    public virtual string ConnectionStatus { get; set; } = string.Empty;

    public virtual bool IsAlveTroDatabase { get; set; }
    /// <summary>
    /// Rebuilt from the fields on every read, so it always matches the current form; it has no
    /// stored value.
    /// </summary>
    public virtual string ConnectionString { get { return BuildConnectionString(); } }
    /// <summary>
    /// Close calls this directly, so the host must assign it before the Close command can run.
    /// </summary>
    public IDocumentOwner DocumentOwner { get; set; }

    /// <summary>
    /// Looked up from the registered services on each use; ShowConnectionString and Test both need
    /// it.
    /// </summary>
    protected IMessageBoxService MessageBoxService { get { return GetService<IMessageBoxService>(); } }

    public object Title => "SQL Connection";

    #endregion Public Properties

    #region Commands

    [Command]
    public void ShowConnectionString()
    {
        var cs = BuildConnectionString();
        // The message box is shown whether or not the copy worked, so a busy clipboard only
        // changes the wording.
        bool copied = ClipboardHelper.TrySetText(cs);
        string outcome = copied
            ? "It has been copied to the clipboard."
            : "It could not be copied — the clipboard is in use by another application.";
        MessageBoxService.ShowMessage("Connection string is:\n" + cs + "\n\n" + outcome, "Connection String", MessageButton.OK, MessageIcon.Information);
    }

    [Command]
    public async Task MakeActive()
    {
        await Task.Delay(0);
        // The new connection is saved, and the save awaited, before the main window closes and a
        // new process starts from the current executable path, or from the assembly location when
        // ProcessPath is null.
        await connectionStringProvider.SetActiveConnectionAsync(ConnectionString);
        // Restart AlveTro so it comes up against the now-active credentials.
        Application.Current.MainWindow.Close();
        Process.Start(Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location);
    }

    [Command]
    public async Task Test()
    {
        var cs = BuildConnectionString();
        // On failure the result carries exceptions, which GetDetailedErrorMessage reads when the
        // diagnosis finds the port open.
        var result = await SQLConnectionTester.SqlConnectionIsValidAsync(cs, 5);
        
        // Success also needs a value, because IsAlveTroDatabase comes from it.
        if (result.IsSuccess && result.Value != null)
        {
            IsAlveTroDatabase = result.Value.IsAlveTroDatabase;
            
            var successInfo = result.Value;
            MessageBoxService.ShowMessage("Success in " + successInfo.SuccessMessage,"Connection Test", MessageButton.OK, MessageIcon.Information);
            UpdateConnectionStatus(true, "Success in " + successInfo.SuccessMessage);
        }
        else
        {
            IsAlveTroDatabase = false;
            // Failures show no message box; the diagnosis only goes into ConnectionStatus.
            var detailedError = await DiagnoseConnectionIssue(cs, result);
            UpdateConnectionStatus(false, "Failed: " + detailedError);
        }
    }

    /// <summary>
    /// An empty or null string gives a blank form with integrated security (index 0) and both
    /// options checked. Otherwise the server, database and two option flags are read from the
    /// string. In that case SQL login (index 1) is selected, and the user name and password are set
    /// to fixed values rather than read from the string.
    /// </summary>
    protected SQLConnectionConfigurationViewModel(string title, string connectionString, IConnectionStringProvider connectionStringProvider)
    {
        this.connectionStringProvider = connectionStringProvider;
        ConnectionStatusSuccessful = false;
        ConnectionTitle = title;
        if (string.IsNullOrEmpty(connectionString))
        {
            AuthenticationModeSelectedIndex = 0; // Selecting the first item
            TrustServerCertificateChecked = true;
            MultipleActiveResultSetsChecked = true;
            return;
        }
        // A malformed string makes the builder throw, and nothing here catches it, so Create
        // throws too.
        var builder = new SqlConnectionStringBuilder(connectionString);
        ServerName = builder.DataSource;
        DatabaseName = builder.InitialCatalog;
        AuthenticationModeSelectedIndex = 1;
        UserName = "AlveTro";
        Password = "<sql-password>";
        TrustServerCertificateChecked = builder.TrustServerCertificate;
        MultipleActiveResultSetsChecked = builder.MultipleActiveResultSets;
    }
    #endregion Commands

    #region Methods
    /// <summary>
    /// Index 0 means integrated security; any other index means SQL login with UserName and
    /// Password. Example: server db01, database Sales, index 1 and user u gives a string with
    /// Integrated Security=False plus User ID=u and the password. The two checkboxes are always
    /// written, whether true or false.
    /// </summary>
    protected string BuildConnectionString()
    {
        var builder = new SqlConnectionStringBuilder();

        // Add Data Source
        builder.DataSource = ServerName;

        // Add Initial Catalog
        builder.InitialCatalog = DatabaseName;

        // Add Authentication Mode
        if (AuthenticationModeSelectedIndex == 0)
            builder.IntegratedSecurity = true;
        else
        {
            builder.IntegratedSecurity = false;
            builder.UserID = UserName;
            builder.Password = Password;
        }

        builder.TrustServerCertificate = TrustServerCertificateChecked;
        builder.MultipleActiveResultSets = MultipleActiveResultSetsChecked;

        return builder.ConnectionString;
    }

    /// <summary>
    /// Updates the success flag and the message together, so they stay in step.
    /// </summary>
    protected void UpdateConnectionStatus(bool isSuccessful, string message)
    {
        ConnectionStatusSuccessful = isSuccessful;
        ConnectionStatus = message;
    }

    /// <summary>
    /// Both IDocumentContent hooks are empty, so closing is never cancelled and no cleanup runs.
    /// </summary>
    public void OnClose(System.ComponentModel.CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }

    /// <summary>
    /// Tells a network failure apart from a SQL-level failure by trying a plain TCP connect to port
    /// 1433 on DataSource, taken as written. The port stays fixed whatever the string holds.
    /// </summary>
    private async Task<string> DiagnoseConnectionIssue(string connectionString, Result<SQLConnectionTestResult> sqlTestResult)
    {
        // Extract server name from connection string
        var builder = new SqlConnectionStringBuilder(connectionString);
        var serverName = builder.DataSource;

        // Default SQL Server port
        int port = 1433;

        try
        {
            using (var tcpClient = new TcpClient())
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                // The token cancels the connect after 5 seconds; that surfaces as
                // OperationCanceledException, which is handled below.
                await tcpClient.ConnectAsync(serverName, port, cts.Token);
                // Reaching here means the port accepted a TCP connection, so the reason comes from
                // the tester's exceptions rather than from the network.
                return $"Port {port} is open, but connection failed. Reason: {GetDetailedErrorMessage(sqlTestResult)}";
            }
        }
        catch (OperationCanceledException)
        {
            return $"Cannot connect to port {port} within the timeout. The server may be unreachable or the port blocked.";
        }
        catch (SocketException ex)
        {
            return $"Cannot connect to port {port}. Error: {ex.Message}";
        }
        catch (Exception ex)
        {
            return $"Unexpected error: {ex.Message}";
        }
    }
    private string GetDetailedErrorMessage(Result<SQLConnectionTestResult> sqlTestResult)
    {
        // Only the first exception is reported, and a SqlException adds its server error number. A
        // null or empty exception list gives the generic message.
        if (sqlTestResult.Exceptions?.Any() == true)
        {
            var firstException = sqlTestResult.Exceptions.First();
            if (firstException is SqlException sqlEx)
            {
                return $"SQL Error: {sqlEx.Message} (Error Number: {sqlEx.Number})";
            }
            return firstException.Message;
        }

        return "Unknown error occurred during connection attempt";
    }
    #endregion Methods

    [Command]
    public void Close()
    {
        DocumentOwner.Close(this);
    }
}
