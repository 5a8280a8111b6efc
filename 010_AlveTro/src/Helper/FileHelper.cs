using System.IO;

namespace AlveTro.Helper
{
    public class FileHelper
    {
        /// <summary>
        /// Returns true only when opening for exclusive read-write throws IOException. A missing
        /// file returns false, and other exceptions such as UnauthorizedAccessException propagate.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            // Returns true if cannot get exclusive access to file
            // Could be in use or some other reason
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    return false;
                }

                // The empty block opens and closes the file at once without touching its contents.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

    }
}
