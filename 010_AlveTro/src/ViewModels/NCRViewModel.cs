/*
 * Edits, tests and saves the SQL Server connection string for NCR Counterpoint, which is kept in
 * application settings under NCRCounterpointConnection. The constructor loads the saved value, or
 * a default built from the active connection string, into a SqlConnectionStringBuilderViewModel
 * and remembers it in original. Test must succeed to set ConnectionIsValid. CanSave requires that
 * flag plus a string that differs from original, so editing alone never enables Save.
 * RestoreFromCloud replaces the string with a fetched record, saves it at once and clears the flag
 * so the user tests again.
 */
namespace AlveTro.ViewModels;

using AlveTro.DataImport.Abstractions;
using System.Data.Common;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Data.SqlClient;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Services.ConfigurationServices;

[POCOViewModel]
public class NCRViewModel: ViewModelBase, INCRConnectionSettings
    
{
    private readonly ILogger<NCRViewModel> logger;
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly IPosCredentialService posCredentialService;
    private readonly IPosConnectionRestoreCoordinator restoreCoordinator;

    public NCRViewModel(ILogger<NCRViewModel> logger, IConnectionStringProvider connectionStringProvider,
        IGlobalFileConfigService globalFileConfigService, ApplicationSettingsService applicationSettingsService,
        IPosCredentialService posCredentialService, IPosConnectionRestoreCoordinator restoreCoordinator)
    {
        this.connectionStringProvider = connectionStringProvider;
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        original = applicationSettingsService.GetValue<string>(ApplicationSettingKey.NCRCounterpointConnection,
            this.DefaultNCRConnection);
        SqlConnectionStringBuilderViewModel = SqlConnectionStringBuilderViewModel.Create(original);
        this.posCredentialService = posCredentialService;
        this.restoreCoordinator = restoreCoordinator;
    }

    /// <summary>
    /// Last saved connection string; CanSave compares the edited string against it and Save updates
    /// it.
    /// </summary>
    private string original;

    public virtual string Message { get; set; } = string.Empty;

    public async Task RestoreFromCloud()
    {
        var dto = await restoreCoordinator.PickAndFetchAsync("NCRCounterpoint");
        if (dto is null) return;

        // An AuthMode of "Windows", in any letter case, selects integrated security and ignores
        // the fetched username and password; any other value uses a SQL login.
        var integrated = string.Equals(dto.AuthMode, "Windows", StringComparison.OrdinalIgnoreCase);
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = dto.ServerName, InitialCatalog = dto.DatabaseName,
            IntegratedSecurity = integrated, TrustServerCertificate = true, ConnectTimeout = 5
        };
        if (!integrated) { builder.UserID = dto.Username; builder.Password = dto.Password; }

        SqlConnectionStringBuilderViewModel = SqlConnectionStringBuilderViewModel.Create(builder.ConnectionString);
        ConnectionIsValid = false;   // must re-test before Save enables
        // Save is called directly rather than through CanSave, so the restored string is persisted
        // before it has been tested.
        Save();
        Message = "Connection restored from the cloud. Click Test to verify.";
        RaisePropertiesChanged();
        logger.LogInformation("Restored NCR Counterpoint connection from cloud (Id={Id})", dto.Id);
    }

    public virtual SqlConnectionStringBuilderViewModel SqlConnectionStringBuilderViewModel { get; set; }

    /// <summary>
    /// Reuses the server and credentials of the active connection string, with the database set to
    /// NCR_Counterpoint and a 5 second timeout.
    /// </summary>
    public string DefaultNCRConnection
    {
        get
        {
            var builder = new SqlConnectionStringBuilder(connectionStringProvider.ActiveConnectionString)
            {
                InitialCatalog = "NCR_Counterpoint",
                ConnectTimeout = 5
            };
            return builder.ConnectionString;
        }
    }

    public bool CanTest() =>   SqlConnectionStringBuilderViewModel != null &&
                               SqlConnectionStringBuilderViewModel.ValidModel &&
               !string.IsNullOrEmpty(SqlConnectionStringBuilderViewModel.ConnectionString);

    public async Task Test()
    {
        if (CanTest())
        {
            ConnectionIsValid = false;
            MessageVisible = true;
            MessageIsError = false;
            Message = "Testing Connection";


            try
            {
                var builder = new SqlConnectionStringBuilder(SqlConnectionStringBuilderViewModel.ConnectionString);
                // 30 is SqlClient's default timeout and 0 means wait indefinitely; both become 5
                // seconds for this test only, while the edited string keeps its own value.
                if (builder.ConnectTimeout == 30 || builder.ConnectTimeout == 0)
                    builder.ConnectTimeout = 5;

                using var tempConnect = new SqlConnection(builder.ConnectionString);
                // The open is retried through SqlTransientRetry with a count of 3, and the
                // connection counts as valid only if that call returns.
                await SqlTransientRetry.RunAsync(async () => { await tempConnect.OpenAsync(); return true; }, logger,
                    "NCR Counterpoint connection test", 3);
                Message = "Connection Test was Successful";
                ConnectionIsValid = true;
                // On success, the server, database and credentials are reported to the POS
                // credential service.
                posCredentialService.ReportConnectionAsync(PosCredentialDescriptor.ForSqlServerPos(
                    "NCRCounterpoint", builder.DataSource, builder.InitialCatalog,
                    builder.UserID, builder.IntegratedSecurity, builder.Password));
            }
            catch (Exception e)
            {
                // A failed test leaves ConnectionIsValid false, which keeps Save disabled.
                MessageIsError = true;
                Message = e.Message;
            }
        }
    }

    public bool CanSave()
    {
        if (CanTest() &&
            !SqlConnectionStringBuilderViewModel.ConnectionString.Equals(this.original)
            && ConnectionIsValid)

        {
            return true;
        }

        return false;
    }

    public void Save()
    {
        original = SqlConnectionStringBuilderViewModel.ConnectionString;
        this.applicationSettingsService.SetValue(ApplicationSettingKey.NCRCounterpointConnection,
            SqlConnectionStringBuilderViewModel.ConnectionString);
        Message = "Connection Saved";
        RaisePropertiesChanged();
    }

    public virtual bool MessageVisible { get; set; }

    public virtual bool MessageIsError { get; set; }
    public virtual bool ConnectionIsValid { get; set; }
}
