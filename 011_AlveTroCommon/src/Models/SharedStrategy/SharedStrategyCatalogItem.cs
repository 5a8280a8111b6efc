/*
 * Summary row for one published shared strategy in a catalog: id, vendor type, template key and
 * version, name, description, step count, sort order and UTC publish time.
 */
namespace AlveTro.Common.Models.SharedStrategy;

public class SharedStrategyCatalogItem
{
    public int     Id                { get; set; }
    public int     VendorType        { get; set; }
    public string  TemplateKey       { get; set; } = "";
    public int     Version           { get; set; }
    public string  Name              { get; set; } = "";
    public string  Description       { get; set; } = "";
    public int     StepCount         { get; set; }
    public int     SortOrder         { get; set; }
    public DateTime LastPublishedUtc  { get; set; }
}
