/*
 * Adds a session BigNumber getter to the private-key blob, raw data and default entry contracts;
 * IChannelProviderSet builds on it by adding six more getters.
 */
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateModel;

namespace FileTransfer {
	internal interface IConnectionHandle : PrivateKeyBlob, IDataProvider, IEntryProvider {
		BigNumber GetSessionChannel();
	}
}
