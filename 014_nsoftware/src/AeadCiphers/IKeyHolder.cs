/*
 * Exposes the key pair details of an object as KeyPairInfo.
 */
namespace AeadCiphers {
    internal interface IKeyHolder {
        KeyPairInfo GetKeyInfo();
    }
}
