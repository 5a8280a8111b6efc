/*
 * Line-item record of a PH report, linked to its report by filekey; tablecount is nullable, so a
 * missing count stays distinct from zero.
 */
namespace AlveTro.Common.Models.DTO
{
    public class ReportPHLineItem_DTO_Depricated
    {
        public int lineitemkeyPH { get; set; }
        public int filekey { get; set; }


        public string recordcode { get; set; }
        public string StoreNumber { get; set; }
        public string membernumber { get; set; }
        public string torlatecsku { get; set; }
        public string productcode { get; set; }
        public int? tablecount { get; set; }
        public string tablememberpurchases { get; set; }
    }
}
