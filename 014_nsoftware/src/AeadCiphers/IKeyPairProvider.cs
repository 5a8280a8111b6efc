/*
 * A private key with a payload and KeyPairInfo, plus one Asn1Integer returned by GetKeyPair.
 */
using CertificateModel;

namespace AeadCiphers {
    internal interface IKeyPairProvider : PrivateKeyInfo, IPayloadSource, IKeyHolder {
        Asn1Integer GetKeyPair();
    }
}
