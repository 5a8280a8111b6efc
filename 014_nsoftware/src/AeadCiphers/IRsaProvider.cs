/*
 * Handles an RSA key through the framework's RSAParameters. Encryption and decryption take an OAEP
 * flag, a label and two OIDs. Signing and verification take a hash OID, an MGF hash OID and a salt
 * length as well as the PKCS1 flag.
 */
using System.Security.Cryptography;

namespace AeadCiphers {
    public interface IRsaProvider {
        void SetRsaParameters(RSAParameters parameters);
        void ClearRsa();
        RSAParameters GetRsaParameters();
        RSAParameters GenerateRsaParameters(int keySize);
        byte[] EncryptRsa(byte[] data, bool fOAEP, byte[] label, string encodingOID, string digestOID);
        byte[] DecryptRsa(byte[] data, bool fOAEP, byte[] label, string encodingOID, string digestOID);
        byte[] SignRsa(byte[] digest, string hashOID, bool fPKCS1, string mgfHashOID, int saltLength, bool flag);
        bool VerifyRsa(byte[] data, byte[] signedData, string hashOID, bool fPKCS1, string mgfHashOID, int saltLength, bool flag);
    }
}
