/*
 * Plain record tying a store number and department to a zone, with its creation time.
 */
namespace AlveTro.Common.Models;
public class Deptzone {
    public string StoreNumber { get; set; }
    public string Department { get; set; }
    public string Zone { get; set; }
    public DateTime CreateDate { get; set; }

}
