/*
 * Exposes one shared template for log lines: a timestamp with its offset, a three-letter level,
 * the source, the message and the exception.
 */
namespace AlveTro.Services.Logging;

public class LoggerManager
{
public LoggerManager()
    {
    }

    public static string OutputTemplate = "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}";
}
