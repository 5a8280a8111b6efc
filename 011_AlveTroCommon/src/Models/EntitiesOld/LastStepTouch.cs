/*
 * Records the last step, up to 100 characters, applied to a SKU at a store; the class declares no
 * key attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class LastStepTouch
    {
        [MaxLength(10)]
        public string StoreNumber { get; set; }

        [MaxLength(25)]
        public string SKU { get; set; }

        [MaxLength(100)]
        public string LastStep { get; set; }
    }
}
