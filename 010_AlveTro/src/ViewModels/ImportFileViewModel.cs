/*
 * Represents one file found for import, holding its path, last-write date, match result, import
 * flag and any error. Either Initialize overload fills it from a FileInfo and logs the outcome, at
 * error level when an exception is given. The FullName setter derives DirectoryName and FileName,
 * and flags a .BAK file as a backup that is not imported.
 */
using DevExpress.Mvvm;
using AlveTro.ClassLibraries.DALREVODataImporter;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Enums;
using Microsoft.Extensions.Logging;
namespace AlveTro.ViewModels;
public class ImportFileViewModel : ViewModelBase , IImportFileInfo
{
    private string fullName;
    private readonly ILogger<ImportFileViewModel> logger;
    public virtual string DirectoryName { get; set; }
    /// <summary>
    /// Both dates default to 1 January 2000 until set; FileDate comes from the file's last write
    /// time.
    /// </summary>
    public virtual DateTime FileDate { get ; set; } = new DateTime(2000, 1, 1);
    public virtual DateTime MapFileDate { get; set; } = new DateTime(2000, 1, 1);
    public ImportFileViewModel(ILogger<ImportFileViewModel> logger)
    {
        this.logger = logger;
    }
    public void Initialize(FileInfo fileInfo ,Exception? ex = null)
    {
        // A null FileInfo is recorded as an Error match with Matched and Import both true.
        if (fileInfo is not null)
        {
            // The FullName setter already derives DirectoryName and FileName; the next lines
            // overwrite them from the FileInfo.
            FullName = fileInfo.FullName;
            FileName = fileInfo.Name;
            FileDate = fileInfo.LastWriteTime;
            DirectoryName = fileInfo.DirectoryName;
            MatchType = ImportMatchTypeEnum.Unknown;
            Matched = false;
            Import = false;
        }
        else
        {
            MatchType = ImportMatchTypeEnum.Error;
            Matched = true;
            Import = true;
        }

        if (ex != null)
        {
            // An exception replaces any match name with "Error" and returns early, so only the
            // error log is written.
            MatchName = "Error";
            Exception = ex;
            logger.LogError(ex, $"Initialized ImportFileViewModel for {fileInfo?.FullName} as MatchType {MatchType}  Matched = {Matched}, Import = {Import}");
            return;
        }
        logger.LogInformation($"Initialized ImportFileViewModel for {fileInfo?.FullName} as MatchType {MatchType}  Matched = {Matched}, Import = {Import}");
    }
    public void Initialize(FileInfo fileInfo, string matchName,ImportMatchTypeEnum matchType, bool matched, bool import, Exception? ex = null )
    {
        if (fileInfo is not null)
        {
            FullName = fileInfo.FullName;
            FileName = fileInfo.Name;
            FileDate = fileInfo.LastWriteTime;
            DirectoryName = fileInfo.DirectoryName;
        }

        MatchName = matchName;
        MatchType = matchType;
        Matched = matched;
        // Assigned after FullName, so the caller's flag overrides the false set for a .BAK file.
        Import = import;
        if (ex != null)
        {
            MatchName = "Error";
            Exception = ex;
            logger.LogError(ex, $"Initialized ImportFileViewModel for {fileInfo?.FullName} with matchName = {matchName}, Mathed = {matched}, Import = {import}");
            return;
        }
        logger.LogInformation($"Initialized ImportFileViewModel for {fileInfo?.FullName} with matchName = {matchName}, Mathed = {matched}, Import = {import}");
    }

    public virtual Exception Exception { get; set; }
    public virtual string FileName { get; set; }
    
    public virtual string FullName { get 
            => 
            fullName; 
        set
        {
            // An unchanged path neither notifies nor re-derives the other properties.
            if (fullName == value)
            {
                return;
            }
            fullName = value;
            RaisePropertyChanged(nameof(FullName));
            DirectoryName = Path.GetDirectoryName(value);
            FileName = Path.GetFileName(value);
            // The comparison ignores case, so "yard.bak" also counts; IsBackupFile is set here but
            // never cleared.
            if (Path.GetExtension(FileName).Equals(".BAK", StringComparison.CurrentCultureIgnoreCase))
            {
                IsBackupFile = true;
                Import = false;
            }
        } 
    }
    public virtual bool Import { get; set; }
    public virtual ImportLayout ImportLayout { get; set; }
    public virtual bool IsBackupFile { get; set; }
    public virtual bool Matched { get; set; }
    public virtual string MatchName { get; set; }
    public virtual ImportMatchTypeEnum MatchType { get ; set ; }
    public virtual string Status { get; set; }
}
