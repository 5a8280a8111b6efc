/*
 * Holds one named setting value along with a computer name.
 */
namespace AlveTro.Common.Models.EntitiesOld
{
    public class About
    {
        public string Setting { get; set; }
        public string Value { get; set; }
        public string ComputerName { get; set; }

    }
}
