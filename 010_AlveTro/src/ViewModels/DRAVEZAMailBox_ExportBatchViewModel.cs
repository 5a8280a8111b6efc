/*
 * Wraps one export batch record for display and selection. The protected constructor copies the
 * record's fields in, and the DRAVEZAMailBox_ExportBatch property copies them back out into a new
 * record. Create builds the instance through ViewModelSource so its virtual properties raise
 * change notifications. Counts over the attached BatchDetails sort each line by how FuturePrice
 * compares with CurrentPrice, and BatchStatusText derives the status from the print and upload
 * dates.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Helper;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class DRAVEZAMailBox_ExportBatchViewModel : ViewModelBase
{
    #region Declarations

    private string memberNumber = string.Empty;

    #endregion

    #region Constructors

    public DRAVEZAMailBox_ExportBatchViewModel()
    {
    }

    /// <summary>
    /// Reached through Create; IsChecked starts false, and BatchDetails and Size are left unset.
    /// </summary>
    protected DRAVEZAMailBox_ExportBatchViewModel(DRAVEZAMailBox_ExportBatch draveZaMailBox_ExportBatch)
    {
        BatchStatus = draveZaMailBox_ExportBatch.BatchStatus;
        ID = draveZaMailBox_ExportBatch.ID;
        MemberNumber = draveZaMailBox_ExportBatch.MemberNumber;
        StoreNumber = draveZaMailBox_ExportBatch.StoreNumber;
        Description = draveZaMailBox_ExportBatch.Description;
        CreateDate = draveZaMailBox_ExportBatch.CreateDate;
        UploadToMailboxDate = draveZaMailBox_ExportBatch.UploadToMailboxDate;
        PrintDate = draveZaMailBox_ExportBatch.PrintDate;
        IsChecked = false;
    }

    #endregion

    #region Event Handlers



    #endregion

    #region Methods



    #endregion

    #region Properties

    public virtual ObservableCollection<DRAVEZAMailBox_ExportBatchDetails> BatchDetails { get; set; }

    /// <summary>
    /// A zero FuturePrice is left out here and counted under NoChange, so Decreases, Increases and
    /// NoChange always add up to SkuCount; with CurrentPrice 5, a FuturePrice of 4 counts here but
    /// 0 does not.
    /// </summary>
    public virtual int Decreases
    {
        get
        {
            if (BatchDetails != null)
                return BatchDetails.Where(x => x.FuturePrice < x.CurrentPrice && x.FuturePrice != decimal.Zero).Count();
            return 0;
        }
    }

    public virtual int Increases
    {
        get
        {
            if (BatchDetails != null)
                return BatchDetails.Where(x => x.FuturePrice > x.CurrentPrice && x.FuturePrice != decimal.Zero).Count();
            return 0;
        }
    }

    /// <summary>
    /// Counts equal prices and every zero FuturePrice, whatever CurrentPrice is; all three counts
    /// return 0 while BatchDetails is null.
    /// </summary>
    public virtual int NoChange
    {
        get
        {
            if (BatchDetails != null)
                return BatchDetails.Where(x => x.FuturePrice == x.CurrentPrice || x.FuturePrice == decimal.Zero).Count();
            return 0;
        }
    }

    public virtual int SkuCount
    {
        get
        {
            if (BatchDetails != null)
                return BatchDetails.Count;
            return 0;
        }
    }

    #endregion

    #region Properties (Exposed)

    public virtual int BatchStatus { get; set; }

    [NotMapped]
    public virtual string BatchStatusText
    {
        // The getter writes BatchStatus back from the dates, and the upload check runs second so
        // it wins: with both dates set the status becomes 2, Finalized, and with only PrintDate it
        // becomes 1. With neither date set the stored status is shown as is, and any value outside
        // 0 to 2 reads as Unknown.
        get
        {
            if (PrintDate != null)
                BatchStatus = 1;
            if (UploadToMailboxDate != null)
                BatchStatus = 2;

            return BatchStatus switch
            {
                0 => "Created",
                1 => "Printed",
                2 => "Finalized",
                _ => "Unknown",
            };
        }
    }

    [NotMapped]
    public virtual string CreateDateText
    {
        // Joins the current culture's short date and short time with a dash.
        get { return $"{CreateDate:d} - {CreateDate:t}"; }
    }

    public virtual DateTime CreateDate { get; set; } = DateTime.Now;

    /// <summary>
    /// Builds a fresh record on every read; MemberNumber goes out in its padded form, and
    /// IsChecked, Size and BatchDetails are not carried over.
    /// </summary>
    public DRAVEZAMailBox_ExportBatch DRAVEZAMailBox_ExportBatch
    {
        get
        {
            return new DRAVEZAMailBox_ExportBatch
            {
                BatchStatus = BatchStatus,
                ID = ID,
                MemberNumber = MemberNumber,
                StoreNumber = StoreNumber,
                Description = Description,
                CreateDate = CreateDate,
                UploadToMailboxDate = UploadToMailboxDate,
                PrintDate = PrintDate
            };
        }
    }

    public virtual string Description { get; set; } = string.Empty;

    public virtual int ID { get; set; }

    [NotMapped]
    public virtual bool IsChecked { get; set; }

    public virtual string MemberNumber
    {
        // The raw value is kept in the field and padded only on read; the setter raises the change
        // notification itself.
        get { return DRAVEZA.PaddedMemberNumber(memberNumber); }
        set
        {
            memberNumber = value;
            RaisePropertyChanged(nameof(MemberNumber));
        }
    }

    public virtual DateTime? PrintDate { get; set; }

    public virtual int Size { get; set; }

    public virtual string StoreNumber { get; set; } = string.Empty;

    public virtual DateTime? UploadToMailboxDate { get; set; }

    public static DRAVEZAMailBox_ExportBatchViewModel Create(DRAVEZAMailBox_ExportBatch draveZaMailBox_ExportBatch)
    {
        return ViewModelSource.Create(() => new DRAVEZAMailBox_ExportBatchViewModel(draveZaMailBox_ExportBatch));
    }

    #endregion
}
