/*
 * Splits one instruction fragment into a key and a value at the first '~'.
 */
namespace AlveTro.Helper.StrategySelections
{
    public class InstructionPart
    {
        public InstructionPart(string instructionPart)
        {
            if (instructionPart.Contains('~'))
            {
                var splitValue = instructionPart.Split('~');
                // With several '~', only the first two pieces are kept: "a~b~c" gives Key "a" and
                // Value "b".
                Key = splitValue[0];
                Value = splitValue[1];
            }
            else
            {
                // Without '~', the whole text is the key.
                Key = instructionPart;
                Value = string.Empty;
            }
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }
}
