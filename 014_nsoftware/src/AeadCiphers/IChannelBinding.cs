using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// An RSA private key: the modulus and the private exponent.
    /// </summary>
    internal interface IChannelBinding : PrivateKeyInfo, IPayloadSource, IFingerprintSource {
        Asn1Integer GetPrivateExponent();
    }
}
