/*
 * Exposes a CancellationToken, so code holding only this interface can pass cancellation into the
 * Task-based calls here, each of which takes a CancellationToken parameter.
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
using System.Threading;
using CertificateModel;

namespace FileTransfer {
	internal interface ICancellationProvider {
		CancellationToken GetCancellationToken();
	}
}
