using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// A DSA private key: the domain parameters and the private value x.
    /// </summary>
    internal interface IKeyProvider : IStateProvider, PrivateKeyInfo, IPayloadSource {
        Asn1Integer GetX();
    }
}
