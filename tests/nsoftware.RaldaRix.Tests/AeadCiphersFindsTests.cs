using System.Reflection;
using System.Security.Cryptography;
using AeadCiphers;

namespace nsoftware.RaldaRix.Tests;

/// <summary>The sync half's ECIES key derivation and the SSH client session's key and Kerberos choices.</summary>
public class AeadCiphersFindsTests
{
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
}
