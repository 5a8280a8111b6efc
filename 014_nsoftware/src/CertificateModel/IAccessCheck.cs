/*
 * Returns a true or false access answer for a FilePath.
 */
namespace CertificateModel {
    internal interface IAccessCheck {
        bool CheckAccess(FilePath path);
    }
}
