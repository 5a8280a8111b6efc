/*
 * Declares the asynchronous contracts through which SSH components talk to their hosts: event
 * sinks that a channel, a shell or a certificate component raises through, plus a set of SFTP file
 * and directory operations. Every member returns a Task except GetStatus. Every member takes a
 * CancellationToken except GetStatus and SendResponse. Results the caller must read back come
 * through caller-supplied arrays, because async methods cannot take ref or out parameters.
 */
using nsoftware.RaldaRix;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
    /// <summary>
    /// The first four members match IShellOutputEvents member for member. One class can therefore
    /// implement both interfaces with a single set of public connection handlers, and C# binds each
    /// handler to both interfaces. The channel members are told apart only by the channelId string.
    /// </summary>
    public interface ISshChannelEvents : IAsyncComponent
    {
        Task FireConnected(int statusCode, string description, CancellationToken cancellationToken);
        Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken);
        Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken);
        Task FireError(int errorCode, string description, CancellationToken cancellationToken);
        Task FireSSHChannelClosed(string channelId, CancellationToken cancellationToken);
        Task FireSSHChannelData(string channelId, byte[] channelData, bool channelDataEOLFound, CancellationToken cancellationToken);
        /// <summary>
        /// accept is an array the caller allocates and the implementation writes into, so the
        /// awaiting code can read the decision after the task completes. It stands in for an out
        /// parameter, which an async method cannot have.
        /// </summary>
        Task FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept, CancellationToken cancellationToken);
        Task FireSSHChannelOpened(string channelId, CancellationToken cancellationToken);
        /// <summary>
        /// success works like accept above: the handler reports its outcome through the array, not
        /// through the returned task.
        /// </summary>
        Task FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success, CancellationToken cancellationToken);
        Task FireSSHChannelRequested(string channelId, string requestType, byte[] packet, CancellationToken cancellationToken);
        Task FireSSHChannelReadyToSend(string channelId, CancellationToken cancellationToken);
        Task FireSSHChannelEOF(string channelId, CancellationToken cancellationToken);
    }
    public interface IShellOutputEvents : IAsyncComponent
    {
        Task FireConnected(int statusCode, string description, CancellationToken cancellationToken);
        Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken);
        Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken);
        Task FireError(int errorCode, string description, CancellationToken cancellationToken);
        /// <summary>
        /// Output arrives as raw bytes rather than strings, so any text decoding is left to the
        /// implementer.
        /// </summary>
        Task FireStderr(byte[] text, CancellationToken cancellationToken);
        Task FireStdout(byte[] text, CancellationToken cancellationToken);
    }
    /// <summary>
    /// GetStatus is the only synchronous member in this file and takes no cancellation token.
    /// </summary>
    internal interface IStatusProvider
    {
        int GetStatus();
    }
    internal partial interface ISftpOperations
    {
        /// <summary>
        /// Every member of this interface except SendResponse takes an int[] status. The
        /// implementation fills it so the caller can inspect the result once the task completes.
        /// </summary>
        Task SendDirectoryListing(string path, int count, string[] names, string[] longNames, int[] status, CancellationToken cancellationToken);
        Task GetAttributesAsync(string path, bool append, int flags, FileInfoRecord fileInfo, int[] status, CancellationToken cancellationToken);
        Task SetStatAsync(string path, bool followLinks, FileInfoRecord fileInfo, int[] status, CancellationToken cancellationToken);
        Task CreateDirectoryAsync(string path, FileInfoRecord fileInfo, int[] status, CancellationToken cancellationToken);
        Task RemoveDirectoryAsync(string path, int[] status, CancellationToken cancellationToken);
        Task OpenDirectoryAsync(string path, string[] newPath, int[] status, CancellationToken cancellationToken);
        Task MakeDirectory(string path, string[] resultPath, FileInfoRecord fileInfo, int[] status, CancellationToken cancellationToken);
        /// <summary>
        /// handle receives the file handle in element 0, and ReadBytes, WriteBytes and CloseHandleAsync
        /// later take that same handle.
        /// </summary>
        Task OpenFileAsync(string path, int mode, int flags, FileInfoRecord fileInfo, string[] handle, int[] status, CancellationToken cancellationToken);
        Task CloseHandleAsync(string path, int[] status, CancellationToken cancellationToken);
        /// <summary>
        /// ReadBytes also yields an int through its task while still reporting status through the
        /// array. The buffer it takes is allocated by the caller.
        /// </summary>
        Task<int> ReadBytes(string handle, long offset, int length, byte[] buffer, int[] status, CancellationToken cancellationToken);
        Task WriteBytes(string handle, byte[] data, long offset, int[] status, CancellationToken cancellationToken);
        Task RenameAsync(string linkPath, string targetPath, int flags, int[] status, CancellationToken cancellationToken);
        Task RemoveFileAsync(string handle, int[] status, CancellationToken cancellationToken);
        /// <summary>
        /// SendResponse has neither a status array nor a cancellation token, so a token passed to
        /// the operations above cannot reach it through this signature.
        /// </summary>
        Task SendResponse(Packet packet, bool flush);
    }
    /// <summary>
    /// Unlike the two event interfaces above, this one does not extend IAsyncComponent, although
    /// its FireError has the same signature as theirs.
    /// </summary>
    public interface ICertificateEvents
    {
        Task FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo, CancellationToken cancellationToken);
        Task FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey, CancellationToken cancellationToken);
        Task FireKeyList(string keyContainer, int keyType, string algId, int keyLen, CancellationToken cancellationToken);
        Task FireError(int errorCode, string description, CancellationToken cancellationToken);
        Task FireStoreList(string certStore, CancellationToken cancellationToken);
        Task FireLog(int logLevel, string message, string logType, CancellationToken cancellationToken);
    }
    public interface IKeyOperations
    {
        Task ImportKey(string key, CancellationToken cancellationToken);
        /// <summary>
        /// ExportKey reports its outcome through the success array rather than through the returned
        /// task.
        /// </summary>
        Task ExportKey(byte[] keyData, string keyName, string format, string password, bool[] success, CancellationToken cancellationToken);
    }
}
