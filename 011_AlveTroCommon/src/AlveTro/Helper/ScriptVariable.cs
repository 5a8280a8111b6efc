using System;
using Newtonsoft.Json;

namespace AlveTro.Helper
{
    public class ScriptVariable
    {
        public string Description { get; set; }
        public string Value { get; set; }
        public string Variable { get; set; }

        public static ScriptVariable FromScriptLine(string line)
        {
            // strings of this format converted into a ScriptVariable instance, line should be opening string in the file:
            // --Variable: {"variableName": "stm.action", "Variable": "action", "from": "config", "Description": "Should this run 'enable' or 'disable' the steam app?", "freeText": false, "textMode": 0, "isPassphrase": false, "Value": "disable", "options": "enable", "isNullable": false, "minValue": null, "maxValue": null, "min": null, "max": null, "repeatable": false}
            try
            {
                // The prefix test ignores case, but Replace is case-sensitive, so a lower-case
                // prefix stays in the text and deserialization fails, returning null.
                if (!string.IsNullOrEmpty(line) && line.StartsWith("--Variable:", StringComparison.OrdinalIgnoreCase))
                {
                    // Properties in the JSON that this class lacks are dropped, so ToScriptLine
                    // writes back only Description, Value and Variable.
                    var scriptVariable = JsonConvert.DeserializeObject<ScriptVariable>(line.Replace("--Variable:", string.Empty).Trim());
                    return scriptVariable;
                }
            }
            catch (Exception)
            {
                // do nothing
            }

            // Null is returned for lines without the prefix and for any parse error.
            return null;
        }

        public static string ToScriptLine(ScriptVariable scriptVariable)
        {
            try
            {
                var jsonString = JsonConvert.SerializeObject(scriptVariable, Formatting.None);
                return "--Variable: " + jsonString;
            }
            catch (Exception)
            {
                // do nothing
            }
            // On serialization failure a line with an empty variable is written so the caller
            // always gets a prefixed line.
            var empty = new ScriptVariable
            {
            };
            return "--Variable: " + JsonConvert.SerializeObject(empty, Formatting.None);

        }
    }
}
