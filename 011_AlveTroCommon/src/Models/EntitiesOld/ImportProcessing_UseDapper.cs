/*
 * Records one import entry: Posname, Dllname and PosstoreNumber strings, the base import file
 * name, a count of records imported and a creation time. It carries no mapping attributes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class ImportProcessing_UseDapper
    {
        public int Id { get; set; }
        public string Posname { get; set; }
        public string Dllname { get; set; }
        public string PosstoreNumber { get; set; }
        public string BaseImportFileName { get; set; }
        public int RecordsImported { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
