using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlveTro.Common.Helper;

/// <summary>Pure (no POS I/O) core of POS-store mapping — deterministic, testable over all 256 values.</summary>
public static class PosStoreCharHelper
{
    // Sentinel stored for a store that has no character mapping.
    public const string Unmapped = "99999";

    /// <summary>
    /// Decoding under this instance uses the default fallback, so bytes with no Windows-1252
    /// character still yield one char for display instead of throwing.
    /// </summary>
    private static readonly Encoding Win1252 = Encoding.GetEncoding(1252);
    /// <summary>
    /// The exception fallback makes GetBytes throw for unmappable characters, so the caller can
    /// tell them apart rather than receive a replacement byte.
    /// </summary>
    private static readonly Encoding Win1252Strict = Encoding.GetEncoding(1252,
        new EncoderExceptionFallback(), new DecoderReplacementFallback());
    /// <summary>
    /// Typed characters below this value are ASCII, where the code point already equals the
    /// Windows-1252 byte value.
    /// </summary>
    public const int MinTypedOrdinal = 128;

    /// <summary>
    /// Validate raw user input. Problems are reported through <paramref name="error"/>, never thrown.
    /// </summary>
    public static bool IsValidUserEntry(string? input, out string? error)
    {
        if (string.IsNullOrWhiteSpace(input)) { error = "POS Store # is required."; return false; }
        // Any single character is accepted as typed; ToOrdinal later maps it to its byte value.
        if (input == Unmapped || input.Length == 1) { error = null; return true; }

        // Multi-char decimal in 128..255 round-trips; below 128 would decode as ASCII.
        if (int.TryParse(input, out var n) && n >= MinTypedOrdinal && n <= 255)
        { error = null; return true; }

        // A number outside 128..255, such as "12", is taken as a store number and gets the longer
        // explanation; anything else gets the short one.
        string msg = int.TryParse(input, out var meant)
            ? $"\"{input}\" is not a valid Epicor store designation. Epicor identifies a store by a "
              + $"SINGLE character (e.g. \"W\" or \"7\"), not by its store number. Entering \"{input}\" "
              + $"would be stored as character code {meant}, which matches no store and would import "
              + "zero rows. Enter the one-character designation Epicor reports for this store."
            : "\"" + input + "\" is not a valid Epicor store designation — it must be a single character.";
        error = msg;
        return false;
    }

    /// <summary>Single-place user-entry → stored-ordinal translation; throws only as a backstop.</summary>
    public static string FromUserEntry(string? input)
    {
        // Repeats the validation so callers that skipped IsValidUserEntry still cannot store an
        // invalid entry.
        if (!IsValidUserEntry(input, out var msg)) throw new ArgumentException(msg, nameof(input));
        return ToOrdinal(input!);
    }

    public static string ToOrdinal(string charValue)
    {
        // Null and empty map to the sentinel rather than throwing, so a blank field reads as
        // unmapped.
        if (string.IsNullOrEmpty(charValue) || charValue == Unmapped) return Unmapped;

        // Multi-char decimal in 1..255: already an ordinal.
        if (charValue.Length > 1 && int.TryParse(charValue, out var n) && n > 0 && n <= 255)
            return n.ToString();

        // A single character is stored as its Win-1252 byte value.
        var bytes = Win1252.GetBytes(charValue[0].ToString());
        // A character with no Windows-1252 form encodes to the replacement byte, which is one byte
        // long, so the code-point fallback rarely applies.
        return (bytes.Length == 1 ? bytes[0] : (int)charValue[0]).ToString();
    }

    /// <summary>A single raw byte's ordinal.</summary>
    public static string ByteToOrdinal(byte b) => ((int)b).ToString();

    /// <summary>storedValue ordinal → character; empty, unmapped and non-roundtrippable values return null.</summary>
    public static string? OrdinalToChar(string? storedValue)
    {
        if (string.IsNullOrEmpty(storedValue) || storedValue == Unmapped) return null;
        // Casting the ordinal straight to char treats it as Latin-1, not Windows-1252, so 128..159
        // give C1 controls rather than the Windows-1252 glyphs.
        if (int.TryParse(storedValue, out var n) && n > 0 && n <= 255) return ((char)n).ToString();
        // A value that fails to parse but has length one counts as a raw stored character; longer
        // values return null.
        return storedValue.Length == 1 ? storedValue : null;
    }

    /// <summary>
    /// The glyph for the panel / review list, decoded under Win-1252. Control and format
    /// characters fall back to the bare ordinal.
    /// </summary>
    public static string ToDisplayString(string? storedOrdinal)
    {
        if (string.IsNullOrEmpty(storedOrdinal) || storedOrdinal == Unmapped) return string.Empty;

        // A single digit such as "7" parses as ordinal 7, a control, so the check below shows it
        // as "7" again.
        if (int.TryParse(storedOrdinal, out var n) && n > 0 && n <= 255)
        {
            var win1252 = Win1252;
            var b = (byte)n;
            var glyph = win1252.GetString(new ReadOnlySpan<byte>(ref b));
            var ch = glyph[0];
            // Controls and format characters would draw as nothing or distort nearby text, so the
            // ordinal string is shown instead.
            return char.IsControl(ch) || char.GetUnicodeCategory(ch) == UnicodeCategory.Format
                ? storedOrdinal
                : glyph;
        }

        // Any non-numeric single character is shown as stored; longer text shows nothing.
        return storedOrdinal.Length == 1 ? storedOrdinal : string.Empty;
    }

