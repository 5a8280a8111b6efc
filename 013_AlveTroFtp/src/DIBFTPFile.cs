/*
 * Immutable record of a file's name, date and size, each set once in the constructor.
 */
namespace AlveTro.Ftp
{

    public class DIBFTPFile
    {
        public DIBFTPFile(string fileName, System.DateTime? fileDate, long? size = null)
        {
            this.FileName = fileName;
            // A missing date becomes the local time at construction, and a missing size becomes 0.
            this.FileDate = fileDate ?? System.DateTime.Now;
            this.Size = size ?? 0;
        }
        public string FileName { get; }
        public System.DateTime FileDate { get; }        
        public long Size { get; }
    }
}
