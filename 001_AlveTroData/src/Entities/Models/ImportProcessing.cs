/*
 * Logs one import: Posname, Dllname, store number, base file name, records imported and creation
 * time.
 */
namespace AlveTro.Data.Entities.Models
{
    public class ImportProcessing
    {
        public int Id { get; set; }

        public string Posname { get; set; }
        public string Dllname { get; set; }
        public string PosstoreNumber { get; set; }
        public string BaseImportFileName { get; set; }

        public int RecordsImported { get; set; }

        /// <summary>
        /// CreateDate has no default, so it reads as DateTime.MinValue until set.
        /// </summary>
        public DateTime CreateDate { get; set; }
    }
}
