/*
 * Holds one activity category: an int id, a name, a description and the nullable flag
 * isCategoryActivantSupplied.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_Category
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string CategoryDescription { get; set; }
        public bool? isCategoryActivantSupplied { get; set; }
    }
}
