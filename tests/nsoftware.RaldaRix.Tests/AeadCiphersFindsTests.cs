using System.Reflection;
using System.Security.Cryptography;
using AeadCiphers;

namespace nsoftware.RaldaRix.Tests;

/// <summary>The sync half's ECIES key derivation and the SSH client session's key and Kerberos choices.</summary>
public class AeadCiphersFindsTests
{
    private sealed class Stop : Exception { }

    /// <summary>Keeps the status line that names the Kerberos service principal and ends the call there.</summary>
    private sealed class KerberosStatusSession : SshClientSession
    {
        public string? Principal;

        public KerberosStatusSession() : base(null, null) { }

        protected internal override void NotifyServiceRequest(string message)
        {
            if (!message.StartsWith("Acquiring client Kerberos credentials")) return;
            Principal = message;
            throw new Stop();
        }
    }

    [Fact]
    public void AlternateKdfFillsTheLastBlockWhenTheLengthIsAMultipleOfTheHash()
    {
        // 32-byte AES key plus a 32-byte HMAC-SHA256 key from SHA-256: two whole blocks,
        // block i = SHA-256(secret || i as 4 bytes big-endian || shared info).
        byte[] secret = new byte[32];
        for (int i = 0; i < secret.Length; i++) secret[i] = (byte)(i + 1);
        var kdf = typeof(EccAsymmetricAlgorithm).GetMethod("X963KdfAlternate", BindingFlags.Static | BindingFlags.NonPublic)!;

        byte[] material = (byte[])kdf.Invoke(null, new object?[] { secret, null, "SHA256", 64, 1 })!;

        Assert.Equal(SHA256.HashData([.. secret, 0, 0, 0, 1]), material[..32]);
        Assert.Equal(SHA256.HashData([.. secret, 0, 0, 0, 2]), material[32..]);
    }

    [Fact]
    public void ClientKerberosWithoutAPrincipalAsksForTheSshHostsService()
    {
        var session = new KerberosStatusSession();
        session.SetRemoteVersion2("ssh.example.com");

        Assert.Throws<Stop>(() => session.AuthenticateKerberos(false, false, "user", "", "EXAMPLE.COM", ""));

        Assert.Equal("Acquiring client Kerberos credentials with service principal 'host/ssh.example.com@EXAMPLE.COM'.", session.Principal);
    }

    [Fact]
    public void Ed448ClientKeyIsNotOfferedUnderTheEd25519SignatureName()
    {
        // The default signature list holds no ssh-ed448, so an Ed448 key has no signature name
        // to use; ssh-ed25519, which its blob and signature do not carry, is not one.
        var session = new SshClientSession(null, null);
        session.SetHostKey(new NativeCertificate(
            "-----BEGIN PRIVATE KEY-----\n" +
            "MEcCAQAwBQYDK2VxBDsEOVfNnF080eCvTmf/52s1vNARPPkzuxU5DwMYRhpy+f0o\n" +
            "/MoOIntH+kmHaFBmLRrbfjJHvjS+BBX8Wg==\n" +
            "-----END PRIVATE KEY-----\n"));
        var select = typeof(SshClientSession).GetMethod("SelectSignatureAlgorithm", BindingFlags.Instance | BindingFlags.NonPublic)!;

        var error = Assert.Throws<TargetInvocationException>(() => select.Invoke(session, null));

        Assert.IsType<EngineException>(error.InnerException);
    }
}
