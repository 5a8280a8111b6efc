/*
 * Combines key material, raw data and a key handle getter, and adds a getter that returns an
 * EcPoint.
 */
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateModel;

namespace FileTransfer {
	internal interface IConnectionStateProvider : KeyMaterial, IDataProvider, IKeyHandleProvider {
		EcPoint GetConnectionState();
	}
}
