namespace AlveTro.Common.Models
{
    public class SqlInsertField
    {
        /// <summary>
        /// Bracket fixing is on unless the caller turns it off.
        /// </summary>
        public SqlInsertField(string field, string value, bool fixBrackets = true)
        {
            FixBrackets = fixBrackets;
            Field = field;
            Value = value;
        }

        public string Field { get; set; }
        public string Value { get; set; }
        public bool FixBrackets { get; set; } = true;
    }
}
