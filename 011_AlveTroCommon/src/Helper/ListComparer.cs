/*
 * Compares two string lists as sets. Blank entries are dropped, then each side is subtracted from
 * the other, case-insensitively unless a comparer is passed. A match returns a success wrapping
 * empty Missing and Extra lists. A mismatch returns a failure whose exception message lists the
 * differences, so the lists reach the caller only as text.
 */
using AlveTro.Common.Models;

namespace AlveTro.Common.Helper;

public static class ListComparer
{
    public static Result<ListCompareResult> CompareStringLists(List<string> actual, List<string> expected, StringComparer? stringComparer = null, bool ignoreExtraInActual = false)
    {
        stringComparer = stringComparer == null ? StringComparer.OrdinalIgnoreCase : stringComparer;

        var result = new ListCompareResult();

        // Except yields distinct items, so duplicates collapse: expected ["A","a","B"] against
        // actual ["a"] gives Missing ["B"].
        result.Missing = expected
            .Where(x => !string.IsNullOrEmpty(x))
            .Except(actual.Where(x => !string.IsNullOrEmpty(x)), stringComparer)
            .ToList();

        if (ignoreExtraInActual)
        {
            // Extra is left empty, so only missing items decide the outcome.
            result.Extra = new List<string>();
        }
        else
        {
            result.Extra = actual
                .Where(x => !string.IsNullOrEmpty(x))
                .Except(expected.Where(x => !string.IsNullOrEmpty(x)), stringComparer)
                .ToList();
        }

        if (result.Missing.Count == 0 && result.Extra.Count == 0)
        {
            Console.WriteLine("Lists match perfectly.");
            return Result<ListCompareResult>.Success(result);
        }

        var message = new System.Text.StringBuilder();

        if (result.Missing.Count > 0)
        {
            message.AppendLine("Missing items (expected but not found):");
            foreach (var item in result.Missing)
                message.AppendLine($"  - {item}");
        }

        if (result.Extra.Count > 0)
        {
            message.AppendLine("Extra items (found but not expected):");
            foreach (var item in result.Extra)
                message.AppendLine($"  - {item}");
        }

        return Result<ListCompareResult>.Failure(new Exception(message.ToString()));
    }
}

public class ListCompareResult
{
    /// <summary>
    /// Mirrors the check CompareStringLists makes before it chooses success or failure.
    /// </summary>
    public bool IsSuccess => Missing.Count == 0 && Extra.Count == 0;
    public List<string> Missing { get; set; } = new();
    public List<string> Extra { get; set; } = new();
}
