/*
 * Pairs two strings, Text and Value, with no further logic.
 */
namespace AlveTro.Common.Models
{
    public class TextValue
    {
        #region Properties
        public string Text { get; set; }
        public string Value { get; set; }
        #endregion
    }
}
