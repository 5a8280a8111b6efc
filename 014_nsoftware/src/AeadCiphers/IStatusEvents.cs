/*
 * Reports a status code, either alone or with text.
 */
namespace AeadCiphers {
    public interface IStatusEvents {
        void NotifyStatusText(int code, string text);
        void NotifyStatusCode(int code);
    }
}
