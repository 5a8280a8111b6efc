/*
 * Numbers dialog answers, with None as 0 and the buttons starting at 1.
 */
namespace AeadCiphers {
    public enum DialogAnswer {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7
    }
}
