using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// Exposes the RSA modulus.
    /// </summary>
    internal interface IFingerprintSource {
        Asn1Integer GetModulus();
    }
}
