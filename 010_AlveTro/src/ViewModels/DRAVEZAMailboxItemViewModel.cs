/*
 * Wraps one mailbox item for display, taking its file name, size and date from whichever of its
 * FTP or local data is present. Initialize must supply the item before any property is read. The
 * file type is not stored: the injected mailbox service works it out from FileName each time it is
 * read.
 */
using DevExpress.Mvvm.DataAnnotations;

using AlveTro.Common.Models;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.DTO;
using AlveTro.Services;
using DevExpress.Mvvm;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class DRAVEZAMailboxItemViewModel : ViewModelBase
{
    public DRAVEZAMailboxItem DRAVEZAMailboxItem { get; private set; }

    private readonly IDIBMailboxService dravezaMailboxService;

    /// <summary>
    /// Must be called before any file property is read; they all dereference DRAVEZAMailboxItem.
    /// </summary>
    public void Initialize(DRAVEZAMailboxItem dravezaMailboxItem, DRAVEZAMailboxItemType dravezaMailboxItemType)
    {
        DRAVEZAMailboxItem = dravezaMailboxItem;
        DRAVEZAMailboxItemType = dravezaMailboxItemType;
    }
    public DRAVEZAMailboxItemViewModel(IDIBMailboxService dravezaMailboxService)
    {
        this.dravezaMailboxService = dravezaMailboxService;
    }

    /// <summary>
    /// Local -> FTP -> ""
    /// </summary>
    public virtual string FileName
    {
        get
        {
            // A local name is a full path reduced to its last segment, e.g. C:\In\a.dat gives
            // a.dat, while the FTP name is returned as it is.
            if (!string.IsNullOrEmpty(DRAVEZAMailboxItem.LocalFileName))
                return Path.GetFileName(DRAVEZAMailboxItem.LocalFileName);

            if (!string.IsNullOrEmpty(DRAVEZAMailboxItem.FTPFileName))
                return DRAVEZAMailboxItem.FTPFileName;

            return string.Empty;
        }
    }

    /// <summary>
    /// FTP -> Local -> 0
    /// </summary>
    public virtual long FileSize
    {
        get
        {
            // An FTP size of 0 is passed over, but a stored local size is used even when it is 0.
            if (DRAVEZAMailboxItem.FTPFileSize != null && DRAVEZAMailboxItem.FTPFileSize.Value > 0)
                return DRAVEZAMailboxItem.FTPFileSize.Value;

            if (DRAVEZAMailboxItem.LocalFileSize != null)
                return DRAVEZAMailboxItem.LocalFileSize.Value;

            // As a last resort the size is read from disk, so this getter touches the file system
            // on each read that reaches this point.
            if (!string.IsNullOrEmpty(DRAVEZAMailboxItem.LocalFileName) && File.Exists(DRAVEZAMailboxItem.LocalFileName))
                return new FileInfo(DRAVEZAMailboxItem.LocalFileName).Length;

            return 0;
        }
    }

    /// <summary>
    /// FTP -> MMProcessDate -> Now
    /// </summary>
    public virtual DateTime FileDate
    {
        get
        {
            // An FTP date equal to the fixed value in the code is skipped, the same as a missing
            // one.
            if (DRAVEZAMailboxItem.FTPFileDate != null && DRAVEZAMailboxItem.FTPFileDate != new DateTime(2000, 1, 1))
                return DRAVEZAMailboxItem.FTPFileDate.Value;

            if (MMProcessDate != null)
                return MMProcessDate.Value;

            // With no stored date the current time is returned, so repeated reads give different
            // values.
            return DateTime.Now;
        }
    }

    /// <summary>
    /// The byte count is divided by 1024 and rounded to a whole number in the current culture, e.g.
    /// 3000 bytes is 2.93 and shows as 3 KB.
    /// </summary>
    public virtual string FileSizeKB => (FileSize / 1024d).ToString("N0") + " KB";


    public virtual DateTime? MMProcessDate => DRAVEZAMailboxItem.MMProcessDate;

    public virtual int DRAVEZAMailboxItemId => DRAVEZAMailboxItem.DRAVEZAMailboxItemId;

    public virtual string MemberNumber => DRAVEZAMailboxItem.MemberNumber;

    public virtual string MailboxName => DRAVEZAMailboxItem.MailboxName;

    public virtual string LocalFileName => DRAVEZAMailboxItem.LocalFileName;

    public virtual byte[]? LocalFileHash => DRAVEZAMailboxItem.LocalFileHash;


    public virtual bool ProcessSelected { get; set; }


    /// <summary>
    /// Indicates file was downloaded and now pulled directly from Temp
    /// </summary>
    public virtual bool FromDownloadTemp { get; set; }

    /// <summary>
    /// Indicates if this Item was from MM Processed or FTP Pending
    /// </summary>
    public virtual DRAVEZAMailboxItemType DRAVEZAMailboxItemType { get; set; }

    /// <summary>
    /// Recomputed from FileName on every read, so it follows the same local-then-FTP name choice.
    /// </summary>
    public virtual DRAVEZAMailboxFileType DRAVEZAMailboxFileType => dravezaMailboxService.GetDRAVEZAMailboxFileType(FileName);

    /// <summary>
    /// Only two file types get a label; any other value shows Unknown.
    /// </summary>
    public virtual string DRAVEZAMailboxFileTypeText => DRAVEZAMailboxFileType switch
    {
        DRAVEZAMailboxFileType.POSLOAD => $"POS Load [{DRAVEZAMailboxFileType}]",
        DRAVEZAMailboxFileType.ORDCNFM => $"Order Confirmation [{DRAVEZAMailboxFileType}]",
        _ => "Unknown",
    };
}
