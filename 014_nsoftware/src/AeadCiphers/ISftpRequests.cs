/*
 * Requests that act on remote files and directories named by path strings, covering reading,
 * renaming, removing, creating, linking, copying and changing modes. RequestList takes a names
 * array along with the directory.
 */
namespace AeadCiphers {
    public interface ISftpRequests {
        void RequestOpenDir(string directory);
        void RequestReadDir(string directory);
        void RequestRename(string oldName, string newName, string testOp, bool ignoreErrors);
        void RequestRemove(string remoteFile);
        void RequestStatus(int mode, string remoteFile);
        void RequestList(string directory, string[] names);
        void RequestClose(string remoteFile);
        void RequestMkdir(string dirName);
        void RequestRmdir(string dirName);
        void RequestSymlink(string link, string target);
        void RequestCopy(string directory, string newDirectory, string testOp, bool copy);
        void RequestChmod(string remoteFile, string mode);
    }
}
