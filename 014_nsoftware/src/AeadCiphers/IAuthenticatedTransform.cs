/*
 * A crypto transform that can also read or set an authentication tag.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers {
    public interface IAuthenticatedTransform : ICryptoTransform, IDisposable {
        byte[] GetTag();
        void SetTag(byte[] tag);
    }
}
