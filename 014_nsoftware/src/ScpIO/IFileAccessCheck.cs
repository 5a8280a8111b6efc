/*
 * Returns a true or false check result for a LocalFileInfo.
 */
using AeadCiphers;

namespace ScpIO {
    internal interface IFileAccessCheck {
        bool CheckFile(LocalFileInfo file);
    }
}
