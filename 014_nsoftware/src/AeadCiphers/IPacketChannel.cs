using CertificateModel;
using System.Security.Cryptography;

namespace AeadCiphers {
    /// <summary>
    /// An RSA private key in CRT form: the public exponent, the primes p and q, the prime exponents
    /// dp and dq, and the CRT coefficient qinv.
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
