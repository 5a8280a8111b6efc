/*
 * Pairs a string with an integer sort key set once in the constructor: "12" gives 12, while "A1"
 * or null gives 99999.
 */
namespace AlveTro.Common.Models;

public class SortableNumericString
{
    public SortableNumericString(string value)
    {
        SortValueString = value;
        if (int.TryParse(SortValueString, out int intValue))
        {
            SortValueInteger = intValue;
        }
        else
        {
            SortValueInteger = 99999;
        }
    }

    public int SortValueInteger { get; set; }

    public string SortValueString { get; set; }
}
