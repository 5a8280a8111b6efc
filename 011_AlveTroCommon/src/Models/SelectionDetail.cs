/*
 * Holds a selection's text plus optional from and to text.
 */
namespace AlveTro.Common.Models;
public class SelectionDetail
{
    public string? SelectionText { get; set; }
    public string? FromText { get; set; }
    public string? ToText { get; set; }
}
