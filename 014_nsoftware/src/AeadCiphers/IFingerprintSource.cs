using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// Exposes a fingerprint handle.
    /// </summary>
    internal interface IFingerprintSource {
        Asn1Integer GetModulus();
    }
}
