using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;


using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Services;

namespace AlveTro.Helper;
/// <summary>
/// Describes a backup file (.bak or .zip) from sidecar or archive metadata first, then from SQL
/// Server RESTORE headers, then from the file system.
/// </summary>
public class SQLHeaderHelper : INotifyPropertyChanged
{
    #region Constructors

    /// <summary>
    /// Ten-minute timeout and unbuffered results because RESTORE commands against large backups can
    /// be slow.
    /// </summary>
    public SQLHeaderHelper(string backupFileName, DatabaseService databaseService, ILogger? logger = null)
        : this(backupFileName, (sql, param) => databaseService.Query<object>(sql, param, commandTimeout: 600, bufferedResults: false), logger) { }

    public SQLHeaderHelper(string backupFileName, string connectionString, ILogger? logger = null)
        : this(backupFileName, (sql, param) =>
        {
            using var con = new SqlConnection(connectionString);
            var results = new List<object>();
            results.AddRange(con.Query(sql, param)!);
            return results;
        }, logger) { }

    private const string restoreFileListCommand = "RESTORE FILELISTONLY FROM DISK = @fileName";
    private const string restoreHeaderCommand = "RESTORE HEADERONLY FROM DISK = @fileName";
    /// <summary>
    /// Only raw .bak files are read through RESTORE; a .zip relies on metadata alone.
    /// </summary>
    private SQLHeaderHelper(string backupFileName, Func<string, object?, IEnumerable<object?>> query, ILogger? logger)
    {
        SQLFiles = [];

        BackupFileName = backupFileName;
        FileName = Path.GetFileName(backupFileName);

        bool isArchive = BackupFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        bool isRawBak = BackupFileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase);
        IsSQLBackupFile = isRawBak || isArchive;

        // Metadata loads before the header read, so both sources are available to the fallback
        // properties.
        LoadBackupMetadata(logger);

