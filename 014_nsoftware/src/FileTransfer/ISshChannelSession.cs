/*
 * Disposable channel session contract: open or configure a channel from store, direction, size,
 * token, terminator, algorithm list, address, file and path settings, send requests, close it, and
 * look up, create or list descriptors, data, handles and providers by name. It also gets and sets
 * a native handle as an nint and returns its properties as a Hashtable.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer {
	internal interface ISshChannelSession : IDisposable {
		void OpenChannel(string certStore, int storeType, int direction, int fileSize, CertificateHandle accessToken, CertificateInfo packetTerminator, AlgorithmList extendedOptions, string serverAddress, int serverPort, string remoteFile, string localFile, string startPath, string currentPath);
		Task SendRequestAsync(CertificateSink packet, CancellationToken cancellationToken);
		void CloseChannel(string payloadName);
		/// <summary>
		/// Descriptors are fetched by marker type, created from a type plus bytes, or found by a
		/// type plus text.
		/// </summary>
		CertificateInfo GetChannelDescriptor(string markerType);
		CertificateInfo CreateDescriptor(string markerType, byte[] markerText);
		CertificateInfo FindDescriptor(string markerType, string markerText);
		byte[] GetChannelData(string markerType);
		CertificateHandle[] ListFiles(string typeID);
		/// <summary>
		/// The native handle is an nint, a pointer-sized integer, so it is 32 or 64 bits wide
		/// depending on the process; SetNativeHandle takes the same type.
		/// </summary>
		nint GetNativeHandle();
		int GetChannelCount();
		string ResolveHostName(string authMethod);
		bool HasChannel(string name);
		string GetChannelName(string name);
		PrivateKeyBlob GetChannelProvider(string name);
		string EncodeChannelData(string platform, byte[] ppkData);
		KeyMaterial CreateChannelHandle(string name, byte[] buffer);
		void SendChannelData(byte[] key, string hashAlg, string passPhrasePbkdf2, int pbkdf2ItCount);
		/// <summary>
		/// ConfigureChannel takes the same arguments as OpenChannel except the trailing
		/// currentPath, which only OpenChannel receives.
		/// </summary>
		void ConfigureChannel(string certStore, int storeType, int direction, int fileSize, CertificateHandle accessToken, CertificateInfo packetTerminator, AlgorithmList extendedOptions, string serverAddress, int serverPort, string remoteFile, string localFile, string startPath);
		void SetChannelInfo(int messageType, byte[] messageBytes, string messageString);
		void ResetChannel();
		void SetNativeHandle(nint session);
		string DecodeChannelData(byte[] id, int floor, int mask, int delta, string alphaNumTable);
		Hashtable GetChannelProperties();
	}
}
