/*
 * Supplies an IKeyInfo, whose three getters return public key, private key and certificate
 * BigNumbers; IActiveChannelProvider and IRequestProvider both inherit this.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateModel;

namespace FileTransfer {
	internal interface IConnectionInfoProvider {
		IKeyInfo GetKeyInfo();
	}
}
