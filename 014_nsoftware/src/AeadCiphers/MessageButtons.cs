/*
 * Button sets for a message box, numbered from 0 in declaration order.
 */
namespace AeadCiphers {
    public enum MessageButtons {
        OK,
        OKCancel,
        AbortRetryIgnore,
        YesNoCancel,
        YesNo,
        RetryCancel
    }
}
