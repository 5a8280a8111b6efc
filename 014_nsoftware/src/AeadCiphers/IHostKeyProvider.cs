using CertificateModel;
using System.Security.Cryptography;

namespace AeadCiphers {
    /// <summary>
    /// An RSA public key: the modulus and the public exponent.
    /// </summary>
    internal interface IHostKeyProvider : CertificateKeyInfo, IPayloadSource, IFingerprintSource {
        Asn1Integer GetPublicExponent();
    }
}