    /// <summary>
    /// Win-1252 ordinal for a typed <paramref name="c"/>, or the numeric code point when Win-1252
    /// cannot represent it.
    /// </summary>
    public static int CharToWin1252Ordinal(char c)
    {
        if (c < MinTypedOrdinal) return c;
        try
        {
            // For example, '€' (U+20AC) encodes to one byte and returns that byte, not 8364.
            var b = Win1252Strict.GetBytes(new[] { c });
            if (b.Length == 1) return b[0];
        }
        catch (EncoderFallbackException) { /* unmappable under Win-1252 */ }

        // Characters with no Windows-1252 byte return their UTF-16 code point, which is above 255
        // and so matches no stored ordinal.
        return c;
    }

    /// <summary>
    /// <paramref name="storedValue"/> is a stored ordinal or character; <paramref name="mysqlChar"/> is what <c>SELECT STORE_CHAR</c> returned.
    /// </summary>
    public static bool MatchesMySqlStoreChar(string? storedValue, char mysqlChar)
    {
        int storedOrdinal;
        // Numeric values in 1..255 count as ordinals before the single-character rule, so a stored
        // "7" means byte 7, not the digit '7'.
        if (int.TryParse(storedValue, out var n) && n > 0 && n <= 255)
            storedOrdinal = n;
        else if (storedValue?.Length == 1)
            storedOrdinal = CharToWin1252Ordinal(storedValue[0]);
        else
            return false;

        // Both sides go through the same mapping, so a Windows-1252 glyph matches its byte ordinal
        // whichever form was stored.
        return CharToWin1252Ordinal(mysqlChar) == storedOrdinal;
    }

    /// <summary>
    /// When <paramref name="currentOrdinal"/> is not live but
    /// <c>CharToWin1252Ordinal(posStoreNumber[0])</c> is, return that LIVE ordinal (drift /
    /// code-page misread). Null when the current ordinal is already live or no live candidate
    /// exists.
    /// </summary>
    public static int? RecoverDriftedOrdinal(
        string? posStoreNumber,
        int currentOrdinal,
        ISet<int> liveOrdinals)
    {
        // A live current ordinal is never changed, even when the store number would give another
        // value.
        if (liveOrdinals.Contains(currentOrdinal)) return null;
        if (string.IsNullOrEmpty(posStoreNumber)) return null;

        var recomputed = CharToWin1252Ordinal(posStoreNumber[0]);
        // Returning the current ordinal again would not help the caller, so that case gives null
        // as well.
        return recomputed != currentOrdinal && liveOrdinals.Contains(recomputed)
            ? recomputed
            : null;
    }

    // A stored value is a character code — anything but null / "" / the Unmapped sentinel.
    public static bool IsMapped(string? storedValue)
    {
        return !string.IsNullOrEmpty(storedValue) && storedValue != Unmapped;
    }

    // Decodes ordinal → Win-1252 character for the human-readable label ("C (67)" instead of
    // the bare ordinal). Falls through to the bare ordinal for control / non-printable rows —
    // same guard shape as ToDisplayString, so the label never paints invisible glyphs.
    public static string ToDisplayLabel(int ordinal)
    {
        // Unlike OrdinalToStoreNumber, ordinals 1..31 are decoded here too and then rejected by
        // the control check.
        if (ordinal > 0 && ordinal <= 255)
        {
            var win1252 = Win1252;
            var b = (byte)ordinal;
            var glyph = win1252.GetString(new ReadOnlySpan<byte>(ref b));
            var ch = glyph[0];
            if (!char.IsControl(ch) && char.GetUnicodeCategory(ch) != UnicodeCategory.Format)
                return $"{glyph} ({ordinal})";
        }
        return ordinal.ToString();
    }

    // Display map: ordinal → Win-1252 glyph. Printable ordinals (≥32) decode to their
    // Win-1252 glyph; controls and out-of-range values keep the bare-ordinal display.
    // Display-only — never feed a match path.
    public static string OrdinalToStoreNumber(int ordinal)
    {
        // Below 32 every byte is a control character, so those skip decoding and show as numbers.
        if (ordinal >= 32 && ordinal <= 255)
        {
            var win1252 = Win1252;
            var b = (byte)ordinal;
            var glyph = win1252.GetString(new ReadOnlySpan<byte>(ref b));
            var ch = glyph[0];
            if (!char.IsControl(ch) && char.GetUnicodeCategory(ch) != UnicodeCategory.Format)
                return glyph;
        }
        return ordinal.ToString();
    }

    /// <summary>
    /// Win-1252 DISPLAY code point: the code point of the glyph an ordinal 1–255 decodes to,
    /// or the ordinal itself when it is outside that window. Display only.
    /// </summary>
    public static int Win1252DisplayCodePoint(int ordinal)
    {
        if (ordinal > 0 && ordinal <= 255)
        {
            var win1252 = Win1252;
            var b = (byte)ordinal;
            // Returns the decoded char's code point, so for example 128 gives 8364 for '€'.
            return win1252.GetString(new ReadOnlySpan<byte>(ref b))[0];
        }
        return ordinal;
    }
}
