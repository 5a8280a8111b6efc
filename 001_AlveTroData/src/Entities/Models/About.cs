/*
 * Holds one setting name, its value and a computer name as strings.
 */
namespace AlveTro.Data.Entities.Models
{
    public class About
    {
        public string? Setting { get; set; }
        public string? Value { get; set; }
        public string? ComputerName { get; set; }
    }
}
