/*
 * Splits an incoming byte stream into length-prefixed SFTP packets and dispatches each finished
 * one to a handler chosen by a type byte. Framing state (header bytes, packet length, body bytes,
 * read state) lives in fields, so a packet may span any number of calls. Dispatch is serialized by
 * a flag under a lock, so only one handler runs at a time.
 */
using System;
using System.Threading.Tasks;


#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 0219
#pragma warning disable 0419

namespace FileTransfer {
 internal partial class CacheService: SshSession2, ISftpOperations {
  /// <summary>
  /// Bytes are consumed in two states: state 0 fills the 4-byte length header, and state 1 fills
  /// the body. For example, 6 bytes arriving with no header read yet give 4 bytes to the header and
  /// 2 to the body.
  /// </summary>
  private async Task SendBytesAsync(byte[] buffer) {
   int remaining = buffer.Length;
   int offset = 0;

   int count = 0;
   while (remaining > 0) {
    if (_readState == 0) {
     count = Math.Min(remaining, (4 - _headerBytesRead));
     offset += CopyBytes(buffer, offset, _headerBuffer, _headerBytesRead, count);
     _headerBytesRead += count;
     remaining -= count;

     if (_headerBytesRead == 4) {
      _packetLength = StringHelper.ReadInt32(_headerBuffer, 0);
      // Lengths are accepted only from 1 through 10485760 bytes. On any other value the loop
      // stops, and the remaining bytes of this call are not read.
      if (_packetLength <= 0 || _packetLength > 10485760) {
       await SendServiceMessageAsync(1, "Invalid SFTP packet length. Disconnecting.", "Info").ConfigureAwait(false);
       await SendErrorAsync(2, "Invalid SFTP packet length.").ConfigureAwait(false);
       break;
      }
      // The packet buffer only ever grows, so later smaller packets reuse it.
      if (_packetLength > _packetBuffer.Length) _packetBuffer = new byte[_packetLength];
      _packetBytesRead = 0;
      _readState = 1;
     }
    }
    else {
     count = Math.Min(remaining, (_packetLength - _packetBytesRead));
     offset += CopyBytes(buffer, offset, _packetBuffer, _packetBytesRead, count);
     _packetBytesRead += count;
     remaining -= count;

     if (_packetBytesRead == _packetLength) {
      Packet packet = new Packet(_packetBuffer, 0, _packetLength);
      packet.ReadByte();

      // Framing is reset before dispatching, so the next header is expected even while the handler
      // runs.
      _headerBytesRead = 0;
      _readState = 0;

      await ProtectedRequestAsync(packet).ConfigureAwait(false);
     }
    }
   }
  }

  private async Task ProtectedRequestAsync(Packet packet) {
   // Loops on WaitAsync until this caller is the one that sets the dispatching flag.
   while (true) {
    lock (_dispatchLock) {
     if (!_dispatching) {
      _dispatching = true;
      break;
     }
    }
    await WaitAsync().ConfigureAwait(false);
   }

   tag = "";

   try {
    await ReadRequestAsync(packet, false).ConfigureAwait(false);

    switch (ReadByte(packet)) {
     case 1:
      await NvdAsync(packet).ConfigureAwait(false);
      break;
     case 16:
      await PxeAsync(packet).ConfigureAwait(false);
      break;
     case 11:
      await Q4dAsync(packet).ConfigureAwait(false);
      break;
     case 12:
      await NvdTwoAsync(packet).ConfigureAwait(false);
      break;
     case 4:
      await I2cAsync(packet).ConfigureAwait(false);
      break;
     case 7:
     case 8:
     case 17:
      await DcfAsync(packet).ConfigureAwait(false);
      break;
     case 13:
      await UfAsync(packet).ConfigureAwait(false);
      break;
     case 18:
      await HncAsync(packet).ConfigureAwait(false);
      break;
     case 15:
      await QkdAsync(packet).ConfigureAwait(false);
      break;
     case 14:
      await C3aAsync(packet).ConfigureAwait(false);
      break;
     case 9:
     case 10:
      await NdAsync(packet).ConfigureAwait(false);
      break;
     case 3:
      await TzbAsync(packet).ConfigureAwait(false);
      break;
     case 5:
      await PxbAsync(packet).ConfigureAwait(false);
      break;
     case 6:
      await QgfAsync(packet).ConfigureAwait(false);
      break;
     case 200:
      await ByBAsync(packet).ConfigureAwait(false);
      break;
     default:
      await SendMessageAsync("Received unsupported SFTP packet type: " + ReadByte(packet) + ".").ConfigureAwait(false);
      await ProcessRangeAsync(packet.ReadInt32(), 8).ConfigureAwait(false);
      break;
    }
   }
   finally {
    // Cleared in finally so that a throwing handler does not leave every later packet waiting.
    lock (_dispatchLock) {
     _dispatching = false;
    }
   }
  }

  private async Task ReceiveDataAsync(byte[] data) {
   await SendBytesAsync(data).ConfigureAwait(false);
  }

  private async Task ProcessBufferedPacketAsync() {
   // Needs more than 21 buffered body bytes; otherwise nothing is dispatched.
   if (_packetBytesRead <= 21) return;

   Packet packet = new Packet(_packetBuffer, 0, _packetBytesRead);

   if (packet.ReadByte() != 6) return;

   packet.ReadInt32();
   packet.ReadString();
   packet.ReadBlock();

   // The range starts after an int, a string and a block, and excludes the last 4 buffered bytes.
   // Position 1 then starts reading just past the type byte.
   packet.SetRange(packet.GetPosition(), _packetBytesRead - packet.GetPosition() - 4);
   packet.SetPosition(1);
   await ProtectedRequestAsync(packet).ConfigureAwait(false);
  }

  private async Task RejectOutsideHomeDirAsync(string path, int[] status) {
   string message = "Could not execute the requested operation: RestrictUserToHomeDir is set to True and \"" + path + "\" is not in the home directory.";
   // The caller sees the result through status[0], so the array must have at least one element.
   status[0] = 3;
   await ReportErrorAsync(-1, message, GetLanguageTag()).ConfigureAwait(false);
  }
 }
}
