using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// A DSA public key: the domain parameters and the public value y.
    /// </summary>
    internal interface IKeyMaterialProvider : IStateProvider, CertificateKeyInfo, IPayloadSource {
        Asn1Integer GetY();
    }
}
