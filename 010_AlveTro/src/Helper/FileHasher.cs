/*
 * Computes SHA-256 hashes of files in three forms: uppercase hex, raw bytes, and uppercase hex
 * asynchronously. None of them throws. Failures are written to the console and reported as an
 * empty string or null, so callers must check for those values instead of catching exceptions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace AlveTro.Helper
{
    public static class FileHasher
    {
        public static string CalculateFileHash(string filePath)
        {
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                using (FileStream stream = File.OpenRead(filePath))
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    return Convert.ToHexString(hash);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calculating hash for {filePath}: {ex.Message}");
                // An empty string can never be a real result, since SHA-256 hex is always 64
                // characters, so callers can treat it as the failure marker.
                return string.Empty;
            }
        }

        public static byte[]? ComputeFileHashByteArray(string filePath)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    // Compute hash directly without intermediate byte conversion
                    return sha256.ComputeHash(stream);
                }
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine($"File not found: {filePath}");
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine($"Access denied to file: {filePath}");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred: {ex.Message}");
                return null;
            }
        }

        public static async Task<string> CalculateFileHashAsync(string filePath)
        {
            try
            {
                // A missing path returns empty here without the console message the catch would
                // write.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return string.Empty;
                }

                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
                // The whole file is read into one buffer, so memory use equals the file size.
                // Hashing then runs on a thread-pool thread, so an awaiting UI thread is not
                // blocked.
                byte[] fileData = new byte[stream.Length];
                await stream.ReadExactlyAsync(fileData, 0, (int)stream.Length);

                byte[] hash = await Task.Run(() => SHA256.HashData(fileData));
                return Convert.ToHexString(hash);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calculating hash for {filePath}: {ex.Message}");
                return string.Empty;
            }
        }
    }
}
