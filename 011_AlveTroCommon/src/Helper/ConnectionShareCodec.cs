using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlveTro.Common.Models;

namespace AlveTro.Common.Helper;

/// <summary>Outcome of decoding a connection block pasted from a host computer.</summary>
public sealed record ConnectionShareDecodeResult(SqlConnectionShare Share, string Error)
{
    /// <summary>True when <see cref="Share"/> is usable; otherwise <see cref="Error"/> says what to do.</summary>
    public bool Success => Share != null;
}

/// <summary>
/// Encodes and decodes the connection block a host computer publishes and a worker pastes on
/// the connection screen. The block is sealed with AES-GCM under a fixed key so that a
/// damaged or partial paste is rejected rather than written into the configuration.
///
/// Version 1 layout, between the markers: the Base64 of [version byte][12-byte nonce]
/// [16-byte GCM tag][encrypted UTF-8 JSON body], wrapped at 64 characters.
/// </summary>
public static class ConnectionShareCodec
{
    public const string BeginMarker = "-----BEGIN ALVETRO CONNECTION-----";
    public const string EndMarker = "-----END ALVETRO CONNECTION-----";
    /// <summary>
    /// Written as the first payload byte. Decode treats a higher value as "update needed", so any
    /// layout change needs a new version.
    /// </summary>
    public const byte FormatVersion = 1;
    public const string DamagedMessage =
        "This connection block is damaged. On the host, copy it again and paste the whole block, from the BEGIN line to the END line.";

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int LineWidth = 64;

    private static readonly byte[] Key = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    /// <summary>
    /// Must match on both ends. Changing it makes every existing block fail to decrypt and report
    /// as damaged.
    /// </summary>
    private static readonly byte[] AssociatedData = { 1 };

    public static string Encode(SqlConnectionShare share)
    {
        ArgumentNullException.ThrowIfNull(share);

        byte[] plainText = JsonSerializer.SerializeToUtf8Bytes(share);
        // A fresh random nonce per call, so encoding the same share twice gives different blocks.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // GCM output is the same length as its input, and the tag is kept separately.
        byte[] cipherText = new byte[plainText.Length];
        byte[] tag = new byte[TagSize];

        using (var gcm = new AesGcm(Key, TagSize))
        {
            gcm.Encrypt(nonce, plainText, cipherText, tag, AssociatedData);
        }

        // This order (version, nonce, tag, ciphertext) must match the offsets Decode slices at.
        var payload = new List<byte> { FormatVersion };
        payload.AddRange(nonce);
        payload.AddRange(tag);
        payload.AddRange(cipherText);
        string base64 = Convert.ToBase64String(payload.ToArray());

        var block = new StringBuilder();
        block.AppendLine(BeginMarker);
        // The last line may be shorter. For example, 100 characters give lines of 64 and 36.
        for (int i = 0; i < base64.Length; i += LineWidth)
        {
            block.AppendLine(base64.Substring(i, Math.Min(LineWidth, base64.Length - i)));
        }
        block.Append(EndMarker);
        return block.ToString();
    }

    public static ConnectionShareDecodeResult Decode(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Fail("Paste the connection block from the host computer.");

        var begin = text.IndexOf(BeginMarker, StringComparison.Ordinal);
        if (begin < 0)
            return Fail("This is not a AlveTro connection block. On the host, click Copy to Clipboard, then paste everything from the BEGIN line to the END line.");

        var bodyStart = begin + BeginMarker.Length;
        // END is searched for only after BEGIN, so an END line before BEGIN doesn't count.
        var end = text.IndexOf(EndMarker, bodyStart, StringComparison.Ordinal);
        if (end < 0)
            return Fail("The connection block is incomplete: the END line is missing. On the host, copy the whole block again.");

        // Clipboards wrap lines and reflow whitespace — normalise around that, keep all else strict.
        string base64 = new string(text[bodyStart..end].Where(IsBase64Char).ToArray());
        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return Fail(DamagedMessage);
        }

        // 29 bytes (1 + 12 + 16) is the minimum. This check alone lets an empty ciphertext
        // through.
        if (payload.Length < 1 + NonceSize + TagSize)
            return Fail(DamagedMessage);
        // Newer versions get their own message. Version 0 is reported as damage.
        if (payload[0] > FormatVersion)
            return Fail("This connection block was made by a newer version of AlveTro. Update AlveTro on this computer, then paste it again.");
        if (payload[0] != FormatVersion)
            return Fail(DamagedMessage);

        var nonce = payload.AsSpan(1, NonceSize);
        var tag = payload.AsSpan(1 + NonceSize, TagSize);
        var cipherText = payload.AsSpan(1 + NonceSize + TagSize);
        var plainText = new byte[cipherText.Length];
        try
        {
            using var gcm = new AesGcm(Key, TagSize);
            // Any altered byte in the nonce, tag or body makes Decrypt throw, and that becomes
            // DamagedMessage.
            gcm.Decrypt(nonce, cipherText, tag, plainText, AssociatedData);
        }
        catch (CryptographicException)
        {
            return Fail(DamagedMessage);
        }

        SqlConnectionShare share;
        try
        {
            share = JsonSerializer.Deserialize<SqlConnectionShare>(plainText);
        }
        catch (JsonException)
        {
            return Fail(DamagedMessage);
        }
        // Host and login need non-whitespace text. A whitespace-only password is allowed, but an
        // empty one is not.
        if (share == null ||
            string.IsNullOrWhiteSpace(share.HostMachine) ||
            string.IsNullOrWhiteSpace(share.LoginName) ||
            string.IsNullOrEmpty(share.Password))
            return Fail(DamagedMessage);

        return new ConnectionShareDecodeResult(share, null);
    }

    /// <summary>
    /// Whitespace, line breaks and every other character outside the Base64 alphabet are dropped
    /// before decoding.
    /// </summary>
    private static bool IsBase64Char(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/' or '=';

    private static ConnectionShareDecodeResult Fail(string error) => new(null, error);
}
