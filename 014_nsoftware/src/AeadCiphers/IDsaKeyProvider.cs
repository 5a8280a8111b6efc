/*
 * Handles a DSA key through the framework's DSAParameters: it sets, clears, reads or generates a
 * key of a given size, then signs with a hash OID and verifies.
 */
namespace AeadCiphers {
    public interface IDsaKeyProvider {
        void SetKeyParameters(System.Security.Cryptography.DSAParameters parameters);
        void ClearKey();
        System.Security.Cryptography.DSAParameters GetKeyParameters();
        System.Security.Cryptography.DSAParameters GenerateKeyParameters(int keySize);
        byte[] SignData(byte[] data, string hashOid, int flags);
        bool VerifyData(byte[] dataToBeVerified, byte[] signedData, string hashOID);
    }
}
