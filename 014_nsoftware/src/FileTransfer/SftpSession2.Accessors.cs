/*
 * Simple accessors over session state, plus path normalization for directory mode and an error
 * handler that waits synchronously on an asynchronous command.
 */
using System;

namespace FileTransfer
{
  internal partial class SftpSession2 : SshSession3, ISftpRequestSender
  {
    public long GetLength()
    {
      return length;
    }

    protected internal override bool IsConnected()
    {
      // Connected only while the base connection is up and this session has not been closed.
      return base.IsConnected() && !isClosed;
    }

    private string NormalizePath(string path)
    {
      // In directory mode, "a/b" becomes "a/b/"; paths ending in "/", "." or "..", and null or
      // empty paths, come back unchanged.
      if (!StringHelper.IsNullOrEmpty(path) && directoryMode
        && !path.EndsWith("/", StringComparison.Ordinal)
        && !path.EndsWith(".", StringComparison.Ordinal)
        && !path.EndsWith("..", StringComparison.Ordinal))
      {
        return path + "/";
      }
      return path;
    }

    public long GetEntrySize()
    {
      if (entry != null)
      {
        return entry.GetTotalBytes();
      }
      // -1 signals that no entry is set.
      return -1;
    }

    public string GetEntryName()
    {
      if (entry != null)
      {
        return entry.GetLastError();
      }
      return "";
    }

    public FileInfoRecord GetCurrentFolder()
    {
      return cachedInfo;
    }

    public void SetCurrentFolder(FileInfoRecord info)
    {
      cachedInfo = info;
    }

    public string FormatTimestamp(long ticks)
    {
      return FileHelpers.FormatLsDateCore(ticks, handleText, "MM/dd/yyyy HH:mm:ss", isRetrying);
    }

    public override void OnError(int code, string message)
    {
      // Blocks the caller until the asynchronous command completes.
      CertificateModel.TaskHelper.RunSync(ExecuteCommandAsync(code, message, "", ""));
    }

    public string GetCurrentPath()
    {
      return "";
    }
  }
}
