/*
 * Supplies the active SQL Server connection string, tracks whether it last validated, and tells
 * listeners when it changes. Connection data comes from a database connection service: the
 * provider relays that service's change event and also watches the service's settings file,
 * reloading it and raising ConnectionStringChanged when an outside edit moves the active
 * connection. Validation opens a real SqlConnection, maps SQL error numbers to a status, and on
 * failure adds details about a local SQL Server service. Callers of the validation method store
 * its outcome in HasValidConnectionString, and InitializeAsync sets the first value at startup.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace AlveTro.Common.Services
{
    public class ConnectionStringProvider : IConnectionStringProvider
    {
        private readonly ILogger<ConnectionStringProvider> _logger;
        private readonly IDatabaseConnectionService _databaseConnectionService;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Stays null when the settings directory is missing or watcher setup throws, so
        /// file-change detection is then simply off.
        /// </summary>
        private FileSystemWatcher? _fileWatcher;

        public event EventHandler<string>? ConnectionStringChanged;
        /// <summary>
        /// Carries short human-readable status texts raised while ConnectionStringIsValidAsync
        /// runs, including the failure message chosen from the SQL error.
        /// </summary>
        public event EventHandler<string>? ValidationProgressChanged;
        /// <summary>
        /// Starts false and holds whichever validation result was stored last, whether from
        /// InitializeAsync, a file reload, a service change, a set call or a revalidation.
        /// </summary>
        public bool HasValidConnectionString { get; private set; }
        /// <summary>
        /// FileSystemWatcher raises Changed on thread-pool threads, and one save often raises
        /// several events, so this lock makes each reload, compare and dispatch run one at a time.
        /// </summary>
        private readonly object _fileLock = new();

        public ConnectionStringProvider(ILogger<ConnectionStringProvider> logger, IDatabaseConnectionService databaseConnectionService)
 {
      _logger = logger;
            _databaseConnectionService = databaseConnectionService;
            // Subscribed before the watcher exists, so changes made through the service are
            // relayed even when file watching cannot be set up.
            _databaseConnectionService.ActiveConnectionStringChanged += DatabaseConnections_ActiveConnectionStringChanged;
            _jsonOptions = new JsonSerializerOptions
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
       // The watcher targets the service's own settings path, so outside edits to that exact file
       // trigger a reload.
       string resolvedPath = _databaseConnectionService.SettingsFilePath;
       SetupFileWatcher(resolvedPath);
        }

     // Watches the same settings file that the database connection service reads and writes.
     private void SetupFileWatcher(string settingsPath)
        {
            try
   {
    string? directory = Path.GetDirectoryName(settingsPath);
         string fileName = Path.GetFileName(settingsPath);

         // Directory.Exists returns false for a null directory, so a bare file name without a
         // folder also skips the watcher.
         if (!Directory.Exists(directory))
        {
    _logger.LogWarning("Settings directory does not exist, skipping file watcher: {Directory}", directory);
 return;
                }

         _fileWatcher = new FileSystemWatcher(directory)
           {
       Filter = fileName,
     NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.Attributes,
         EnableRaisingEvents = true
      };

          _fileWatcher.Changed += FileWatcher_Changed;
       _logger.LogDebug("FileSystemWatcher initialized for {FilePath}", settingsPath);
            }
 catch (Exception ex)
 {
   _logger.LogWarning(ex, "Failed to set up file watcher for {SettingsPath} - file change detection disabled", settingsPath);
            }
        }

  private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            string? newConnection = null;
    
   lock (_fileLock)
       {
        // Serialize reload+compare+dispatch so concurrent events dispatch only one change.
     try
     {
 // The pause gives the writing process time to finish before Reload reads the file. It runs inside
 // the lock, so burst events queue and each one waits its turn.
 System.Threading.Thread.Sleep(200);

     // Remember what we were using BEFORE the reload, so we only fire when the active connection actually moved.
 string previousActive = _databaseConnectionService.GetActiveMM3ConnectionString();

         _databaseConnectionService.Reload();
   newConnection = _databaseConnectionService.GetActiveMM3ConnectionString();

      // An ordinal comparison, under which two nulls count as equal. A save that edits only a
      // non-active entry leaves the active string the same, so no event is raised.
      if (string.Equals(previousActive, newConnection, StringComparison.Ordinal))
               {
        _logger.LogDebug("DatabaseConnections.json reloaded after a file change; active connection unchanged.");
  return;
   }

 _logger.LogInformation("DatabaseConnections.json reloaded due to external file change.");
  // Listeners run synchronously on the watcher thread while the lock is held, so a slow handler
  // delays the next queued file event.
  ConnectionStringChanged?.Invoke(this, newConnection);

       // Re-validate against the NEW connection string.
    _ = Task.Run(async () =>
  {
    var result = await ConnectionStringIsValidAsync(newConnection);
    HasValidConnectionString = result.IsSuccess;
    });
       }
  catch (Exception ex)
     {
       _logger.LogError(ex, "Error reloading DatabaseConnections from file.");
                }
            }
        }

  /// <summary>
  /// An async void handler has no caller to catch errors, hence the try/catch. Listeners are
  /// notified before validation ends, so for a moment HasValidConnectionString still holds the
  /// previous result.
  /// </summary>
  private async void DatabaseConnections_ActiveConnectionStringChanged(object sender, string newConnectionString)
            {
            _logger.LogInformation("Active connection string changed to: {conn}", ConnectionStringRedactor.Redact(newConnectionString));
       ConnectionStringChanged?.Invoke(this, newConnectionString);
   
       try
     {
    // Validate the connection (now a Result, never throws)
                var validationResult = await ConnectionStringIsValidAsync(newConnectionString);
                HasValidConnectionString = validationResult.IsSuccess;
           
          _logger.LogInformation("Connection validated after change: {isValid}", HasValidConnectionString);
      }
      catch (Exception ex)
      {
  _logger.LogError(ex, "Error validating connection after change");
   HasValidConnectionString = false;
     }
        }

/// <summary>
/// Removes two retired files from the application data folder, then validates whatever connection
/// is currently active to set the initial flag.
/// </summary>
public async Task InitializeAsync()
        {
    DeleteIfExists(JsonFileName("SqlConnections.json"));
                DeleteIfExists(JsonFileName("ApplicationSettings.json"));

                // When the service returns null, ActiveConnectionString is empty, and validation
                // fails at once with UnknownError and without a connection attempt.
                var validationResult = await ConnectionStringIsValidAsync(ActiveConnectionString);
                HasValidConnectionString = validationResult.IsSuccess;
  }

        // Startup cleanup of retired per-app config copies.
        private static void DeleteIfExists(string path)
        {
       // Exceptions from File.Delete are not caught and propagate out of InitializeAsync.
       if (File.Exists(path)) File.Delete(path);
        }

    private static string JsonFileName(string name)
        {
  string folder = PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro);
return Path.Combine(folder, name);
        }

      /// <summary>
      /// Null from the service becomes an empty string, so callers never see null here.
      /// </summary>
      public string ActiveConnectionString => _databaseConnectionService.GetActiveMM3ConnectionString() ?? string.Empty;

     public string ActiveConnectionStringNoMARS => RemoveMARS(ActiveConnectionString);

    /// <summary>
    /// Example: "Server=a;MultipleActiveResultSets=True;Database=b" becomes "Server=a;Database=b".
    /// For "Server=a;Multiple Active Result Sets = false" the match leaves "Server=a;", and TrimEnd
    /// gives "Server=a". Values other than True or False are left in place.
    /// </summary>
    private static string RemoveMARS(string conn) =>
  Regex.Replace(
     conn,
    @"Multiple\s*Active\s*Result\s*Sets\s*=\s*(True|False);?",
     string.Empty,
      RegexOptions.IgnoreCase
            ).TrimEnd(';');

        public string ActiveDatabaseName
        {
            get => _databaseConnectionService.GetActiveMM3DatabaseName();
        }

        public string ActiveServerName
        {
            get => _databaseConnectionService.GetActiveMM3ServerName();
        }

/// <summary>
/// Keeps the server and credentials of the active string but points at master with a 5-second
/// timeout. The builder throws if the active string cannot be parsed.
/// </summary>
public string MasterConnectionString => new SqlConnectionStringBuilder(ActiveConnectionString)
  {
      InitialCatalog = "master",
         ConnectTimeout = 5
            }.ConnectionString;

     /// <summary>
      /// Set a new active connection string and validate it
        /// </summary>
        public async Task<bool> SetActiveConnectionAsync(string newConnectionString)
        {
    // First validate the connection string
   var validationResult = await ConnectionStringIsValidAsync(newConnectionString);

     // Only a candidate that opened successfully is handed to the service, so an unreachable
     // string never becomes active through this method.
     if (validationResult.IsSuccess)
 {
    // Validation passed, set it as active
     bool success = _databaseConnectionService.SetActiveConnection(newConnectionString);
                
     // If the service refuses the string, the method returns false without touching
     // HasValidConnectionString and without raising ConnectionStringChanged.
     if (success)
                {
         HasValidConnectionString = true;
         _logger.LogInformation("Active connection set and validated successfully");
              
      // Explicitly notify listeners that connection string changed
           ConnectionStringChanged?.Invoke(this, newConnectionString);
      }
   
        return success;
            }
   else
            {
 // Validation failed, don't set as active
   _logger.LogWarning("Attempted to set an invalid connection string.");
  // The flag turns false even though the active connection itself was not replaced, so it can then
  // describe a failed candidate rather than the string in use.
  HasValidConnectionString = false;
     return false;
       }
        }

        /// <summary>
        /// Parameterless by default: validates against the current ActiveConnectionString.
        /// </summary>
        public async Task<Result<SqlConnectionTestResult>> ConnectionStringIsValidAsync(
            string connectionString = null,
     System.Threading.CancellationToken cancellationToken = default)
        {
    // Resolve active connection string if not provided
  if (connectionString == null)
                connectionString = ActiveConnectionString;

    // Returns before any progress event when the string is empty or whitespace.
    var testResult = new SqlConnectionTestResult();

      if (string.IsNullOrWhiteSpace(connectionString))
            {
                testResult.SqlConnectionTestStatus = SqlConnectionTestStatus.UnknownError;
       return Result<SqlConnectionTestResult>.Failure(testResult, new Exception("Connection string is empty or null."));
   }

            try
     {
     ValidationProgressChanged?.Invoke(this, "Validating connection string...");

   // Create actual SQL connection
                ValidationProgressChanged?.Invoke(this, "Connecting to SQL Server...");
     // Only opening the connection is tested, and no query runs. The connection is disposed when
     // the try block exits.
     using var conn = new SqlConnection(connectionString);
   conn.StatisticsEnabled = false;
  await conn.OpenAsync(cancellationToken);
    
  ValidationProgressChanged?.Invoke(this, "Connection successful!");
                testResult.SqlConnectionTestStatus = SqlConnectionTestStatus.Success;
     
           return Result<SqlConnectionTestResult>.Success(testResult);
     }
            catch (SqlException sqlEx)
            {
      // Determine specific error type based on SQL error number
  SqlConnectionTestStatus status;
   
   // Example: error 18456 gives LoginFailed and the message "Login failed - check credentials".
   // Any number not listed here gives UnknownError and "Connection failed".
   switch (sqlEx.Number)
    {
        case 2: // Cannot open database
       case 53: // Network path not found
        status = SqlConnectionTestStatus.ServerNotFound;
          break;
    case 4060: // Database not accessible
     status = SqlConnectionTestStatus.DatabaseNotFound;
             break;
      case 18456: // Login failed
        status = SqlConnectionTestStatus.LoginFailed;
             break;
             default:
  status = SqlConnectionTestStatus.UnknownError;
      break;
}

        testResult.SqlConnectionTestStatus = status;
       string errorMsg = status switch
   {
  SqlConnectionTestStatus.ServerNotFound => "Server not found or not accessible",
     SqlConnectionTestStatus.DatabaseNotFound => "Database not found",
        SqlConnectionTestStatus.LoginFailed => "Login failed - check credentials",
    _ => "Connection failed"
       };
     
   ValidationProgressChanged?.Invoke(this, errorMsg);
     _logger.LogError(sqlEx, "SQL connection test failed: {ConnectionString}", ConnectionStringRedactor.Redact(connectionString));
      // Service details are added only on SQL and unexpected errors. The empty-input and
      // cancellation paths leave them at their defaults.
      testResult = AddSqlServiceDetails(testResult);
   
       return Result<SqlConnectionTestResult>.Failure(testResult, sqlEx);
   }
            catch (TaskCanceledException)
     {
     ValidationProgressChanged?.Invoke(this, "Connection test cancelled");
  testResult.SqlConnectionTestStatus = SqlConnectionTestStatus.UnknownError;
     _logger.LogWarning("Connection test was cancelled");
     return Result<SqlConnectionTestResult>.Failure(testResult, new Exception("Connection test was cancelled"));
    }
            catch (Exception ex)
     {
                testResult.SqlConnectionTestStatus = SqlConnectionTestStatus.UnknownError;
    ValidationProgressChanged?.Invoke(this, $"Unexpected error: {ex.Message}");
          _logger.LogError(ex, "Unexpected error validating SQL connection: {ConnectionString}", ConnectionStringRedactor.Redact(connectionString));
       testResult = AddSqlServiceDetails(testResult);
                
        return Result<SqlConnectionTestResult>.Failure(testResult, ex);
            }
        }

        /// <summary>
        /// Checks the local machine's services for a default instance (MSSQLSERVER) or a named one
        /// (MSSQL$…), whatever server the connection string names. The first match wins.
        /// </summary>
        private static SqlConnectionTestResult AddSqlServiceDetails(SqlConnectionTestResult result)
        {
   try
     {
   // Service enumeration can throw, for example where Windows services are unavailable, and such
   // errors are swallowed below.
   var sqlService = ServiceController.GetServices()
  .FirstOrDefault(s =>
         s.ServiceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ||
         s.ServiceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase));

      if (sqlService != null)
         {
  result.SqlServerServiceInstalled = true;
    result.SqlServerServiceRunning = sqlService.Status == ServiceControllerStatus.Running;
      result.LocalServiceName = sqlService.ServiceName;
     return result;
    }
            }
        catch
            {
      // Ignore
}

        // Reached when no matching service exists or enumeration threw, and reports the service as
        // not installed.
        result.SqlServerServiceInstalled = false;
            result.SqlServerServiceRunning = false;
 result.LocalServiceName = null;
            return result;
     }

    /// <summary>
  /// Constructs a connection string from parameters, validates it, and sets it as active
     /// </summary>
    public async Task SetActiveConnectionString(string dataSource, string newDatabaseName)
        {
       // Build connection string with new database/instance
 var builder = new SqlConnectionStringBuilder
          {
         DataSource = dataSource,
       InitialCatalog = newDatabaseName,
   IntegratedSecurity = true,
        TrustServerCertificate = true
                };

    // This will validate and set the connection (SetActiveConnectionAsync already raises ConnectionStringChanged event)
         await SetActiveConnectionAsync(builder.ConnectionString);
        }   
        
        /// <summary>
        /// Sets a connection string as the active connection after validating it
        /// </summary>
        public async Task SetActiveConnectionString(string connectionString)
        {
       // This will validate and set the connection (SetActiveConnectionAsync already raises ConnectionStringChanged event)
           await SetActiveConnectionAsync(connectionString);
        }

      /// <summary>
      /// Runs caller-supplied SQL and maps its first row by column name through Dapper. Returns
      /// null when there is no row or any error occurs. The token covers only OpenAsync, not the
      /// query.
      /// </summary>
      public async Task<SQLServerVersionResult> GetSQLServerVersionDetails(string connectionString, string sql, CancellationToken cancellationToken)
        {
    try
    {
       await using var connection = new SqlConnection(connectionString);
              await connection.OpenAsync(cancellationToken);

    var result = await connection.QueryFirstOrDefaultAsync<SQLServerVersionResult>(sql);

    if (result != null)
      {
              _logger.LogInformation("Retrieved SQL Server Version Details.");
            return result;
             }
    }
          catch (Exception ex)
     {
     _logger.LogError(ex, "Error retrieving SQL Server version details.");
      }

    return null;
        }

        /// <summary>
   /// Re-validates the current active connection on demand
 /// Useful when connection might have changed without event firing
 /// </summary>
      public async Task<bool> RevalidateConnectionAsync(CancellationToken cancellationToken = default)
        {
          try
            {
            // Passes the token through, so a cancelled revalidation fails as "cancelled" and
            // stores false.
            var validationResult = await ConnectionStringIsValidAsync(ActiveConnectionString, cancellationToken);
       HasValidConnectionString = validationResult.IsSuccess;
         
           _logger.LogInformation("Connection re-validated: {isValid}", HasValidConnectionString);
        // Returns the stored flag, so the return value and the property always agree after this
        // call.
        return HasValidConnectionString;
            }
   catch (Exception ex)
            {
  _logger.LogError(ex, "Error during connection re-validation");
                HasValidConnectionString = false;
     return false;
            }
        }
    }

    /// <summary>
    /// The service fields are filled only on failure paths through AddSqlServiceDetails. After
    /// success they keep their defaults of false and null.
    /// </summary>
    public class SqlConnectionTestResult
    {
        public SqlConnectionTestStatus SqlConnectionTestStatus { get; set; }
        public bool SqlServerServiceInstalled { get; set; }
        public bool SqlServerServiceRunning { get; set; }
        /// <summary>
        /// Null when no SQL Server service was found or service enumeration failed.
        /// </summary>
        public string LocalServiceName { get; set; }
    }
}
