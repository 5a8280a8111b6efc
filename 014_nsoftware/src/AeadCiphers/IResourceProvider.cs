using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// Factory for reader, writer and closer handles.
    /// </summary>
    internal interface IResourceProvider {
        Asn1Integer GetP();
        Asn1Integer GetQ();
        Asn1Integer GetG();
    }
}
