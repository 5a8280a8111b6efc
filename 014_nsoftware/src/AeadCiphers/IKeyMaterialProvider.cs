using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// Provider of key material with state.
    /// </summary>
    internal interface IKeyMaterialProvider : IStateProvider, CertificateKeyInfo, IPayloadSource {
        Asn1Integer GetY();
    }
}
