/*
 * Callbacks for info, key events, progress, signatures and verification. NotifyVerify receives
 * client key details in a Hashtable, which is why System.Collections is imported, and it can
 * replace serverKey through its ref parameter.
 */
using System.Collections;

namespace AeadCiphers {
    public interface IKeyEvents {
        void NotifyInfo(int code, string message);
        void NotifyKeyEvent(int code, string user, string path, bool calcHash, string first, string second, string third);
        void NotifyProgress(int current, int total);
        void NotifySignature(byte[] key, string algorithm, byte[] signature, string user, int accessType, int flags);
        void NotifyVerify(byte[] key, string algorithm, byte[] signature, int accessType, Hashtable clientKeyInfo, ref byte[] serverKey);
    }
}
