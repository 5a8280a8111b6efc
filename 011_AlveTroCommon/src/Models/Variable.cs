/*
 * Plain holder pairing a variable name with its description and replacement text.
 */
namespace AlveTro.Common.Models
{
    public class Variable
    {
        public string Description { get; set; }

        public string ReplaceText { get; set; }

        public string VariableName { get; set; }
    }
}
