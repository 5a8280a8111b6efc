/*
 * Callbacks an SSH file server raises for connections, user authentication and each file
 * operation; every callback but FireConnectionRequest carries a connectionId. Answers go back
 * through array parameters: a handler writes into accept, statusCode and similar arrays, and
 * because arrays are passed by reference, the server reads those values after the call returns.
 * Several of the file callbacks also take a beforeExec flag.
 */
namespace AeadCiphers {
    public interface IProtocolServer {
        /// <summary>
        /// This callback has no connectionId, so the peer is known only by its address and port.
        /// </summary>
        void FireConnectionRequest(string address, int port, bool[] accept);
        /// <summary>
        /// The handler can write into the certStoreType, certStore, certPassword and certSubject
        /// arrays.
        /// </summary>
        void FireConnected(string connectionId, int statusCode, string description, int[] certStoreType, string[] certStore, string[] certPassword, string[] certSubject);
        void FireDisconnected(string connectionId, int statusCode, string description);
        void FireError(string connectionId, int errorCode, string description);
        void FireSSHStatus(string connectionId, string message);
        void FireLog(string connectionId, int logLevel, string message, string logType);
        /// <summary>
        /// Besides accept, the handler can fill partialSuccess, availableMethods and homeDir.
        /// </summary>
        void FireSSHUserAuthRequest(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string[] homeDir, string keyAlgorithm);
        void FireResolvePath(string connectionId, string user, string originalPath, int controlFlags, string[] realPath, int[] statusCode);
        /// <summary>
        /// Each attribute here is an array that the handler can fill for path.
        /// </summary>
        void FireGetAttributes(string connectionId, string user, string path, int flags, int[] fileType, long[] fileSize, string[] fileOwner, string[] fileGroup, int[] filePermissions, long[] fileATime, long[] fileCreateTime, long[] fileMTime, int[] fileAttribBits, int[] fileAttribBitsValid, string[] otherAttributes, int[] statusCode);
        void FireSetAttributes(string connectionId, string user, string path, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, bool beforeExec, int[] statusCode);
        void FireDirList(string connectionId, string user, string path, bool beforeExec, int[] statusCode);
        /// <summary>
        /// Takes the same attributes as FireSetAttributes, passed as plain values rather than
        /// arrays.
        /// </summary>
        void FireDirCreate(string connectionId, string user, string path, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, bool beforeExec, int[] statusCode);
        void FireDirRemove(string connectionId, string user, string path, bool beforeExec, int[] statusCode);
        /// <summary>
        /// handle is an array, so the handler can supply a handle; FireFileRead, FireFileWrite and
        /// FireFileClose take a handle in its string form.
        /// </summary>
        void FireFileOpen(string connectionId, string user, string path, int desiredAccess, int flags, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, string[] handle, bool beforeExec, int[] statusCode);
        void FireFileRead(string connectionId, string user, string handle, long fileOffset, int length, int[] statusCode);
        void FireFileWrite(string connectionId, string user, string handle, long fileOffset, bool beforeExec, int[] statusCode);
        void FireFileRename(string connectionId, string user, string path, string newPath, int flags, bool beforeExec, int[] statusCode);
        void FireFileRemove(string connectionId, string user, string path, bool beforeExec, int[] statusCode);
        void FireFileClose(string connectionId, string user, string path, string handle, int[] statusCode);
    }
}
