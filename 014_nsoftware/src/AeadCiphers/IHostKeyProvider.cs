using CertificateModel;
using System.Security.Cryptography;

namespace AeadCiphers {
    /// <summary>
    /// Provider of a host key with a fingerprint.
    /// </summary>
    internal interface IHostKeyProvider : CertificateKeyInfo, IPayloadSource, IFingerprintSource {
        Asn1Integer GetPublicExponent();
    }
}
