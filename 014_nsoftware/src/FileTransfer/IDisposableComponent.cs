/*
 * Declares the server-side event callbacks: accepting connections, connect and disconnect, errors,
 * SSH channel open, data, requests, EOF, close and ready-to-send, service and user-auth requests,
 * tunnels, status and logging. All but FireConnectionRequest take a connectionId string first, and
 * every one returns a Task and ends with a CancellationToken. Arrays such as accept, success and
 * the certificate arrays act as write-back slots, since async methods cannot take ref or out
 * parameters: a handler sets a value and the caller reads it after awaiting.
 */
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IDisposableComponent {
		Task FireConnectionRequest(string address, int port, bool[] accept, CancellationToken cancellationToken);
		Task FireConnected(string connectionId, int statusCode, string description, int[] certStoreType, string[] certStore, string[] certPassword, string[] certSubject, CancellationToken cancellationToken);
		Task FireDisconnected(string connectionId, int statusCode, string description, CancellationToken cancellationToken);
		Task FireError(string connectionId, int errorCode, string description, CancellationToken cancellationToken);
		Task FireSSHChannelClosed(string connectionId, string channelId, CancellationToken cancellationToken);
		Task FireSSHChannelDataIn(string connectionId, string channelId, byte[] data, CancellationToken cancellationToken);
		Task FireSSHChannelOpened(string connectionId, string channelId, CancellationToken cancellationToken);
		Task FireSSHChannelOpenRequest(string connectionId, string channelId, string service, byte[] parameters, bool[] accept, CancellationToken cancellationToken);
		Task FireSSHChannelRequest(string connectionId, string channelId, string requestType, byte[] packet, bool[] success, CancellationToken cancellationToken);
		/// <summary>
		/// FireSSHChannelRequested passes the same request fields as FireSSHChannelRequest but has
		/// no success slot, so the handler gives no reply through it.
		/// </summary>
		Task FireSSHChannelRequested(string connectionId, string channelId, string requestType, byte[] packet, CancellationToken cancellationToken);
		Task FireSSHChannelReadyToSend(string connectionId, string channelId, CancellationToken cancellationToken);
		Task FireSSHChannelEOF(string connectionId, string channelId, CancellationToken cancellationToken);
		Task FireSSHServiceRequest(string connectionId, string service, bool[] accept, CancellationToken cancellationToken);
		Task FireSSHStatus(string connectionId, string message, CancellationToken cancellationToken);
		Task FireLog(string connectionId, int logLevel, string message, string logType, CancellationToken cancellationToken);
		/// <summary>
		/// accept, partialSuccess and availableMethods are all write-back slots the caller reads
		/// once the handler returns.
		/// </summary>
		Task FireSSHUserAuthRequest(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string keyAlgorithm, CancellationToken cancellationToken);
		/// <summary>
		/// port is passed as an int array, so a handler can write a value back to the caller, just
		/// as it does with accept.
		/// </summary>
		Task FireSSHTunnelRequested(string connectionId, int direction, string address, int[] port, bool[] accept, CancellationToken cancellationToken);
		Task FireSSHTunnelClosed(string connectionId, string address, int port, CancellationToken cancellationToken);
	}
}
