using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveTro.Common.JsonConverters
{
    /// <summary>
    /// Symmetrically encrypts a string property in JSON (AES, machine-scoped key) with an
    /// explicit "enc:v1:" marker, and decrypts it transparently on read. On read, a value that
    /// doesn't carry the marker is treated as a legacy plaintext password (returned as-is, no
    /// decryption attempted), so an unencrypted settings file written by an older build keeps
    /// working.
    /// </summary>
    public class EncryptedPasswordConverter : JsonConverter<string>
    {
        private const string Marker = "enc:v1:";
        private static readonly (byte[] Key, byte[] IV) Keys = KeyManager.GetOrCreateEncryptionKeys();

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Null and empty both read as string.Empty; this converter never returns null.
            string stored = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
            if (string.IsNullOrEmpty(stored))
            {
                return string.Empty;
            }

            // The comparison is ordinal and case-sensitive, so "ENC:V1:..." is taken as plaintext.
            if (!stored.StartsWith(Marker, StringComparison.Ordinal))
            {
                // Legacy plaintext value, written before this converter existed — use as-is.
                return stored;
            }

            try
            {
                // The marker is stripped before Base64 decoding; only the text after it is
                // ciphertext.
                byte[] buffer = Convert.FromBase64String(stored.Substring(Marker.Length));

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Keys.Key;
                    aes.IV = Keys.IV;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    using (MemoryStream ms = new MemoryStream(buffer))
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (StreamReader reader2 = new StreamReader(cs))
                    {
                        return reader2.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                // A password that can't be recovered is dropped rather than kept as ciphertext.
                return string.Empty;
            }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Written without the marker. Read returns it as an empty password.
                writer.WriteStringValue(string.Empty);
                return;
            }

            try
            {
                byte[] encrypted;

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Keys.Key;
                    aes.IV = Keys.IV;

                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(value);
                        }
                        // Read only after the CryptoStream is disposed, so the final padded block
                        // is flushed.
                        encrypted = ms.ToArray();
                    }
                }

                // Read relies on this prefix. Without it, Read would hand back the Base64 text
                // itself as the password.
                writer.WriteStringValue(Marker + Convert.ToBase64String(encrypted));
            }
            catch (Exception)
            {
                // An encryption failure stores an empty password, which Read returns as
                // string.Empty.
                writer.WriteStringValue(string.Empty);
            }
        }
    }
}
