/*
 * Declares the callbacks a file-transfer client raises, on top of the SSH authentication, status
 * and log callbacks inherited from IRuntimeLicensed. Every callback except the three connection
 * callbacks carries an operationId, which ties it to one operation. Each kind of remote operation
 * has its own completion callback that reports an error code and a description.
 */
namespace AeadCiphers {
    public interface ClientEvents : IRuntimeLicensed {
        void FireConnected(int statusCode, string description);
        void FireConnectionStatus(string connectionEvent, int statusCode, string description);
        void FireDisconnected(int statusCode, string description);
        void FireError(string operationId, int errorCode, string description, string localFile, string remoteFile);
        void FireStderr(string operationId, byte[] text);
        void FireStdout(string operationId, byte[] text);
        void FireDirList(string operationId, string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink);
        void FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath);
        /// <summary>
        /// filePermissions is an array, so a value the handler stores in it is visible to the
        /// caller after the call returns.
        /// </summary>
        void FireStartTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions);
        /// <summary>
        /// cancel is an array too, so a value the handler stores there reaches the caller.
        /// </summary>
        void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel);
        /// <summary>
        /// Besides the error code and description, command execution also reports the remote
        /// exitStatus.
        /// </summary>
        void FireExecuteComplete(string operationId, int errorCode, string errorDescription, int exitStatus);
        void FireDownloadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath);
        void FireUploadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath);
        void FireAppendComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath);
        void FireCreateFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath);
        void FireDeleteFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath);
        void FireListDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath);
        void FireMakeDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath);
        void FireRemoveDirectoryComplete(string operationId, int errorCode, string errorDescription, string directoryName, string remotePath);
        void FireRenameFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, string newFileName);
        void FireUpdateFileAttributesComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath);
    }
}
