/*
 * A certificate key with a payload and KeyPairInfo that also reports a SessionState.
 */
namespace AeadCiphers {
    internal interface ISshSession : CertificateKeyInfo, IPayloadSource, IKeyHolder {
        SessionState GetSessionState();
    }
}
