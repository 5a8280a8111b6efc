using System.Security.Cryptography;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// The managed block-cipher algorithms of both halves: CreateEncryptor gives the encrypting
/// transform and CreateDecryptor the decrypting one, checked against published test vectors.
/// </summary>
public class BlockCipherFactoryTests
{
    private static void AssertVector(SymmetricAlgorithm algorithm, string key, string iv, string plain, string cipher)
    {
        byte[] k = Convert.FromHexString(key), v = Convert.FromHexString(iv), p = Convert.FromHexString(plain);
        byte[] encrypted = algorithm.CreateEncryptor(k, v).TransformFinalBlock(p, 0, p.Length);
        Assert.Equal(cipher, Convert.ToHexString(encrypted));
        Assert.Equal(plain, Convert.ToHexString(algorithm.CreateDecryptor(k, v).TransformFinalBlock(encrypted, 0, encrypted.Length)));
    }

    [Fact]
    public void TeaAlgorithm_EncryptorEncrypts_XxteaVector()
    {
        // Default CBC with a zero IV over one block is the plain block function.
        foreach (SymmetricAlgorithm tea in new SymmetricAlgorithm[] { new AeadCiphers.TeaAlgorithm(), new FileTransfer.TeaAlgorithm() })
            AssertVector(tea, new string('0', 32), new string('0', 16), "0102030405060708", "E69119100C35DCDA");
    }

    [Fact]
    public void Block128Algorithm_EncryptorEncrypts_TwofishVector()
    {
        foreach (SymmetricAlgorithm twofish in new SymmetricAlgorithm[] { new FileTransfer.Block128Algorithm(), new AeadCiphers.BlockCipher128Algorithm() })
            AssertVector(twofish, new string('0', 32), new string('0', 32), new string('0', 32), "9F589F5CF6122C32B6BFEC2F2AE8C35A");
    }

    [Fact]
    public void Block64Algorithm_EncryptorEncrypts_TripleDesVector()
    {
        // NIST SP 800-67 example: "The qufck brown fox jump" under three keys, ECB.
        foreach (SymmetricAlgorithm tripleDes in new SymmetricAlgorithm[] { new FileTransfer.Block64Algorithm(), new AeadCiphers.TripleDesAlgorithm2() })
        {
            tripleDes.Mode = CipherMode.ECB;
            tripleDes.Padding = PaddingMode.None;
            AssertVector(tripleDes, "0123456789ABCDEF23456789ABCDEF01456789ABCDEF0123", new string('0', 16),
                Convert.ToHexString("The qufck brown fox jump"u8.ToArray()), "A826FD8CE53B855FCCE21C8112256FE668D5C05DD9B6B900");
        }
    }

    [Fact]
    public void TeaSymmetricAlgorithm_EncryptorEncrypts_TeaVector()
    {
        // The transforms run the TEA cycles; 32 cycles is standard TEA (zero key, zero block).
        var xtea = new AeadCiphers.XteaAlgorithm();
        xtea.SetRoundCount(32);
        var tea = new FileTransfer.TeaSymmetricAlgorithm();
        tea.SetRounds(32);
        foreach (SymmetricAlgorithm algorithm in new SymmetricAlgorithm[] { xtea, tea })
            AssertVector(algorithm, new string('0', 32), new string('0', 16), new string('0', 16), "41EA3A0A94BAA940");
    }

    [Fact]
    public void BlockCipherAlgorithm_EncryptorEncrypts_Cast128Vector()
    {
        // RFC 2144 B.1, 128-bit key.
        foreach (SymmetricAlgorithm cast in new SymmetricAlgorithm[] { new AeadCiphers.BlockCipherAlgorithm(), new FileTransfer.Rc2Provider() })
            AssertVector(cast, "0123456712345678234567893456789A", new string('0', 16), "0123456789ABCDEF", "238B4FE5847E44B2");
    }
}
