using CertificateModel;

namespace AeadCiphers {
    /// <summary>
    /// DSA domain parameters: p, q and g.
    /// </summary>
    internal interface IResourceProvider {
        Asn1Integer GetP();
        Asn1Integer GetQ();
        Asn1Integer GetG();
    }
}
