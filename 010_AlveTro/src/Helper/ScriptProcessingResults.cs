/*
 * Collects script results and reports overall success plus the combined error messages of the
 * failed ones.
 */
using System.Text;

namespace AlveTro.Helper
{
    public class ScriptProcessingResults
    {
        public ScriptProcessingResults()
        {
            ScriptProcessingResultList = new List<ScriptProcessingResult>();
        }

        public string ScriptErrors
        {
            get
            {
                // Each ErrorMessage already ends in a newline, and AppendLine adds another, so
                // failed scripts are separated by blank lines.
                if (Success) return string.Empty;
                StringBuilder bld = new StringBuilder();
                foreach (var item in ScriptProcessingResultList.Where(x=> !x.Success).ToList())
                {
                    bld.AppendLine(item.ErrorMessage);
                }

                return bld.ToString();
            }
        }

        public List<ScriptProcessingResult> ScriptProcessingResultList { get; set; }
        public bool Success
        {
            get
            {
                // An empty list counts as success; otherwise success means no entry has Success
                // false.
                if (ScriptProcessingResultList.Count == 0 ) return true;

                return ScriptProcessingResultList.Where(x => !x.Success).Any() is false;
            }
        }
        
    }
}
