/*
 * Numbers seven block cipher modes from 1, with CBC first and XTS last.
 */
namespace AeadCiphers {
    public enum BlockCipherMode {
        CBC = 1,
        ECB = 2,
        OFB = 3,
        CFB = 4,
        CTS = 5,
        CTR = 6,
        XTS = 7
    }
}
