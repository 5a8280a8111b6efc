/*
 * Holds one timestamped log line; the text constructor stamps the current local time, while the
 * parameterless one leaves LogTime at its default.
 */
namespace AlveTro.Services
{
    public class ProcessingLog
    {
        public ProcessingLog()
        {

        }

        public ProcessingLog(string logText)
        {
            LogText = logText;
            LogTime = DateTime.Now;
        }

        public string LogText { get; set; }

        public DateTime LogTime { get; set; }

        public override string ToString()
        {
            return $"{LogTime:d} {LogTime:T} - {LogText}";
        }
    }
}
