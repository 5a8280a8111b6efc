/*
 * Writes the given text to a new system temp file and exposes the file's full path and bare name.
 */
using System;
using System.IO;

namespace AlveTro.Services;

public class TempFileService : IDisposable
{
  public string TempFileName => Path.GetFileName(this.TempFilePath);
  public string TempFilePath { get; } = string.Empty;

  public TempFileService(string content = "empty")
  {
    bool written = false;
    string? tempFile = null;
    int maxRetries = 3;
    // Makes up to three attempts, sleeping 100 ms after each IOException. If all attempts fail,
    // TempFilePath stays empty and TempFileName is an empty string.
    for (int retryCount = 0; !written && retryCount < maxRetries; ++retryCount)
    {
      try
      {
        tempFile = Path.GetTempFileName();
        File.WriteAllText(tempFile, content);
        // Success is judged by the file existing after the write.
        written = File.Exists(tempFile);
        if (written)
          this.TempFilePath = tempFile;
      }
      catch (IOException)
      {
        System.Threading.Thread.Sleep(100);
      }
    }
  }

  public void DeleteTempFile(string filePath)
  {
    if (!File.Exists(this.TempFilePath))
      return;
    File.Delete(this.TempFilePath);
  }

  public void Dispose() => GC.SuppressFinalize(this);
}
