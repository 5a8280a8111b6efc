/*
 * SSH callbacks inherited by several event interfaces: keyboard-interactive prompts, status, logs,
 * host key checks and custom authentication, with answers written back into the response and
 * accept arrays.
 */
namespace AeadCiphers {
    public interface IRuntimeLicensed {
        void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse);
        void FireSSHStatus(string message);
        void FireLog(int logLevel, string message, string logType);
        void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept);
        void FireSSHCustomAuth(string[] packet);
    }
}
