using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// Factory for reader, writer and closer handles.
    /// </summary>
    internal interface IResourceProvider {
        Asn1Integer CreateReader();
        Asn1Integer CreateWriter();
        Asn1Integer CreateCloser();
    }
}
