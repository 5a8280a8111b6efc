/*
 * File client callbacks for connection state, directory listing and transfers, on top of the SSH
 * callbacks of IRuntimeLicensed. Unlike ClientEvents, none of them carries an operationId or a
 * remote path.
 */
namespace AeadCiphers {
    public interface IEventHost : IRuntimeLicensed {
        void FireConnected(int statusCode, string description);
        void FireConnectionStatus(string connectionEvent, int statusCode, string description);
        void FireDirList(string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink);
        void FireDisconnected(int statusCode, string description);
        void FireEndTransfer(int direction, string localFile, string remoteFile);
        void FireError(int errorCode, string description, string localFile, string remoteFile);
        void FireStartTransfer(int direction, string localFile, string remoteFile);
        /// <summary>
        /// A handler can set values in cancel, and the caller sees them after the call returns.
        /// </summary>
        void FireTransfer(int direction, string localFile, string remoteFile, long bytesTransferred, int percentDone, byte[] text, bool[] cancel);
    }
}
