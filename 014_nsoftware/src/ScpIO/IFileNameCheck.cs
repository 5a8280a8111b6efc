/*
 * Like IFileAccessCheck, but the check also takes a name string.
 */
using AeadCiphers;

namespace ScpIO {
    internal interface IFileNameCheck {
        bool CheckFileName(LocalFileInfo file, string name);
    }
}
