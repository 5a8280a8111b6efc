/*
 * Static decoders that read fixed-offset fields out of a raw record buffer as packed digits,
 * big-endian integers, bits, packed dates or text. None checks bounds, so a field past the buffer
 * end throws. ParseBinaryCodedInteger, ParseFloat and both date readers treat a first byte of 0x20
 * (space) as blank.
 */
using AlveTro.Common.Models.DapperModels;

using System;







namespace AlveTro.Epicor.Infile;



public class EagleParser
{
    /// <summary>
    /// Each byte but the last yields two digits, high nibble first. The last byte yields one digit,
    /// and if bit 0x02 of its low nibble is clear the result is negative. Bytes 12 34 5F with
    /// length 3 give 12345; bytes 12 34 5C give -12345.
    /// </summary>
    public static int ParseBinaryCodedInteger(Byte[] sku, int startByte, int length)
    {
        var i = 0;
        if (sku[startByte] == 0x20) return 0;
        for (var j = 0; j < length - 1; j++)
        {
            i = i * 10 + ((sku[startByte + j] & 0xF0) / 0x10);
            i = i * 10 + (sku[startByte + j] & 0xF);
        }

        i = i * 10 + ((sku[startByte + length - 1] & 0xF0) / 0x10);
        if ((sku[startByte + length - 1] & 0x02) == 0) i = -i;
        return 20202 == i || 2020202 == i ? 0 : i;
    }

    public static bool ParseBit(byte[] sku, int startByte, int bitPosition)
    {
        return (sku[startByte] & (int) Math.Pow(2, bitPosition)) != 0;
    }

    /// <summary>
    /// The top seven bits of the first byte count years from 1970. Its low bit and the top three
    /// bits of the second byte form the month, and the low five bits are the day. A blank field
    /// gives the 1970 fallback; impossible values give the 2100 fallback.
    /// </summary>
    public static DateTime ParseDate(byte[] sku, int startByte)
    {
        try
        {
            if (sku[startByte] == 0x20 || sku[startByte] == 0) return new DateTime(1970, 1, 1);
            var year = ((sku[startByte] & 0xFE) / 0x2) + 1970;
            var month = ((sku[startByte] & 0x01) * 0x8) + ((sku[startByte + 1] & 0xE0) / 0x20);
            var day = sku[startByte + 1] & 0x1F;
            return new DateTime(year, month, day);
        }
        catch (Exception)
        {
            return new DateTime(2100, 1, 1);
        }
    }

    /// <summary>
    /// Uses the same date packing, then reads hour, minute and second from bytes whose two nibbles
    /// are decimal digits, so 0x23 is 23. A blank field returns the 2100 fallback, and bad values
    /// throw because there is no catch.
    /// </summary>
    public static DateTime ParseDateTime(byte[] sku, int startByte)
    {
        if (sku[startByte] == 0x20 || sku[startByte] == 0) return new DateTime(2100, 1, 1);
        var year = ((sku[startByte] & 0xFE) / 0x2) + 1970;
        var month = ((sku[startByte] & 0x01) * 0x8) + ((sku[startByte + 1] & 0xE0) / 0x20);
        var day = sku[startByte + 1] & 0x1F;
        var hour = (((sku[startByte + 2] & 0xF0) / 0x10) * 10) + (sku[startByte + 2] & 0xF);
        var minutes = (((sku[startByte + 3] & 0xF0) / 0x10) * 10) + (sku[startByte + 3] & 0xF);
        var seconds = (((sku[startByte + 4] & 0xF0) / 0x10) * 10) + (sku[startByte + 4] & 0xF);
        return new DateTime(year, month, day, hour, minutes, seconds);
    }

    /// <summary>
    /// Uses ParseBinaryCodedInteger's digit packing, then divides by 10^power. Bytes 00 00 00 01 23
    /// 4F with length 6 and power 2 give 1234, which is returned as about 12.34.
    /// </summary>
    public static float ParseFloat(byte[] sku, int startByte, int length, int power)
    {
        float value = 0;
        if (sku[startByte] == 0x20) return 0;
        for (var i = 0; i < length - 1; i++)
        {
            value = value * 10 + ((sku[startByte + i] & 0xF0) / 0x10);
            value = value * 10 + (sku[startByte + i] & 0xF);
        }

        value = value * 10 + ((sku[startByte + length - 1] & 0xF0) / 0x10);
        if ((sku[startByte + length - 1] & 0x02) == 0) value = -value;
        if (power == 0 && (int) value == 20202) return 0;
        return value / (float) Math.Pow(10, power);
    }

    /// <summary>
    /// Reads the bytes as an unsigned big-endian number: 01 02 gives 258.
    /// </summary>
    public static int ParseInteger(byte[] sku, int startByte, int length)
    {
        var i = 0;
        for (var j = 0; j < length; j++) i = (i * 0x100) + sku[startByte + j];
        return 20202 == i ? 0 : i;
    }

    /// <summary>
    /// Each byte becomes the char with the same code, commas and apostrophes become spaces, and
    /// padding is kept. A zero first byte returns an empty string.
    /// </summary>
    public static string ParseString(byte[] sku, int startByte, int length)
    {
        var s = string.Empty;
        if (sku[startByte] == 0) return string.Empty;
        for (var i = 0; i < length; i++)
            if (sku[startByte + i] != 0x2C && sku[startByte + i] != 0x27)
                s += (char) sku[startByte + i];
            else
                s += " ";

        return s;
    }



    public static string ParseStringAlignWithSpaces(byte[] sku, int startByte, int length)
    {
        var s = string.Empty;
        if (sku[startByte] == 0) return string.Empty;
        for (var i = 0; i < length; i++)
            if (sku[startByte + i] != 0x2C && sku[startByte + i] != 0x27)
                s += (char) sku[startByte + i];
            else
                s += " ";

        // All-digit values are right-aligned to the field width and everything else is
        // left-aligned: "  42 " at width 5 becomes "   42".
        if (System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), @"^[0-9]+$"))
            return s.Trim().PadLeft(length);
        
        return s.Trim().PadRight(length);
    }
}
