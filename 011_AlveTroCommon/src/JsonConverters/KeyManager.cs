using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlveTro.Common.JsonConverters
{
    /// <summary>
    /// Manages encryption keys used by the JSON converters. Owns the machine-wide key
    /// directory (<see cref="KeyPath"/>) and the DPAPI-protected key/IV files inside it,
    /// migrating them from the older per-user %LOCALAPPDATA% path if present.
    /// </summary>
    public static class KeyManager
    {
        private const string KeyFileName = "app_encryption.key";
        private const string IVFileName = "app_encryption.iv";

        /// <summary>
        /// Under CommonApplicationData, so every account on the machine shares one key and IV.
        /// </summary>
        private static readonly string KeyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LorraBex", "AlveTro");

        /// <summary>
        /// Where older builds kept the key/IV DPAPI files (per-user, LocalApplicationData).
        /// Never written anymore — only read once, by the migration below, if the machine-wide
        /// key isn't there yet.
        /// </summary>
        private static readonly string LegacyKeyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorraBex", "AlveTro");

        /// <summary>
        /// Gets or creates encryption keys stored in a protected location.
        /// The keys are used to encrypt sensitive data in the connection settings file.
        /// </summary>
        public static (byte[] Key, byte[] IV) GetOrCreateEncryptionKeys()
        {
            // A no-op when the directory exists. It runs on every call, and each converter type
            // calls once in its static initialiser.
            Directory.CreateDirectory(KeyPath);
            string machineKeyFilePath = Path.Combine(KeyPath, KeyFileName);
            string machineIvFilePath = Path.Combine(KeyPath, IVFileName);

            // One-time migration of the per-user (LocalApplicationData) key/IV pair
            // to the machine-wide location.
            TryMigrateLegacyKeys(machineKeyFilePath, machineIvFilePath);

            // Key and IV are read independently. If either is missing or unreadable, both are
            // regenerated and both files are overwritten.
            byte[] key = null;
            byte[] iv = null;

            // Try to read existing keys
            try
            {
                // Only CryptographicException is caught below. I/O and access errors propagate to
                // the caller.
                if (File.Exists(machineKeyFilePath))
                {
                    byte[] encryptedKey = File.ReadAllBytes(machineKeyFilePath);
                    key = UnprotectKey(encryptedKey);
                }

                if (File.Exists(machineIvFilePath))
                {
                    byte[] encryptedIV = File.ReadAllBytes(machineIvFilePath);
                    iv = UnprotectKey(encryptedIV);
                }
            }
            catch (CryptographicException)
            {
                // If decryption fails (e.g., running on different machine), regenerate keys
            }

            // Generate and store new keys if needed
            if (key == null || iv == null)
            {
                // The salt is random and never stored, so the key can't be re-derived from these
                // values. Only the protected files keep it.
                string deviceIdentifier = Environment.MachineName +
                                        Environment.UserName +
                                        Environment.ProcessorCount.ToString() +
                                        Environment.OSVersion.ToString();

                // Derive the key from the device identifier and a random salt, generate a random IV,
                // then store them in DPAPI-protected (machine-scoped) files.
                byte[] salt = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(salt);
                }

                // PBKDF2 with 10,000 SHA-256 iterations gives a 32-byte AES-256 key. The IV is 16
                // bytes, one AES block.
                key = Rfc2898DeriveBytes.Pbkdf2(deviceIdentifier, salt, 10000, HashAlgorithmName.SHA256, 32);
                iv = RandomNumberGenerator.GetBytes(16);

                // Store machine-protected (DPAPI) keys.
                File.WriteAllBytes(machineKeyFilePath, ProtectKey(key));
                // Overwriting replaces the key, so values written under the old one no longer
                // decrypt and the converters return their fallbacks.
                File.WriteAllBytes(machineIvFilePath, ProtectKey(iv));
            }

            return (key, iv);
        }

        private static byte[] ProtectKey(byte[] key)
        {
            // LocalMachine scope lets any account on this machine unprotect the files. On another
            // machine Unprotect throws and the keys are regenerated.
            return ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine);
        }

        private static byte[] UnprotectKey(byte[] encryptedKey)
        {
            return ProtectedData.Unprotect(encryptedKey, null, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Copies the per-user key/IV pair to the machine-wide location, protected for the
        /// machine. Does nothing when the machine-wide key already exists or the legacy pair is
        /// incomplete; a failure leaves the keys to be regenerated.
        /// </summary>
        private static void TryMigrateLegacyKeys(string machineKeyFilePath, string machineIvFilePath)
        {
            try
            {
                // An existing machine key blocks migration even if the machine IV file is missing.
                if (File.Exists(machineKeyFilePath))
                {
                    return;
                }

                string legacyKeyFilePath = Path.Combine(LegacyKeyPath, KeyFileName);
                string legacyIvFilePath = Path.Combine(LegacyKeyPath, IVFileName);
                if (!File.Exists(legacyKeyFilePath) || !File.Exists(legacyIvFilePath))
                {
                    return;
                }

                // The legacy files are CurrentUser-protected, so only the user who wrote them can
                // unprotect them. Anyone else lands in the catch.
                byte[] key = ProtectedData.Unprotect(File.ReadAllBytes(legacyKeyFilePath), null, DataProtectionScope.CurrentUser);
                byte[] iv = ProtectedData.Unprotect(File.ReadAllBytes(legacyIvFilePath), null, DataProtectionScope.CurrentUser);

                // The key is written before the IV. If the IV write fails, the key file exists,
                // migration won't retry, and the caller regenerates both.
                File.WriteAllBytes(machineKeyFilePath, ProtectKey(key));
                File.WriteAllBytes(machineIvFilePath, ProtectKey(iv));
            }
            catch (CryptographicException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// HMAC key material derived from this machine's encryption key.
        /// </summary>
        public static byte[] GetOrCreateHmacKey()
        {
            // Derived on every call, so the HMAC key changes whenever the encryption key is
            // regenerated.
            using var hmac = new HMACSHA256(GetOrCreateEncryptionKeys().Item1);
            // Changing this label changes every derived HMAC key.
            return hmac.ComputeHash(Encoding.UTF8.GetBytes("AlveTro_HMAC_Key_v1"));
        }
    }
}
