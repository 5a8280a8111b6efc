/*
 * Declares validating a named rounding scheme, and storing and reading back a checksum string per
 * scheme name.
 */
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public interface IRoundingSchemeValidationService
    {
        Task<SchemeValidationResult> ValidateSchemeAsync(string schemeName);
        Task<bool> StoreValidationChecksumAsync(string schemeName, string checksum);
        Task<string> GetStoredChecksumAsync(string schemeName);
    }
}
