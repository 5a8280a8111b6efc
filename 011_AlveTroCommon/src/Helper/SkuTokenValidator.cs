/*
 * Screens SKU imports. IsAcceptable vets a single SKU token and reports a short reason when it
 * rejects it. Sniff classifies a file's leading bytes as zip, OLE2, PDF, binary or text, and
 * Describe turns that kind into message wording. Known signatures are tried before LooksBinary's
 * byte statistics.
 */
using System;

namespace AlveTro.Common.Helper;

public static class SkuTokenValidator
{
    public const int MaxSkuLength = 25;

    /// <summary>
    /// Decoders put U+FFFD in place of bytes they cannot decode, so its presence means the text was
    /// read with the wrong encoding.
    /// </summary>
    private const char ReplacementChar = '\uFFFD';

    /// <summary>
    /// The checks run in order and the first failure decides the reason. "AB 12" gives "contains
    /// spaces", while a 26-character token fails on length before any character is looked at. On
    /// success the reason is empty.
    /// </summary>
    public static bool IsAcceptable(string sku, out string reason)
    {
        if (string.IsNullOrWhiteSpace(sku))
        {
            reason = "blank";
            return false;
        }

        if (sku.Length > MaxSkuLength)
        {
            reason = $"longer than {MaxSkuLength} characters";
            return false;
        }

        foreach (var c in sku)
        {
            if (char.IsWhiteSpace(c))
            {
                reason = "contains spaces";
                return false;
            }

            if (c == ReplacementChar)
            {
                reason = "contains unreadable characters";
                return false;
            }

            if (char.IsControl(c))
            {
                reason = "contains control characters";
                return false;
            }

            // Tabs and DEL are already caught above, so this catches printable non-ASCII
            // characters such as 'é' (0xE9).
            if (c < 0x20 || c > 0x7E)
            {
                reason = "contains characters that are not letters, digits or punctuation";
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    public static ImportFileKind Sniff(ReadOnlySpan<byte> head)
    {
        // Known binary signatures are checked before the text fallback.
        if (StartsWith(head, [0x50, 0x4B, 0x03, 0x04]) || StartsWith(head, [0x50, 0x4B, 0x05, 0x06]))
            return ImportFileKind.Zip;

        if (StartsWith(head, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]))
            return ImportFileKind.Ole2;

        if (StartsWith(head, [0x25, 0x50, 0x44, 0x46]))
            return ImportFileKind.Pdf;

        return LooksBinary(head) ? ImportFileKind.Binary : ImportFileKind.Text;
    }

    public static bool LooksBinary(ReadOnlySpan<byte> head)
    {
        if (head.Length == 0)
            return false;

        var controlBytes = 0;
        foreach (var b in head)
        {
            if (b == 0x00)
                return true;               // NUL is never part of a text SKU file
            if (b < 0x20 && b != 0x09 && b != 0x0A && b != 0x0D)
                controlBytes++;
        }

        // More than 1% raw control characters (outside tab/LF/CR): not a text file.
        return controlBytes * 100 > head.Length;
    }

    public static string Describe(ImportFileKind kind) => kind switch
    {
        ImportFileKind.Zip => "a zipped or Excel file",
        ImportFileKind.Ole2 => "an Excel or other Office file",
        ImportFileKind.Pdf => "a PDF",
        ImportFileKind.Binary => "not a text file",
        _ => "a text file"
    };

    /// <summary>
    /// A head shorter than the signature never matches, so a truncated file falls through to the
    /// text or binary test.
    /// </summary>
    private static bool StartsWith(ReadOnlySpan<byte> head, ReadOnlySpan<byte> signature)
        => head.Length >= signature.Length && head[..signature.Length].SequenceEqual(signature);
}
