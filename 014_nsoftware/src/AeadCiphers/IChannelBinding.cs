using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// Channel binding with its own handle.
    /// </summary>
    internal interface IChannelBinding : PrivateKeyInfo, IPayloadSource, IFingerprintSource {
        Asn1Integer GetPrivateExponent();
    }
}
