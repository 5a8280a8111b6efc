/*
 * Adds per-file callbacks for opening, listing, data, status, errors and closing to the transfer
 * callbacks of IFileTransferEvents; NotifyFileData flags the last chunk.
 */
namespace AeadCiphers {
    public interface IRemoteFileEvents : IFileTransferEvents {
        void NotifyFileOpen(string path, int code, string message);
        void NotifyFileList(string path, int count, bool[] cancel);
        void NotifyFileData(string path, byte[] data, bool last);
        void NotifyFileStatus(string path, int code, string message);
        void NotifyFileError(string path, int code, string message);
        void NotifyFileClosed(string path);
    }
}
