using System.IO;
using Dapper;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services;
using AlveTro.Epicor.Infile;
using AlveTro.Ftp;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Gets the Epicor item file (IN) from the Epicor server by FTP, decodes it and loads it into the
/// Store table.
/// Decoding keeps only the item records: the file header is skipped, records are read at the
/// record length of the server type (Linux or SCO, ApplicationSettingKey.EPICORPATHTYPE), each
/// starting on a chunk boundary when the type has chunks, and every record that fails the
/// type's validator is dropped. The kept records are written unchanged to an INdecoded file in a
/// Downloads_yyyyMMdd folder, so a later run (or the Store Manager) can reuse it without the
/// server. A record's store is the single byte after its SKU; StoreManagerInfo maps that byte
/// (PosStoreCharOrdinal) to the vendor store number the rows are saved under.
/// </summary>
public class EpicorFTPFileExtractorService : IEpicorFTPFileExtractorService
{
    private const string RemoteFileName = "IN";
    private const string DecodedFileName = "INdecoded";
    private const string DownloadsFolderPrefix = "Downloads_";

    private readonly ILogger<EpicorFTPFileExtractorService> logger;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly FTPHelperSync2FactoryDelegate ftpHelperFactory;

    private Action showSplashScreen = () => { };
    private Action<string> setSplashScreenState = _ => { };
    private Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress = _ => { };
    private List<int> lastUnmappedStoreOrdinals = [];

