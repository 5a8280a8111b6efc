/*
 * Like IAccessCheck, but the check also takes a name string.
 */
namespace CertificateModel {
    internal interface IAccessCheckNamed {
        bool CheckNamedAccess(FilePath path, string name);
    }
}
