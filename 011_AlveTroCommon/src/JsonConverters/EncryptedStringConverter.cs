/*
 * Encrypts string properties in JSON as Base64 AES ciphertext and decrypts them on read, using the
 * key and IV that KeyManager loads once for this type. Unlike EncryptedPasswordConverter there is
 * no marker prefix, so every non-empty stored value is treated as ciphertext. Null and empty
 * strings are both written as JSON null and read back as null. On a failure the converter prints
 * to the console and substitutes a fixed error text, which then becomes the property value instead
 * of an exception reaching the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace AlveTro.Common.JsonConverters
{
    public class EncryptedStringConverter : JsonConverter<string>
    {


        /// <summary>
        /// Initialized once, when the type is first used; the two fields below reuse the tuple's
        /// parts on every call.
        /// </summary>
        private static readonly (byte[] Key, byte[] IV) Keys = KeyManager.GetOrCreateEncryptionKeys();
        private static readonly byte[] Key = Keys.Key;
        private static readonly byte[] IV = Keys.IV;

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            string encryptedValue = reader.GetString();
            if (string.IsNullOrEmpty(encryptedValue))
            {
                // Both a JSON null and an empty string map to null, matching what Write emits for
                // either.
                return null;
            }

            try
            {
                // Convert from base64
                byte[] buffer = Convert.FromBase64String(encryptedValue);

                // Decrypt
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.IV = IV;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    using (MemoryStream ms = new MemoryStream(buffer))
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (StreamReader reader2 = new StreamReader(cs))
                    {
                        // StreamReader decodes as UTF-8 by default, matching the StreamWriter used
                        // in Write.
                        return reader2.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // Return an error marker if decryption fails
                Console.WriteLine("Decryption error: " + ex.Message);
                // This text becomes the property's value; if the object is saved again, Write
                // encrypts the marker text itself.
                return "** DECRYPTION ERROR **";
            }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Empty strings are written as null too, so an empty value comes back from Read as
                // null.
                writer.WriteNullValue();
                return;
            }

            try
            {
                // Encrypt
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
                            // The writer and CryptoStream are disposed at the end of this block,
                            // which flushes the last padded block before ms.ToArray reads the
                            // buffer.
                            sw.Write(value);
                        }
                        encrypted = ms.ToArray();
                    }
                }

                // Convert to base64
                string encryptedBase64 = Convert.ToBase64String(encrypted);
                writer.WriteStringValue(encryptedBase64);
            }
            catch (Exception ex)
            {
                // On error, write an error marker
                Console.WriteLine("Encryption error: " + ex.Message);
                // Read would treat this plain marker as Base64 ciphertext, fail, and return its
                // own decryption marker.
                writer.WriteStringValue("** ENCRYPTION ERROR **");
            }
        }
    }
}
