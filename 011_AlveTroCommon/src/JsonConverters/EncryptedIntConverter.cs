/*
 * Stores int values in JSON as Base64 AES ciphertext of their decimal text, and parses that text
 * back on read. The key and IV come once per type from KeyManager, so a value reads back only
 * where the same stored pair resolves. Errors are printed to the console and never thrown from the
 * decrypt or encrypt steps. Read returns 0 for an empty string, undecryptable data or non-numeric
 * text, so a stored 0 and a failed read look the same to callers.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace AlveTro.Common.JsonConverters
{
    public class EncryptedIntConverter : JsonConverter<int>
    {
        /// <summary>
        /// Loaded once, on first use of this type; Key and IV below reuse the pair on every call.
        /// </summary>
        private static readonly (byte[] Key, byte[] IV) Keys = KeyManager.GetOrCreateEncryptionKeys();
        private static readonly byte[] Key = Keys.Key;
        private static readonly byte[] IV = Keys.IV;

        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Outside the try: a number or other non-string token throws here rather than
            // returning 0.
            string encryptedValue = reader.GetString();
            if (string.IsNullOrEmpty(encryptedValue))
            {
                return 0;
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
                        // int.TryParse uses the current culture; text that fails it, such as an
                        // out-of-range value, gives 0 instead of an exception.
                        if (int.TryParse(decryptedValue, out int result))
                        {
                            return result;
                        }
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Int decryption error: " + ex.Message);
                return 0;
            }
        }

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        {
            try
            {
                string intString = value.ToString();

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
                            // Leaving this block disposes the writer and CryptoStream, which
                            // writes the final padded block; ms.ToArray below depends on that
                            // order.
                            sw.Write(intString);
                        }
                        encrypted = ms.ToArray();
                    }
                }

                string encryptedBase64 = Convert.ToBase64String(encrypted);
                writer.WriteStringValue(encryptedBase64);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Int encryption error: " + ex.Message);
                // Read turns this empty string back into 0.
                writer.WriteStringValue(string.Empty);
            }
        }
    }
}
