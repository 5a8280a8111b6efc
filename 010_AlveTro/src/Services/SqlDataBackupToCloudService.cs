/*
 * Exports SQL Server data to local backup files and uploads them to Azure Blob Storage, with
 * progress reported through events. GetSqlDataBackupConfigurationsAsync must run first: it fills
 * the shared BackupConfigurations field, and both backup methods return an error response while
 * that field is empty. Either backup method checks the configuration's IsPossibleSql gate, then
 * pages rows out in batches of 50,000 and maps each row onto a runtime-generated type before
 * writing it as JSON. The BackupResponse they return is then passed to UploadBackupFilesToCloud,
 * which sends each non-empty file to the configuration's container and checks the upload by
 * comparing sizes.
 */
using Azure.Storage.Blobs.Models;
using Dapper;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlveTro.Services
{
  public class SqlDataBackupToCloudService : ISqlDataBackupToCloudService
  {
    /// <summary>
    /// Set only by GetSqlDataBackupConfigurationsAsync, and read by the backup and upload methods,
    /// so it is shared state across calls on this instance.
    /// </summary>
    BackupConfigurationsDTO? BackupConfigurations = null;
    readonly ILogger<SqlDataBackupToCloudService> logger;
    readonly ApplicationSettingsService applicationSettingsService;
    readonly IBlobAccessService blobAccessService;
    readonly IApiClientService apiClientService;

    public SqlDataBackupToCloudService(
      ILogger<SqlDataBackupToCloudService> logger,
      ApplicationSettingsService applicationSettingsService,
      IBlobAccessService blobAccessService,
      IApiClientService apiClientService)
    {
      this.applicationSettingsService = applicationSettingsService;
      this.logger = logger;
      this.blobAccessService = blobAccessService;
      this.apiClientService = apiClientService;
    }

    /// <summary>
    /// Backs up the rows of one query configuration to a single file holding one indented JSON
    /// object per row, each followed by a newline. Failures are returned in the response rather
    /// than thrown.
    /// </summary>
    public async Task<BackupResponse> BackupQueryDataAsync(string configurationName, string databaseConnectionString)
    {
      BackupResponse backupResult = new();
      try
      {
        // Returning here happens before the try's end, so the final hide event at the bottom is
        // not raised on these paths.
        if (BackupConfigurations == null || BackupConfigurations.Configurations == null)
          return new BackupResponse(new Exception("No BackupConfigurations Found"));
        
        // Names are matched without regard to case, and when several match only the first is used.
        var configuration = BackupConfigurations.Configurations
          .Where(x => x.ConfigurationName.Equals(configurationName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (configuration == null)
          return new BackupResponse(new Exception($"No BackupConfiguration Found with ConfigurationName = {configurationName}"));

        if (!configuration.IsQuery)
          return new BackupResponse(new Exception($"No BackupConfiguration Found with ConfigurationName = {configurationName}"));

        // One connection serves the gate check, the count and every batch query, so each batch
        // reuses the same open session.
        using (var connection = new SqlConnection(databaseConnectionString))
        {
          await connection.OpenAsync();

          //do the IsPossibleSql test
          if (!await BackupIsPossible(connection, configuration))
            return new BackupResponse(new Exception($"Failed the IsPossibleSql Test.  Unable to Process ConfigurationName = {configurationName}"));

          var tableName = configuration.TableName;

          ShowSplashScreen();
          SetSplashScreenProgress(0, 100);
          SetSplashScreenState($"Creating Backup File for Query {tableName}");
          // Every backup file shares this folder, named after vendor, store number and table.
          string tableBackupFileFolder = PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType.BackupClient, "TableBackups");
          string backupFileNamePrefix = $"{applicationSettingsService.PrimaryVendorNameShort}_{applicationSettingsService.StoreNumber}_{tableName}";
          //first, delete any prior backup files in the TableBackupFileFolder directory
          Directory.GetFiles(tableBackupFileFolder, backupFileNamePrefix + "*.bak").ToList().ForEach(x => File.Delete(x));
          //now set the backup file to the requested file name
          string backupFileName = $"{backupFileNamePrefix}_{DateTime.Now:yyyyMMdd}.bak";
          // The date in the name means a second run on the same day targets the same file, which
          // is why an existing copy is removed below.
          string backupFileNameFull = Path.Combine(tableBackupFileFolder, backupFileName);
          // Added to the response before any rows are read, so even a failed or empty export
          // leaves an entry with Success false.
          BackupResult tableBackupResult = new()
          {
            BackupFileName = backupFileNameFull,
            TableName = tableName,
            ConfigurationName = configurationName,
            VendorNameShort = applicationSettingsService.PrimaryVendorNameShort,
            StoreNumber = applicationSettingsService.StoreNumber
          };
          backupResult.TableBackupResults.Add(tableBackupResult);
          // File.OpenWrite does not truncate an existing file, so a leftover longer file would
          // keep stale bytes past the new end if it were not removed here.
          if(File.Exists(backupFileNameFull))
            File.Delete(backupFileNameFull);

          //get the Table Type to be used to create the Json with strong types
          var poco = await DynamicModelBuilder.GetPocoTypeForQueryAsync(databaseConnectionString, configuration.SqlQuery);
          // The generated type's properties are matched to result columns by name when each row is
          // copied below.
          Type modelType = DynamicModelBuilder.GenerateType(configurationName, poco, "AlveTro");
          //get the total Records
          double totalRecords = await connection.QueryFirstOrDefaultAsync<double>($"SELECT COUNT(*) FROM ( {configuration.SqlQuery} ) q;");
          // COUNT(*) over the wrapped query gives the total used for progress. When it is zero, no
          // file is created and Success stays false.
          tableBackupResult.TableRecords = totalRecords;
          if (totalRecords > 0)
          {
            //needs to be 50,000 rows per batch
            //otherwise out of RAM exception
            int batchSize = 50000;
            // Offset advances by a full batchSize after each non-empty batch: 0, 50,000, 100,000
            // and so on.
            int offset = 0;
            bool hasMoreRows = true;
            double batchNumber = 0;

            // The JSON text for each row is written straight to this stream as it is produced, so
            // only one batch of rows is held in memory.
            using (var stream = File.OpenWrite(backupFileNameFull))
            {
              var options = new JsonSerializerOptions { WriteIndented = true };
              while (hasMoreRows)
              {
                // OFFSET/FETCH needs an ORDER BY, and ordering by the first column keeps pages
                // stable between queries when that column is unique.
                var query = $"{configuration.SqlQuery} ORDER BY 1 OFFSET @offset ROWS FETCH NEXT @batchSize ROWS ONLY";
                var rows = await connection.QueryAsync(query, new { offset, batchSize });
                // AsList avoids enumerating the result twice, since the rows are read again in the
                // loop below.
                var rowCount = rows.AsList().Count;
                // With 120,000 rows the batches return 50,000, 50,000 and 20,000, and the short
                // third batch ends the loop. With exactly 100,000 a third query returns 0 rows,
                // which skips the block below and ends the loop.
                hasMoreRows = rowCount == batchSize; // If fewer rows are returned, it's the last batch

                double batchProgress = 0;
                if (rowCount > 0)
                {
                  batchNumber++;
                  tableBackupResult.RecordsExported += rowCount;

                  // Dapper's untyped rows can be cast to a dictionary keyed by column name.
                  foreach (var row in rows.Select(v => (IDictionary<string, object>)v))
                  {
                    // Needs a public parameterless constructor on the generated type.
                    var modelObject = Activator.CreateInstance(modelType);

                    // Look for the property in IDictionary<string, object> and assign its value
                    foreach (var property in modelType.GetProperties())
                    {
                      // Properties with no matching column, or whose column value is null, keep
                      // their default values.
                      if (row.TryGetValue(property.Name, out var value) && value != null)
                      {
                        // Converts the database value to the property's declared type. A
                        // conversion that fails throws, which is caught by the outer catch and
                        // ends the whole backup.
                        property.SetValue(modelObject, Convert.ChangeType(value, property.PropertyType));
                      }
                    }
                    string json = JsonSerializer.Serialize(modelObject, modelObject.GetType(), options);
                    // The newline after each object makes the file newline-separated JSON objects
                    // rather than one JSON array.
                    var bytes = (Encoding.UTF8.GetBytes(json + Environment.NewLine));
                    stream.Write(bytes, 0, bytes.Length);
                  }
                  offset += batchSize;
                  SetSplashScreenState($"Processed {offset} rows of Query '{tableName}' data.");
                  // Progress counts whole batches, so after the third batch it reports 150,000
                  // even if that batch was shorter.
                  batchProgress = batchNumber * batchSize;
                  SetSplashScreenProgress(batchProgress, totalRecords);
                }
              } //while (hasMoreRows)
            } //using (var stream)
            SetSplashScreenState($"Backup File for Query {tableName} Created");
            tableBackupResult.Success = true;
            // A positive count can still yield zero exported rows if the paged query returns
            // nothing, and in that case the empty file is removed.
            if (tableBackupResult.RecordsExported == 0)
              File.Delete(backupFileNameFull);
            // Pauses with the final state visible before the hide event is raised.
            await Task.Delay(2000);
            ShowSplashScreen(false);
          } //if (totalRecords > 0)
        } //await connection.OpenAsync();
      } //try
      catch (Exception ex) 
      { 
        backupResult.Exception = ex; 
      }
      // Reached after success or a caught exception, but not after the early returns inside the
      // try.
      ShowSplashScreen(false);
      return backupResult;
    }

    /// <summary>
    /// Backs up every table whose name matches the configuration's TableName patterns. Each table
    /// gets its own file holding one JSON array, and its own BackupResult in the shared response.
    /// </summary>
    public async Task<BackupResponse> BackupTableDataAsync(string configurationName, string databaseConnectionString)
    {
      BackupResponse backupResult = new();
      try
      {
        // Same configuration lookup as the query backup, but with no IsQuery check.
        if (BackupConfigurations == null || BackupConfigurations.Configurations == null)
          return new BackupResponse(new Exception("No BackupConfigurations Found"));
        
        var configuration = BackupConfigurations.Configurations
          .Where(x => x.ConfigurationName.Equals(configurationName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (configuration == null)
          return new BackupResponse(new Exception($"No BackupConfiguration Found with ConfigurationName = {configurationName}"));

        // All matched tables are exported over this one connection, one after another.
        using (var connection = new SqlConnection(databaseConnectionString))
        {
          ShowSplashScreen();
          await connection.OpenAsync();

          //do the IsPossibleSql test
          if (!await BackupIsPossible(connection, configuration))
            return new BackupResponse(new Exception($"Failed the IsPossibleSql Test.  Unable to Process ConfigurationName = {configurationName}"));

          //the TableName may be a series of tables separated by a |
          #region Get Full List of Table Names for This Configuration
          List<string> tableNames = [];
          // "A|B%" becomes the two LIKE patterns "A" and "B%". A table matched by more than one
          // pattern is added once per match, so it would be exported more than once.
          foreach (var tableNameLike in GetTableNameLikesFromConfigTableNameLike(configuration.TableName))
          {
            // The pattern is passed as a parameter, so % and _ act as LIKE wildcards against
            // sys.tables names.
            var sql = "SELECT name FROM sys.tables WHERE name Like @tableNameLike;";
            var tableNamesReturned = await connection.QueryAsync<string>(sql, new { tableNameLike });
            tableNames.AddRange(tableNamesReturned);
          }
          // Returning here gives a response with no table results, only the exception.
          if(tableNames.Count == 0)
            return new BackupResponse(new Exception($"No Tables found Like '{configuration.TableName}'"));
          #endregion

          // foreach table found like the configuration.TableName
          foreach(var tableName in tableNames)
          {
            SetSplashScreenProgress(0, 100);
            SetSplashScreenState($"Creating Backup File for {tableName}");
            string tableBackupFileFolder = PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType.BackupClient, "TableBackups");
            // Old files are deleted only when their name is the prefix, an underscore and exactly
            // eight digits. With table Orders, the file "..._Orders_12345678.bak" is removed,
            // while "..._Orders_Archive_12345678.bak" matches the wildcard but fails the length
            // test and is kept.
            string backupFileNamePrefix = $"{applicationSettingsService.PrimaryVendorNameShort}_{applicationSettingsService.StoreNumber}_{tableName}";
            //first, delete any prior backup files in the TableBackupFileFolder directory
            Directory.GetFiles(tableBackupFileFolder, backupFileNamePrefix + "_*.bak")
              .Where(x => Path.GetFileNameWithoutExtension(x).Length == backupFileNamePrefix.Length + 9
                && Path.GetFileNameWithoutExtension(x)[(backupFileNamePrefix.Length + 1)..].All(char.IsDigit))
              .ToList().ForEach(x => File.Delete(x));
            //now set the backup file to the requested file name
            string backupFileName = $"{backupFileNamePrefix}_{DateTime.Now:yyyyMMdd}.bak";
            // Same daily naming as the query backup, so a rerun on the same day replaces the file.
            string backupFileNameFull = Path.Combine(tableBackupFileFolder, backupFileName);
            BackupResult tableBackupResult = new()
            {
              BackupFileName = backupFileNameFull,
              TableName = tableName,
              ConfigurationName = configurationName,
              VendorNameShort = applicationSettingsService.PrimaryVendorNameShort,
              StoreNumber = applicationSettingsService.StoreNumber
            };
            // Added before export so the caller sees every matched table, including empty ones
            // whose Success stays false.
            backupResult.TableBackupResults.Add(tableBackupResult);
            if (File.Exists(backupFileNameFull))
              File.Delete(backupFileNameFull);

            //get the Table Type to be used to create the Json with strong types
            var poco = await DynamicModelBuilder.GetPocoTypeForFieldsAsync(databaseConnectionString, tableName, configuration.SelectFields);
            // The type is generated from the configuration name rather than the table name, and
            // one type is built for each table in turn.
            Type modelType = DynamicModelBuilder.GenerateType(configurationName, poco, "AlveTro");
            //get the total Records
            double totalRecords = await connection.QueryFirstOrDefaultAsync<double>($"SELECT COUNT(*) FROM {tableName};");
            // Tables with a count of zero get no file, and the loop moves to the next table.
            tableBackupResult.TableRecords = totalRecords;
            if (totalRecords > 0)
            {
              //needs to be 50,000 rows per batch
              //otherwise out of RAM exception
              int batchSize = 50000;
              int offset = 0;
              bool hasMoreRows = true;

              // The file is rebuilt from scratch because any same-named file was deleted above.
              using (var stream = File.OpenWrite(backupFileNameFull))
              {
                // Disposing the writer flushes buffered JSON into the stream before the stream
                // itself closes.
                using (var jsonWriter = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                  // Rows from every batch go into one top-level array, closed only after the last
                  // batch.
                  jsonWriter.WriteStartArray();
                  while (hasMoreRows)
                  {
                    // SelectFields and the bracketed table name are inserted into the SQL text,
                    // while offset and batch size are sent as parameters.
                    var query = $"SELECT {configuration.SelectFields} FROM [{tableName}] ORDER BY 1 OFFSET @offset ROWS FETCH NEXT @batchSize ROWS ONLY";
                    var tableRows = await connection.QueryAsync(query, new { offset, batchSize });
                    var rowCount = tableRows.AsList().Count;
                    // The stop rule is the same as in the query backup: a batch shorter than
                    // batchSize is the last.
                    hasMoreRows = rowCount == batchSize; // If fewer rows are returned, it's the last batch

                    if (rowCount > 0)
                    {
                      tableBackupResult.RecordsExported += rowCount;

                      foreach (var row in tableRows.Select(v => (IDictionary<string, object>)v))
                      {
                        var modelObject = Activator.CreateInstance(modelType);

                        // Look for the property in IDictionary<string, object> and assign its value
                        foreach (var property in modelType.GetProperties())
                        {
                          if (row.TryGetValue(property.Name, out var value) && value != null)
                          {
                            property.SetValue(modelObject, Convert.ChangeType(value, property.PropertyType));
                          }
                        }

                        // Serializing through the shared writer adds each object as the next array
                        // element.
                        JsonSerializer.Serialize(jsonWriter, modelObject, modelObject.GetType());
                      }
                      offset += batchSize;
                      SetSplashScreenState($"Processed {offset} rows of table '{tableName}' data.");
                      // Progress uses the advanced offset, so after a short final batch it can
                      // exceed totalRecords.
                      SetSplashScreenProgress(offset, totalRecords);
                      // A short pause between batches gives UI handlers time to process the
                      // progress events.
                      await Task.Delay(50);
                    } //if (rowCount > 0)
                  } //while (hasMoreRows)
                  // Runs even when every batch was empty, so the file still holds a valid empty
                  // array.
                  jsonWriter.WriteEndArray();
                } //using (var jsonWriter)
              } //using (var stream)
              SetSplashScreenState($"Backup File for {tableName} Created");
              tableBackupResult.Success = true;
              // The file is removed when no rows came out despite a positive count.
              if (tableBackupResult.RecordsExported == 0)
                File.Delete(backupFileNameFull);
              await Task.Delay(2000);
            } //if (totalRecords > 0)
          } //foreach(var tableName in tableNames)
        } //await connection.OpenAsync();
      } //try
      catch (Exception ex) 
      { 
        backupResult.Exception = ex; 
      }
      ShowSplashScreen(false);
      return backupResult;
    }

    /// <summary>
    /// Loads the backup configurations from the server's /api/backupconfigurations endpoint into
    /// the shared field. Returns true only when the response has a success status, and returns
    /// false for a missing server URL, an error status, or any exception.
    /// </summary>
    public async Task<bool> GetSqlDataBackupConfigurationsAsync()
    {
      try
      {
        ShowSplashScreen();
        SetSplashScreenState("Reading Configuration from Cloud");
        // The false argument is passed through to the API client service as is.
        var serverUrl = await apiClientService.GetLorraBexServerUrlAsync(false);

        if (string.IsNullOrEmpty(serverUrl))
        {
          logger.LogWarning("Unable to determine server URL for backup configurations");
          ShowSplashScreen(false);
          return false;
        }

        string url = $"{serverUrl}/api/backupconfigurations";
        using (var httpClient = new HttpClient())
        {
          var response = await httpClient.GetAsync(url);

          if (response.IsSuccessStatusCode)
          {
            var content = await response.Content.ReadAsStringAsync();
            // Newtonsoft.Json is used here, while the export code uses System.Text.Json. A body of
            // "null" would leave the field null even though true is returned.
            BackupConfigurations = Newtonsoft.Json.JsonConvert.DeserializeObject<BackupConfigurationsDTO>(content);
            ShowSplashScreen(false);
            return true;
          }
        } //using (var httpClient)
      } //try
      catch { }

      ShowSplashScreen(false);
      return false; 
    }

    /// <summary>
    /// Uploads each backup file that exported at least one row, replacing any blob of the same
    /// name. Per-file outcomes are collected in the response. A missing configuration for any file
    /// stops the loop and returns early, keeping the results gathered so far.
    /// </summary>
    public async Task<UploadBackupFilesToCloudResponse> UploadBackupFilesToCloud(BackupResponse backupResult)
    {
      UploadBackupFilesToCloudResponse response = new ();
      // The upload cannot pick containers or get access without the blob details loaded by
      // GetSqlDataBackupConfigurationsAsync.
      if (BackupConfigurations?.BlobAccessDetail == null)
      {
        response.Exception = new Exception("BlobAccessDetail Configuration is Missing");
        return response;
      }

      ShowSplashScreen(false);
      //upload each backup file to the appropriate azure cloud store
      foreach (var tableBackupResult in backupResult.TableBackupResults.Where(x => x.RecordsExported > 0).ToList())
      {
        //determine the container root folder to be used for this table
        var backupConfiguration = BackupConfigurations.Configurations.Where(x => x.ConfigurationName.Equals(tableBackupResult.ConfigurationName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        // The configuration is looked up again by name to find its ContainerRoot, which is the
        // target for that file.
        if (backupConfiguration == null)
        {
          response.Exception = new Exception($"No BackupConfiguration Found with ConfigurationName = {tableBackupResult.ConfigurationName}");
          return response;
        }

        // Added before the upload begins, so a failure leaves an entry with Success false.
        var uploadResult = new UploadFileToCloudResult(tableBackupResult);
        response.TableUploadToCloudResults.Add(uploadResult);
        try
        {
          // Gets a container client for the configuration's ContainerRoot, passing the permission
          // letters "rwdl".
          var containerClient = await this.blobAccessService.GetContainerClientAsync(
            "alvetro",
            backupConfiguration.ContainerRoot,
            "rwdl",
            null
          );

          try
          {
            // The blob name comes from the BackupResult, so reruns with the same name overwrite
            // the earlier blob.
            string blobName = tableBackupResult.BlobName;
            var blobClient = containerClient.GetBlobClient(blobName);
            //delete the file if it exists
            await blobClient.DeleteIfExistsAsync();

            // These metadata values travel with the blob. Null settings become empty strings.
            Dictionary<string, string> metadata = new()
            {
              { "MM_Backup_Vendor", applicationSettingsService.PrimaryVendorNameShort ?? string.Empty },
              { "MM_Backup_StoreNumber", applicationSettingsService.StoreNumber ?? string.Empty },
              { "MM_Backup_AppVersion", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty },
              { "MM_Backup_DatabaseName", tableBackupResult.TableName ?? string.Empty},
              { "MM_Backup_Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
            };

            // FileMode.Open throws if the backup file is gone, and the inner catch swallows that.
            using (var fileStream = new FileStream(tableBackupResult.BackupFileName, FileMode.Open))
            {
              var fileSize = fileStream.Length;
              // Upload progress is shown as bytes against the file size. For example, 5,000 of
              // 20,000 bytes shows as 25.00%.
              var progressHandler = new Progress<long>(progress =>
              {
                SetSplashScreenProgress(progress, fileSize);
                SetSplashScreenState($"Uploading {tableBackupResult.TableName} to Cloud {(double)progress / (double)fileSize:P2}");
              });

              await blobClient.UploadAsync(fileStream, new BlobUploadOptions
              {
                Metadata = metadata,
                ProgressHandler = progressHandler
              });
            }

            //verify that the file was successfully uploaded before deleting the backup file
            var uploadedBlob = await blobClient.GetPropertiesAsync();
            // The URL is set only after the properties call succeeds, which confirms the blob
            // exists.
            uploadResult.BlobUrl = blobClient.Uri.ToString();
            var fileInfo = new FileInfo(tableBackupResult.BackupFileName);
            // Success means the local file length equals the stored blob's ContentLength.
            uploadResult.Success = fileInfo.Length == uploadedBlob.Value.ContentLength;
          }
          catch { } //don't worry of the file failed to upload, it will happen again the next time a backup is done
        }
        catch (Exception ex)
        {
          uploadResult.Exception = ex;
        }
      } //foreach var tableBackupResult
      ShowSplashScreen(false);

      return response;
    }

    /// <summary>
    /// Runs the configuration's IsPossibleSql and reads the first column of its first row as a
    /// bool. An empty gate, an empty result, or any error counts as not possible, so the backup is
    /// refused.
    /// </summary>
    async Task<bool> BackupIsPossible(SqlConnection connection, BackupConfigurationDTO configuration)
    {
      try
      {
        if (!string.IsNullOrEmpty(configuration.IsPossibleSql))
          return await connection.QueryFirstOrDefaultAsync<bool>(configuration.IsPossibleSql);
      }
      catch { }
      return false;
    }

    List<string> GetTableNameLikesFromConfigTableNameLike(string tableNameLike)
    {
      // Splits on '|' and trims each pattern. Empty pieces are kept and passed on as patterns.
      return tableNameLike.Split('|').Select(x => x.Trim()).ToList();
    }

    #region SplashScreen Methods and Events
    /// <summary>
    /// Handlers receive this service as sender. When no handler is attached, each raise method
    /// below does nothing.
    /// </summary>
    public event EventHandler<string>? OnSetSplashScreenState;
    public event EventHandler<SetSplashScreenProgressEventArgs>? OnSetSplashScreenProgress;
    public event EventHandler<bool>? OnShowSplashScreen;

    void SetSplashScreenState(string state)
    {
      OnSetSplashScreenState?.Invoke(this, state);
    }
    void SetSplashScreenProgress(double progress, double maxProgress)
    {
      OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(progress, maxProgress));
    }
    /// <summary>
    /// With no argument this raises the event with false, so every call above that passes nothing
    /// sends the same value as ShowSplashScreen(false).
    /// </summary>
    void ShowSplashScreen(bool show = false)
    {
      OnShowSplashScreen?.Invoke(this, show);
    }
    #endregion SplashScreen Methods and Events
  }
}
