/*
 * Describes one startup diagnostic entry. It takes the later of two optional dates as the last
 * update and counts the whole days since then.
 */
namespace AlveTro.ViewModels;

public class DiagnosticStartupDetail
{
    public string Name { get; set; } = string.Empty;
    public DateTime? LastDate { get; set; }
    public DateTime? LastDateDB { get; set; }

    public double DayAgo => Math.Floor(DateTime.Now.Subtract(LastUpdated).TotalDays);

    public DateTime LastUpdated
    {
        get
        {
            if (LastDate.HasValue
                &&
                LastDateDB.HasValue)
            {
                if (LastDate.Value > LastDateDB.Value)
                    return LastDate.Value;
                else return LastDateDB.Value;
            }


            if (LastDate.HasValue)
                return LastDate.Value;
            if (LastDateDB.HasValue)
                return LastDateDB.Value;

            // With neither date set, the entry reads as updated a year ago, so DayAgo comes out
            // near 365.
            return DateTime.Now.AddYears(-1);
        }
    }

    public int Records { get; set; }
}
