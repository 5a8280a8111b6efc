/*
 * Finds, downloads, catalogues and imports DRAVEZA mailbox files for the member numbers configured
 * under SETTINGS/MAILBOXES. Connections come from global file config entries plus
 * application-setting defaults. FTP listings and downloads go through FTPHelperSync2 into a temp
 * folder under the MailBoxFiles root. Local files are kept in member/type folders and recorded in
 * DRAVEZAMailboxItems, keyed by content hash. ProcessMailboxFileAsync identifies a file, bulk
 * loads it into a staging table and then updates mainTable from that staging data, so the import
 * step must finish before the main-table step runs. The folder paths and the connection list are
 * cached per instance on first use.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Dapper;
using Dapper.FastCrud;
using DevExpress.Mvvm.Native;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.DRAVEZA.ORDCNFM;
using AlveTro.Common.Models.DRAVEZA.POSLoad;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Extensions;
using AlveTro.Ftp;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Models.DRAVEZA;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.Services
{
    /// <summary>
    /// Besides its dependencies, the class holds only the three lazily filled fields below, so one
    /// instance can serve repeated listings and imports. Each FTP call creates and disposes its own
    /// FTPHelperSync2.
    /// </summary>
    public class DRAVEZAMailboxService : IDIBMailboxService
    {
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly FTPHelperSync2FactoryDelegate fTPHelperSync2Factory;
        private readonly IConnectionStringProvider connectionStringProvider;
        private readonly ILogger<DRAVEZAMailboxService> logger;
        private readonly DatabaseService databaseService;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IPosCredentialService posCredentialService;
        /// <summary>
        /// Backing field for MailboxFilePath. It stays empty until the first get, which also
        /// creates the folder and clears ReprocessFiles.
        /// </summary>
        private string? mailboxFilePath;
        /// <summary>
        /// Backing field for TempFilePath, the DownloadTemp folder under MailboxFilePath. It is set
        /// on the first get.
        /// </summary>
        private string? tempFilePath;
        /// <summary>
        /// Cache for DRAVEZAMailboxConnections. It stays null when GetDRAVEZAMailboxes finds no
        /// MAILBOXES entries, so each later get reads the configuration again until entries exist.
        /// </summary>
        private List<DRAVEZAMailboxConnection>? dravezaMailboxConnections;

        /// <summary>
        /// The file types that have a folder of their own in the mailbox, in enum order. The
        /// enum's other names (Unknown and the second spellings) have none.
        /// </summary>
        private static readonly DRAVEZAMailboxFileType[] MailboxFolderFileTypes =
        {
            DRAVEZAMailboxFileType.POSLOAD,
            DRAVEZAMailboxFileType.ORDCNFM,
            DRAVEZAMailboxFileType.RTL_INV,
        };

        /// <summary>
        /// Only stores dependencies. No folder, database or FTP work happens until a member is
        /// called.
        /// </summary>
        public DRAVEZAMailboxService(ILogger<DRAVEZAMailboxService> logger, IGlobalFileConfigService globalFileConfigService, DatabaseService databaseService, IConnectionStringProvider connectionStringProvider, FTPHelperSync2FactoryDelegate fTPHelperSync2Factory, ApplicationSettingsService applicationSettingsService, MainDbDataContextFactory mainDbFactory, ICloudConnectionService cloudConnectionService, IPosCredentialService posCredentialService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.fTPHelperSync2Factory = fTPHelperSync2Factory;
            this.logger = logger;
            this.connectionStringProvider = connectionStringProvider;
            this.databaseService = databaseService;
            this.globalFileConfigService = globalFileConfigService;
            this.posCredentialService = posCredentialService;

        }

        /// <summary>
        /// Returns the mailbox models with their POS store numbers brought in line with
        /// SETTINGS/STOREMATCHUP, and saves each changed model back to global file config. A
        /// configuration with no mailboxes ends in the empty list. So does any exception, whether
        /// it comes from reading either list or from a save.
        /// </summary>
        public async Task<List<DRAVEZAMailBoxDataModel>> GetDRAVEZAMailBoxDataModelsAsync()
        {
            try
            {
                List<KeyValuePair<string, string>> mailboxes = await GetMailboxesAsync();

                // The store match-ups are read only when at least one mailbox entry exists.
                if (mailboxes.Count != 0)
                {
                    List<GlobalFileConfig> storeMatchUps = await GetStoreMatchUpsAsync();

                    List<DRAVEZAMailBoxDataModel> dravezaMailBoxDataModels = CreateDRAVEZAMailBoxDataModels(mailboxes);

                    // Awaited before returning, so callers see the updated POSStoreNumber values
                    // and every save has completed by the time the list is handed back.
                    await UpdatePOSStoreNumbers(dravezaMailBoxDataModels, storeMatchUps);

                    return dravezaMailBoxDataModels;
                }
            }
            catch (Exception ex)
            {
            }

            return [];
        }

        private async Task<List<KeyValuePair<string, string>>> GetMailboxesAsync()
        {
            return await globalFileConfigService.GetKeyValuePairListAsync("SETTINGS", "MAILBOXES");
        }

        private async Task<List<GlobalFileConfig>> GetStoreMatchUpsAsync()
        {
            return await globalFileConfigService.GetGlobalFileConfigListAsync("SETTINGS", "STOREMATCHUP");
        }

        /// <summary>
        /// FromGlobalFileConfigValue may yield null for an entry it cannot read. OfType drops those
        /// nulls, so the list can be shorter than the MAILBOXES entries.
        /// </summary>
        private List<DRAVEZAMailBoxDataModel> CreateDRAVEZAMailBoxDataModels(List<KeyValuePair<string, string>> mailboxes)
        {
            return mailboxes
                .Select(x => DRAVEZAMailBoxDataModel.FromGlobalFileConfigValue(x.Key, x.Value))
                .OfType<DRAVEZAMailBoxDataModel>()
                .ToList();
        }

        /// <summary>
        /// All models are checked concurrently through Task.WhenAll. A save is issued only for a
        /// model whose store number differs from its match-up value, so a model that already
        /// matches causes no write.
        /// </summary>
        private async Task UpdatePOSStoreNumbers(List<DRAVEZAMailBoxDataModel> dravezaMailBoxDataModels, List<GlobalFileConfig> storeMatchUps)
        {
            await Task.WhenAll(dravezaMailBoxDataModels.Select(async model =>
            {
                GlobalFileConfig? matchingStoreConfig = FindMatchingStoreConfig(model, storeMatchUps);
                if (matchingStoreConfig != null && model.POSStoreNumber != matchingStoreConfig.Value)
                {
                    await UpdateModelPOSStoreNumber(model, matchingStoreConfig.Value);
                }
            }));
        }

        private GlobalFileConfig? FindMatchingStoreConfig(DRAVEZAMailBoxDataModel model, List<GlobalFileConfig> storeMatchUps)
        {
            // Both the match-up key and the model's member number pass through PaddedMemberNumber
            // before an ordinal comparison, so they are compared in the same form. When several
            // entries match, the first in list order wins.
            return storeMatchUps.FirstOrDefault(x => DRAVEZA.PaddedMemberNumber(x.Key).Equals(DRAVEZA.PaddedMemberNumber(model.MemberNumber), StringComparison.Ordinal));
        }
        
        private async Task UpdateModelPOSStoreNumber(DRAVEZAMailBoxDataModel model, string newPOSStoreNumber)
        {
            // The store number is assigned before GlobalFileConfigValue() is called, so the value
            // written back already carries the new number.
            model.POSStoreNumber = newPOSStoreNumber;
            await globalFileConfigService.SetValueAsync(model.GlobalFileSection, model.GlobalFileName, model.GlobalFileConfigKey, model.GlobalFileConfigValue());
        }

        public string MailboxFilePath
        {
            get
            {
                // The field is filled once per instance. The folder is created and its
                // ReprocessFiles subfolder is emptied only on this first access, so later gets do
                // not clear files placed there afterwards.
                if (string.IsNullOrEmpty(this.mailboxFilePath))
                {
                    this.mailboxFilePath = PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType.AlveTro, "MailBoxFiles");
                    Directory.CreateDirectory(this.mailboxFilePath);

                    DirectoryHelper.DeleteAllFilesAndFolders(Path.Combine(this.mailboxFilePath, "ReprocessFiles"), true);
                }

                return this.mailboxFilePath;
            }
        }
        
        public string TempFilePath
        {
            get
            {
                // Reading MailboxFilePath here also triggers that property's first-access setup
                // when TempFilePath is the first path used.
                if (string.IsNullOrEmpty(this.tempFilePath))
                {
                    this.tempFilePath = Path.Combine(this.MailboxFilePath, "DownloadTemp");
                    Directory.CreateDirectory(this.tempFilePath);
                }

                return this.tempFilePath;
            }
        }

        public List<DRAVEZAMailboxConnection> DRAVEZAMailboxConnections
        {
            get
            {
                // Only a null field triggers the lookup. A non-null list, even an empty one, is
                // reused for the life of the instance.
                if (this.dravezaMailboxConnections == null)
                {
                    this.dravezaMailboxConnections = this.GetDRAVEZAMailboxes();
                }

                // When GetDRAVEZAMailboxes returned null, callers get an empty list instead, and
                // nothing is cached.
                return this.dravezaMailboxConnections ?? [];
            }
        }

        /// <summary>
        /// The application settings provide default server, user, password and port values that
        /// every mailbox entry receives. DRAVEZAMailboxConnection decides how the key and value
        /// override them. If there are no MAILBOXES entries, this returns null instead of an empty
        /// list.
        /// </summary>
        public List<DRAVEZAMailboxConnection>? GetDRAVEZAMailboxes()
        {
            // Each setting falls back to its given default when unset. The four values are read
            // once and shared by every connection built below; DRAVEZAMailboxConnection decides
            // whether the entry's own key and value override them.
            string defaultServer = this.applicationSettingsService.GetValue<string>(ApplicationSettingKey.DRAVEZAGlobalFileConfigServer, "ftp.edi.torlateccorp.com");
            string defaultUserName = this.applicationSettingsService.GetValue<string>(ApplicationSettingKey.DRAVEZAGlobalFileConfigServerUserName, "000000");
            string defaultPassword = this.applicationSettingsService.GetValue<string>(ApplicationSettingKey.DRAVEZAGlobalFileConfigServerPassword, "000000");
            string defaultPort = this.applicationSettingsService.GetValue<string>(ApplicationSettingKey.DRAVEZAGlobalFileConfigServerPort, "10021");

            // The synchronous read. GetDRAVEZAMailboxesAsync below does the same work through the
            // async calls.
            List<GlobalFileConfig>? globalFileConfigs = this.globalFileConfigService.GetGlobalFileConfigList("SETTINGS", "MAILBOXES");

            // A null list and an empty list both lead to null, because null?.Count > 0 evaluates
            // to false.
            return globalFileConfigs?.Count > 0
                ? globalFileConfigs.Select(x => new DRAVEZAMailboxConnection(x.Key, x.Value, defaultServer, defaultUserName, defaultPassword, defaultPort)).ToList()
                : null;
        }

        /// <summary>
        /// Gives the same result as GetDRAVEZAMailboxes, including null when there are no MAILBOXES
        /// entries, but awaits every settings and configuration read.
        /// </summary>
        public async Task<List<DRAVEZAMailboxConnection>?> GetDRAVEZAMailboxesAsync()
        {
            string defaultServer = await this.applicationSettingsService.GetValueAsync<string>(ApplicationSettingKey.DRAVEZAGlobalFileConfigServer, "ftp.edi.torlateccorp.com");
            string defaultUserName = await this.applicationSettingsService.GetValueAsync<string>(ApplicationSettingKey.DRAVEZAGlobalFileConfigServerUserName, "000000");
            string defaultPassword = await this.applicationSettingsService.GetValueAsync<string>(ApplicationSettingKey.DRAVEZAGlobalFileConfigServerPassword, "000000");
            string defaultPort = await this.applicationSettingsService.GetValueAsync<string>(ApplicationSettingKey.DRAVEZAGlobalFileConfigServerPort, "10021");

            List<GlobalFileConfig>? globalFileConfigs = await this.globalFileConfigService.GetGlobalFileConfigListAsync("SETTINGS", "MAILBOXES");

            return globalFileConfigs?.Count > 0
                ? globalFileConfigs.Select(x => new DRAVEZAMailboxConnection(x.Key, x.Value, defaultServer, defaultUserName, defaultPassword, defaultPort)).ToList()
                : null;
        }
        
        /// <summary>
        /// Maps the three mailbox folder types to fixed remote names. Unknown and any other value
        /// give string.Empty.
        /// </summary>
        public string GetStandardFTPFileName(DRAVEZAMailboxFileType fileType)
        {
            return fileType switch
            {
                DRAVEZAMailboxFileType.ORDCNFM => "ORDCNFM_010",
                DRAVEZAMailboxFileType.POSLOAD => "POSLOAD_010",
                DRAVEZAMailboxFileType.RTL_INV => "RTL_INV_010",
                _ => string.Empty,
            };
        }
        
        /// <summary>
        /// The file type is taken from DRAVEZAMailboxFileIdentity, and the document is then parsed to
        /// fill in ProperFileName, FileDate and the padded MemberNumber. RTL_INV and Unknown fall to
        /// the failure branch. The value 25 is passed through to the loader unchanged.
        /// </summary>
        public async Task<Result<DRAVEZAMailboxFileIdentity>> GetMailboxFileIdentityAsync(DRAVEZAMailboxItem dravezaMailboxItem, Action<string> setSplashScreenState)
        {
            // The identity's file type is decided in its constructor, which receives this service.
            // The document is not opened until one of the cases below loads it.
            var dravezaMailboxFileIdentity =  new DRAVEZAMailboxFileIdentity(dravezaMailboxItem, this);

            switch (dravezaMailboxFileIdentity.DRAVEZAMailboxFileType)
            {
                case DRAVEZAMailboxFileType.POSLOAD:
                    // Loading the whole document here means identifying a POSLOAD file costs a
                    // full parse. ProcessMailboxFileAsync parses the same file again during its
                    // import step.
                    var loadResult = await DRAVEZA_POSLoad_010.LoadDocumentAsync(dravezaMailboxItem.LocalFileName, setSplashScreenState, 25);

                    if (!loadResult.IsSuccess)
                    {
                        return Result<DRAVEZAMailboxFileIdentity>.Failure(new Exception($"Unable to Load {dravezaMailboxItem.LocalFileName}"));
                    }

                    DRAVEZA_POSLoad_010 posLoad = loadResult.Value!;
                    dravezaMailboxFileIdentity.ProperFileName = posLoad.ProperFileName;
                    dravezaMailboxFileIdentity.FileDate = posLoad.FileDate;
                    // Padding here puts the identity's member number in the padded form used for
                    // member folder names and for DRAVEZAMailboxItems rows.
                    dravezaMailboxFileIdentity.MemberNumber = DRAVEZA.PaddedMemberNumber(posLoad.MemberNumber);

                    return Result<DRAVEZAMailboxFileIdentity>.Success(dravezaMailboxFileIdentity);

                case DRAVEZAMailboxFileType.ORDCNFM:
                    var ordCnfResult = await DRAVEZA_ORDCNFM_010.LoadDocumentAsync(dravezaMailboxItem.LocalFileName, setSplashScreenState, 25);

                    if (!ordCnfResult.IsSuccess)
                    {
                        return Result<DRAVEZAMailboxFileIdentity>.Failure(new Exception($"Unable to Load {dravezaMailboxItem.LocalFileName}"));
                    }

                    DRAVEZA_ORDCNFM_010 ordCnf = ordCnfResult.Value!;
                    dravezaMailboxFileIdentity.ProperFileName = ordCnf.ProperFileName;
                    dravezaMailboxFileIdentity.FileDate = ordCnf.FileDate;
                    dravezaMailboxFileIdentity.MemberNumber = DRAVEZA.PaddedMemberNumber(ordCnf.MemberNumber);

                    return Result<DRAVEZAMailboxFileIdentity>.Success(dravezaMailboxFileIdentity);

                default:
                    return Result<DRAVEZAMailboxFileIdentity>.Failure(new Exception($"Unable to Identify {dravezaMailboxItem.LocalFileName}"));
            }
        }

        /// <summary>
        /// Reports the host, mailbox, credentials and the encrypted account code setting (empty
        /// when unset) to the credential service. A synchronous exception from building or starting
        /// the report is logged as a warning and does not stop the listing or download that called
        /// it.
        /// </summary>
        private void ReportMailboxConnection(DRAVEZAMailboxConnection mailbox)
        {
            try
            {
                this.posCredentialService.ReportConnectionAsync(
                    PosCredentialDescriptor.ForTorlaTecMailbox(
                        mailbox.Host,
                        mailbox.MailboxName,
                        mailbox.UserName,
                        mailbox.Password,
                        this.applicationSettingsService.GetValue<string>(ApplicationSettingKey.DitbMailboxAccountCodeEncrypted, string.Empty)));
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Reporting DRAVEZA mailbox connection to cloud failed — non-critical");
            }
        }

        /// <summary>
        /// Wraps the message in a DRAVEZAMailboxFailureException carrying the kind, logs it with
        /// the mailbox name, host and port, and returns it as a failed result so the caller can
        /// return in one step.
        /// </summary>
        private Result<List<int>> FailDownload(DRAVEZAMailboxConnection mailbox, DRAVEZAMailboxFailureKind kind, string message, Exception? inner = null)
        {
            var failure = new DRAVEZAMailboxFailureException(kind, message, inner);
            this.logger.LogError(failure, $"DRAVEZA mailbox download failed [{kind}] for {mailbox.MailboxName} at {mailbox.Host}:{mailbox.Port} — {message}");
            return Result<List<int>>.Failure(failure);
        }

        /// <summary>
        /// Downloads the selected items from the mailbox's remote folder, '/' plus the user name,
        /// into TempFilePath. Each item is matched to a fresh listing by exact file name and file
        /// date, and a matched file that arrives is recorded on its item and saved at once.
        /// Failures come back as results, and thrown exceptions are logged and returned. On success
        /// the value holds the ids of the downloaded items.
        /// </summary>
        public async Task<Result<List<int>>> DownloadDRAVEZAMailboxItemsFromFTPMailboxAsync(DRAVEZAMailboxConnection mailbox, List<DRAVEZAMailboxItem> dravezaMailboxItemsToDownload, Action<string> setSplashScreenState)
        {
            setSplashScreenState?.Invoke("Getting Mailbox Data..");

            try
            {    
                // An empty selection fails before any credential report or connection is made, and
                // unlike the other failures it is not logged.
                if (dravezaMailboxItemsToDownload.Count == 0)
                    return Result<List<int>>.Failure(new DRAVEZAMailboxFailureException(DRAVEZAMailboxFailureKind.NothingSelected, "Nothing Selected for Download", null));

                List<int> DRAVEZAMailboxItemIdsDownloaded = [];

                this.logger.LogInformation("Processing Mailbox {mailbox} for user {userName}.", mailbox.MailboxName, mailbox.UserName);
                // The credential report is made before the FTP helper is created, so it happens
                // even if the connection later fails.
                this.ReportMailboxConnection(mailbox);

                using FTPHelperSync2 ftpHelper = this.fTPHelperSync2Factory(mailbox.Host, mailbox.UserName, mailbox.Password, FTPDirectionType.Download, mailbox.Port);

                if (ftpHelper.FTPListFilter != String.Empty)
                {
                    var filter = ftpHelper.FTPListFilter;

                }

                setSplashScreenState?.Invoke("Reading Mailbox Files");

                // The listing must succeed before any download, because the matching below
                // searches ftpHelper.DIBFTPFiles, which this call fills.
                var resultGetFileListSSL = await Task.Run(() => ftpHelper.GetFileListSSL("/" + mailbox.UserName));

                if (!resultGetFileListSSL)
                {
                    return FailDownload(mailbox, DRAVEZAMailboxFailureKind.Connection, $"Unable to connect to the mailbox at {mailbox.Host}:{mailbox.Port}.", ftpHelper.Exception);
                }

                List<string> filesNotInMailbox = new();
                List<string> filesNotTransferred = new();

                var remotePath = "/" + mailbox.UserName;
                foreach (DRAVEZAMailboxItem dravezaMailboxItem in dravezaMailboxItemsToDownload)
                {
                    // Both name and date must match. A file re-posted under the same name with a
                    // new date therefore counts as not in the mailbox for an item recorded with
                    // the old date.
                    DIBFTPFile? ftpFile = ftpHelper.DIBFTPFiles.FirstOrDefault(x => x.FileName == dravezaMailboxItem.FTPFileName && x.FileDate == dravezaMailboxItem.FTPFileDate);

                    if (ftpFile == null)
                    {
                        filesNotInMailbox.Add(dravezaMailboxItem.FTPFileName);
                        continue;
                    }

                    var remoteFile = ftpFile.FileName;

                    // The position shown is the item's first index in the selection plus one, so
                    // the third of five items shows [3 of 5].
                    setSplashScreenState?.Invoke($"Downloading File {remoteFile} [{dravezaMailboxItemsToDownload.IndexOf(dravezaMailboxItem) + 1} of {dravezaMailboxItemsToDownload.Count}]");

                    await Task.Delay(250);

                    var result = await Task.Run(() => ftpHelper.DownloadFile(
                        remotePath,
                        remoteFile, 
                        this.TempFilePath,
                        ftpFile.FileDate));

                    // A download counts only when the helper returns a non-empty path that exists
                    // on disk. Anything else is listed as not transferred.
                    if (!string.IsNullOrEmpty(result) && File.Exists(result))
                    {
                        dravezaMailboxItem.LocalFileName = result;
                        dravezaMailboxItem.FTPDownloadDate = DateTime.Now;
                        // The hash stored here is the key GetDRAVEZAMailboxItemFromLocalFileAsync
                        // looks up later, so local scans find this same row.
                        dravezaMailboxItem.LocalFileHash = FileHasher.ComputeFileHashByteArray(result);
                        dravezaMailboxItem.LocalFileSize = new FileInfo(result).Length;
                        // LocalFileDate takes the remote file date, not the time of download; that
                        // time is kept in FTPDownloadDate.
                        dravezaMailboxItem.LocalFileDate = ftpFile.FileDate;

                        // Each item is saved inside the loop, so items already downloaded keep
                        // their saved state even when the method ends with one of the failures
                        // below.
                        await this.databaseService.UpdateAsync(dravezaMailboxItem);
                        DRAVEZAMailboxItemIdsDownloaded.Add(dravezaMailboxItem.DRAVEZAMailboxItemId);

                    }
                    else
                    {
                        filesNotTransferred.Add(remoteFile);
                    }
                }

                // Transfer failures are reported ahead of missing files. When both happen, only
                // the transfer failure is returned and the missing names go unreported.
                if (filesNotTransferred.Count > 0)
                {
                    return FailDownload(mailbox, DRAVEZAMailboxFailureKind.TransferIncomplete, "The download did not finish for: " + string.Join(", ", filesNotTransferred) + ".", ftpHelper.Exception);
                }

                if (filesNotInMailbox.Count > 0)
                {
                    return FailDownload(mailbox, DRAVEZAMailboxFailureKind.FileNotInMailbox, "The mailbox no longer contains: " + string.Join(", ", filesNotInMailbox) + ". The file may have already been retrieved, or it expired. Click Refresh to reload the mailbox listing.");
                }

                // Reached only when every selected item was found and downloaded.
                return Result<List<int>>.Success(DRAVEZAMailboxItemIdsDownloaded);

            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                return Result<List<int>>.Failure(ex);
            }
        }

        /// <summary>
        /// Scans DownloadTemp for each mailbox folder type and adds the items it finds with
        /// FromDownloadTemp set. It is called only when a debugger is attached.
        /// </summary>
        private async Task AddDRAVEZAMailboxItemsFromDownloadTempFilesAsync(List<DRAVEZAMailboxItemViewModel> dravezaMailboxItems, Action<string> setSplashScreenState)
        {
            var dravezaMailboxItemFileTypeList = MailboxFolderFileTypes;

            string mailboxFolderPath = Path.Combine(this.TempFilePath);
            Directory.CreateDirectory(mailboxFolderPath);

            foreach (var dravezaMailboxItemType in dravezaMailboxItemFileTypeList)
            {
                await this.AddDRAVEZAMailboxItemsFromFolder(dravezaMailboxItems, dravezaMailboxItemType, mailboxFolderPath, true);
            }
        }
        /// <summary>
        /// Files are moved from the type-named folders under the mailbox root into member/type
        /// folders, taking the member number from the second underscore-separated part of the name.
        /// A move happens only when the third part parses as yyyyMMdd-HHmmss, on the 24-hour
        /// clock. The source folder is then deleted only when no files remain in it, so files
        /// that were not moved stay where they were.
        /// </summary>
        private void MigrateOldMailboxFiles()
        {
            var dravezaMailboxItemFileTypeList = MailboxFolderFileTypes;

            foreach (var dravezaMailboxItemType in dravezaMailboxItemFileTypeList)
            {
                string dravezaMailboxItemTypeFolderPath = Path.Combine(this.MailboxFilePath, dravezaMailboxItemType.ToString());
                if (Directory.Exists(dravezaMailboxItemTypeFolderPath))
                {
                    var dravezaMailboxItemTypeFilter = dravezaMailboxItemType.ToString() + "*.*";
                    var fileList = Directory.GetFiles(dravezaMailboxItemTypeFolderPath, dravezaMailboxItemTypeFilter);
                    foreach (var filename in fileList) {

                        try
                        {
                            var hash = FileHasher.ComputeFileHashByteArray(filename);
                            var localFilename = Path.GetFileName(filename);
                            // A name split on '_' into fewer than three parts is left where it is.
                            // If the timestamp is the last part, its file extension stays attached
                            // and the exact parse below fails, so that file is not moved either.
                            var parts = localFilename.Split('_');

                            if(parts.Length > 2 )
                            {
                                var memberNumber = parts[1].Trim();
                                // The member folder uses the padded number, the same form
                                // GetDRAVEZAMailboxItemsFromLocalFoldersAsync scans right after
                                // this migration.
                                var memberNumberPath = Path.Combine(this.MailboxFilePath, DRAVEZA.PaddedMemberNumber(memberNumber));

                                DateTime myDate;
                                if(DateTime.TryParseExact(parts[2].Trim(), "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out myDate))
                                {
                                    var destination = Path.Combine(memberNumberPath, dravezaMailboxItemType.ToString());
                                    Directory.CreateDirectory(destination);

                                    var fileDestination = Path.Combine(destination, localFilename);

                                    // File.Move throws if the destination file already exists. The
                                    // catch below logs that, and the file stays in the old folder,
                                    // which keeps that folder from being deleted.
                                    File.Move(filename,fileDestination);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, ex.Message);
                        }
                    }

                    // SearchOption.AllDirectories makes files in nested folders count as well,
                    // while empty subfolders alone do not keep the folder.
                    if (!Directory.EnumerateFiles(dravezaMailboxItemTypeFolderPath, "*", SearchOption.AllDirectories).Any())
                        DirectoryHelper.DeleteAllFilesAndFolders(dravezaMailboxItemTypeFolderPath, true);
                }
            }
        }
        /// <summary>
        /// Builds the list of local mailbox items in three stages. It migrates old-layout files,
        /// ensures the items table exists, and then scans each connection's member folder by file
        /// type, adding one view model per distinct file. Any exception is logged and yields an
        /// empty list, discarding the items gathered so far.
        /// </summary>
        public async Task<List<DRAVEZAMailboxItemViewModel>> GetDRAVEZAMailboxItemsFromLocalFoldersAsync(List<DRAVEZAMailboxConnection> dravezaMailboxConnections, Action<string> setSplashScreenState)
        {
            try
            {
                // Runs first so that files still in the old type-only folders land in member
                // folders before those folders are scanned.
                MigrateOldMailboxFiles();

                // Make sure the table exists to start the Processing
                this.databaseService.Execute(MeltaNex.Create_DRAVEZAMailBox_Files());

                List<DRAVEZAMailboxItemViewModel> dravezaMailboxItems = new();

                if (dravezaMailboxConnections != null)
                {
                    foreach(var dravezaMailboxConnection in dravezaMailboxConnections)
                    {
                        // A member folder named without leading zeros is merged into the padded
                        // folder, so files under both naming forms end up in one place before
                        // scanning.
                        string memberNumberOldNoPaddingPath = Path.Combine(this.MailboxFilePath, dravezaMailboxConnection.MemberNumber.TrimStart('0'));
                        string memberNumberPath = Path.Combine(this.MailboxFilePath, DRAVEZA.PaddedMemberNumber(dravezaMailboxConnection.MemberNumber));

                        if(Directory.Exists(memberNumberOldNoPaddingPath))
                        {
                            DirectoryHelper.MoveFolderToFolder(memberNumberOldNoPaddingPath, memberNumberPath, true);
                        }

                        var dravezaMailboxItemFileTypeList = MailboxFolderFileTypes;

                        foreach (var dravezaMailboxItemType in dravezaMailboxItemFileTypeList)
                        {

                            string dravezaMailboxItemTypeFolderPath = Path.Combine(memberNumberPath, dravezaMailboxItemType.ToString());
                            // Creates the type folder when it is missing, so Directory.GetFiles
                            // does not throw for a new member.
                            Directory.CreateDirectory(dravezaMailboxItemTypeFolderPath);

                            await AddDRAVEZAMailboxItemsFromFolder(dravezaMailboxItems, dravezaMailboxItemType, dravezaMailboxItemTypeFolderPath, false, setSplashScreenState);
                        }
                    }
                }

                // Temp downloads are scanned after the member folders, so the duplicate check
                // keeps the member-folder copy and drops an identical temp copy.
                if (Debugger.IsAttached)
                {
                    await this.AddDRAVEZAMailboxItemsFromDownloadTempFilesAsync(dravezaMailboxItems, setSplashScreenState);
                }

                return dravezaMailboxItems;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }

            return [];
        }

        /// <summary>
        /// Adds a view model for each file in the folder whose name starts with the type name and
        /// that can be read into a DRAVEZAMailboxItem. Files that fail to read are skipped without
        /// any message here.
        /// </summary>
        private async Task AddDRAVEZAMailboxItemsFromFolder(List<DRAVEZAMailboxItemViewModel> dravezaMailboxItemViewModelList, DRAVEZAMailboxFileType fileType, string folder, bool fromDownloadTemp = false, Action<string>? setSplashScreenState = null)
        {
            // For POSLOAD the pattern is POSLOAD*.*, so only files beginning with the type name
            // are picked up and other files in the folder are ignored.
            var dravezaMailboxItemListFilter = fileType.ToString() + "*.*";
            var dravezaMailboxItemList = Directory.GetFiles(folder, dravezaMailboxItemListFilter);

            if(dravezaMailboxItemList.Length > 0)
            {
                foreach(var dravezaMailboxItemFile in dravezaMailboxItemList)
                {
                    // This call also inserts or refreshes the item's database row, so scanning a
                    // folder records every matching file as a side effect.
                    var dravezaMailboxItemResult = await this.GetDRAVEZAMailboxItemFromLocalFileAsync(dravezaMailboxItemFile, setSplashScreenState ?? (_ => { }));

                    if (dravezaMailboxItemResult.IsSuccess)
                    {
                        DRAVEZAMailboxItem dravezaMailboxItem = dravezaMailboxItemResult.Value!;

                        // Each item gets its own view model from the DI container, initialised as
                        // a Local item.
                        var dravezaMailboxItemVM = DI.Get<DRAVEZAMailboxItemViewModel>();
                        dravezaMailboxItemVM.Initialize(dravezaMailboxItem, DRAVEZAMailboxItemType.Local);
                        dravezaMailboxItemVM.FromDownloadTemp = fromDownloadTemp;

                        // && binds tighter than ||. A file is skipped when an existing entry has
                        // the same padded member number and the same local path, or when both have
                        // the same non-null hash whatever their member or path. For example, an
                        // identical copy in DownloadTemp is dropped when the member-folder copy
                        // was added first.
                        if (!dravezaMailboxItemViewModelList.Any(x => DRAVEZA.PaddedMemberNumber(x.MemberNumber) == DRAVEZA.PaddedMemberNumber(dravezaMailboxItem.MemberNumber) && x.LocalFileName == dravezaMailboxItem.LocalFileName || (x.LocalFileHash != null && x.LocalFileHash == dravezaMailboxItem.LocalFileHash)))
                            dravezaMailboxItemViewModelList.Add(dravezaMailboxItemVM);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the DRAVEZAMailboxItems row for the file's content hash, inserting one when none
        /// exists. An existing row gets its path, creation time and size refreshed, so a moved file
        /// keeps its row.
        /// </summary>
        public async Task<Result<DRAVEZAMailboxItem>> GetDRAVEZAMailboxItemFromLocalFileAsync(string localFile, Action<string> setSplashScreenState)
        {
            try
            {
                if (!File.Exists(localFile)) return Result<DRAVEZAMailboxItem>.Failure(new Exception("File not found"));

                var hash = FileHasher.ComputeFileHashByteArray(localFile);

                // A null hash is reported as not found, the same as a missing file.
                if (hash == null) return Result<DRAVEZAMailboxItem>.Failure(new Exception("File not found"));

                string query = "SELECT * FROM DRAVEZAMailboxItems WHERE LocalFileHash = @LocalFileHash;";
                // The lookup is by content only, so two files with identical bytes share one row,
                // and the path scanned last overwrites LocalFileName.
                var dravezaMailboxItem = await this.databaseService.QueryFirstOrDefaultAsync<DRAVEZAMailboxItem>(query, new { LocalFileHash = hash });

                if (dravezaMailboxItem == null)
                {
                    // Identification is attempted only for a new row. If it fails, the failure is
                    // not returned: the row is still inserted, with the member number derived from
                    // an empty string, as happens for an RTL_INV file.
                    var dravezaMailboxFileResult = await this.GetMailboxFileIdentityAsync(new DRAVEZAMailboxItem() { LocalFileName = localFile }, setSplashScreenState);

                    dravezaMailboxItem = new DRAVEZAMailboxItem
                    {
                        LocalFileHash = hash,
                        MemberNumber = DRAVEZA.PaddedMemberNumber(dravezaMailboxFileResult.Value?.MemberNumber ?? string.Empty),
                        LocalFileName = localFile,
                        LocalFileDate = File.GetCreationTime(localFile),
                        LocalFileSize = new FileInfo(localFile).Length
                    };

                    await this.databaseService.InsertAsync(dravezaMailboxItem);
                }
                else
                {
                    dravezaMailboxItem.LocalFileName = localFile;
                    dravezaMailboxItem.LocalFileDate = File.GetCreationTime(localFile);
                    dravezaMailboxItem.LocalFileSize = new FileInfo(localFile).Length;

                    await databaseService.UpdateAsync(dravezaMailboxItem);
                }

                return Result<DRAVEZAMailboxItem>.Success(dravezaMailboxItem);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                return Result<DRAVEZAMailboxItem>.Failure(ex);
            }
        }

        /// <summary>
        /// Finds the DRAVEZAMailboxItems row for a listed remote file by member number, mailbox,
        /// name, date and size, and creates one stamped with FTPDiscoverDate when none matches. A
        /// found row is returned as it is, without any update. Errors are logged and returned as
        /// failures.
        /// </summary>
        public async Task<Result<DRAVEZAMailboxItem>> GetDRAVEZAMailboxItemFromDIBFTPFileAsync(DRAVEZAMailboxConnection dravezaMailboxConnectionSelected, DIBFTPFile dravezaFtpFile, Action<string> setSplashScreenState)
        {
            try
            {
                setSplashScreenState?.Invoke("Finding Mailbox Item...");

                await Task.Delay(50);

                // All five columns must match, so a remote file with the same name but a new date
                // or size gets a new row instead of reusing the old one.
                string query = "SELECT * FROM DRAVEZAMailboxItems WHERE MemberNumber = @MemberNumber AND MailboxName = @MailboxName AND FTPFileName = @FTPFileName AND FTPFileDate = @FTPFileDate AND FTPFileSize = @FTPFileSize;";
                var dravezaMailboxItem = await this.databaseService.QueryFirstOrDefaultAsync<DRAVEZAMailboxItem>(query, new { MemberNumber = DRAVEZA.PaddedMemberNumber(dravezaMailboxConnectionSelected.MemberNumber), MailboxName = dravezaMailboxConnectionSelected.MailboxName, FTPFileName = dravezaFtpFile.FileName, FTPFileDate = dravezaFtpFile.FileDate, FTPFileSize = dravezaFtpFile.Size });

                if (dravezaMailboxItem == null)
                {
                    dravezaMailboxItem = new DRAVEZAMailboxItem
                    {
                        FTPFileName = dravezaFtpFile.FileName,
                        FTPFileDate = dravezaFtpFile.FileDate,
                        FTPDiscoverDate = DateTime.Now,
                        FTPFileSize = dravezaFtpFile.Size,
                        MemberNumber = DRAVEZA.PaddedMemberNumber(dravezaMailboxConnectionSelected.MemberNumber),
                        MailboxName = dravezaMailboxConnectionSelected.MailboxName,
                    };

                    await databaseService.InsertAsync(dravezaMailboxItem);
                }

                return Result<DRAVEZAMailboxItem>.Success(dravezaMailboxItem);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                return Result<DRAVEZAMailboxItem>.Failure(ex);
            }
        }

        /// <summary>
        /// Lists the files in the mailbox's remote folder, '/' plus the user name, and returns the
        /// helper's DIBFTPFiles. Unlike the download method, this passes the splash callback to the
        /// helper. A failed listing becomes a Connection failure carrying the helper's exception,
        /// and thrown exceptions are logged and returned.
        /// </summary>
        public async Task<Result<List<DIBFTPFile>>> GetFilesFromMailboxAsync(DRAVEZAMailboxConnection mailbox, Action<string> setSplashScreenState)
        {
            setSplashScreenState?.Invoke("Getting Mailbox Data..");

            try
            {
                this.logger.LogInformation("Processing Mailbox {mailbox} for user {userName}.", mailbox.MailboxName, mailbox.UserName);
                this.ReportMailboxConnection(mailbox);

                using FTPHelperSync2 ftpHelper = this.fTPHelperSync2Factory(mailbox.Host, mailbox.UserName, mailbox.Password, FTPDirectionType.Download, mailbox.Port, setSplashScreenState);

                if (ftpHelper.FTPListFilter != String.Empty)
                {
                    var filter = ftpHelper.FTPListFilter;

                }

                setSplashScreenState?.Invoke("Reading Mailbox Files");

                if( await Task.Run(() => ftpHelper.GetFileListSSL("/" + mailbox.UserName)))
                {
                    return Result<List<DIBFTPFile>>.Success(ftpHelper.DIBFTPFiles);
                }
                else
                {
                    var failure = new DRAVEZAMailboxFailureException(DRAVEZAMailboxFailureKind.Connection, $"Unable to connect to the mailbox at {mailbox.Host}:{mailbox.Port}.", ftpHelper.Exception);
                    this.logger.LogError(failure, $"DRAVEZA mailbox listing failed for {mailbox.MailboxName} at {mailbox.Host}:{mailbox.Port}");
                    return Result<List<DIBFTPFile>>.Failure(failure);
                }
                
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                return Result<List<DIBFTPFile>>.Failure(ex);
            }
        }

        /// <summary>
        /// Maps a POS store number to a MAILBOXES value in two steps. It first finds the
        /// STOREMATCHUP entry whose value equals the store number and takes that entry's key as the
        /// member number. It then returns the first MAILBOXES value that contains the padded member
        /// number. When a step finds nothing, it builds a placeholder string instead.
        /// </summary>
        public async Task<string> MailboxDataFromPOSStoreAsync(string posStoreNumber)
        {
            List<GlobalFileConfig>? posStoreNumberConfigList =  await this.globalFileConfigService.GetGlobalFileConfigListAsync("SETTINGS", "STOREMATCHUP");

            if (posStoreNumberConfigList != null)
            {
                // Equals here is ordinal and case-sensitive, and when several entries share the
                // store number the first one wins.
                var posStoreNumberConfig = posStoreNumberConfigList.Where(x => x.Value.Equals(posStoreNumber)).FirstOrDefault();

                if (posStoreNumberConfig != null)
                {
                    var memberNumber = DRAVEZA.PaddedMemberNumber(posStoreNumberConfig.Key);

                    List<GlobalFileConfig>? memberMailboxConfigList = await this.globalFileConfigService.GetGlobalFileConfigListAsync("SETTINGS", "MAILBOXES");

                    if (memberMailboxConfigList != null)
                    {
                        // Contains is a substring test on the whole value, so the first MAILBOXES
                        // value holding the padded number anywhere in it is returned.
                        var memberMailboxConfig = memberMailboxConfigList.Where(x => x.Value.Contains(DRAVEZA.PaddedMemberNumber(memberNumber))).FirstOrDefault();

                        if (memberMailboxConfig != null)
                        {
                            return memberMailboxConfig.Value;
                        }
                    }

                    // Fallback when the member number is known but has no mailbox entry: 'MM',
                    // then the padded member number, then '|nothing'.
                    return "MM" + DRAVEZA.PaddedMemberNumber(memberNumber) + "|nothing";
                }
            }

            // Fallback when no match-up exists: the POS store number itself is padded as if it
            // were a member number.
            return "MM" + DRAVEZA.PaddedMemberNumber(posStoreNumber) + "|nothing";
        }

        /// <summary>
        /// Returns the result of the helper's SSL test directly. The prepared result, with Value
        /// false and the exception attached, is returned only when creating the helper or running
        /// the test throws.
        /// </summary>
        public async Task<Result<bool>> ValidateMailboxConnectionAsync(string mailBoxName, string mailBoxPassword, string URL, string port, Action<string> SetSplashScreenState, Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress)
        {
            Result<bool> result = new Result<bool>() { Value = false };

            try
            {
                await Task.Delay(0);

                using FTPHelperSync2 ftpHelper = this.fTPHelperSync2Factory(URL, mailBoxName, mailBoxPassword, FTPDirectionType.Download, port, SetSplashScreenState, SetSplashScreenProgress);

                return ftpHelper.TestFTPSSL();
            }
            catch (Exception ex)
            {
                result.AddException(ex);
            }
            return result;
        }

        /// <summary>
        /// Does no work: it logs that it was skipped and completes at once, leaving both callbacks
        /// unused.
        /// </summary>
        public Task UpdateTorlaTecCostsAsync(Action<string>? SetSplashScreenState = null, Action<SetSplashScreenProgressEventArgs>? SetSplashScreenProgress = null)
        {
            logger.LogInformation($"UpdateTorlaTecCostsAsync skipped — cost data is provided by locally-synced DRAVEZACatalogRecords.");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks only at the file name part and tests for ORDCNFM, then POSLOAD, then RTL_INV,
        /// ignoring case, so the first hit wins. For example, 'orders_posload_x.txt' gives POSLOAD,
        /// a name holding both ORDCNFM and POSLOAD gives ORDCNFM, and a name with none of them
        /// gives Unknown.
        /// </summary>
        public DRAVEZAMailboxFileType GetDRAVEZAMailboxFileType(string fileName)
        {
            string file = Path.GetFileName(fileName);
            if (file.Contains("ORDCNFM", StringComparison.OrdinalIgnoreCase)) return DRAVEZAMailboxFileType.ORDCNFM;
            if (file.Contains("POSLOAD", StringComparison.OrdinalIgnoreCase)) return DRAVEZAMailboxFileType.POSLOAD;
            if (file.Contains("RTL_INV", StringComparison.OrdinalIgnoreCase)) return DRAVEZAMailboxFileType.RTL_INV;
            return DRAVEZAMailboxFileType.Unknown;
        }

        /// <summary>
        /// Runs the full pipeline for one downloaded file. It identifies the file, loads it into
        /// its staging table, stamps the DATA/DATES setting, shows progress and then updates
        /// mainTable from the staging data. A failing step returns at once with its first exception
        /// or a generic one, so each step runs only after the earlier ones succeed.
        /// </summary>
        public async Task<Result<ProcessMailboxFileResult>> ProcessMailboxFileAsync(DRAVEZAMailboxItem dravezaMailboxItem, Action<string> setSplashScreenState)
        {
            if (!File.Exists(dravezaMailboxItem.LocalFileName)) 
            {
                return Result<ProcessMailboxFileResult>.Failure(new FileNotFoundException("File Not Found", dravezaMailboxItem.LocalFileName));
            }

            // The identity step parses the document once to check that it can be read; the import
            // below parses it again.
            var descriptorResult = await this.GetMailboxFileIdentityAsync(dravezaMailboxItem, setSplashScreenState);

            if (!descriptorResult.IsSuccess)
            {
                return Result<ProcessMailboxFileResult>.Failure(descriptorResult.Exceptions?.FirstOrDefault() ?? new Exception($"Error Loading File {dravezaMailboxItem.LocalFileName}"));
            }

            var fileDescriptor = descriptorResult.Value!;
            var processResult = new ProcessMailboxFileResult(fileDescriptor);

            setSplashScreenState?.Invoke($"Processing File {Path.GetFileName(dravezaMailboxItem.LocalFileName)}");

            var importResult = await this.ImportDRAVEZAMailboxFileToSQLFromFileAsync(dravezaMailboxItem.LocalFileName, setSplashScreenState ?? (_ => { }));

            if (!importResult.IsSuccess)
            {
                return Result<ProcessMailboxFileResult>.Failure(importResult.Exceptions?.FirstOrDefault() ?? new Exception($"Error Loading File {dravezaMailboxItem.LocalFileName}"));
            }

            var dravezaMailboxFileImportResult = importResult.Value!;

            // Reached only after a successful import, and only ORDCNFM and POSLOAD files can
            // succeed there, so the key written is one of those two. The date is stamped before
            // the main-table update, so it is written even if that update then fails.
            await this.UpdateGlobalFileConfig(dravezaMailboxFileImportResult.DRAVEZAMailboxFileType);

            processResult.RecordsImported = dravezaMailboxFileImportResult.DRAVEZAMailboxFileLoadResult.RecordsImported;

            // Holds the pipeline for about three and a half seconds while the two progress
            // messages are shown.
            await this.UpdateSplashScreen(setSplashScreenState ?? (_ => { }), dravezaMailboxItem.LocalFileName, processResult.RecordsImported);

            var updateResult = await this.UpdateMainTableFromImportResultAsync(dravezaMailboxFileImportResult, setSplashScreenState ?? (_ => { }));

            if (!updateResult.IsSuccess)
            {
                return Result<ProcessMailboxFileResult>.Failure(updateResult.Exceptions?.FirstOrDefault() ?? new Exception($"Error Updating Main Table from {dravezaMailboxItem.LocalFileName}"));
            }

            // Set on the passed item only after the main-table update succeeds. This method does
            // not save it, so persisting the date is left to the caller.
            dravezaMailboxItem.MMProcessDate = DateTime.Now;
            processResult.DRAVEZAMailboxUpdateMainTableFromImportResult = updateResult.Value;

            return Result<ProcessMailboxFileResult>.Success(processResult);
        }

        private async Task UpdateGlobalFileConfig(DRAVEZAMailboxFileType fileType)
        {
            // Any type other than ORDCNFM writes the POSLOAD key. The value is DateTime.Now
            // formatted with the current culture.
            string configKey = fileType == DRAVEZAMailboxFileType.ORDCNFM ? "ORDCNFM" : "POSLOAD";
            await this.globalFileConfigService.SetValueAsync("DATA", "DATES", configKey, DateTime.Now.ToString());
        }

        private async Task UpdateSplashScreen(Action<string> setSplashScreenState, string fileName, int recordsImported)
        {
            setSplashScreenState?.Invoke($"File {fileName} Loaded Successfully");
            await Task.Delay(1000);
            setSplashScreenState?.Invoke($"Loaded {recordsImported} Items");
            await Task.Delay(2500);
        }

        private async Task<Result<DRAVEZAMailboxUpdateMainTableFromImportResult>> UpdateMainTableFromImportResultAsync(DRAVEZAMailboxFileImportResult importResult, Action<string> setSplashScreenState)
        {
            setSplashScreenState?.Invoke("Updating AlveTro Data...");

            // Dispatches on the import's file type. RTL_INV and Unknown fail with "Unknown File
            // Type".
            return importResult.DRAVEZAMailboxFileType switch
            {
                DRAVEZAMailboxFileType.POSLOAD => await this.UpdateMainTableFromPOSLoadImportResultAsync(importResult, setSplashScreenState ?? (_ => { })),
                DRAVEZAMailboxFileType.ORDCNFM => await this.UpdateMainTableFromORDCNFMImportResultAsync(importResult, setSplashScreenState ?? (_ => { })),
                _ => Result<DRAVEZAMailboxUpdateMainTableFromImportResult>.Failure(new Exception("Unknown File Type")),
            };
        }

        /// <summary>
        /// For each imported order, inserts the order's SKUs that are missing from mainTable by
        /// copying them from MMVendorData, then rewrites the monthly shipped history of the order's
        /// SKUs. It reads DRAVEZAMailBox_ORDCNFM_Detail, which the ORDCNFM import has just merged
        /// into.
        /// </summary>
        private async Task<Result<DRAVEZAMailboxUpdateMainTableFromImportResult>> UpdateMainTableFromORDCNFMImportResultAsync(DRAVEZAMailboxFileImportResult importResult, Action<string> setSplashScreenState)
        {
            int successcount = 0;

            DRAVEZAMailboxUpdateMainTableFromImportResult processingResult = new();

            // Also treat an item as already loaded if it is currently linked to a ObriTo catalog
            // entry — e.g. it is still under its old DRAVEZA item number after a TVDravezaSkuXref transition.
            // Otherwise ORDCNFM files covering pre-transition orders would re-insert the retired
            // DRAVEZA-numbered row as a duplicate of the ObriTo one.
            var alsoUnderObriToNumber = string.Empty;
            // The extra NOT EXISTS clause is added only when the ObriTo transition setting is
            // on and the cross-reference table exists. Without that check, the query would
            // reference a missing table and fail on databases that do not have it.
            if (applicationSettingsService.IsObriToTransitioned()
                && await this.databaseService.TableExistsAsync("TVDravezaSkuXref"))
            {
                alsoUnderObriToNumber = @"
	  AND NOT EXISTS (SELECT 1 FROM dbo.TVDravezaSkuXref x INNER JOIN [mainTable] mt ON mt.SKU IN (x.TVItemNum, 'X' + x.TVItemNum)
	                  WHERE x.DravezaSkuNum = oc.ItemNumber AND x.DeleteDate IS NULL)";
            }

            foreach (DIBORDCNFMOrderProcessingResult order in importResult.OrdersProcessed)
            {
                try {
                    DRAVEZAOrderUpdateResult orderUpdate = new DRAVEZAOrderUpdateResult(order.OrderID);

                    // One-based position for progress; the second order of three shows "Order 2 of
                    // 3".
                    var orderNumber = importResult.OrdersProcessed.IndexOf(order) + 1;
                    setSplashScreenState?.Invoke($"Updating from ORDCNFM Order {orderNumber} of {importResult.OrdersProcessed.Count}");

                    // The insert copies MMVendorData rows for item numbers on this order that have
                    // no mainTable row with the same SKU under any store number. Cost is written
                    // into Cost, StoreCost and Cost2. StoreNumber comes from the @StoreNumber
                    // parameter, which is the file's member number with leading zeros removed.
                    string createSQL = @"INSERT INTO [mainTable]  
(
       [StoreNumber]
      ,[SKU]
      ,[Description]
      ,[Retail]
      ,[Level1]
      ,[Level2]
      ,[Level3]
      ,[Level4]
      ,[Level5]
      ,[VendorNumber]
      ,[VendorName]
      ,[Dept]
      ,[Class]
      ,[ProductGroup]
      ,[DOM]
      ,[RDOM]
      ,[Cost]
      ,[StoreCost]
      ,[Cost2]
      ,[PrivateLabel]
      ,[PricingStrategy]
      ,[VelocityCode]
      ,[MfgNumber]
      ,[DRAVEZA_Classic3Cost]
      ,[DRAVEZA_Vision1Cost]
      ,[DRAVEZA_PAR1Cost]
      ,[DRAVEZA_SuggestedRetail]
      ,[DRAVEZA_SuggClassicMargin]
      ,[DRAVEZA_SuggVisionMargin]
      ,[DRAVEZA_SuggPARMargin]
      ,[DRAVEZA_SubstituteItem]
      ,[DRAVEZA_SubstituteItem2]
      ,[DRAVEZA_StatusCode]
      ,[DRAVEZA_Taxonomy1]
      ,[DRAVEZA_Taxonomy2]
      ,[DRAVEZA_Taxonomy3]
      ,[DRAVEZA_Taxonomy4]
      ,[DRAVEZA_Taxonomy1Desc]
      ,[DRAVEZA_Taxonomy2Desc]
      ,[DRAVEZA_Taxonomy3Desc]
      ,[DRAVEZA_Taxonomy4Desc]
      ,[Discontinued]
      ,[DiscontinuedDate]
      ,[CreateDate]
      ,[LastUpdate]
      ,[LastPriceChange]
)
SELECT 
	  @StoreNumber as 'StoreNumber' 
      ,[SKU]
      ,[Description]
      ,[Retail]
      ,[Level1]
      ,[Level2]
      ,[Level3]
      ,[Level4]
      ,[Level5]
      ,[VendorNumber]
      ,[VendorName]
      ,[Dept]
      ,[Class]
      ,[ProductGroup]
      ,[DOM]
      ,[RDOM]
      ,[Cost]
      ,[Cost]
      ,[Cost]
      ,[PrivateLabel]
      ,[PricingStrategy]
      ,[VelocityCode]
      ,[MfgNumber]
      ,[DRAVEZA_Classic3Cost]
      ,[DRAVEZA_Vision1Cost]
      ,[DRAVEZA_PAR1Cost]
      ,[DRAVEZA_SuggestedRetail]
      ,[DRAVEZA_SuggClassicMargin]
      ,[DRAVEZA_SuggVisionMargin]
      ,[DRAVEZA_SuggPARMargin]
      ,[DRAVEZA_SubstituteItem]
      ,[DRAVEZA_SubstituteItem2]
      ,[DRAVEZA_StatusCode]
      ,[DRAVEZA_Taxonomy1]
      ,[DRAVEZA_Taxonomy2]
      ,[DRAVEZA_Taxonomy3]
      ,[DRAVEZA_Taxonomy4]
      ,[DRAVEZA_Taxonomy1Desc]
      ,[DRAVEZA_Taxonomy2Desc]
      ,[DRAVEZA_Taxonomy3Desc]
      ,[DRAVEZA_Taxonomy4Desc]
      ,[Discontinued]
      ,[DiscontinuedDate]
      ,[CreateDate]
      ,[LastUpdate]
      ,[LastPriceChange]
FROM MMVendorData v
INNER JOIN (
	SELECT DISTINCT oc.ItemNumber
	FROM DRAVEZAMailBox_ORDCNFM_Detail oc
	LEFT OUTER JOIN [mainTable] m on m.SKU = oc.ItemNumber
	WHERE oc.OrderID = @OrderID AND m.SKU IS NULL" + alsoUnderObriToNumber + @"
	) missing on missing.ItemNumber = v.SKU;";

                    // The StoreNumber passed here has its leading zeros removed, the same form the
                    // history update below derives in SQL, so rows inserted here match its join.
                    var createSQLResult = await databaseService.ExecuteAsync(createSQL, new { StoreNumber = DRAVEZA.PaddedMemberNumber(importResult.DRAVEZAMailboxFileLoadResult.MemberNumber).TrimStart('0'), OrderID = order.OrderID });

                    // RecordsAdded is the row count that ExecuteAsync reports for the insert.
                    orderUpdate.RecordsAdded = createSQLResult;
                    var message = $"Added {createSQLResult} New Skus From ORDCNFM";

                    setSplashScreenState?.Invoke(message);
                    logger.LogInformation(message);

                    await Task.Delay(1000);

                    // The history CTE buckets QuantityShipped by calendar month relative to
                    // GETDATE(). H0 is the current month, H1 the previous month, and so on through
                    // H12. It matches on both month and year, so if today is in March 2025, H1
                    // covers February 2025 and H12 covers March 2024. Rows of every order are
                    // summed for the item numbers on this OrderID, so History0 to History12 hold
                    // the full shipped quantities of those SKUs. Last12 sums H1 through H12 and excludes
                    // the current month. StoreNumber is the member number with leading zeros
                    // removed by PATINDEX, and the '.' guard makes an all-zero value yield an
                    // empty string. That number is compared with mainTable.StoreNumber.
                    string updateSQL = @"WITH ShippedHistory AS (
    SELECT
		SUBSTRING(MemberNumber, PATINDEX('%[^0]%', MemberNumber+'.'),
        LEN(MemberNumber)) AS StoreNumber,
        ItemNumber as SKU,
        SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(GETDATE()) AND YEAR(ARInvoiceDate) = YEAR(GETDATE()) THEN QuantityShipped ELSE 0 END) AS H0,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -1, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -1, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H1,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -2, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -2, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H2,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -3, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -3, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H3,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -4, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -4, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H4,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -5, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -5, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H5,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -6, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -6, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H6,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -7, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -7, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H7,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -8, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -8, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H8,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -9, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -9, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H9,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -10, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -10, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H10,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -11, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -11, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H11,
		SUM(CASE WHEN MONTH(ARInvoiceDate) = MONTH(DATEADD(MONTH, -12, GETDATE())) AND YEAR(ARInvoiceDate) = YEAR(DATEADD(MONTH, -12, GETDATE())) THEN QuantityShipped ELSE 0 END) AS H12
    FROM
        [dbo].[DRAVEZAMailBox_ORDCNFM_Detail]
    WHERE
        ItemNumber IN (SELECT ItemNumber FROM [dbo].[DRAVEZAMailBox_ORDCNFM_Detail] WHERE OrderID = @OrderID)
    GROUP BY
        SUBSTRING(MemberNumber, PATINDEX('%[^0]%', MemberNumber+'.'), LEN(MemberNumber)), ItemNumber
)
UPDATE mt
SET
    mt.History0 = sh.H0,
    mt.History1 = sh.H1,
    mt.History2 = sh.H2,
    mt.History3 = sh.H3,
    mt.History4 = sh.H4,
    mt.History5 = sh.H5,
    mt.History6 = sh.H6,
    mt.History7 = sh.H7,
    mt.History8 = sh.H8,
    mt.History9 = sh.H9,
    mt.History10 = sh.H10,
    mt.History11 = sh.H11,
    mt.History12 = sh.H12,
    mt.Last12 = (sh.H1 + sh.H2 + sh.H3 + sh.H4 + sh.H5 + sh.H6 + sh.H7 + sh.H8 + sh.H9 + sh.H10 + sh.H11 + sh.H12)
FROM [mainTable] mt
JOIN ShippedHistory sh ON mt.StoreNumber = sh.StoreNumber AND mt.SKU = sh.SKU;";

                    // Runs after the insert, so SKUs added just above receive history in the same
                    // pass.
                    var historyUpdateCount = await databaseService.ExecuteAsync(updateSQL, new { OrderID = order.OrderID });

                    // The message and its one-second pause appear only when rows were updated; the
                    // count is recorded either way.
                    if (historyUpdateCount > 0)
                    {
                        message = $"Updated {historyUpdateCount} Skus Sales History from Order {orderNumber}";

                        setSplashScreenState?.Invoke(message);
                        logger.LogInformation(message);
                        await Task.Delay(1000);
                    }

                    orderUpdate.HistoryUpdateCount = historyUpdateCount;

                    processingResult.DRAVEZAOrderUpdateResults.Add(orderUpdate);
                    successcount++;

                }
                catch (Exception ex)
                {
                    // The first order that throws ends the method with its exception, and later
                    // orders are not attempted.
                    return Result<DRAVEZAMailboxUpdateMainTableFromImportResult>.Failure(ex);
                }
            }

            if(successcount == importResult.OrdersProcessed.Count)
                return Result<DRAVEZAMailboxUpdateMainTableFromImportResult>.Success(processingResult);

            return Result<DRAVEZAMailboxUpdateMainTableFromImportResult>.Failure(new Exception("Not All Orders Processed"));
        }

        /// <summary>
        /// Merges the whole DRAVEZAMailBox_POSLoad staging table into mainTable in one statement,
        /// then reports the merge actions against the staging row count. It uses whatever the
        /// staging table holds, which ImportPOSLoadFileToSQLAsync fills with the rows of a single
        /// file before this runs.
        /// </summary>
        private async Task<Result<DRAVEZAMailboxUpdateMainTableFromImportResult>> UpdateMainTableFromPOSLoadImportResultAsync(DRAVEZAMailboxFileImportResult importResult, Action<string> setSplashScreenState)
        {
            DRAVEZAMailboxUpdateMainTableFromImportResult processingResult = new();

            try
            {
                // Each staging row is paired with MMVendorData on SKU under the Vendor filter.
                // Level3 falls back to Level2 when it is 0, and a substitute item of '000000'
                // becomes an empty string. Target rows are keyed on SKU plus StoreNumber, taken
                // from the staging MemberNumber as stored. A matched row is updated only when a
                // compared column differs, and an unmatched row is inserted. Cost fills StoreCost,
                // Cost and Cost2, and VendorNumber fills Vendor, PrimeVendor and VendorNumber.
                // OUTPUT $action logs each INSERT or UPDATE so the final SELECT can count them.
                string updateSQL = @"DECLARE @MergeLog Table (Action Varchar(20))
MERGE [mainTable] AS TARGET
USING (
  SELECT        
	pos.MemberNumber as StoreNumber,
	mm.SKU, 
	mm.Dept, 
	mm.ProductGroup, 
	pos.VendorNumber,
	pos.VendorName,
	pos.SuggestedRetail,
	mm.Description,
	mm.Retail,
	mm.Level1,
	mm.Level2,
	CASE WHEN mm.Level3 = 0 THEN mm.Level2 ELSE mm.Level3 END as Level3,
	pos.Vision1Cost,
	pos.Vision2Cost,
	pos.Vision3Cost,
	pos.SuggestedVisionMargin,
    pos.Classic1Cost,
    pos.Classic2Cost,
    pos.Classic3Cost,
	pos.SuggestedClassicMargin,
    pos.SuggestedAuxRetail,
	pos.SuggestedAuxMargin,
    CASE WHEN pos.SubstituteItem = '000000' THEN '' ELSE pos.SubstituteItem END as SubstituteItem,
    CASE WHEN pos.SubstituteItem2 = '000000' THEN '' ELSE pos.SubstituteItem2 END as SubstituteItem2,
    pos.StatusCode,
    mm.DRAVEZA_Taxonomy1,
    mm.DRAVEZA_Taxonomy2,
    mm.DRAVEZA_Taxonomy3,
    mm.DRAVEZA_Taxonomy4,
    mm.DRAVEZA_Taxonomy1Desc,
    mm.DRAVEZA_Taxonomy2Desc,
    mm.DRAVEZA_Taxonomy3Desc,
    mm.DRAVEZA_Taxonomy4Desc,
	mm.CreateDate,
	mm.LastUpdate,
	mm.LastPriceChange,
	mm.Cost,
	pos.SuggestedRetail as CurrentPrice,
	mm.PricingStrategy,
	mm.MfgNumber,
	pos.PrivateLabel as PrivateLabel,
	1 as TaxRate,
	(CASE WHEN mm.SKU IS NULL 
	THEN 'NON'
	ELSE 'VEND'
	END) as VendorOwned
  FROM MMVendorData mm
	RIGHT OUTER JOIN DRAVEZAMailBox_POSLoad pos ON mm.SKU = pos.SKU 
  WHERE (mm.Vendor = 3)
  ) AS SOURCE 
        ON (TARGET.SKU = SOURCE.SKU AND TARGET.StoreNumber = SOURCE.StoreNumber) 
	WHEN MATCHED AND 
		   ([TARGET].Dept <> [SOURCE].Dept OR  
			[TARGET].ProductGroup <> [SOURCE].ProductGroup OR  
			[TARGET].Vendor <> [SOURCE].VendorNumber OR 
			[TARGET].MemberRetail <> [SOURCE].SuggestedRetail OR 
			[TARGET].Description <> [SOURCE].Description OR 
			[TARGET].Retail <> [SOURCE].Retail OR 
			[TARGET].Level1 <> [SOURCE].Level1 OR 
			[TARGET].Level2 <> [SOURCE].Level2 OR 
			[TARGET].Level3 <> [SOURCE].Level3 OR 
			[TARGET].DRAVEZA_Vision1Cost <> [SOURCE].Vision1Cost OR 
			[TARGET].DRAVEZA_Classic3Cost <> [SOURCE].Classic3Cost OR 
			[TARGET].DRAVEZA_SuggestedRetail <> [SOURCE].SuggestedRetail OR 
			[TARGET].DRAVEZA_SuggClassicMargin <> [SOURCE].SuggestedClassicMargin OR 
			[TARGET].DRAVEZA_SuggVisionMargin <> [SOURCE].SuggestedVisionMargin OR 
			[TARGET].DRAVEZA_SubstituteItem <> [SOURCE].SubstituteItem OR 
			[TARGET].DRAVEZA_SubstituteItem2 <> [SOURCE].SubstituteItem2 OR 
			[TARGET].DRAVEZA_StatusCode <> [SOURCE].StatusCode OR 
			[TARGET].DRAVEZA_Taxonomy1 <> [SOURCE].DRAVEZA_Taxonomy1 OR 
			[TARGET].DRAVEZA_Taxonomy2 <> [SOURCE].DRAVEZA_Taxonomy2 OR 
			[TARGET].DRAVEZA_Taxonomy3 <> [SOURCE].DRAVEZA_Taxonomy3 OR 
			[TARGET].DRAVEZA_Taxonomy4 <> [SOURCE].DRAVEZA_Taxonomy4 OR 
			[TARGET].DRAVEZA_Taxonomy1Desc <> [SOURCE].DRAVEZA_Taxonomy1Desc OR 
			[TARGET].DRAVEZA_Taxonomy2Desc <> [SOURCE].DRAVEZA_Taxonomy2Desc OR 
			[TARGET].DRAVEZA_Taxonomy3Desc <> [SOURCE].DRAVEZA_Taxonomy3Desc OR 
			[TARGET].DRAVEZA_Taxonomy4Desc <> [SOURCE].DRAVEZA_Taxonomy4Desc OR 
			[TARGET].CreateDate <> [SOURCE].CreateDate OR 
			[TARGET].LastUpdate <> [SOURCE].LastUpdate OR 
			[TARGET].LastPriceChange <> [SOURCE].LastPriceChange OR 
			[TARGET].StoreCost <> [SOURCE].Cost OR 
			[TARGET].Cost <> [SOURCE].Cost OR 
			[TARGET].Cost2 <> [SOURCE].Cost OR 
			[TARGET].PricingStrategy <> [SOURCE].PricingStrategy OR 
			[TARGET].PrimeVendor <> [SOURCE].VendorNumber OR 
			[TARGET].VendorNumber <> [SOURCE].VendorNumber OR 
			[TARGET].VendorName <> [SOURCE].VendorName OR 
			[TARGET].MfgNumber <> [SOURCE].MfgNumber OR 
			[TARGET].PrivateLabel <> [SOURCE].PrivateLabel OR 
			[TARGET].TaxRate <> [SOURCE].TaxRate OR 
			[TARGET].VendorOwned <> [SOURCE].VendorOwned)
		 THEN 
           UPDATE SET 
			[TARGET].Dept = [SOURCE].Dept, 
			[TARGET].ProductGroup = [SOURCE].ProductGroup, 
			[TARGET].Vendor = [SOURCE].VendorNumber,
			[TARGET].MemberRetail = [SOURCE].SuggestedRetail,
			[TARGET].Description = [SOURCE].Description,
			[TARGET].Retail = [SOURCE].Retail,
			[TARGET].Level1 = [SOURCE].Level1,
			[TARGET].Level2 = [SOURCE].Level2,
			[TARGET].Level3 = [SOURCE].Level3,
			[TARGET].DRAVEZA_Vision1Cost = [SOURCE].Vision1Cost,
			[TARGET].DRAVEZA_Classic3Cost = [SOURCE].Classic3Cost,
			[TARGET].DRAVEZA_SuggestedRetail = [SOURCE].SuggestedRetail,
			[TARGET].DRAVEZA_SuggClassicMargin = [SOURCE].SuggestedClassicMargin,
			[TARGET].DRAVEZA_SuggVisionMargin = [SOURCE].SuggestedVisionMargin,
			[TARGET].DRAVEZA_SubstituteItem = [SOURCE].SubstituteItem,
			[TARGET].DRAVEZA_SubstituteItem2 = [SOURCE].SubstituteItem2,
			[TARGET].DRAVEZA_StatusCode = [SOURCE].StatusCode,
			[TARGET].DRAVEZA_Taxonomy1 = [SOURCE].DRAVEZA_Taxonomy1,
			[TARGET].DRAVEZA_Taxonomy2 = [SOURCE].DRAVEZA_Taxonomy2,
			[TARGET].DRAVEZA_Taxonomy3 = [SOURCE].DRAVEZA_Taxonomy3,
			[TARGET].DRAVEZA_Taxonomy4 = [SOURCE].DRAVEZA_Taxonomy4,
			[TARGET].DRAVEZA_Taxonomy1Desc = [SOURCE].DRAVEZA_Taxonomy1Desc,
			[TARGET].DRAVEZA_Taxonomy2Desc = [SOURCE].DRAVEZA_Taxonomy2Desc,
			[TARGET].DRAVEZA_Taxonomy3Desc = [SOURCE].DRAVEZA_Taxonomy3Desc,
			[TARGET].DRAVEZA_Taxonomy4Desc = [SOURCE].DRAVEZA_Taxonomy4Desc,
			[TARGET].CreateDate = [SOURCE].CreateDate,
			[TARGET].LastUpdate = [SOURCE].LastUpdate,
			[TARGET].LastPriceChange = [SOURCE].LastPriceChange,
			[TARGET].StoreCost = [SOURCE].Cost,
			[TARGET].Cost = [SOURCE].Cost,
			[TARGET].Cost2 = [SOURCE].Cost,
			[TARGET].PricingStrategy = [SOURCE].PricingStrategy,
			[TARGET].PrimeVendor = [SOURCE].VendorNumber,
			[TARGET].VendorNumber = [SOURCE].VendorNumber,
			[TARGET].VendorName = [SOURCE].VendorName,
			[TARGET].MfgNumber = [SOURCE].MfgNumber,
			[TARGET].PrivateLabel = [SOURCE].PrivateLabel,
			[TARGET].TaxRate = [SOURCE].TaxRate,
			[TARGET].VendorOwned = [SOURCE].VendorOwned
    WHEN NOT MATCHED BY TARGET THEN 
		INSERT 
		(   
			StoreNumber,
			SKU, 
			Dept,
			ProductGroup,
			Vendor, 
			MemberRetail,
			Description,
			Retail,
			Level1,
			Level2,
			Level3,
			DRAVEZA_Vision1Cost,
			DRAVEZA_Classic3Cost,
			DRAVEZA_SuggestedRetail,
			DRAVEZA_SuggClassicMargin,
			DRAVEZA_SuggVisionMargin,
			DRAVEZA_SubstituteItem,
			DRAVEZA_SubstituteItem2,
			DRAVEZA_StatusCode,
			DRAVEZA_Taxonomy1,
			DRAVEZA_Taxonomy2,
			DRAVEZA_Taxonomy3,
			DRAVEZA_Taxonomy4,
			DRAVEZA_Taxonomy1Desc,
			DRAVEZA_Taxonomy2Desc,
			DRAVEZA_Taxonomy3Desc,
			DRAVEZA_Taxonomy4Desc,
			CreateDate,
			LastUpdate,
			LastPriceChange,
			StoreCost,
			Cost,
			Cost2,
			PricingStrategy,
			PrimeVendor,
			VendorNumber,
			VendorName,
			MfgNumber,
			PrivateLabel,
			TaxRate,
			VendorOwned)
		VALUES 
			(
			[SOURCE].StoreNumber,
			[SOURCE].SKU,
			[SOURCE].Dept, 
			[SOURCE].ProductGroup, 
			[SOURCE].VendorNumber,
			[SOURCE].SuggestedRetail,
			[SOURCE].Description,
			[SOURCE].Retail,
			[SOURCE].Level1,
			[SOURCE].Level2,
			[SOURCE].Level3,
			[SOURCE].Vision1Cost,
			[SOURCE].Classic3Cost,
			[SOURCE].SuggestedRetail,
			[SOURCE].SuggestedClassicMargin,
			[SOURCE].SuggestedVisionMargin,
			[SOURCE].SubstituteItem,
			[SOURCE].SubstituteItem2,
			[SOURCE].StatusCode,
			[SOURCE].DRAVEZA_Taxonomy1,
			[SOURCE].DRAVEZA_Taxonomy2,
			[SOURCE].DRAVEZA_Taxonomy3,
			[SOURCE].DRAVEZA_Taxonomy4,
			[SOURCE].DRAVEZA_Taxonomy1Desc,
			[SOURCE].DRAVEZA_Taxonomy2Desc,
			[SOURCE].DRAVEZA_Taxonomy3Desc,
			[SOURCE].DRAVEZA_Taxonomy4Desc,
			[SOURCE].CreateDate,
			[SOURCE].LastUpdate,
			[SOURCE].LastPriceChange,
			[SOURCE].Cost,
			[SOURCE].Cost,
			[SOURCE].Cost,
			[SOURCE].PricingStrategy,
			[SOURCE].VendorNumber,
			[SOURCE].VendorNumber,
			[SOURCE].VendorName,
			[SOURCE].MfgNumber,
			[SOURCE].PrivateLabel,
			[SOURCE].TaxRate,
			[SOURCE].VendorOwned)
			
OUTPUT $action into @MergeLog;

SELECT Action, count(*) as RecordsAffected
FROM   @MergeLog
GROUP BY Action";

                // The merge's trailing SELECT returns one row per action, such as INSERT 40 and
                // UPDATE 12. No row appears for an action that did not occur, and a null result
                // becomes an empty list.
                List<MergeResult> mergeResult = (await databaseService.QueryAsync<MergeResult>(updateSQL))?.ToList() ?? [];

                // Counted after the merge, this is the number of staging rows the file supplied,
                // the total that SQLMergeResult reports against.
                var recordsAffected = await databaseService.QueryFirstOrDefaultAsync<int>("SELECT COUNT(*) FROM DRAVEZAMailBox_POSLoad");

                SQLMergeResult sqlMergeResult = new SQLMergeResult(mergeResult, recordsAffected);

                setSplashScreenState?.Invoke(sqlMergeResult.Message);
                logger.LogInformation(sqlMergeResult.Message);
                await Task.Delay(1000);

                processingResult.SQLMergeResult = sqlMergeResult;

                return Result<DRAVEZAMailboxUpdateMainTableFromImportResult>.Success(processingResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                return Result<DRAVEZAMailboxUpdateMainTableFromImportResult>.Failure(ex);
            }
        }

        /// <summary>
        /// Replaces the DRAVEZAMailBox_POSLoad staging rows with the details of one POS load file
        /// and returns the load metadata and record count. Failures to open the connection and
        /// failures of the bulk insert return their own messages. Anything else is logged and
        /// wrapped as an unexpected error.
        /// </summary>
        public async Task<Result<DRAVEZAMailboxFileImportResult>> ImportPOSLoadFileToSQLAsync(string fileName, Action<string> setSplashScreenState)
        {
            try
            {
                setSplashScreenState?.Invoke("Initializing POS Load import...");

                string tableName = "DRAVEZAMailBox_POSLoad";

                setSplashScreenState?.Invoke("Truncating existing table...");
                // Staging is emptied before the document is read, so if loading fails the table
                // stays empty and a later merge finds no rows left from an earlier file.
                await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("DRAVEZAMailBox_POSLoad"));
                await databaseService.ExecuteAsync(MeltaNex.Create_DRAVEZAMailbox_POSLoadTable("DRAVEZAMailBox_POSLoad"));

                // The file type comes from the file name, not from how the document parses.
                var DRAVEZAMailboxFileImportResult = new DRAVEZAMailboxFileImportResult(fileName, this.GetDRAVEZAMailboxFileType(fileName));

                setSplashScreenState?.Invoke("Loading POS Load document...");
                var loadResult = await DRAVEZA_POSLoad_010.LoadDocumentAsync(fileName, setSplashScreenState ?? (_ => { }));

                if (!loadResult.IsSuccess)
                {
                    return Result<DRAVEZAMailboxFileImportResult>.Failure(loadResult.Exceptions?.FirstOrDefault() ?? new Exception($"Failed to Load {fileName}"));
                }

                var posLoadFileModel = loadResult.Value!;

                setSplashScreenState?.Invoke("Document loaded successfully. Preparing import...");

                // ProperFileName is stored unpadded here, while the ORDCNFM import pads it.
                DRAVEZAMailboxFileImportResult.MemberNumberFileName = posLoadFileModel.ProperFileName;
                DRAVEZAMailboxFileImportResult.DRAVEZAMailboxFileLoadResult = new DRAVEZAMailboxFileLoadResult(fileName)
                {
                    MemberNumber = DRAVEZA.PaddedMemberNumber(posLoadFileModel.MemberNumber),
                    ProperFileName = posLoadFileModel.ProperFileName,
                    FileDate = posLoadFileModel.FileDate,
                };

                setSplashScreenState?.Invoke("Opening database connection...");

                // A dedicated connection on the active connection string is opened for the bulk
                // insert and disposed at the end of this block.
                using (var connection = new SqlConnection(this.connectionStringProvider.ActiveConnectionString))
                {
                    try
                    {
                        await connection.OpenAsync();
                    }
                    catch (SqlException ex)
                    {
                        return Result<DRAVEZAMailboxFileImportResult>.Failure(new Exception("Failed to open database connection", ex));
                    }

                    setSplashScreenState?.Invoke("Preparing bulk insert operation...");

                    using var bulk = new Z.BulkOperations.BulkOperation<DRAVEZA_POSLoad_010_Detail>(connection);
                    try
                    {
                        bulk.DestinationTableName = tableName;

                        setSplashScreenState?.Invoke($"Bulk inserting {posLoadFileModel.Details.Count} records...");

                        // Inserts every detail in one synchronous call. RecordsImported and
                        // Success are set only after it returns, so a failed insert leaves them at
                        // their initial values.
                        bulk.BulkInsert(posLoadFileModel.Details);
                        this.logger.LogInformation("Bulk Uploaded {itemCount} items to {tableName}", posLoadFileModel.Details.Count, bulk.DestinationTableName);
                        DRAVEZAMailboxFileImportResult.DRAVEZAMailboxFileLoadResult.RecordsImported = posLoadFileModel.Details.Count;
                        DRAVEZAMailboxFileImportResult.DRAVEZAMailboxFileLoadResult.Success = true;

                        setSplashScreenState?.Invoke("Bulk insert completed successfully.");
                    }
                    catch (Exception ex)
                    {
                        setSplashScreenState?.Invoke("Error during bulk insert operation.");
                        return Result<DRAVEZAMailboxFileImportResult>.Failure(new Exception("Bulk insert operation failed", ex));
                    }
                }

                setSplashScreenState?.Invoke("POS Load import completed.");
                return Result<DRAVEZAMailboxFileImportResult>.Success(DRAVEZAMailboxFileImportResult);
            }
            catch (Exception ex)
            {
                setSplashScreenState?.Invoke("Unexpected error during POS Load import.");
                this.logger.LogError(ex, ex.Message);
                return Result<DRAVEZAMailboxFileImportResult>.Failure(new Exception("Unexpected error during POS Load import", ex));
            }
        }

        /// <summary>
        /// Adds one file's orders and lines to DRAVEZAMailBox_ORDCNFM and its detail table without
        /// clearing rows from earlier files. An order header that matches on order date and billing
        /// invoice number is reused. Each order's lines are bulk merged, its total recomputed, and
        /// the order added to OrdersProcessed, which the main-table step later walks. A bulk-merge
        /// error stops at that order, while earlier orders stay processed.
        /// </summary>
        public async Task<Result<DRAVEZAMailboxFileImportResult>> ImportORDCNFMFileToSQLAsync(string fileName, Action<string> setSplashScreenState)
        {
            setSplashScreenState?.Invoke("Initializing ORDCNFM import...");

            string tableName = "DRAVEZAMailBox_ORDCNFM_Detail";

            var DRAVEZAMailboxFileImportResult = new DRAVEZAMailboxFileImportResult(fileName, this.GetDRAVEZAMailboxFileType(fileName));

            setSplashScreenState?.Invoke("Loading ORDCNFM document...");
            // Loading happens outside the try below, so a failed load is returned from its result
            // and is not logged here.
            var loadResult = await DRAVEZA_ORDCNFM_010.LoadDocumentAsync(fileName, setSplashScreenState ?? (_ => { }));

            if (!loadResult.IsSuccess)
            {
                return Result<DRAVEZAMailboxFileImportResult>.Failure(loadResult.Exceptions?.FirstOrDefault() ?? new Exception($"Failed to Load {fileName}"));
            }

            var posLoadFileModel = loadResult.Value!;

            setSplashScreenState?.Invoke("Document loaded successfully. Preparing import...");

            // MemberNumberFileName is the padded ProperFileName here, unlike in the POS load
            // import.
            DRAVEZAMailboxFileImportResult.MemberNumberFileName = DRAVEZA.PaddedMemberNumber(posLoadFileModel.ProperFileName);
            DRAVEZAMailboxFileImportResult.DRAVEZAMailboxFileLoadResult = new DRAVEZAMailboxFileLoadResult(fileName)
            {
                MemberNumber = DRAVEZA.PaddedMemberNumber(posLoadFileModel.MemberNumber),
                ProperFileName = posLoadFileModel.ProperFileName,
                FileDate = posLoadFileModel.FileDate,
            };

            try
            {
                setSplashScreenState?.Invoke("Opening database connection...");
                using (var connection = new SqlConnection(this.connectionStringProvider.ActiveConnectionString))
                {
                    // Opened synchronously, and every order below shares this one connection.
                    connection.Open();

                    setSplashScreenState?.Invoke("Processing orders...");

                    var totalOrders = posLoadFileModel.Orders.Count;
                    for (int i = 0; i < totalOrders; i++)
                    {
                        var order = posLoadFileModel.Orders[i];
                        setSplashScreenState?.Invoke($"Processing order {i + 1} of {totalOrders}...");

                        // Check if order already exists
                        var existingOrder = await connection.QueryFirstOrDefaultAsync<DRAVEZAMailBox_ORDCNFM>("SELECT * FROM DRAVEZAMailBox_ORDCNFM WHERE [OrderDate] = @OrderDate AND [BillingInvoiceNumber] = @BillingInvoiceNumber", new { OrderDate = order.OrderDate, BillingInvoiceNumber = order.BillingInvoiceNumber });

                        DRAVEZAMailBox_ORDCNFM dbOrder;
                        // An order already seen in an earlier file is reused, so re-importing the
                        // same file merges into the same OrderID instead of adding a new header.
                        if (existingOrder == null)
                        {
                            dbOrder = new DRAVEZAMailBox_ORDCNFM
                            {
                                BillingInvoiceNumber = order.BillingInvoiceNumber,
                                OrderDate = order.OrderDate,
                                TotalAmount = 0
                            };
                            // OrderID is read from dbOrder right after this insert, so it relies
                            // on the insert filling the generated key into the entity.
                            await connection.InsertAsync(dbOrder);
                        }
                        else
                        {
                            dbOrder = existingOrder;
                        }

                        int OrderID = dbOrder.OrderID;

                        setSplashScreenState?.Invoke($"Preparing details for order {i + 1}...");

                        // Each detail line is tagged with this OrderID and gets its member number
                        // padded, the form that the history update later trims back in SQL.
                        var orderDetails = order.Details.Select(x => new DRAVEZAMailBox_ORDCNFM_Detail
                        {
                            OrderID = OrderID,
                            ARInvoiceDate = x.ARInvoiceDate,
                            AuxQty = x.AuxQty,
                            AuxUnit = x.AuxUnit,
                            BillingInvoiceNumber = x.BillingInvoiceNumber,
                            ClassCode = x.ClassCode,
                            CountryOfOrigin = x.CountryOfOrigin,
                            CustomerPO = x.CustomerPO,
                            DayCode = x.DayCode,
                            EstimatedInStockDate = x.EstimatedInStockDate,
                            FreightBilling = x.FreightBilling,
                            GridNumber = x.GridNumber,
                            InvoiceLine = x.InvoiceLine,
                            InvoicePage = x.InvoicePage,
                            ItemMemberCost = x.ItemMemberCost,
                            ItemNumber = x.ItemNumber,
                            ItemSubstituted = x.ItemSubstituted,
                            MarginCode = x.MarginCode,
                            MbrPersonalSKU = x.MbrPersonalSKU,
                            MemberNumber = DRAVEZA.PaddedMemberNumber(x.MemberNumber),
                            MemberRetail = x.MemberRetail,
                            OrderedProductCode_GTIN = x.OrderedProductCode_GTIN,
                            OrderType = x.OrderType,
                            PickType = x.PickType,
                            PONUMBER = x.PONUMBER,
                            ProductOrderSwitch = x.ProductOrderSwitch,
                            PromotionalCode = x.PromotionalCode,
                            QuantityShipped = x.QuantityShipped,
                            RecordType = x.RecordType,
                            ShippedProductCode_GTIN = x.ShippedProductCode_GTIN,
                            SmallParcelTracking = x.SmallParcelTracking,
                            StatusCode = x.StatusCode,
                            SubstitutionInformation = x.SubstitutionInformation,
                            SuggestedAuxRetail = x.SuggestedAuxRetail,
                            SuggestedRetail = x.SuggestedRetail,
                            ToteNumber = x.ToteNumber,
                            UnitShipped = x.UnitShipped,
                        }).ToList();

                        // Only lines with an empty StatusCode and a QuantityShipped that parses as
                        // a decimal count, and parsing uses the current culture. For example, a
                        // line costing 2.50 with quantity '4' and one costing 1.00 with quantity
                        // '3' give 2.50*4 + 1.00*3 = 13.00. A line with any status code, or with
                        // quantity 'N/A', adds nothing.
                        decimal lineSum = 0;
                        foreach (DRAVEZAMailBox_ORDCNFM_Detail item in orderDetails)
                        {
                            if (string.IsNullOrEmpty(item.StatusCode))
                            {
                                if (decimal.TryParse(item.QuantityShipped, out decimal qty))
                                {
                                    lineSum += item.ItemMemberCost * qty;
                                }
                            }
                        }

                        // The total is rebuilt from this file's lines alone and overwrites any
                        // total an earlier import stored for a reused order.
                        dbOrder.TotalAmount = lineSum;

                        await connection.UpdateAsync(dbOrder);

                        // Holds the header and line count for the main-table step. It is added to
                        // OrdersProcessed only if the merge below succeeds.
                        var orderProcessed = new DIBORDCNFMOrderProcessingResult(dbOrder, orderDetails.Count);

                        setSplashScreenState?.Invoke($"Bulk merging details for order {i + 1}...");

                        using (var bulk = new Z.BulkOperations.BulkOperation<DRAVEZAMailBox_ORDCNFM_Detail>(connection))
                        {
                            try
                            {
                                bulk.DestinationTableName = tableName;
                                await bulk.BulkMergeAsync(orderDetails);

                                // RecordsImported accumulates across orders, so orders of 5 and 7
                                // lines give 12.
                                DRAVEZAMailboxFileImportResult.OrdersProcessed.Add(orderProcessed);
                                DRAVEZAMailboxFileImportResult.DRAVEZAMailboxFileLoadResult.RecordsImported += orderDetails.Count;
                            }
                            catch (Exception ex)
                            {
                                setSplashScreenState?.Invoke($"Error during bulk merge: {ex.Message}");
                                return Result<DRAVEZAMailboxFileImportResult>.Failure(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, ex.Message);
                setSplashScreenState?.Invoke($"Error during import: {ex.Message}");
                return Result<DRAVEZAMailboxFileImportResult>.Failure(ex);
            }

            setSplashScreenState?.Invoke("ORDCNFM import completed.");
            return Result<DRAVEZAMailboxFileImportResult>.Success(DRAVEZAMailboxFileImportResult);
        }

        /// <summary>
        /// Checks that the file exists, then routes by the name-derived type to the ORDCNFM or POS
        /// load import. RTL_INV and Unknown names fail with an ArgumentException. The import result
        /// built here is used only for the routing, and each importer builds its own.
        /// </summary>
        public async Task<Result<DRAVEZAMailboxFileImportResult>> ImportDRAVEZAMailboxFileToSQLFromFileAsync(string fileName, Action<string> setSplashScreenState)
        {
            if (!File.Exists(fileName))
            {
                return Result<DRAVEZAMailboxFileImportResult>.Failure(new FileNotFoundException(fileName));
            }

            var DRAVEZAMailboxFileImportResult = new DRAVEZAMailboxFileImportResult(fileName, this.GetDRAVEZAMailboxFileType(fileName));

            if (DRAVEZAMailboxFileImportResult.DRAVEZAMailboxFileType == DRAVEZAMailboxFileType.ORDCNFM)
            {
                return await this.ImportORDCNFMFileToSQLAsync(fileName, setSplashScreenState);
            }
            else if (DRAVEZAMailboxFileImportResult.DRAVEZAMailboxFileType == DRAVEZAMailboxFileType.POSLOAD)
            {
                return await this.ImportPOSLoadFileToSQLAsync(fileName, setSplashScreenState);
            }

            return Result<DRAVEZAMailboxFileImportResult>.Failure(new ArgumentException("Invalid DRAVEZAMailboxFileType"));
        }

    }
}
