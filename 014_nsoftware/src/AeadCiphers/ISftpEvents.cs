/*
 * SFTP callbacks keyed by user; every one except NotifyEntry reports back through an int status
 * array that the handler can set. Several of them pass SftpAttributes for the file concerned.
 * NotifyDataWrite is the only one that returns a value.
 */
namespace AeadCiphers {
    internal interface ISftpEvents {
        void NotifyDirEntries(string user, int accessType, string[] filePaths, string[] filePerms, int[] status);
        void NotifyOpenFile(string user, bool includeFiles, int maxFilesInDir, SftpAttributes attributes, int[] status);
        void NotifyDirOpen(string user, bool includeFiles, SftpAttributes attributes, int[] status);
        void NotifyFileInfo(string user, SftpAttributes attributes, int[] status);
        void NotifyFileStat(string user, int[] status);
        void NotifyLinkTarget(string user, string[] paths, int[] status);
        void NotifyAttributesSet(string user, string[] paths, SftpAttributes attributes, int[] status);
        void NotifyFileRead(string user, int controlFlags, int fileAccess, SftpAttributes attributes, string[] handle, int[] status);
        void NotifyPathCheck(string user, int[] status);
        /// <summary>
        /// Returns an int, and takes the buffer along with fileSize and bytesToRead.
        /// </summary>
        int NotifyDataWrite(string user, long fileSize, int bytesToRead, byte[] buffer, int[] status);
        void NotifyBlockWrite(string user, byte[] buffer, long fileOffset, int[] status);
        void NotifyRemoteRename(string user, string filePath, int fileCreatePerms, int[] status);
        void NotifyRemoteRemove(string user, int[] status);
        /// <summary>
        /// Takes a DataEventArgs and a flag instead of a user and a status array.
        /// </summary>
        void NotifyEntry(DataEventArgs args, bool flag);
    }
}
