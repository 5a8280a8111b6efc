namespace AlveTro.Common.Models
{
    public class SqlInsertField
    {
        /// <summary>
        /// Bracket fixing is off unless the caller turns it on for a bare "table.column" value, so
        /// an expression value is written as it is.
        /// </summary>
        public SqlInsertField(string field, string value, bool fixBrackets = false)
        {
            FixBrackets = fixBrackets;
            Field = field;
            Value = value;
        }

        public string Field { get; set; }
        public string Value { get; set; }
        public bool FixBrackets { get; set; }
    }
}
