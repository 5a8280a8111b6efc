using System.Security.Cryptography;
using System.Text;

namespace AlveTro.Helper
{
    /// <summary>
    /// Hashes of text, the counterpart of <see cref="FileHasher"/> for strings.
    /// </summary>
    public static class StringHasher
    {
        /// <summary>
        /// SHA-256 of the text's UTF-8 bytes as 64 upper-case hex characters; the same text always
        /// gives the same hash (used as the key of a query's stored timeout).
        /// </summary>
        public static string ComputeSha256Hash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }
    }
}