        if (isRawBak)
            TryReadBakHeader(query, logger);
    }

    private void TryReadBakHeader(Func<string, object?, IEnumerable<object?>> query, ILogger? logger)
    {
        try
        {
            // Dapper rows implement IDictionary, which is what the field lookups require.
            var header = (query(restoreHeaderCommand, new { fileName = BackupFileName }) ?? Array.Empty<object?>()).FirstOrDefault();
            if (header is not null)
            {
                headerfields = header as IDictionary<string, object?> ?? new Dictionary<string, object?>();

                // The value is not used afterwards.
                string backupDescription = BackupDescription;

                var filelist = (query(restoreFileListCommand, new { fileName = BackupFileName }) ?? Array.Empty<object?>()).ToList();

                foreach (var fileRow in filelist)
                {
                    // Rows missing any of the three columns are skipped.
                    if (fileRow is IDictionary<string, object?> row
                        && row.TryGetValue("LogicalName", out object? logicalName)
                        && row.TryGetValue("Type", out object? fileType)
                        && row.TryGetValue("PhysicalName", out object? physicalName))
                    {
                        SQLFiles.Add(new SQLFile
                        {
                            LogicalName = logicalName?.ToString() ?? string.Empty,
                            PhysicalName = Path.GetFileName(physicalName?.ToString()) ?? string.Empty,
                            FileType = fileType?.ToString() ?? string.Empty
                        });
                    }
                }
            }
            else
            {
                // Neither no rows nor an exception aborts construction; HeaderStatus records why
                // the header-based values are blank.
                HeaderStatus = "RESTORE HEADERONLY returned no rows";
                logger?.LogWarning("RESTORE HEADERONLY returned no rows for {File}; listing anyway", BackupFileName);
            }
        }
        catch (Exception ex)
        {
            HeaderStatus = $"Header read failed: {ex.Message}";
            logger?.LogWarning(ex, "RESTORE HEADERONLY failed for {File}; listing anyway", BackupFileName);
        }
    }

    #endregion Constructors

    #region Fields

    IDictionary<string, object?> headerfields = new Dictionary<string, object?>();

    #endregion Fields

    #region Properties

    public string HeaderStatus { get; private set; } = string.Empty;

    public BackupMetadata? Metadata { get; private set; }

    public bool HasMetadata => Metadata != null;

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    public string MetadataVendor => Metadata?.Vendor ?? string.Empty;

    public string MetadataStoreNumber => Metadata?.StoreNumber ?? string.Empty;

    public string MetadataStoreName => Metadata?.StoreName ?? string.Empty;

    public string MetadataPointOfSale => Metadata?.PointOfSale ?? string.Empty;

    public DateTime? MetadataBackupDate => Metadata?.BackupDate;

    public string MetadataAppVersion => Metadata?.ApplicationVersion ?? string.Empty;

    public string MetadataDisplayText
    {
        get
        {
            if (!HasMetadata)
                return string.Empty;

            List<string> parts = [];
            if (!string.IsNullOrEmpty(MetadataVendor))
                parts.Add(MetadataVendor);
            if (!string.IsNullOrEmpty(MetadataStoreNumber))
                parts.Add($"Store {MetadataStoreNumber}");
            if (!string.IsNullOrEmpty(MetadataStoreName))
                parts.Add(MetadataStoreName);
            if (!string.IsNullOrEmpty(MetadataPointOfSale))
                parts.Add($"({MetadataPointOfSale})");

            return string.Join(" - ", parts);
        }
    }
    public string BackupDescription => HeaderStringValue(nameof(BackupDescription));

    public string BackupFileName { get; private set; }

    /// <summary>
    /// Order is metadata date, then file write time, then header; the header is reached only when
    /// the file is not found.
    /// </summary>
    public DateTime BackupFinishDate
    {
        get
        {
            // Use metadata first
            if (HasMetadata && Metadata.BackupDate != DateTime.MinValue)
            {
                return Metadata.BackupDate;
            }

            // Fall back to file system last write date (works in shared network paths)
            try
            {
                if (File.Exists(BackupFileName))
                {
                    var fileInfo = new System.IO.FileInfo(BackupFileName);
                    return fileInfo.LastWriteTime;
                }
            }
            catch
            {
                // Ignore file system errors
            }
            // Returns 2000-01-01 when the header has no usable date.
            return HeaderDateValue(nameof(BackupFinishDate));
        }
    }

    /// <summary>
    /// Size in bytes: metadata, then file length, then header, otherwise 0.
    /// </summary>
    public double BackupSize
    {
        get
        {
            // Use metadata first
            if (HasMetadata && Metadata.FileSize > 0)
            {
                return Metadata.FileSize;
            }

            // Fall back to file system size (works in shared network paths)
            try
            {
                if (File.Exists(BackupFileName))
                {
                    return new FileInfo(BackupFileName).Length;
                }
            }
            catch
            {
                // Ignore file system errors
            }
            // Fall back to SQL header
            if (double.TryParse(HeaderStringValue(nameof(BackupSize)), out double size))
            {
                return size;
            }

            return 0.00;
        }
    }

    public string BackupSizeText
    {
        get
        {
            double size = BackupSize;
            string[] units = ["B", "KB", "MB", "GB", "TB"];
            int unitIndex = 0;
            // Example: 1,572,864 bytes divides twice to give "1.5 MB"; values stop at TB.
            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }
            return string.Format("{0:0.##} {1}", size, units[unitIndex]);
        }
    }

    public DateTime BackupStartDate => HeaderDateValue(nameof(BackupStartDate));

    public DateTime DatabaseCreationDate => HeaderDateValue(nameof(DatabaseCreationDate));

    /// <summary>
    /// For old-style names, date and time parts are dropped from the file name, so
    /// "Store1_2023-01-05.bak" gives "Store1"; a piece that keeps its extension stays as it is.
    /// </summary>
    public string DatabaseName
    {
        get
        {
            // Use metadata database name if available
            if (HasMetadata && !string.IsNullOrEmpty(Metadata.DatabaseName))
            {
                return Metadata.DatabaseName;
            }

            // Fall back to SQL header
            string name = HeaderStringValue(nameof(DatabaseName));

            // this method will check to see if the filename exists in the old format and, if so
            // it will strip off the date and time piece so customers running off server files don't break
            // and this will allow us to introduce significantly longer backup file names in the near future
            const System.StringComparison comparison = StringComparison.OrdinalIgnoreCase;

            // original detection is either contains the original software name - or - doesn't contain an "_".
            if (name.StartsWith("AlveTro", comparison) || !name.Contains('_'))
            {
                if (FileName.Contains('_')) //if the filename contains an underscore
                {
                    // split the filename into pieces
                    string[] pieces = FileName.Split('_');

                    // just the pieces that aren't datetime stamps
                    List<string> namePieces = [];

                    // loop through each piece and see if it's a valid date/time and if not add it to the filename
                    foreach (var piece in pieces)
                    {
                        // Only the text before the first dot is tested, so an extension does not
                        // stop a date from being recognised.
                        if (!DateTime.TryParse(piece.Split('.')[0], out _)) // try to convert the time piece, if exception, it's not a datetime
                        {
                            // just add the non-datetime element to the name list
                            namePieces.Add(piece);
                        }
                    }

                    // return the non-datetime results as the database name
                    return string.Join("_", namePieces);
                }
                else
                {
                    // return the filename, trimmed of any file extensions
                    return Path.GetFileNameWithoutExtension(FileName);
                }
            }

            // otherwise return the actual header database name
            return name;
        }
    }

    public string FileName { get; private set; }

    public bool IsSQLBackupFile { get; private set; }

    /// <summary>
    /// Shares the metadata server name with ServerName; the header fields differ.
    /// </summary>
    public string MachineName
    {
        get
        {
            // Use metadata server name if available
            if (HasMetadata && !string.IsNullOrEmpty(Metadata.ServerName))
            {
                return Metadata.ServerName;
            }

            // Fall back to SQL header
            return HeaderStringValue(nameof(MachineName));
        }
    }

    /// <summary>
    /// Always the raw header value, with no metadata or file-name rewriting.
    /// </summary>
    public string OriginalDatabaseName => HeaderStringValue(nameof(DatabaseName));

    public string ServerName
    {
        get
        {
            // Use metadata server name if available
            if (HasMetadata && !string.IsNullOrEmpty(Metadata.ServerName))
            {
                return Metadata.ServerName;
            }

            // Fall back to SQL header
            return HeaderStringValue(nameof(ServerName));
        }
    }

    public List<SQLFile> SQLFiles { get; set; }

    /// <summary>
    /// Empty header values give "..".
    /// </summary>
    public string SQLVersion
    {
        get
        {
            string major = HeaderStringValue("SoftwareVersionMajor");
            string minor = HeaderStringValue("SoftwareVersionMinor");
            string build = HeaderStringValue("SoftwareVersionBuild");
            return $"{major}.{minor}.{build}";
        }
    }

    public string UserName => HeaderStringValue(nameof(UserName));

    #endregion Properties

    #region Methods

    /// <summary>
    /// A .zip archive is tried first; then the sidecar "name.metadata.json". Any error leaves
    /// Metadata null.
    /// </summary>
    private void LoadBackupMetadata(ILogger? logger)
    {
        try
        {
            // Try to get metadata from zip archive first
            if (BackupFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                Metadata = ReadZipMetadata(BackupFileName, logger);
                if (Metadata != null)
                    return;
            }

            // Fall back to looking for a separate metadata.json file
            string metadataFilePath = Path.ChangeExtension(BackupFileName, ".metadata.json");
            if (File.Exists(metadataFilePath))
            {
                string jsonString = File.ReadAllText(metadataFilePath);
                Metadata = BackupMetadata.FromJson(jsonString);
            }
        }
        catch (Exception)
        {
            // Silently fail and rely on SQL file headers
            Metadata = null;
        }
    }

    /// <summary>
    /// Reads the backup archive via <see cref="AlveTro.Common.Helper.ZipFileHelper.ReadArchiveInfo"/>
    /// and builds the backup metadata. An empty archive or a read failure doesn't abort the
    /// listing: the header status is recorded and callers fall back to SQL file headers, so
    /// the list can still open with missing values.
    /// </summary>
    private BackupMetadata? ReadZipMetadata(string zipFilePath, ILogger? logger)
    {
        try
        {
            if (!File.Exists(zipFilePath))
                return null;

            var (metadataContent, entries) = AlveTro.Common.Helper.ZipFileHelper.ReadArchiveInfo(zipFilePath);

            if (entries.Count == 0)
                HeaderStatus = "Zip archive contains no files";

            if (metadataContent == null)
                return null;

            return BackupMetadata.FromCompactString(metadataContent);
        }
        catch (Exception ex)
        {
            HeaderStatus = $"Zip read failed: {ex.Message}";
            logger?.LogWarning(ex, "Zip read failed for {File}; listing anyway", zipFilePath);
            return null;
        }
    }

    /// <summary>
    /// Any missing or unparsable value falls back to the fixed 2000-01-01 date.
    /// </summary>
    private DateTime HeaderDateValue(string fieldName)
    {
        if (headerfields != null && headerfields.TryGetValue(fieldName, out object? value) && value != null &&
            DateTime.TryParse($"{value}", out DateTime returnValue))
        {
            return returnValue;
        }
        return new DateTime(2000, 1, 1);
    }

    private string HeaderStringValue(string fieldName)
    {
        if (headerfields != null && headerfields.TryGetValue(fieldName, out object? value) && value != null)
        {
            return $"{value}";
        }
        return string.Empty;
    }


    #endregion Methods

    #region Event Handlers
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion Event Handlers
}
