/*
 * Orders strings in "natural" order, so "file9" comes before "file10". Compare cuts each string
 * into runs of all-digit or all-non-digit characters, one run from each side per pass, and
 * compares the pair. InChunk decides whether a character may join the current run. Two digit runs
 * are compared as numbers; any other pair is compared as text. The first unequal pair decides the
 * result.
 */
using System.Numerics;
using System.Text;

namespace AlveTro.Helper;

public class AlphanumComparator : IComparer<object>
{
    private enum ChunkType { Alphanumeric, Numeric };

    /// <summary>
    /// Returns whether ch belongs to the same kind of run as otherCh. The kind is taken from
    /// otherCh, the run's first character: a digit joins only a digit run, and a non-digit joins
    /// only a non-digit run.
    /// </summary>
    private bool InChunk(char ch, char otherCh)
    {
        ChunkType type = ChunkType.Alphanumeric;

        if (char.IsDigit(otherCh))
        {
            type = ChunkType.Numeric;
        }

        if ((type == ChunkType.Alphanumeric && char.IsDigit(ch))
            || (type == ChunkType.Numeric && !char.IsDigit(ch)))
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// Non-string or null arguments compare as equal (0). Example: "file10" against "file9" gives
    /// the runs "file"/"file", which are equal, then 10 against 9, which returns 1.
    /// </summary>
    public int Compare(object x, object y)
    {
        string s1 = x as string;
        string s2 = y as string;
        if (s1 == null || s2 == null)
        {
            return 0;
        }

        int thisMarker = 0;
        int thatMarker = 0;

        // The loop runs while either string has characters left. Running out first sorts earlier,
        // so "abc" comes before "abc1".
        while (thisMarker < s1.Length || thatMarker < s2.Length)
        {
            if (thisMarker >= s1.Length)
            {
                return -1;
            }
            else if (thatMarker >= s2.Length)
            {
                return 1;
            }

            char thisCh = s1[thisMarker];
            char thatCh = s2[thatMarker];

            StringBuilder thisChunk = new StringBuilder();
            StringBuilder thatChunk = new StringBuilder();

            // The first character always starts a run. Later characters are added only while they
            // keep the run's kind, and each step advances the marker.
            while ((thisMarker < s1.Length) && (thisChunk.Length == 0 || InChunk(thisCh, thisChunk[0])))
            {
                thisChunk.Append(thisCh);
                thisMarker++;

                if (thisMarker < s1.Length)
                {
                    thisCh = s1[thisMarker];
                }
            }

            while ((thatMarker < s2.Length) && (thatChunk.Length == 0 || InChunk(thatCh, thatChunk[0])))
            {
                thatChunk.Append(thatCh);
                thatMarker++;

                if (thatMarker < s2.Length)
                {
                    thatCh = s2[thatMarker];
                }
            }

            int result = 0;
            // If both chunks contain numeric characters, sort them numerically
            if (char.IsDigit(thisChunk[0]) && char.IsDigit(thatChunk[0]))
            {
                // Digit runs of any length are compared by value. Leading zeros are
                // ignored, so "a007" equals "a7".
                BigInteger thisNumericValue = BigInteger.Parse(thisChunk.ToString());
                BigInteger thatNumericValue = BigInteger.Parse(thatChunk.ToString());

                if (thisNumericValue < thatNumericValue)
                {
                    result = -1;
                }

                if (thisNumericValue > thatNumericValue)
                {
                    result = 1;
                }
            }
            else
            {
                // This branch handles two text runs, and also one digit run against one text run.
                // It uses string.CompareTo, so the order depends on the current culture.
                result = thisChunk.ToString().CompareTo(thatChunk.ToString());
            }

            if (result != 0)
            {
                return result;
            }
        }

        return 0;
    }
}
