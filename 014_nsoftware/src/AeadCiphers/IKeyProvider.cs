using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// Key provider with a state and a transfer handle.
    /// </summary>
    internal interface IKeyProvider : IStateProvider, PrivateKeyInfo, IPayloadSource {
        Asn1Integer GetX();
    }
}