    public EpicorFTPFileExtractorService(
        ILogger<EpicorFTPFileExtractorService> logger,
        ApplicationSettingsService applicationSettingsService,
        IConnectionStringProvider connectionStringProvider,
        FTPHelperSync2FactoryDelegate ftpHelperFactory)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.connectionStringProvider = connectionStringProvider;
        this.ftpHelperFactory = ftpHelperFactory;
    }

    public Func<int, int, string> PromptForNewStoreVendorNumber { get; set; } = (_, _) => string.Empty;

    public Func<Task<bool>> ConfirmReimportExistingINDecoded { get; set; } = () => Task.FromResult(false);

    public IReadOnlyCollection<int> LastUnmappedStoreOrdinals => lastUnmappedStoreOrdinals;

    public string LastImportError { get; private set; } = string.Empty;

    public PosImportFailure LastImportFailure { get; private set; }

    public void Initialize(Action showSplashScreen, Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
    {
        this.showSplashScreen = showSplashScreen ?? (() => { });
        this.setSplashScreenState = setSplashScreenState ?? (_ => { });
        this.setSplashScreenProgress = setSplashScreenProgress ?? (_ => { });
    }

    /// <summary>
    /// Loads the IN data: an existing INdecoded file is re-imported when there are no FTP
    /// credentials or the user asks for it; otherwise a fresh file is downloaded and decoded first.
    /// The outcome of a failure is left in LastImportError and LastImportFailure.
    /// </summary>
    public async Task<bool> GetINDataFileAsync(string passIP, string passUser, string passPass)
    {
        LastImportError = string.Empty;
        LastImportFailure = null;
        lastUnmappedStoreOrdinals = [];
        showSplashScreen();

        try
        {
            var existingFile = FindMostRecentINDecodedFilePath();
            var hasCredentials = !string.IsNullOrEmpty(passIP) && !string.IsNullOrEmpty(passUser) && !string.IsNullOrEmpty(passPass);

            string? decodedFile;
            if (existingFile != null && (!hasCredentials || await ConfirmReimportExistingINDecoded()))
            {
                decodedFile = existingFile;
            }
            else if (hasCredentials)
            {
                decodedFile = await DownloadAndDecodeAsync(passIP, passUser, passPass);
            }
            else
            {
                LastImportError = "The Epicor FTP settings are not configured and no INdecoded file was found.";
                return false;
            }

            if (decodedFile == null)
            {
                if (string.IsNullOrEmpty(LastImportError))
                {
                    LastImportError = "The Epicor item file could not be downloaded from the Epicor server.";
                }
                return false;
            }

            return await ImportDecodedFileAsync(decodedFile);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Epicor IN import failed");
            LastImportError = ex.Message;
            LastImportFailure = new PosImportFailure(ex, 0, 0, "Epicor IN import");
            return false;
        }
    }

    public bool HasExistingINDecodedFile() => FindMostRecentINDecodedFilePath() != null;

    /// <summary>The INdecoded file of the newest Downloads_yyyyMMdd folder, or null when there is none.</summary>
    public string FindMostRecentINDecodedFilePath()
    {
        var root = DownloadsRoot();
        if (!Directory.Exists(root))
        {
            return null;
        }

        return Directory.GetDirectories(root, DownloadsFolderPrefix + "*")
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .Select(folder => Path.Combine(folder, DecodedFileName))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Counts the records of a decoded file by their store byte (its ordinal, 0..255).
    /// </summary>
    public Task<Dictionary<int, int>> ScanStoreCharactersAsync(string filePath)
    {
        return Task.Run(() =>
        {
            var counts = new Dictionary<int, int>();
            var spec = CurrentSpecification();
            foreach (var record in ReadDecodedRecords(filePath, spec))
            {
                int ordinal = record[spec.RecordHeaderLength + 14];
                counts[ordinal] = counts.TryGetValue(ordinal, out var count) ? count + 1 : 1;
            }
            return counts;
        });
    }

    public async Task<bool> CanConnectToFtpAsync()
    {
        var (ip, user, pass, port) = FtpSettings();
        if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            return false;
        }

        return await Task.Run(() =>
        {
            using var ftp = ftpHelperFactory(ip, user, pass, FTPDirectionType.Download, port, setSplashScreenState, setSplashScreenProgress);
            return ftp.TestFTPSSL().IsSuccess;
        });
    }

    /// <summary>Downloads and decodes a fresh IN file with the configured FTP settings; null on failure.</summary>
    public Task<string> DownloadAndDecodeINFileAsync()
    {
        var (ip, user, pass, _) = FtpSettings();
        return DownloadAndDecodeAsync(ip, user, pass);
    }

    /// <summary>
    /// Gives every store byte of the newest decoded file that StoreManagerInfo does not know yet its
    /// own row (store designation and ordinal, no vendor store number), so the Store Manager lists
    /// it for mapping.
    /// </summary>
    public async Task<bool> AutoMapBinaryToAsciiAsync()
    {
        var filePath = FindMostRecentINDecodedFilePath();
        if (filePath == null)
        {
            return false;
        }

        var ordinals = await ScanStoreCharactersAsync(filePath);
        await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        await connection.OpenAsync();
        var known = (await connection.QueryAsync<int>(
            "SELECT PosStoreCharOrdinal FROM StoreManagerInfo WHERE PosStoreCharOrdinal IS NOT NULL AND DeleteDate IS NULL")).ToHashSet();

        foreach (var ordinal in ordinals.Keys.Where(o => !known.Contains(o)).OrderBy(o => o))
        {
            await connection.ExecuteAsync(
                "INSERT INTO StoreManagerInfo (PosStoreNumber, PosStoreCharOrdinal, StoreName, CreateDate, LastUpdate) " +
                "VALUES (@PosStoreNumber, @PosStoreCharOrdinal, @StoreName, GETDATE(), GETDATE())",
                new
                {
                    PosStoreNumber = PosStoreCharHelper.OrdinalToStoreNumber(ordinal),
                    PosStoreCharOrdinal = ordinal,
                    StoreName = PosStoreCharHelper.ToDisplayString(ordinal.ToString())
                });
            logger.LogInformation("Added StoreManagerInfo row for Epicor store ordinal {Ordinal}", ordinal);
        }

        return true;
    }

    private async Task<string?> DownloadAndDecodeAsync(string ip, string user, string pass)
    {
        var spec = CurrentSpecification();
        var folder = Path.Combine(DownloadsRoot(), DownloadsFolderPrefix + DateTime.Now.ToString("yyyyMMdd"));
        Directory.CreateDirectory(folder);

        setSplashScreenState("Downloading the Epicor item file...");
        var (_, _, _, port) = FtpSettings();
        var downloaded = await Task.Run(() =>
        {
            using var ftp = ftpHelperFactory(ip, user, pass, FTPDirectionType.Download, port, setSplashScreenState, setSplashScreenProgress);
            var path = ftp.DownloadFile(spec.FilePath, spec.FileName, folder);
            if (path == null)
            {
                LastImportError = ftp.Exception?.Message ?? ftp.ErrorMessage;
            }
            return path;
        });

        if (downloaded == null || !File.Exists(downloaded))
        {
            logger.LogWarning("Epicor IN download failed: {Error}", LastImportError);
            return null;
        }

        setSplashScreenState("Decoding the Epicor item file...");
        var decodedPath = Path.Combine(folder, DecodedFileName);
        var kept = await Task.Run(() => Decode(downloaded, decodedPath, spec));
        logger.LogInformation("Decoded {Records:N0} item records from {File}", kept, downloaded);
        return decodedPath;
    }

    /// <summary>Writes the valid item records of a raw IN file to the decoded file; returns how many.</summary>
    private static int Decode(string rawPath, string decodedPath, EagleFileSpecification spec)
    {
        var data = File.ReadAllBytes(rawPath);
        var step = spec.ChunkSize > 0
            ? (spec.RecordLength + spec.ChunkSize - 1) / spec.ChunkSize * spec.ChunkSize
            : spec.RecordLength;

        var kept = 0;
        using var output = File.Create(decodedPath);
        for (var offset = spec.HeaderSize; offset + spec.RecordLength <= data.Length; offset += step)
        {
            var record = new byte[spec.RecordLength];
            Array.Copy(data, offset, record, 0, spec.RecordLength);
            if (!spec.ValidateRecord(record))
            {
                continue;
            }
            output.Write(record, 0, record.Length);
            kept++;
        }
        return kept;
    }

    private static IEnumerable<byte[]> ReadDecodedRecords(string decodedPath, EagleFileSpecification spec)
    {
        using var input = File.OpenRead(decodedPath);
        var record = new byte[spec.RecordLength];
        while (input.Read(record, 0, record.Length) == record.Length)
        {
            yield return (byte[])record.Clone();
        }
    }

    /// <summary>
    /// Replaces the Store rows of every store in the decoded file. New store bytes are offered to
    /// PromptForNewStoreVendorNumber; a byte left without a vendor store number is not imported and
    /// is reported in LastUnmappedStoreOrdinals.
    /// </summary>
    private async Task<bool> ImportDecodedFileAsync(string decodedPath)
    {
        var spec = CurrentSpecification();
        setSplashScreenState("Reading the Epicor store mapping...");

        await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        await connection.OpenAsync();

        var storeRows = (await connection.QueryAsync<StoreManagerInfo>(
            "SELECT * FROM StoreManagerInfo WHERE PosStoreCharOrdinal IS NOT NULL AND DeleteDate IS NULL")).ToList();

        var ordinalCounts = await ScanStoreCharactersAsync(decodedPath);
        foreach (var (ordinal, count) in ordinalCounts.OrderBy(kv => kv.Key))
        {
            if (storeRows.Any(r => r.PosStoreCharOrdinal == ordinal))
            {
                continue;
            }

            var vendorStoreNumber = PromptForNewStoreVendorNumber(ordinal, count)?.Trim();
            var row = new StoreManagerInfo
            {
                PosStoreNumber = PosStoreCharHelper.OrdinalToStoreNumber(ordinal),
                PosStoreCharOrdinal = ordinal,
                VendorStoreNumber = string.IsNullOrEmpty(vendorStoreNumber) ? null : vendorStoreNumber,
                StoreName = PosStoreCharHelper.ToDisplayString(ordinal.ToString()),
                CreateDate = DateTime.Now,
                LastUpdate = DateTime.Now
            };
            await connection.ExecuteAsync(
                "INSERT INTO StoreManagerInfo (PosStoreNumber, PosStoreCharOrdinal, VendorStoreNumber, StoreName, CreateDate, LastUpdate) " +
                "VALUES (@PosStoreNumber, @PosStoreCharOrdinal, @VendorStoreNumber, @StoreName, @CreateDate, @LastUpdate)", row);
            storeRows.Add(row);
        }

        var conversions = storeRows
            .Where(r => !string.IsNullOrEmpty(r.VendorStoreNumber))
            .Select(r => new MySqlStoreConversion
            {
                StoreChar = (char)r.PosStoreCharOrdinal!.Value,
                POSStoreNumber = ((char)r.PosStoreCharOrdinal!.Value).ToString(),
                StoreNumber = r.VendorStoreNumber,
                ConvertedStoreNumber = r.VendorStoreNumber,
                Exclude = r.Excluded
            })
            .ToList();
        var excluded = storeRows.Where(r => r.Excluded)
            .SelectMany(r => new[] { ((char)r.PosStoreCharOrdinal!.Value).ToString(), r.VendorStoreNumber })
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
        lastUnmappedStoreOrdinals = ordinalCounts.Keys
            .Where(o => !conversions.Any(c => c.StoreChar == (char)o))
            .OrderBy(o => o)
            .ToList();

        setSplashScreenState("Reading the Epicor item records...");
        var stores = new List<DapperStore>();
        var skipped = 0;
        foreach (var raw in ReadDecodedRecords(decodedPath, spec))
        {
            var record = new EpicorINRecord(raw, spec, excluded, conversions);
            if (record.IsValid)
            {
                stores.Add(record.StoreRecord);
            }
            else
            {
                skipped++;
            }
        }

        var storeNumbers = stores.Select(s => s.StoreNumber).Distinct().ToList();
        setSplashScreenState($"Saving {stores.Count:N0} Epicor item records for {storeNumbers.Count} stores...");
        setSplashScreenProgress(new SetSplashScreenProgressEventArgs(1, 2));

        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();
        try
        {
            await connection.ExecuteAsync("DELETE FROM Store WHERE StoreNumber IN @StoreNumbers",
                new { StoreNumbers = storeNumbers }, transaction, commandTimeout: 600);
            var bulk = new Z.BulkOperations.BulkOperation<DapperStore>(connection)
            {
                DestinationTableName = "Store",
                Transaction = transaction
            };
            await bulk.BulkInsertAsync(stores);
            await transaction.CommitAsync();
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            logger.LogError(ex, "Saving the Epicor item records failed; the Store table was left unchanged");
            LastImportError = ex.Message;
            LastImportFailure = new PosImportFailure(ex, stores.Count, 0, "Epicor IN save");
            return false;
        }

        setSplashScreenProgress(new SetSplashScreenProgressEventArgs(2, 2));
        logger.LogInformation("Imported {Rows:N0} Epicor item records ({Skipped:N0} skipped) for stores {Stores}",
            stores.Count, skipped, string.Join(", ", storeNumbers));
        return true;
    }

    private EagleFileSpecification CurrentSpecification()
    {
        var pathType = applicationSettingsService.GetValue(ApplicationSettingKey.EPICORPATHTYPE, "L");
        return ExtractorFunctions.getFileSpecs(RemoteFileName, string.IsNullOrEmpty(pathType) ? "L" : pathType).CurrentVersion;
    }

    private (string Ip, string User, string Pass, string Port) FtpSettings()
    {
        var port = applicationSettingsService.GetValue(ApplicationSettingKey.EPICORPORT, "21");
        return (applicationSettingsService.GetValue(ApplicationSettingKey.EpicorFTPServerAddress, string.Empty),
                applicationSettingsService.GetValue(ApplicationSettingKey.EpicorFTPUserName, string.Empty),
                applicationSettingsService.GetValue(ApplicationSettingKey.EpicorFTPPassword, string.Empty),
                string.IsNullOrEmpty(port) ? "21" : port);
    }

    private static string DownloadsRoot() =>
        PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType.AlveTro, "Epicor");
}
