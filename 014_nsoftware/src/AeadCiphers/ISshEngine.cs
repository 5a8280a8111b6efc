/*
 * An SSH engine that connects using a host, credentials, a certificate and options, then manages
 * named forwards and channels and sends packets. Channels and forwards are addressed by name
 * strings. ReleaseNative takes the same nint type that GetNativeHandle returns, and the engine is
 * disposable.
 */
using CertificateModel;
using ScpIO;
using System;
using System.Collections;

namespace AeadCiphers {
    internal interface ISshEngine : IDisposable {
        /// <summary>
        /// Takes the same parameters as ConnectWithOptions, plus a final extra string.
        /// </summary>
        void Connect(string host, int port, int timeout, int flags, NativeCertificate certificate, CertificateInfo info, ObjectList options, string user, int mode, string password, string keyFile, string keyPassword, string extra);
        void AddForward(CertificateSink rule);
        void RemoveForward(string name);
        CertificateInfo OpenChannel(string name);
        CertificateInfo OpenChannelWithData(string name, byte[] data);
        CertificateInfo OpenNamedChannel(string name, string subName);
        byte[] GetChannelBytes(string name);
        NativeCertificate[] GetHostEntries(string name);
        nint GetNativeHandle();
        int GetStatus();
        string ResolveName(string name);
        bool HasChannel(string name);
        string GetChannelName(string name);
        PrivateKeyInfo FindReader(string name);
        string SignDigest(string name, byte[] data);
        CertificateKeyInfo OpenSubChannel(string name, byte[] data);
        void SendKeyData(byte[] key, string name, string algorithm, int flags);
        void ConnectWithOptions(string host, int port, int timeout, int flags, NativeCertificate certificate, CertificateInfo info, ObjectList options, string user, int mode, string password, string keyFile, string keyPassword);
        void SendPacket(int type, byte[] data, string name);
        void Reset();
        void ReleaseNative(nint handle);
        string FormatPayload(byte[] data, int offset, int length, int flags, string name);
        /// <summary>
        /// Returns the engine properties in a non-generic Hashtable.
        /// </summary>
        Hashtable GetProperties();
    }
}
