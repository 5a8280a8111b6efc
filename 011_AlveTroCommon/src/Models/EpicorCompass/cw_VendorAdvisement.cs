/*
 * Holds a vendor's available quantity and comment for one item and week, plus a revision date;
 * Week is a string here, unlike the NullableDateTime Week in the other cw_ classes.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class cw_VendorAdvisement
    {
        public string Week { get; set; }
        public string VendorID { get; set; }
        public string ItemNumber { get; set; }
        public int? QtyAvailable { get; set; }
        public string Comment { get; set; }
        public NullableDateTime DateRevised { get; set; }
    }
}
