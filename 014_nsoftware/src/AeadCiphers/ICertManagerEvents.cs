/*
 * Callbacks for listing certificate stores, certificates, chains and keys, plus error and log
 * reports. Each certificate is passed in encoded form, with its subject, issuer and serial number
 * also given separately.
 */
namespace AeadCiphers {
    public interface ICertManagerEvents {
        void FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo);
        void FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey);
        void FireKeyList(string keyContainer, int keyType, string algId, int keyLen);
        void FireError(int errorCode, string description);
        void FireStoreList(string certStore);
        void FireLog(int logLevel, string message, string logType);
    }
}
