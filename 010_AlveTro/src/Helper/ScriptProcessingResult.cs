/*
 * Holds the outcome of running one script and formats a failure message from its title, run time
 * and exception.
 */
using System.Text;

namespace AlveTro.Helper
{
    public class ScriptProcessingResult
    {
        public ScriptProcessingResult(string script, string runTime)
        {
            // The script argument is stored as the title shown in error messages.
            Title = script;
            RunTime = runTime;
        }

        public string ErrorMessage
        {
            get
            {
                // Success defaults to false, so a result counts as failed and gives a message
                // until Success is set.
                if (Success) return string.Empty;
                StringBuilder bld = new StringBuilder();
                // The run time appears in the heading only when it is non-empty, as in "Error in
                // {RunTime} Script: {Title}".
                if (string.IsNullOrEmpty(RunTime))
                {
                    bld.AppendLine($"Error in Script: {Title}");
                }
                else
                {
                    bld.AppendLine($"Error in {RunTime} Script: {Title}");
                }

                if (Exception != null)
                {
                    // The exception's message goes on its own tab-indented line.
                    bld.AppendLine($"\t{Exception.Message}");
                }

                return bld.ToString();
            }
        }

        public Exception? Exception { get; set; }

        public int Result { get; set; } = 0;

        public string RunTime { get; set; }

        public bool Success { get; set; }

        public string Title { get; set; }



    }
}
