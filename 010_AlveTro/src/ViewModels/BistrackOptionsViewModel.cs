/*
 * Edits and tests the direct SQL Server connection to the BisTrack point-of-sale database in the
 * setup wizard. ConnectionIsValid and UseDirectConnect keep no fields and read or write the
 * application settings store on every access. ConnectionString is cached locally but saved on each
 * set. Changing the string, or switching direct connect off, clears the validity flag, so a new
 * string must pass ValidateAsync before it counts as valid. RestoreFromCloud fills in the string
 * from a cloud copy without testing it.
 */
using Microsoft.Data.SqlClient;
using DevExpress.Mvvm;
using Dapper;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services;
using System.Data;

namespace AlveTro.ViewModels
{
    //The purpose of this file is to show POS Connection Settings in the setup Wizard



    public class BistrackOptionsViewModel : ViewModelBase
    {
        private readonly ILogger<BistrackOptionsViewModel> logger;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly Services.IPosCredentialService posCredentialService;
        private readonly IPosConnectionRestoreCoordinator restoreCoordinator;

        public virtual string Message { get; set; } = string.Empty;

        public BistrackOptionsViewModel(
            ILogger<BistrackOptionsViewModel> logger,
            IGlobalFileConfigService globalFileConfigService,
            ApplicationSettingsService applicationSettingsService,
            Services.IPosCredentialService posCredentialService,
            IPosConnectionRestoreCoordinator restoreCoordinator)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.posCredentialService = posCredentialService;
            this.restoreCoordinator = restoreCoordinator;
            // Shows the saved validation status only when direct connect was already on in
            // settings.
            if (this.UseDirectConnect)
            {
                Message = "Connection " + (ConnectionIsValid ? "is Valid" : "has not been validated.");
            }
            this.logger = logger;
        }

        //save on changed local settings to one settings 
        public virtual bool ConnectionIsValid
        {
            get
            {
                return applicationSettingsService.GetValue<bool>(ApplicationSettingKey.PosConnectionIsValid,
                    defaultValue: false);
            }
            set
            {
                applicationSettingsService.SetValue<bool>(ApplicationSettingKey.PosConnectionIsValid, value);
                // A successful validation saves the current ConnectionString together with the
                // flag.
                if (value)
                {
                    applicationSettingsService.SetValue<string>(ApplicationSettingKey.PosDirectConnectionString,
                        ConnectionString);
                }
                RaisePropertyChanged(nameof(ConnectionIsValid));
            }
        }

        private string connectionString = string.Empty;
        public virtual string ConnectionString
        {
            get
            {
                // An empty value counts as not loaded, so it is read from settings on first access
                // and again after being set to empty.
                if (string.IsNullOrEmpty(connectionString))
                {
                    connectionString =
                        applicationSettingsService.GetValue<string>(ApplicationSettingKey.PosDirectConnectionString,
                        defaultValue: string.Empty);
                }
                return connectionString;
            }
            set
            {
                // Validity is reset before the new value is stored, so any edit means validating
                // again.
                ConnectionIsValid = false;
                connectionString = value;
                applicationSettingsService.SetValue<string>(ApplicationSettingKey.PosDirectConnectionString, connectionString);
                RaisePropertyChanged(nameof(UseDirectConnect));

            }
        }

        private bool _isWaitIndicatorVisible = false;
        public virtual bool IsWaitIndicatorVisible
        {
            get { return _isWaitIndicatorVisible; }

            set
            {
                _isWaitIndicatorVisible = value;
                RaisePropertyChanged(nameof(IsWaitIndicatorVisible));
            }
        }

        public virtual bool UseDirectConnect
        {
            get
            {
                return applicationSettingsService.GetValue<bool>(ApplicationSettingKey.PosUseDirectConnection,
                    defaultValue: false);
            }
            set
            {
                applicationSettingsService.SetValue<bool>(ApplicationSettingKey.PosUseDirectConnection, value);
                if (!value)
                {
                    ConnectionIsValid = false;
                }

                RaisePropertyChanged(nameof(UseDirectConnect));
            }
        }

        public bool CanValidateAsync()
        {
            return !string.IsNullOrEmpty(ConnectionString);
        }

