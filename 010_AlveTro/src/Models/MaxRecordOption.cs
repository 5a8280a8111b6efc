/*
 * Pairs a text label with an integer value, both of them settable.
 */
namespace AlveTro.Models;

public class MaxRecordOption
{
    public string Label { get; set; } = string.Empty;
    public int Value { get; set; }
}
