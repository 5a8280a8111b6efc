/*
 * Records the timing and outcome of importing one store and formats it as a tab-separated row.
 * StartTime is fixed at construction, and EndTime moves to the current time on every assignment of
 * RecordsImported. The elapsed time therefore runs up to the last count update. ToString columns
 * match the order in Header.
 */
using System;

namespace AlveTro.Common.Models
{
  public class StoreImportResult
  {


    public StoreImportResult(string storeNumber)
    {
      StoreNumber = storeNumber;
      StartTime = DateTime.Now;
    }
    public static string Header => "StoreNumber" + "\t" +
               "Records" + "\t" +
               "Seconds" + "\t" +
               "Comment";

    /// <summary>
    /// Only the RecordsImported setter assigns this, so it keeps DateTime's default until a count
    /// is set.
    /// </summary>
    public DateTime EndTime { get; private set; }

    public Exception? Exception { get; set; }

    public string? Memo { get; set; }

    private long recordsImported;
    public long RecordsImported
    {
      get => recordsImported;
      set
      {
        recordsImported = value;
        EndTime = DateTime.Now;
      }
    }
    public DateTime StartTime { get; private set; }

    public string StoreNumber { get; private set; }

    public override string ToString()
    {
      // The seconds column uses n0 formatting, so 3.6 elapsed seconds prints as "4sec", and Memo
      // and the exception message are joined into the last column.
      return $"{StoreNumber}" + "\t" +
             $"{RecordsImported}" + "\t" +
             $"{EndTime.Subtract(StartTime).TotalSeconds:n0}sec" + "\t" +
             $"{Memo}{Exception?.Message}";
    }
  }
}
