/*
 * Stores one named setting as text along with its declared type. Both timestamps default to local
 * time at construction.
 */
namespace AlveTro.Data.Entities.Models
{
    public class ApplicationSetting
    {
        public int ApplicationSettingId { get; set; }
        public string Setting { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }

        public DateTime CreateDate { get; set; } = DateTime.Now;

        public DateTime LastUpdate { get; set; } = DateTime.Now;

    }
}
