/*
 * Describes one report by integer filekey, with type, member number, version, dates and expected
 * record count, and any of the nullable fields may be absent.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class Report
{
    public int filekey { get; set; }
    public string filetype { get; set; }
    public string membernumber { get; set; }
    public DateTime? date { get; set; }
    public string version { get; set; }
    public int? expectedrecords { get; set; }
    public DateTime? downloaddate { get; set; }
}
