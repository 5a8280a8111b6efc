using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using AeadCiphers;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// PFX files the library writes: the MAC key is derived with the iteration count the file's
/// MacData states (2000, as the key and certificate bags use), and a standard reader, which
/// takes the count from the file, verifies the MAC with the password; the library reads it back.
/// </summary>
public class PfxCreationTests
{
    [Fact]
    public void PfxMacStatesItsIterationCountAndVerifiesWithThePassword()
    {
        KeyHandle key = PkcsCertificates.GenerateKey("RSA", 2048);
        CertificateWrapper certificate = PkcsCertificates.CreateCertificate(key, "CN=pfx test", 1, 0, 30, null, null, "SHA256");
        const string aes256 = "2.16.840.1.101.3.4.1.42";

        byte[] pfx = PkcsCertificates.CreatePkcs12(certificate, "secret", key, null, aes256, aes256);

        // PFX ::= SEQUENCE { version, authSafe, macData SEQUENCE { mac, macSalt, iterations } }
        AsnReader pfxReader = new AsnReader(pfx, AsnEncodingRules.BER).ReadSequence();
        pfxReader.ReadInteger();
        pfxReader.ReadSequence();
        AsnReader macData = pfxReader.ReadSequence();
        macData.ReadSequence();
        macData.ReadOctetString();
        Assert.True(macData.HasData, "MacData carries no iteration count, so readers take 1");
        Assert.Equal(2000, (int)macData.ReadInteger());

        using X509Certificate2 loaded = X509CertificateLoader.LoadPkcs12(pfx, "secret");
        Assert.Equal("CN=pfx test", loaded.Subject);
        Assert.True(loaded.HasPrivateKey);
        CertificateBundle bundle = new CertificateBundle();
        PkcsCertificates.LoadBundle(bundle, pfx, "secret");
        Assert.False(bundle.IsEmpty());
    }
}
