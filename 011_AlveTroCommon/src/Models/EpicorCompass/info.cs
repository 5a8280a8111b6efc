/*
 * Holds one name and value pair as two strings whose property names differ in case style, NAME and
 * value.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class info {
    public string NAME { get; set; }
    
    public string value { get; set; }
}
