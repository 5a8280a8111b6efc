/*
 * File-copy callbacks for connection state, errors and transfers; each transfer and error callback
 * names the local file, remote file and remote path. Unlike ClientEvents, FireTransfer has no
 * cancel array, and no callback carries an operationId.
 */
namespace AeadCiphers {
    public interface IScpComponent : IRuntimeLicensed {
        void FireConnected(int statusCode, string description);
        void FireConnectionStatus(string connectionEvent, int statusCode, string description);
        void FireDisconnected(int statusCode, string description);
        void FireError(int errorCode, string description, string localFile, string remoteFile, string remotePath);
        void FireStartTransfer(int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions);
        void FireTransfer(int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text);
        void FireEndTransfer(int direction, string localFile, string remoteFile, string remotePath);
    }
}
