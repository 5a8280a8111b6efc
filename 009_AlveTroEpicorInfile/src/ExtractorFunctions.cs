/*
 * Maps a file name, by its ending, to an EagleServerFileSpecification holding both an SCO and a
 * Linux layout, or returns null for any other ending. Each branch fills both layouts so
 * CurrentVersion can choose between them later. In every pair, RecordLength minus
 * RecordHeaderLength is the same on both servers (IN 966, INX 512, SH 192, AN 91, YI 384), so body
 * offsets work for either layout once the header is stripped.
 */
using System;







namespace AlveTro.Epicor.Infile;



public class ExtractorFunctions
{
    /// <summary>
    /// The expected leading bytes of a Linux IN record, compared byte for byte by its validator.
    /// </summary>
    private static readonly byte[] INHeaderLinux = new byte[]
        {0x00, 0x00, 0x03, 0xc6, 0x00, 0x00, 0x03, 0xc6};
    /// <summary>
    /// The expected leading bytes of an SCO IN record: four bytes here against eight on Linux.
    /// </summary>
    private static readonly byte[] INHeaderSCO = new byte[] { 0x03, 0xc6, 0x03, 0xc6 };
    
    public static EagleServerFileSpecification getFileSpecs(string fileName, string LinuxOrSCO)
    {
        var fileSpecification = new EagleServerFileSpecification(LinuxOrSCO);

        // Endings are tested in the order IN, INX, SH, YI, AN. None is a suffix of another, so a
        // name matches at most one branch.
        if (fileName.EndsWith("IN"))
        {
            fileSpecification.SCOVersion = new EagleFileSpecification()
            {
                FileName = "IN",
                DecodedName = "~IN",
                FilePath = @"/%2E%2E/%2E%2E/SIF1/",
                FilePathCompatible = "/SIF1",
                HeaderSize = 1024,
                ChunkSize = 512,
                RecordLength = 974,
                RecordHeaderLength = 8,
                Validator = (record) =>
                {
                    for (var x = 0; x < 4; x += 1)
                        if (record[x] != INHeaderSCO[x])
                            return false;

                    // Byte 8 is the first body byte and the start of the 14-byte SKU field. A 0x04
                    // there, or any zero byte within the SKU, rejects the record. This lambda has
                    // no try block, so a record under 22 bytes throws rather than returning false.
                    if (record[8] == 0x04) return false;
                    for (var x = 0; x < 14; x += 1)
                        if (record[x + 8] == 0x00) return false;
                    
                    return true;
                }
            };

            // The Linux IN layout has a 2048-byte file header and a 15-byte record header. Like
            // every Linux layout, its ChunkSize is 0; the SCO layouts use 512 or 1024, except YI.
            fileSpecification.LinuxVersion = new EagleFileSpecification()
            {
                FileName = "IN",
                DecodedName = "~IN",
                FilePath = @"/%2E%2E/%2E%2E/%2E%2E/u1/SIF1/",
                FilePathCompatible = "/u1/SIF1",
                HeaderSize = 2048,
                ChunkSize = 0,
                RecordLength = 981,
                RecordHeaderLength = 15,
                Validator = (record) =>
                {
                    // An index error on a short record counts as invalid instead of propagating.
                    try
                    {
                        for (var x = 0; x < 8; x += 1)
                            if (record[x] != INHeaderLinux[x])
                                return false;

                        // Byte 8 lies inside the 15-byte Linux header and must be zero. Byte 15
                        // starts the body, so the 0x04 and zero-SKU tests are the SCO ones shifted
                        // by seven.
                        if (record[8] != 0x00 || record[15] == 0x04) return false;
                        for (var x = 0; x < 14; x += 1)
                            if (record[x + 15] == 0x00) return false;
                        
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            };
            
            return fileSpecification;
        }

        if (fileName.EndsWith("INX"))
        {
            // The SCO INX, SH and AN layouts, the Linux AN layout and both YI layouts set no
            // Validator, so ValidateRecord accepts every record for them.
            fileSpecification.SCOVersion = new EagleFileSpecification()
            {
                FileName = "INX",
                DecodedName = "~INX",
                FilePath = @"/%2E%2E/%2E%2E/SIF1/",
                FilePathCompatible = "/SIF1",
                HeaderSize = 512,
                ChunkSize = 512,
                RecordLength = 516,
                RecordHeaderLength = 4
            };

            // Only the byte at offset 8, inside the Linux record header, is checked, and it must
            // be zero.
            fileSpecification.LinuxVersion = new EagleFileSpecification()
            {
                FileName = "INX",
                DecodedName = "~INX",
                FilePath = @"/%2E%2E/%2E%2E/%2E%2E/u1/SIF1/",
                FilePathCompatible = "/u1/SIF1",
                HeaderSize = 512,
                ChunkSize = 0,
                RecordLength = 527,
                RecordHeaderLength = 15,
                Validator = (record) => { return record[8] == 0x00; }
            };
            
            return fileSpecification;
        }

        if (fileName.EndsWith("SH"))
        {
            fileSpecification.SCOVersion = new EagleFileSpecification()
            {
                FileName = "SH",
                DecodedName = "~SH",
                FilePath = @"/%2E%2E/%2E%2E/SIF2/",
                FilePathCompatible = "/SIF2",
                HeaderSize = 1024,
                ChunkSize = 1024,
                RecordLength = 196,
                RecordHeaderLength = 4
            };

            fileSpecification.LinuxVersion = new EagleFileSpecification()
            {
                FileName = "SH",
                DecodedName = "~SH",
                FilePath = @"/%2E%2E/%2E%2E/%2E%2E/u1/SIF2/",
                FilePathCompatible = "/u1/SIF2",
                HeaderSize = 1024,
                ChunkSize = 0,
                RecordLength = 207,
                RecordHeaderLength = 15,
                Validator = (record) => { return record[8] == 0x00; }
            };
            
            return fileSpecification;
        }

        if (fileName.EndsWith("YI"))
        {
            // YI has no file header or record header on either server, and its two layouts differ
            // only in path.
            fileSpecification.SCOVersion = new EagleFileSpecification()
            {
                FileName = "YI",
                DecodedName = "~YI",
                FilePath = @"/%2E%2E/%2E%2E/ITR/",
                FilePathCompatible = "/ITR",
                HeaderSize = 0,
                ChunkSize = 0,
                RecordLength = 384,
                RecordHeaderLength = 0
            };

            fileSpecification.LinuxVersion = new EagleFileSpecification()
            {
                FileName = "YI",
                DecodedName = "~YI",
                FilePath = @"/%2E%2E/%2E%2E/%2E%2E/u1/ITR/",
                FilePathCompatible = "/u1/ITR",
                HeaderSize = 0,
                ChunkSize = 0,
                RecordLength = 384,
                RecordHeaderLength = 0
            };
            
            return fileSpecification;
        }

        if (fileName.EndsWith("AN"))
        {
            fileSpecification.SCOVersion = new EagleFileSpecification()
            {
                FileName = "AN",
                DecodedName = "~AN",
                FilePath = @"/%2E%2E/%2E%2E/SIF/",
                FilePathCompatible = "/SIF",
                HeaderSize = 512,
                ChunkSize = 512,
                RecordLength = 95,
                RecordHeaderLength = 4
            };

            fileSpecification.LinuxVersion = new EagleFileSpecification()
            {
                FileName = "AN",
                DecodedName = "~AN",
                FilePath = @"/%2E%2E/%2E%2E/%2E%2E/u1/SIF/",
                FilePathCompatible = "/u1/SIF",
                HeaderSize = 512,
                ChunkSize = 0,
                RecordLength = 106,
                RecordHeaderLength = 15
            };

            return fileSpecification;
        }

        // Any other ending yields null, so callers must check for it before reading
        // CurrentVersion.
        return null;
    }
}
