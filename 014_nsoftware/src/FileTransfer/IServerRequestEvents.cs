/*
 * Declares the server's per-request callbacks: connection admission and life cycle, status and
 * logging, user authentication, path resolution, and each file and directory operation, namely
 * attributes, listing, create, remove, open, read, write, rename and close. Every callback but
 * FireConnectionRequest takes the connection ID first, and the file-system ones also take the
 * user. Results travel back through array parameters: a handler writes into statusCode, realPath,
 * handle or the attribute arrays, and the caller reads them once the Task completes, since async
 * methods cannot use out parameters.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IServerRequestEvents {
		Task FireConnectionRequest(string address, int port, bool[] accept, CancellationToken cancellationToken);
		Task FireConnected(string connectionId, int statusCode, string description, int[] certStoreType, string[] certStore, string[] certPassword, string[] certSubject, CancellationToken cancellationToken);
		Task FireDisconnected(string connectionId, int statusCode, string description, CancellationToken cancellationToken);
		Task FireError(string connectionId, int errorCode, string description, CancellationToken cancellationToken);
		Task FireSSHStatus(string connectionId, string message, CancellationToken cancellationToken);
		Task FireLog(string connectionId, int logLevel, string message, string logType, CancellationToken cancellationToken);
		/// <summary>
		/// homeDir is one more write-back slot alongside accept, partialSuccess and
		/// availableMethods, so the authentication handler can also hand back a directory string.
		/// </summary>
		Task FireSSHUserAuthRequest(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string[] homeDir, string keyAlgorithm, CancellationToken cancellationToken);
		/// <summary>
		/// The handler writes the resolved path into realPath and a result code into statusCode.
		/// </summary>
		Task FireResolvePath(string connectionId, string user, string originalPath, int controlFlags, string[] realPath, int[] statusCode, CancellationToken cancellationToken);
		/// <summary>
		/// FireGetAttributes is the one callback that returns attributes: each attribute is an
		/// array slot the handler fills, while FireSetAttributes, FireDirCreate and FireFileOpen
		/// take the same fields as plain values.
		/// </summary>
		Task FireGetAttributes(string connectionId, string user, string path, int flags, int[] fileType, long[] fileSize, string[] fileOwner, string[] fileGroup, int[] filePermissions, long[] fileATime, long[] fileCreateTime, long[] fileMTime, int[] fileAttribBits, int[] fileAttribBitsValid, string[] otherAttributes, int[] statusCode, CancellationToken cancellationToken);
		/// <summary>
		/// beforeExec is a plain bool on the set, list, create, remove, open, write and rename
		/// callbacks, but FireFileRead and FireFileClose do not take it.
		/// </summary>
		Task FireSetAttributes(string connectionId, string user, string path, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, bool beforeExec, int[] statusCode, CancellationToken cancellationToken);
		Task FireDirList(string connectionId, string user, string path, bool beforeExec, int[] statusCode, CancellationToken cancellationToken);
		Task FireDirCreate(string connectionId, string user, string path, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, bool beforeExec, int[] statusCode, CancellationToken cancellationToken);
		Task FireDirRemove(string connectionId, string user, string path, bool beforeExec, int[] statusCode, CancellationToken cancellationToken);
		/// <summary>
		/// A handler writes a handle string into the handle array; FireFileRead, FireFileWrite and
		/// FireFileClose then take a handle as a plain string.
		/// </summary>
		Task FireFileOpen(string connectionId, string user, string path, int desiredAccess, int flags, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, string[] handle, bool beforeExec, int[] statusCode, CancellationToken cancellationToken);
		/// <summary>
		/// FireFileRead gives an offset and a length but no data buffer, and FireFileWrite gives
		/// only an offset.
		/// </summary>
		Task FireFileRead(string connectionId, string user, string handle, long fileOffset, int length, int[] statusCode, CancellationToken cancellationToken);
		Task FireFileWrite(string connectionId, string user, string handle, long fileOffset, bool beforeExec, int[] statusCode, CancellationToken cancellationToken);
		Task FireFileRename(string connectionId, string user, string path, string newPath, int flags, bool beforeExec, int[] statusCode, CancellationToken cancellationToken);
		Task FireFileRemove(string connectionId, string user, string path, bool beforeExec, int[] statusCode, CancellationToken cancellationToken);
		Task FireFileClose(string connectionId, string user, string path, string handle, int[] statusCode, CancellationToken cancellationToken);
	}
}
