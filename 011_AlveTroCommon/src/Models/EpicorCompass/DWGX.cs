/*
 * Holds one flat record of four strings and an int dwgx_type, with no logic; the type reads 0 when
 * unset.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class DWGX
    {
        public string dwgx_store { get; set; }
        public string dwgx_dept { get; set; }
        public string dwgx_account { get; set; }
        public int dwgx_type { get; set; }
        public string dwgx_account_description { get; set; }
    }
}
