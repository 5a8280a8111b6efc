/*
 * Adds authentication callbacks to the status and key callbacks of IDataEvents; NotifyAuthKey
 * reports a key together with whether it was accepted.
 */
namespace AeadCiphers {
    public interface IAuthEvents : IDataEvents {
        void NotifyAuthStart(int code, string method);
        void NotifyAuthFailure(string user, int code, string message);
        void NotifyAuthKey(byte[] key, bool accepted);
        void NotifyAuthMethod(int code, string method);
        void NotifyAuthDone(int code, string message);
        void NotifyAuthEnd();
    }
}
