/*
 * Holds a store's POS number, its main table name and a reset-on-import flag.
 */
namespace AlveTro.Models;

public class ProcessStoreModel
{
    public string POSStoreNumber { get; set; } = string.Empty;
    /// <summary>
    /// Needs a POSStoreNumber of exactly one character; any other length indexes an empty string
    /// and throws IndexOutOfRangeException.
    /// </summary>
    public char POSStoreNumberCHAR
    {
        get
        {
            if (POSStoreNumber.Length == 1)
                return POSStoreNumber[0];
            else
                return string.Empty[0];
        }
    }
    public string MainTableName { get; set; } = string.Empty;
    public bool ResetOnImport { get; set; }
}
