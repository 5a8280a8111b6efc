/*
 * Logs at info, warning, debug and error levels, logs coded messages, and clears or flushes the
 * log.
 */
namespace AeadCiphers {
    public interface ILogEvents {
        void LogInfo(string message);
        void LogWarning(string message);
        void LogCoded(int code, string message);
        void LogDebug(string message);
        void LogError(string message);
        void ClearLog();
        void FlushLog();
    }
}
