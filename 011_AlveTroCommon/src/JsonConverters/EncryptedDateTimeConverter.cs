/*
 * Stores DateTime values in JSON as Base64 AES ciphertext of the value's "o" round-trip text, and
 * turns that text back into a DateTime on read. Both directions use the key and IV that KeyManager
 * loads once for this type, so a value can only be read where the same stored key and IV resolve.
 * Neither direction throws once decryption or encryption has started: the error is printed to the
 * console and replaced, with DateTime.MinValue on read and an empty string on write. An empty
 * string in turn reads back as MinValue.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace AlveTro.Common.JsonConverters
{
    public class EncryptedDateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// The static initializer calls KeyManager.GetOrCreateEncryptionKeys once, on first use of
        /// this type, which may create the key directory and files; the Key and IV fields below
        /// split the tuple so every call reuses the same pair.
        /// </summary>
        private static readonly (byte[] Key, byte[] IV) Keys = KeyManager.GetOrCreateEncryptionKeys();
        private static readonly byte[] Key = Keys.Key;
        private static readonly byte[] IV = Keys.IV;

        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // This call is outside the try, so a token that isn't a string or null propagates its
            // exception instead of becoming MinValue.
            string encryptedValue = reader.GetString();
            if (string.IsNullOrEmpty(encryptedValue))
            {
                return DateTime.MinValue;
            }

            try
            {
                byte[] buffer = Convert.FromBase64String(encryptedValue);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.IV = IV;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    using (MemoryStream ms = new MemoryStream(buffer))
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (StreamReader reader2 = new StreamReader(cs))
                    {
                        string decryptedValue = reader2.ReadToEnd();
                        // The decrypted text is normally the "o" string from Write, parsed with
                        // DateTime.Parse under the current culture.
                        return DateTime.Parse(decryptedValue);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for bad Base64, a key or IV that doesn't match the one used to write
                // (padding fails), or text that doesn't parse.
                Console.WriteLine("DateTime decryption error: " + ex.Message);
                return DateTime.MinValue;
            }
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            try
            {
                // Encrypt the DateTime ISO string to ensure minimal exposure
                string dateString = value.ToString("o"); // ISO 8601 format

                byte[] encrypted;

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.IV = IV;

                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            // Disposing the StreamWriter and CryptoStream at the end of this block
                            // flushes the final padded AES block, so ms.ToArray must come after it
                            // or the last block would be missing.
                            sw.Write(dateString);
                        }
                        encrypted = ms.ToArray();
                    }
                }

                string encryptedBase64 = Convert.ToBase64String(encrypted);
                writer.WriteStringValue(encryptedBase64);
            }
            catch (Exception ex)
            {
                Console.WriteLine("DateTime encryption error: " + ex.Message);
                // An empty string keeps the JSON valid, and Read maps it back to MinValue.
                writer.WriteStringValue(string.Empty);
            }
        }
    }
}
