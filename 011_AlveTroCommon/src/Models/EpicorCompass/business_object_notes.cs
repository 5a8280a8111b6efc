/*
 * Holds one note with a business object type and id, its own int id, a creation date, an author, a
 * type number, and an attachment name and content, all as auto-properties with no logic.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class business_object_notes
    {
        public string businessobjecttypeid { get; set; }
        public string businessobjectid { get; set; }
        public int noteid { get; set; }
        public NullableDateTime creationdate { get; set; }
        public string notes { get; set; }
        public string createdby { get; set; }
        public int? notetype { get; set; }
        public string noteattachmentname { get; set; }
        public string noteattachment { get; set; }
    }
}
