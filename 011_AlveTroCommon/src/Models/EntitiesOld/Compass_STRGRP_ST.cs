/*
 * Maps one Compass_STRGRP_ST row. It places a single-character store into a group with a code of
 * up to three characters and a name, and also carries a SortKey string and a nullable Sequence.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    [Table("Compass_STRGRP_ST")]
    public class Compass_STRGRP_ST
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        [MaxLength(5)]
        public string SortKey { get; set; }

        public long? Sequence { get; set; }

        [MaxLength(3)]
        public string Group { get; set; }

        [MaxLength(50)]
        public string GroupName { get; set; }

        public char Store { get; set; }
    }
}
