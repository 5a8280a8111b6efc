/*
 * Returns an object's payload as raw bytes through GetPayload.
 */
using System.Security.Cryptography;

namespace AeadCiphers {
    internal interface IPayloadSource {
        byte[] GetPayload();
    }
}
