/*
 * Callbacks for transfer chunks, renames and attribute requests; the array parameters let a
 * handler pass values back to the caller.
 */
namespace AeadCiphers {
    public interface IFileTransferEvents {
        void NotifyTransferChunk(string operation, byte[] buffer, string path, string response, string user, bool[] accept);
        void NotifyRename(string response, string user);
        void NotifyAttributes(string id, string type, string user, int[] reqAuthType, string[] reqPaths, string[] homedir, string[] keyAlgorithm);
    }
}
