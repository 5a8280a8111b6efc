/*
 * Collects the result of comparing one scheme's rounding points and renders it as an indented text
 * report. Callers fill Matched, Unmatched and the new and old point lists, and set IncorrectCount
 * when the two lists' sizes or contents disagree. ToString always prints the counts and every
 * unmatched range. Only when IncorrectCount is true does it also check each new point against the
 * old list, and each old point against the new list, reporting ranges that have no exact
 * counterpart.
 */
using AlveTro.Data.Entities.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlveTro.Common.Rounding.Models
{
    public class RoundingComparisonResult
    {
        public string SchemeName { get; set; } = string.Empty;
        public List<RoundingPoint> Matched { get; set; } = [];
        public List<RoundingPoint> Unmatched { get; set; } = [];
        public List<RoundingPoint> NewRounding { get; set; } = [];
        public List<RoundingPoint> OldRounding { get; set; } = [];


        /// <summary>
        /// The count properties return 0 when the list has been set to null instead of throwing.
        /// </summary>
        public int MatchedCount => Matched?.Count ?? 0;
        public int UnmatchedCount => Unmatched?.Count ?? 0;
        public bool IncorrectCount { get; set; } = false;

        public RoundingComparisonResult(string schemeName)
        {
            SchemeName = schemeName;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"\nScheme Name: {SchemeName}");
            sb.AppendLine($"\tMatched Count: {MatchedCount}");
            sb.AppendLine($"\tUnmatched Count: {UnmatchedCount}");
            sb.AppendLine($"\tIncorrect Count: {IncorrectCount}");
            foreach (RoundingPoint notMatched in Unmatched)
            {
                sb.AppendLine($"\n\t\tUnmatched:\t{notMatched.FromValue} - {notMatched.ToValue} => {notMatched.SetToValue}");

            }
            if (IncorrectCount)
            {
                sb.AppendLine($"\tNew Count: {NewRounding.Count}");
                foreach (var item in NewRounding)
                {
                    // A point counts as present only when both FromValue and ToValue match
                    // exactly. SetToValue is not compared, so a range with the same bounds but a
                    // different target goes unreported.
                    var foundInOld = OldRounding.FirstOrDefault(x => x.FromValue == item.FromValue && x.ToValue == item.ToValue);
                    if (foundInOld == null)
                    {
                        // With no exact match, a point with the same FromValue shows a changed
                        // range end, e.g. new 1.00-1.49 against old 1.00-1.99. When no point has
                        // that FromValue, the range start is absent from the other list.
                        var similarInOld = OldRounding.FirstOrDefault(x => x.FromValue == item.FromValue);
                        if (similarInOld == null)
                        {
                            sb.AppendLine($"\t\tNEWItem NOT FOUND in OLD:\t{item.FromValue} - {item.ToValue} => {item.SetToValue}");
                        }
                        else
                        {
                            sb.AppendLine($"\t\tNEWItem NOT SAME as OLD:\t{item.FromValue} - {item.ToValue} => {item.SetToValue} OLD: {similarInOld.FromValue} - {similarInOld.ToValue} => {similarInOld.SetToValue}");
                        }

                    }
                }
                sb.AppendLine($"\tOld Count: {OldRounding.Count}");
                foreach (var item in OldRounding)
                {
                    // This mirror pass starts from the old list, so a range that differs on both
                    // sides is reported once from each side.
                    var foundInNew = NewRounding.FirstOrDefault(x => x.FromValue == item.FromValue && x.ToValue == item.ToValue);
                    if (foundInNew == null)
                    {
                        var similarInNew = NewRounding.FirstOrDefault(x => x.FromValue == item.FromValue);
                        if (similarInNew == null)
                        {
                            sb.AppendLine($"\t\tOLDItem NOT FOUND IN NEW:\t{item.FromValue} - {item.ToValue} => {item.SetToValue}");
                        }
                        else
                        {
                            sb.AppendLine($"\t\tOLDItem NOT SAME as NEW:\t{item.FromValue} - {item.ToValue} => {item.SetToValue} OLD: {similarInNew.FromValue} - {similarInNew.ToValue} => {similarInNew.SetToValue}");
                        }

                    }
                }
            }

            return sb.ToString();
        }
    }
}
