/*
 * Encrypts and decrypts ASCII strings with AES in CBC mode inside a Result, giving Base64 text
 * when encrypting and plain text when decrypting. The public overloads only choose the key: the
 * one-argument forms, and any null or empty key, use the built-in default string. Both paths then
 * call DoEncrypt or DoDecrypt, which set identical AES settings, so one reverses the other. Every
 * exception is caught and returned as a failed Result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AlveTro.Common.Models;

namespace AlveTro.Helper
{
    public static class EncryptionHelper
    {
        public static Result<string> Decrypt(string Text)
        {
            return DoDecrypt(Text, "YOUR_ENCRYPTION_KEY");
        }

        public static Result<string> Decrypt(string Text, string Key)
        {
            if (string.IsNullOrEmpty(Key))
            {
                Key = "YOUR_ENCRYPTION_KEY";
            }

            return DoDecrypt(Text, Key);
        }

        public static Result<string> Encrypt(string Text)
        {
            return DoEncrypt(Text, "YOUR_ENCRYPTION_KEY");
        }

        public static Result<string> Encrypt(string Text, string Key)
        {
            if (string.IsNullOrEmpty(Key))
            {
                Key = "YOUR_ENCRYPTION_KEY";
            }

            return DoEncrypt(Text, Key);
        }

        private static Result<string> DoDecrypt(string Text, string Key)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    // MD5 of the key's ASCII bytes is always 16 bytes, so a key of any length
                    // becomes a 128-bit AES key, and the same key string must be used to decrypt.
                    byte[] hashKey = MD5.HashData(Encoding.ASCII.GetBytes(Key));
                    aes.Key = hashKey;
                    aes.IV = new byte[16];
                    aes.Mode = CipherMode.CBC;
                    // Malformed Base64, or ciphertext whose padding does not check out, makes
                    // FromBase64String or TransformFinalBlock throw, which ends in the catch as a
                    // failed Result.
                    byte[] desEncode = Convert.FromBase64String(Text);

                    using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                    {
                        byte[] desBuffer = decryptor.TransformFinalBlock(desEncode, 0, desEncode.Length);
                        return Result<string>.Success(Encoding.ASCII.GetString(desBuffer));
                    }
                }
            }
            catch (Exception ex)
            {
                return Result<string>.Failure(ex);
            }
        }

        private static Result<string> DoEncrypt(string Text, string Key)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    byte[] hashKey = MD5.HashData(Encoding.ASCII.GetBytes(Key));
                    aes.Key = hashKey;
                    aes.IV = new byte[16];
                    aes.Mode = CipherMode.CBC;
                    // ASCII encoding turns any character above 127 into '?', so such text does not
                    // come back unchanged after decryption.
                    byte[] desBuffer = Encoding.ASCII.GetBytes(Text);

                    using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                    {
                        byte[] desEncode = encryptor.TransformFinalBlock(desBuffer, 0, desBuffer.Length);
                        return Result<string>.Success(Convert.ToBase64String(desEncode));
                    }
                }
            }
            catch (Exception ex)
            {
                return Result<string>.Failure(ex);
            }
        }
    }
}
