/*
 * Holds the raw header text of one Propello export column together with two flags.
 */
namespace AlveTro.Models.Propello;
public class PropelloExportColumnInfo
{
    public PropelloExportColumnInfo(string headerValue, bool isSybefen, bool isDRAVEZA)
    {
        HeaderValue = headerValue;
        IsSybefen = isSybefen;
        IsDRAVEZA = isDRAVEZA;
    }
    public string HeaderValue { get; set; }
    /// <summary>
    /// Recomputed on every read: spaces, hyphens and question marks are removed, then symbols are
    /// spelled out, so "Qty On-Hand #" gives "QtyOnHandNumber".
    /// </summary>
    public string Header => HeaderValue
    .Replace(" ", string.Empty)
    .Replace("-", string.Empty)
    .Replace("?", string.Empty)
    .Replace("#", "Number")
    .Replace("%", "Percent")
    .Replace("$", "Dollars");
    public bool IsSybefen { get; set; }
    public bool IsDRAVEZA { get; set; }
}
