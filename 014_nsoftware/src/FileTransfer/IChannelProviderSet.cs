/*
 * Extends the connection handle contract with six further getters, each returning a BigNumber, on
 * top of the session, default and raw data getters inherited through IConnectionHandle. Listing
 * PrivateKeyBlob, IDataProvider and IEntryProvider again is allowed in C# and adds no members,
 * since IConnectionHandle already inherits them.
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
	internal interface IChannelProviderSet : IConnectionHandle, PrivateKeyBlob, IDataProvider, IEntryProvider {
		BigNumber GetPrimaryChannel();
		BigNumber GetSecondaryChannel();
		BigNumber GetControlChannel();
		BigNumber GetDataChannel();
		BigNumber GetStatusChannel();
		BigNumber GetErrorChannel();
	}
}
