/*
 * Declares the same members as CommandEventSink, including its IRuntimeLicensed base: connection,
 * error, and stdout and stderr callbacks.
 */
namespace AeadCiphers {
    public interface ISShellCore : IRuntimeLicensed {
        void FireConnected(int statusCode, string description);
        void FireConnectionStatus(string connectionEvent, int statusCode, string description);
        void FireDisconnected(int statusCode, string description);
        void FireError(int errorCode, string description);
        void FireStderr(byte[] text);
        void FireStdout(byte[] text);
    }
}
