using System.Security.Cryptography;
using System.Text;

namespace AlveTro.Common.Services.Blob;

/// <summary>
/// Builds the per-operation URI for a blob the container SAS covers.
/// </summary>
public static class BlobSasUri
{
    /// <summary>The blob URI: container URI, encoded blob name and the container token.</summary>
    public static Uri ForBlob(string containerUri, string blobName, string sasToken)
    {
        // Percent-encode each path segment, so characters such as '+' reach Azure as literals.
        string encodedBlobName = string.Join('/',
            blobName.Split('/').Select(Uri.EscapeDataString));
        // Accept either a bare token ("sv=...&se=...&sig=...") or one with a leading '?'.
        // TrimStart tolerates both shapes without ever producing a doubled '?'.
        return new Uri($"{containerUri.TrimEnd('/')}/{encodedBlobName}?{sasToken.TrimStart('?')}");
    }

    /// <summary>
    /// The 8-char tag that identifies a file's upload. It is derived from nothing but the blob
    /// name (the first 8 lowercase hex characters of its SHA-256), so anyone holding the name can
    /// compute it again.
    /// </summary>
    public static string UploadTagFor(string blobName)
    {
        // The same blob name always gives the same tag, which lets a resumed upload find its
        // earlier blocks.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(blobName));

        // 8 hex characters keep 32 bits of the hash, e.g. a hash starting 0x3F,0xA0,0x12,0x7C
        // gives "3fa0127c".
        return Convert.ToHexStringLower(hash)[..8];
    }
}
