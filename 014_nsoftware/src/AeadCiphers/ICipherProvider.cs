/*
 * Holds an EcdsaKey, either set through SetKey or made by CreateKey at a given size, and offers
 * encrypt, verify and key-derivation calls. The WithMode pair adds a useOaep flag and an iv.
 * DeriveKeyWithLabel takes a hash OID string instead of an algorithm number.
 */
namespace AeadCiphers {
    internal interface ICipherProvider {
        void SetKey(EcdsaKey key);
        void ClearState();
        EcdsaKey GetKey();
        EcdsaKey CreateKey(int size);
        void SetBlockSize(int size);
        byte[] Encrypt(byte[] digest);
        bool Verify(byte[] hash, byte[] signature);
        byte[] EncryptWithMode(byte[] data, bool useOaep, byte[] iv);
        bool VerifyWithMode(byte[] data, byte[] signature, bool useOaep, byte[] iv);
        byte[] DeriveKey(EcdsaKey key, int algorithm, byte[] first, byte[] second, byte[] third);
        byte[] DeriveKeyWithLabel(EcdsaKey key, string hashOID, byte[] first, byte[] second, byte[] third, byte[] fourth, byte[] fifth);
    }
}
