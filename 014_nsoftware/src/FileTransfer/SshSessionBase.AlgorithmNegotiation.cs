/*
 * Handles the peer's SSH key-exchange init message and a channel window update.
 * NegotiateAlgorithmsAsync records the received payload into the exchange hash and skips the
 * 16-byte cookie. It then reads the peer's eight comma-separated name-lists and replies with its
 * own init message. Each algorithm is chosen by matching a local list against the peer's list, and
 * the result is stored in a session property. On a first attempt it enforces strict key exchange
 * according to ProtocolMajor. AdjustRemoteWindowAsync grows a channel's remote window under its
 * state lock and may finish closing the channel under its write lock.
 */
#pragma warning disable 1591

using System;
using System.Threading.Tasks;

namespace FileTransfer {
internal abstract partial class SshSessionBase : SshConnectionBase {

  /// <summary>
  /// Packs the values in the order name, text, code, which SendChannelMessageAsync receives as one
  /// argument array.
  /// </summary>
  private async Task SendPendingChannelOpenAsync(SshChannel2 channel, string name, string text, int code) {
    object[] args = new object[]{name, text, code};
    await SendChannelMessageAsync(channel, args).ConfigureAwait(false);
  }


  private async Task NegotiateAlgorithmsAsync(Packet reader) {
    string[] kexAlgorithms;
    string[] hostKeyAlgorithms;
    string[] clientEncryptionAlgorithms;
    string[] serverEncryptionAlgorithms;
    string[] clientMacAlgorithms;
    string[] serverMacAlgorithms;
    string[] clientCompressionAlgorithms;
    string[] serverCompressionAlgorithms;
    await SendMessageAsync("Reading remote enabled algorithm list.").ConfigureAwait(false);
    // The whole received payload is recorded into the exchange hash before any field is parsed
    // from it.
    SetExchangeHash(reader.ToArray());
    reader.ReadRaw(16);
    kexAlgorithms = StringHelper.Split(reader.ReadString(), ",");
    hostKeyAlgorithms = StringHelper.Split(reader.ReadString(), ",");
    clientEncryptionAlgorithms = StringHelper.Split(reader.ReadString(), ",");
    serverEncryptionAlgorithms = StringHelper.Split(reader.ReadString(), ",");
    clientMacAlgorithms = StringHelper.Split(reader.ReadString(), ",");
    serverMacAlgorithms = StringHelper.Split(reader.ReadString(), ",");
    clientCompressionAlgorithms = StringHelper.Split(reader.ReadString(), ",");
    serverCompressionAlgorithms = StringHelper.Split(reader.ReadString(), ",");
    await SendKexInitAsync(false, kexAlgorithms, hostKeyAlgorithms, clientEncryptionAlgorithms, clientMacAlgorithms, clientCompressionAlgorithms).ConfigureAwait(false);
    // True when the peer's key-exchange list contains the "ext-info-c" entry.
    IsAgentForwarded = StringHelper.ContainsItem(kexAlgorithms, "ext-info-c");
    // The local list comes first, so NegotiateAlgorithmAsync is given the local preference order
    // alongside the peer's list for each category.
    GroupName = await NegotiateAlgorithmAsync(StringHelper.Split(ReplaceAlgorithmNames(), ","), kexAlgorithms, "key exchange").ConfigureAwait(false);
    ClientVersion = await NegotiateAlgorithmAsync(GetCompressionList(), hostKeyAlgorithms, "server host key").ConfigureAwait(false);
    LocalIdentity = await NegotiateAlgorithmAsync(GetCipherList(), clientEncryptionAlgorithms, "client encryption").ConfigureAwait(false);
    ServiceName = await NegotiateAlgorithmAsync(GetCipherList(), serverEncryptionAlgorithms, "server encryption").ConfigureAwait(false);
    // An AEAD cipher carries its own integrity check, so the MAC for that direction is set to
    // "none" and no MAC list is negotiated.
    if (IsAeadCipher(LocalIdentity)) {
      UserName = "none";
    }
    else {
      UserName = await NegotiateAlgorithmAsync(GetHostKeyList(), clientMacAlgorithms, "client MAC").ConfigureAwait(false);
    }
    if (IsAeadCipher(ServiceName)) {
      Password = "none";
    }
    else {
      Password = await NegotiateAlgorithmAsync(GetHostKeyList(), serverMacAlgorithms, "server MAC").ConfigureAwait(false);
    }
    BannerText = await NegotiateAlgorithmAsync(CompressionAlgorithms, clientCompressionAlgorithms, "client compression").ConfigureAwait(false);
    HostName = await NegotiateAlgorithmAsync(CompressionAlgorithms, serverCompressionAlgorithms, "server compression").ConfigureAwait(false);
    // Runs only when ConnectAttempts is 0 and ProtocolMajor is nonzero.
    if (ConnectAttempts == 0 && ProtocolMajor != 0) {
      // Looks for the marker matching the peer role: the server-side marker when IsClient() is true,
      // otherwise the client-side one.
      IsX11Forwarded = StringHelper.ContainsItem(kexAlgorithms, (IsClient() ? "kex-strict-s-v00@openssh.com" : "kex-strict-c-v00@openssh.com"));
      if (IsX11Forwarded) {
        await SendMessageAsync("Remote host supports strict kex.").ConfigureAwait(false);
      }
      else {
        await SendMessageAsync("Remote host does not support strict kex.").ConfigureAwait(false);
        // With ProtocolMajor 2, a peer without strict kex is rejected only when chacha20-poly1305
        // or one of the listed etm MACs was chosen. With 3, it is always rejected.
        if (ProtocolMajor == 2) {
          // The direction is chosen by role: a client checks the server-direction results, and a
          // server checks the client-direction ones.
          string encryption = IsClient() ? ServiceName : LocalIdentity;
          string mac = IsClient() ? Password : UserName;
          if (encryption.Equals("chacha20-poly1305@openssh.com")) {
            throw new SshException(ErrorKeyExchange, "Remote host does not support strict kex and the selected encryption algorithm '" + encryption + "' is not allowed by the current UseStrictKeyExchange setting.");
          }
          if (mac.Equals("umac-64-etm@openssh.com") || mac.Equals("umac-128-etm@openssh.com") || mac.Equals("hmac-sha2-256-etm@openssh.com") || mac.Equals("hmac-sha2-512-etm@openssh.com") || mac.Equals("hmac-sha2-256-96-etm@openssh.com") || mac.Equals("hmac-sha2-512-96-etm@openssh.com")) {
            throw new SshException(ErrorKeyExchange, "Remote host does not support strict kex and the selected MAC algorithm '" + mac + "' is not allowed by the current UseStrictKeyExchange setting.");
          }
        }
        else if (ProtocolMajor == 3) {
          throw new SshException(ErrorKeyExchange, "Remote host does not support strict kex.");
        }
      }
    }
    // These two reads consume the language name-lists, whose values are not used.
    reader.ReadString();
    reader.ReadString();
    IsClosing = false;
    // When the peer says a guessed key-exchange packet follows, IsClosing becomes true if either
    // guess was wrong. The guesses are the first entries of its kex and host key lists, compared
    // case-insensitively. For example, with a peer list of "a,b" and "b" chosen, IsClosing is
    // true.
    if (reader.ReadBoolean()) {
      if (!StringHelper.EqualsIgnoreCase(GroupName, kexAlgorithms[0]) || !StringHelper.EqualsIgnoreCase(ClientVersion, hostKeyAlgorithms[0])) {
        IsClosing = true;
      }
    }
    await SendMessageAsync("Algorithm negotiation complete.").ConfigureAwait(false);
  }

  internal async Task AdjustRemoteWindowAsync(SshChannel2 channel, long bytes) {
    await channel.stateLock.WaitAsync().ConfigureAwait(false);
    try {
      channel.GrowRemoteWindowBytes(bytes);
    } finally {
      channel.stateLock.Release();
    }
    // EOF is sent after the window grows, whatever the resulting window size.
    await SendChannelEofAsync(channel).ConfigureAwait(false);
    // Returns early unless the window is now positive and GetTimeout returns 0.
    if (channel.GetRemoteWindowBytes() <= 0 || GetTimeout() != 0) {
      return;
    }
    // Clears only bit 1 of the close state; for example, a state of 3 becomes 2.
    channel.SetCloseState(channel.GetCloseState() & ~1);
    await channel.writeLock.WaitAsync();
    try {
      // The close handler runs only while the write lock is held, once IsFullyClosed reports the
      // channel fully closed.
      if (channel.IsFullyClosed()) {
        await OnChannelClosedAsync(channel, GetCancellationToken()).ConfigureAwait(false);
      }
    }
    finally {
      channel.writeLock.Release();
    }
  }
}
}
