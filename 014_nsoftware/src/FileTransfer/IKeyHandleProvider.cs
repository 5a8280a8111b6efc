/*
 * Returns an AuthKeyMaterial; IConnectionStateProvider inherits it to expose its key handle.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Collections.Concurrent;
using CertificateModel;

namespace FileTransfer {
	internal interface IKeyHandleProvider {
		AuthKeyMaterial GetKeyHandle();
	}
}
