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
}
