/*
 * Connects a batched transfer channel to an SSH forwarding channel and its tunnel session, and
 * defines a property-bag SSH channel, an SSH server subclass and a table of algorithm sizes.
 * SessionChannel guards each override with null and disposed checks on the channel, then either
 * does nothing or passes the call to the channel, the session or the base class. RealtimeChannel
 * stores channel parameters without validation. CipherSizes maps SSH algorithm names to byte
 * counts and throws SshException 1005 for any name it does not list.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FileTransfer
{
internal class SessionChannel: BatchedChannel
{
private SshChannel2 channel;
private TunnelSession session;
/// <summary>
/// Sets the channel and session before the initial state, so later overrides that read them see
/// this pair; SetChannels can replace both afterwards.
/// </summary>
public SessionChannel(
  object source,
  object target,
  SshChannel2 forwardChannel,
  TunnelSession tunnelSession)
: 		base(source,target)
{
SetChannels(forwardChannel,tunnelSession);
SetState(0);
}

public void SetChannels(SshChannel2 forwardChannel,TunnelSession tunnelSession)
{
channel=forwardChannel;
session=tunnelSession;
}

public SshChannel2 GetChannel()
{
return channel;
}

/// <summary>
/// True only when a session exists, its key exchange is complete and GetIsConnected reports false;
/// ProcessIncomingAsync requires this before it does any base processing.
/// </summary>
protected internal bool IsTransportReady()
{
return session!=null&&session.IsKeyExchangeComplete()&&!session.GetIsConnected();
}

/// <summary>
/// Uses the channel's window limit as the fallback count, or 0 when no channel is attached.
/// </summary>
protected internal override int GetFallbackCount()
{
if(channel!=null)
{
return channel.GetWindowLimit();
}
return 0;
}

/// <summary>
/// Calls SetActiveStateAsync only when the requested state differs from the channel's current one,
/// so repeated calls with the same value cost nothing.
/// </summary>
protected internal override async Task WriteStateAsync(bool active)
{
if(channel!=null&&!channel.IsDisposed()&&channel.IsActive()!=active)
{
await channel.SetActiveStateAsync(active).ConfigureAwait(false);
}
return;
}

/// <summary>
/// An authenticated session ends processing at once; otherwise a live, undisposed channel and a
/// ready transport are both needed before the base implementation runs.
/// </summary>
protected internal override async Task ProcessIncomingAsync()
{
if(session!=null&&session.GetIsAuthenticated())
{
return ;
}
if(channel==null||channel.IsDisposed()||!IsTransportReady())
{
return;
}
await BaseProcessIncomingAsync().ConfigureAwait(continueOnCapturedContext: false);
return;
}

/// <summary>
/// Data written while the channel is missing or disposed is dropped without an error.
/// </summary>
protected internal override async Task WriteChunkAsync(byte[] data)
{
if(channel==null||channel.IsDisposed())
{
return;
}
await channel.WriteAllAsync(data).ConfigureAwait(false);
return;
}

/// <summary>
/// The base request always goes out first; only a nonzero code on a channel that is not closed is
/// also reported to the session, with this channel's cancellation token, so code 0 never reaches
/// the session.
/// </summary>
public override async Task SendRequestAsync(int code,string message)
{
await BaseSendRequestAsync(code,message).ConfigureAwait(false);
if(code!=0&&!IsClosed())
{
await session.OnErrorWithTokenAsync(code,message,GetCancellationToken()).ConfigureAwait(false);
}
return;
}

[DebuggerHidden]
private Task BaseProcessIncomingAsync()
{
return base.ProcessIncomingAsync();
}

[DebuggerHidden]
private Task BaseSendRequestAsync(int code,string message)
{
return base.SendRequestAsync(code,message);
}
}

/// <summary>
/// Every field starts as an empty string or zero and is read and written only through the paired
/// getters and setters below.
/// </summary>
internal class RealtimeChannel: SshChannel2
{
private string label = "";
private int recipientChannel;
private string channelType = "";
private int windowSize;
private string extraData = "";
private int maxPacketSize;
internal RealtimeChannel(
  SshSessionBase owner,
  string first,
  string second): 	base(owner,first,second)
{
}

public override object Clone()
{
throw(new SshException(702,"Clone is not supported by SSHRTChannel."));
}

public string GetLabel2()
{
return label;
}

public void SetLabel(string value)
{
label=value;
}

public int GetRecipientChannel2()
{
return recipientChannel;
}

public void SetRecipientChannel(int value)
{
recipientChannel=value;
}

public string GetChannelType2()
{
return channelType;
}

public void SetChannelType(string value)
{
channelType=value;
}

public int GetWindowSize()
{
return windowSize;
}

public void SetWindowSize(int value)
{
windowSize=value;
}

public string GetExtraData()
{
return extraData;
}

public void SetExtraData(string value)
{
extraData=value;
}

public int GetMaxPacketSize()
{
return maxPacketSize;
}

public void SetMaxPacketSize(int value)
{
maxPacketSize=value;
}
}

internal class SessionLink: SshServer
{
public SessionLink(object source,object target):base(source,target)
{
}
}

/// <summary>Returns block, key and MAC sizes of the supported SSH algorithms.</summary>
internal class CipherSizes
{
public CipherSizes()
{
}

/// <summary>
/// Names must match exactly and case-sensitively, for example "aes192-ctr" gives 16 and any arcfour
/// variant gives 0.
/// </summary>
public static int GetCipherBlockSize(string algorithm)
{
if(algorithm.Equals("aes256-cbc")||algorithm.Equals("aes256-ctr")||algorithm.Equals("aes192-cbc")||algorithm.Equals("aes192-ctr")||algorithm.Equals("aes128-cbc")||algorithm.Equals("aes128-ctr"))
{
return 16;
}
if(algorithm.Equals("3des-cbc")||algorithm.Equals("3des-ctr"))
{
return 8;
}
if(algorithm.Equals("cast128-cbc"))
{
return 8;
}
if(algorithm.Equals("blowfish-cbc"))
{
return 8;
}
if(algorithm.Equals("arcfour")||algorithm.Equals("arcfour128")||algorithm.Equals("arcfour256"))
{
return 0;
}
if(algorithm.Equals("aes128-gcm@openssh.com")||algorithm.Equals("aes256-gcm@openssh.com")||algorithm.Equals("AEAD_AES_128_GCM")||algorithm.Equals("AEAD_AES_256_GCM"))
{
return 12;
}
if(algorithm.Equals("chacha20-poly1305@openssh.com"))
{
return 8;
}
string message="Cipher algorithm \""+algorithm+"\" not supported.";
throw(new SshException(1005,message));
}

public static int GetCipherKeySize(string algorithm)
{
if(algorithm.Equals("aes256-cbc")||algorithm.Equals("aes256-ctr")||algorithm.Equals("aes256-gcm@openssh.com")||algorithm.Equals("AEAD_AES_256_GCM"))
{
return 32;
}
if(algorithm.Equals("aes192-cbc")||algorithm.Equals("aes192-ctr"))
{
return 24;
}
if(algorithm.Equals("aes128-cbc")||algorithm.Equals("aes128-ctr")||algorithm.Equals("aes128-gcm@openssh.com")||algorithm.Equals("AEAD_AES_128_GCM"))
{
return 16;
}
if(algorithm.Equals("3des-cbc")||algorithm.Equals("3des-ctr"))
{
return 24;
}
if(algorithm.Equals("cast128-cbc"))
{
return 16;
}
if(algorithm.Equals("blowfish-cbc"))
{
return 16;
}
if(algorithm.Equals("arcfour")||algorithm.Equals("arcfour128"))
{
return 16;
}
if(algorithm.Equals("arcfour256"))
{
return 32;
}
if(algorithm.Equals("chacha20-poly1305@openssh.com"))
{
return 64;
}
string message="Cipher algorithm \""+algorithm+"\" not supported.";
throw(new SshException(1005,message));
}

/// <summary>
/// Matching is by ordinal prefix, so "hmac-sha1-96" takes the sha1 branch; shortened changes only
/// that branch, from 20 to 16, and every "umac-" name gives 16.
/// </summary>
public static int GetMacKeySize(string algorithm,bool shortened)
{
if(algorithm.StartsWith("hmac-sha1",StringComparison.Ordinal))
{
if(!shortened)
{
return 20;
}
return 16;
}
if(algorithm.StartsWith("hmac-md5",StringComparison.Ordinal))
{
return 16;
}
if(algorithm.StartsWith("hmac-sha2-256",StringComparison.Ordinal))
{
return 32;
}
if(algorithm.StartsWith("hmac-sha2-512",StringComparison.Ordinal))
{
return 64;
}
if(algorithm.StartsWith("hmac-ripemd160",StringComparison.Ordinal))
{
return 20;
}
if(algorithm.StartsWith("umac-",StringComparison.Ordinal))
{
return 16;
}
string message="HMAC algorithm \""+algorithm+"\" not supported.";
throw(new SshException(1005,message));
}
}
}
