/*
 * Opens a file for writing, appending when asked and otherwise creating or truncating it. No
 * sharing is allowed unless a FileShare value is given.
 */
using System;
using System.IO;

namespace ScpIO {
    internal class WriteFileStream : StreamAdapter {

        /// <summary>
        /// This overload uses the absolute path, while the overload with append uses GetPath.
        /// </summary>
        internal WriteFileStream(LocalFileInfo file)
            : this(file.GetAbsolutePath(), false) {
        }

        internal WriteFileStream(LocalFileInfo file, bool append)
            : this(file.GetPath(), append) {
        }

        internal WriteFileStream(string name)
            : this(name, false) {
        }

        internal WriteFileStream(string name, bool append)
            : this(name, append, FileShare.None) {
        }

        internal WriteFileStream(string name, bool append, FileShare share) {
            try {
                InnerStream = LocalFileInfo.OpenFile(name,
                    append ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, share);
            } catch (Exception e) {
                // Every failure, an IOException included, is wrapped in a new IOException that
                // carries its message.
                throw new IOException(e.Message, e);
            }
        }
    }
}
