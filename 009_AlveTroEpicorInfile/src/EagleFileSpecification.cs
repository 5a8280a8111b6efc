/*
 * Describes one server file layout: the sizes of its file header, chunks, records and per-record
 * header, plus an optional Validator that ValidateRecord treats as accept-all when unset.
 */
using System;







namespace AlveTro.Epicor.Infile;



public struct EagleFileSpecification
{
    public int ChunkSize { get; set; }
    public string DecodedName { get; set; }
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public string FilePathCompatible { get; set; }
    public int HeaderSize { get; set; }
    public int RecordHeaderLength { get; set; }
    public int RecordLength { get; set; }
    public Func<byte[], bool> Validator { get; set; }

    /// <summary>
    /// Moves the bytes from index onward to the front of a same-length array, so the last index
    /// bytes stay zero.
    /// </summary>
    public static Byte[] TrimStart(Byte[] record, int index)
    {
        var l = new byte[record.Length];
        for (var i = 0; i < record.Length - index; i++) l[i] = record[i + index];
        return l;
    }

    public bool ValidateRecord(byte[] record)
    {
        return Validator is null || Validator(record);
    }
    
}
