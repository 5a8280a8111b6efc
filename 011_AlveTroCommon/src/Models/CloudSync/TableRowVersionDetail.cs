/*
 * Holds one table's row count and its highest and lowest rowversion, keeping each rowversion as
 * raw bytes and also exposing it as a 64-bit number.
 */
namespace AlveTro.Common.Models.CloudSync;

/// <summary>
/// Per-table rowversion statistics.
/// </summary>
public class TableRowVersionDetail
{
    public string TableName { get; set; }
    public byte[] MaxRowVersion { get; set; }
    public byte[] MinRowVersion { get; set; }
    public int RecordCount { get; set; }


    /// <summary>Converts big-endian binary rowversion to a 64-bit value.</summary>
    public long MaxRowVersionBigInt => BigEndianToUInt64(MaxRowVersion);
    public long MinRowVersionBigInt => BigEndianToUInt64(MinRowVersion);

    /// <summary>
    /// Combines bytes 0 to 7 with the first byte as most significant; for example 00 00 00 00 00 00
    /// 07 D1 gives 2001. Bytes after the eighth are ignored. A null array gives 0, and an array
    /// shorter than eight bytes throws an index error that the catch also turns into 0.
    /// </summary>
    private long BigEndianToUInt64(byte[] bigEndianBinary)
    {
        try
        {
            if (bigEndianBinary != null)
                return ((long)bigEndianBinary[0] << 56)
                     | ((long)bigEndianBinary[1] << 48)
                     | ((long)bigEndianBinary[2] << 40)
                     | ((long)bigEndianBinary[3] << 32)
                     | ((long)bigEndianBinary[4] << 24)
                     | ((long)bigEndianBinary[5] << 16)
                     | ((long)bigEndianBinary[6] << 8)
                     | bigEndianBinary[7];
        }
        catch (Exception) { return 0; }
        return 0;
    }
}
