/*
 * Writes one packet from two certificates, two strings, a signatures list and byte parts.
 */
using System.Collections.Generic;
using System.Numerics;

namespace AeadCiphers {
    internal interface IPacketWriter {
        void WritePacket(NativeCertificate first, NativeCertificate second, string generator, string oid, List<string> signatures, byte[] data, List<byte[]> parts);
    }
}
