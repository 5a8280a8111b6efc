/*
 * Opens a file for reading with FileShare.ReadWrite, so others may still read and write it, and
 * reports every failure as an IOException.
 */
using System;
using System.IO;

namespace ScpIO {
    internal class ReadOnlyFileStream : StreamAdapter {

        internal ReadOnlyFileStream(LocalFileInfo file)
            : this(file.GetPath()) {
        }

        internal ReadOnlyFileStream(string fileName) {
            try {
                InnerStream = LocalFileInfo.OpenFile(fileName,
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            } catch (IOException) {
                // An IOException passes through unchanged; any other exception is wrapped with its
                // message, keeping the original as the inner exception.
                throw;
            } catch (Exception e) {
                throw new IOException(e.Message, e);
            }
        }
    }
}
