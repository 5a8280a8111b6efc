/*
 * Opens a single SFTP channel on demand and forwards several channel requests to helpers of the
 * session. AddChannelAsync lets only one caller build the shared entry channel at a time; the
 * other methods use that channel or simply delegate.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace FileTransfer
{
#pragma warning disable 1591
  internal partial class SftpSession2 : SshSession3, ISftpRequestSender
  {
    public async Task AddChannelAsync()
    {
      // isCanceled serves as a busy flag here, so a second caller waits until the first has
      // finished building the channel.
      while (isCanceled)
        await WaitForDataAsync().ConfigureAwait(false);

      if (entry != null)
        return;

      isCanceled = true;
      try
      {
        // Checked again after the flag is taken, in case a caller that was waiting finds the
        // channel already built.
        if (entry != null)
          return;

        // Pick an open channel id to use for this service.
        int channelId = ReadTimeout;
        // Probes ids upward from the last one used and wraps at GetChannelBufferSize; e.g. start
        // 3, size 4, with 3 taken it tries 0, 1, 2 and throws on coming back to 3.
        while (CollectionHelper.Get(Properties, channelId.ToString()) != null)
        {
          channelId = (channelId + 1) % GetChannelBufferSize();
          if (channelId == ReadTimeout)
            throw new ProtocolException(1020, "No channels available.");
        }
        // The next search starts from this id.
        ReadTimeout = channelId;
        await SendMessageAsync($"Attempting to open \"session\" channel [{channelId}].").ConfigureAwait(false);
        entry = new SftpSession(this, "session", channelId.ToString());
        entry.SetLocalWindow(channelId, GetMaxSendBuffer(), GetMaxReceiveBuffer());
        // Registering the id makes later searches skip it.
        CollectionHelper.Put(Properties, channelId.ToString(), entry);

        entry.SetUseFastMode(isTracing);
        entry.SetPriority(transferMode);
        entry.SetKeepAlive(isWriteEnabled);
        entry.ResizeWindow(maxPacketSize);
        entry.SetInputHeader(localEncodedPath);
        entry.SetLevel(protocolVersion);
        entry.SetRetryDelay(operationTimeoutMs);
        entry.SetUserName(sftpServerLookupScript);
        entry.SetOutputTag(handleText);
        // All the settings above are applied before negotiation starts.
        await entry.NegotiateProtocolAsync(this).ConfigureAwait(false);
      }
      finally { isCanceled = false; }
    }


    public async Task AllowIPAsyncAsync(string channelKey)
    {
      // With no channel open, the call does nothing.
      if (entry == null)
        return;
      await entry.ConnectAsync(channelKey).ConfigureAwait(false);
    }


    public async Task RequestCloseChannelAsync()
    {
      await ReadStatusAsync(2).ConfigureAwait(false);
    }


    public async Task FlushAsync()
    {
      await ReadStatusAsync(5).ConfigureAwait(false);
    }


    public async Task MakeDirectoryAsync(string requestName)
    {
      await ListDirectoryAsync(requestName).ConfigureAwait(false);
    }


    public async Task<bool> DoEventsAsync()
{
  bool retVal = await IsAvailableAsync().ConfigureAwait(false);
  return retVal;

}

    }

}
