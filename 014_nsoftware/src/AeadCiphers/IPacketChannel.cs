using CertificateModel;
using System.Security.Cryptography;

namespace AeadCiphers {
    /// <summary>
    /// Channel that exposes reader, writer, closer, flusher, seeker and info handles.
    /// </summary>
    internal interface IPacketChannel : IChannelBinding, PrivateKeyInfo, IPayloadSource, IFingerprintSource {
        Asn1Integer GetPublicExponent();
        Asn1Integer GetPrimeP();
        Asn1Integer GetPrimeQ();
        Asn1Integer GetPrimeExponentP();
        Asn1Integer GetPrimeExponentQ();
        Asn1Integer GetCrtCoefficient();
    }
}
