using CertificateModel;
using System.Security.Cryptography;

namespace AeadCiphers {
    /// <summary>
    /// Channel that exposes reader, writer, closer, flusher, seeker and info handles.
    /// </summary>
    internal interface IPacketChannel : IChannelBinding, PrivateKeyInfo, IPayloadSource, IFingerprintSource {
        Asn1Integer GetReader();
        Asn1Integer GetWriter();
        Asn1Integer GetCloser();
        Asn1Integer GetFlusher();
        Asn1Integer GetSeeker();
        Asn1Integer GetInfo();
    }
}