        public async void RestoreFromCloud()
        {
            try
            {
                var dto = await restoreCoordinator.PickAndFetchAsync("BisTrack", null);
                if (dto is null) return;

                // Any AuthMode other than Windows (compared case-insensitively) uses SQL login and
                // adds the username and password. The server certificate is trusted without
                // checking.
                var useWindows = string.Equals(dto.AuthMode, "Windows", StringComparison.OrdinalIgnoreCase);
                var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
                {
                    DataSource = dto.ServerName,
                    InitialCatalog = dto.DatabaseName,
                    IntegratedSecurity = useWindows,
                    TrustServerCertificate = true
                };
                if (!useWindows)
                {
                    builder.UserID = dto.Username;
                    builder.Password = dto.Password;
                }

                // Assigning ConnectionString resets ConnectionIsValid, so the restored connection
                // starts out unvalidated, as the message says.
                UseDirectConnect = true;
                ConnectionString = builder.ConnectionString;
                Message = "Connection restored from the cloud. Click Validate to verify.";
                RaisePropertyChanged(nameof(ConnectionString));
                RaisePropertyChanged(nameof(Message));

                logger.LogInformation("Restored Bistrack connection from cloud (Id={Id})", dto.Id);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error in RestoreFromCloud");
            }
        }

        public async void ValidateAsync()
        {
            // With an empty string nothing is tested and ConnectionIsValid keeps its value. The
            // indicator is still hidden and Message is still raised.
            if (!string.IsNullOrEmpty(ConnectionString))
            {
                IsWaitIndicatorVisible = true;
                RaisePropertyChanged(nameof(IsWaitIndicatorVisible));
                ConnectionIsValid = await ValidateConnectionAsync();
            }
            IsWaitIndicatorVisible = false;
            RaisePropertyChanged(nameof(IsWaitIndicatorVisible));
            RaisePropertyChanged(nameof(Message));
        }

        public async Task<bool> ValidateConnectionAsync()
        {
            bool result = false;
            try
            {
                var start = DateTime.Now;

                using (IDbConnection remoteSQLServer = new SqlConnection(ConnectionString))
                {
                    // A failure to open reaches the outer catch and shows 'Connection Failed'. A
                    // failure in the query below shows 'Connected, but test Query Failed!' and
                    // leaves result false.
                    SqlTransientRetry.Run(() =>
                        {
                            remoteSQLServer.Open();
                            return true;
                        }, logger: logger, operation: "Bistrack connection test");
                    // Counts Product rows flagged for export, and the count is shown in Message.
                    string query = "SELECT COUNT(*) FROM Product P WHERE P.udfExportToAlveTro = 1";

                    try
                    {
                        IsWaitIndicatorVisible = true;
                        var orderHeader = await remoteSQLServer.QueryFirstOrDefaultAsync<int>(query, null);
                        Message = $"Connection is Valid\nMargin Master Items Found: {orderHeader}";
                        result = true;

                        var builder = new SqlConnectionStringBuilder(ConnectionString);
                        // Credentials are reported only after the test query succeeds, read back
                        // from the same connection string. The call is not awaited.
                        posCredentialService.ReportConnectionAsync(
                            Common.Models.PosCredentialDescriptor.ForSqlServerPos(
                                "BisTrack",
                                builder.DataSource,
                                builder.InitialCatalog,
                                builder.UserID,
                                builder.IntegratedSecurity,
                                builder.Password));
                    }
                    catch (Exception e)
                    {
                        Message = "Connected, but test Query Failed!\n" + e.Message;
                    }
                }
                // Pads a run that reached the query to at least 2500 ms so the wait indicator
                // stays visible. Example: an 800 ms run waits a further 1700 ms. A failure to
                // connect skips the padding.
                var runTime = (int)DateTime.Now.Subtract(start).TotalMilliseconds;
                int waitTime = 2500;
                if (runTime < waitTime)
                {
                    await Task.Delay(waitTime - runTime);
                }
            }
            catch (Exception e)
            {
                Message = "Connection Failed.  " + e.Message;
                logger.LogError(e, e.Message);
            }
            return result;
        }
    }
}
