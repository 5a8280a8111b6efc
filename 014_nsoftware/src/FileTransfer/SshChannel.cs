/*
 * Keeps the state of one SSH session channel that runs a shell or command: terminal settings, exit
 * status and signal, and optional local streams for stdin, stdout and stderr. Named options arrive
 * through ReadHostIdentityAsync, which either returns a field as text or sets it. Outgoing bytes
 * go to Channel when one is open. Incoming data and extended data are first copied to the local
 * streams, then optionally passed through AnsiStripFilter, and finally given to the abstract
 * WriteStdoutAsync and WriteStderrAsync. LoginAsync runs ResetState before the base login, so most
 * of these fields return to their defaults at login; UseTerminal, TerminalType and StdInFile are
 * not reset.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using CertificateModel;

namespace FileTransfer {
	internal abstract partial class SshChannel : SshSession3 {
		protected internal bool UseTerminal = true;
		protected internal string TerminalType = "vt100";
		protected internal string CommandEol = "\n";
		protected internal static string NullTerminator = "\0";
		protected internal static byte[] NullTerminatorBytes = StringHelper.GetRawBytes(NullTerminator);
		protected internal string Output = "";
		protected internal string StdInFile = "";
		protected internal SshChannel2 Channel = null;
		/// <summary>
		/// A single zero byte is the terminator alone, which GetTerminalModes reads as an empty
		/// mode list.
		/// </summary>
		protected internal byte[] EncodedTerminalModes = new byte[1];
		protected internal int ExitStatus = 0;
		protected internal string ExitSignal = "";
		protected internal bool EofReceived = false;
		protected internal int TerminalWidth = 80;
		protected internal int TerminalHeight = 24;
		protected internal LocalFileStream StdInStream = null;
		protected internal LocalFileStream StdOutStream = null;
		protected internal LocalFileStream StdErrStream = null;
		protected internal bool TerminalUsePixel = false;
		protected internal bool DisconnectOnChannelClose = true;
		protected internal AnsiStripFilter Compressor = null;
#pragma warning disable
		public SshChannel(object e, object o) : base(e, o) {
#pragma warning restore
			ResetState();
		}
		/// <summary>
		/// Closes each local stream that is set, ignores IOException from the close, and then sets
		/// the stream to null so it is not closed a second time.
		/// </summary>
		private void ResetState() {
			CommandEol = "\n";
			Output = "";
			Channel = null;
			EncodedTerminalModes = new byte[1];
			ExitStatus = 0;
			ExitSignal = "";
			EofReceived = false;
			TerminalWidth = 80;
			TerminalHeight = 24;
			TerminalUsePixel = false;
			DisconnectOnChannelClose = true;
			Compressor = null;
			if (StdInStream != null) {
				try {
					StdInStream.Close();
				}
				catch (IOException) {
				}
				StdInStream = null;
			}
			if (StdOutStream != null) {
				try {
					StdOutStream.Close();
				}
				catch (IOException) {
				}
				StdOutStream = null;
			}
			if (StdErrStream != null) {
				try {
					StdErrStream.Close();
				}
				catch (IOException) {
				}
				StdErrStream = null;
			}
		}
		public abstract Task WriteTextAsync(string p0);
		public string GetOutput() {
			return Output;
		}
		public async Task SendTextAsync(string e) {
			await WriteTextAsync(e).ConfigureAwait(false);
		}
		public bool IsCompressionEnabled() {
			return (Compressor != null);
		}
		public void SetCompression(bool e) {
			if (e) {
				Compressor = new AnsiStripFilter();
			}
			else {
				Compressor = null;
			}
		}
		public abstract Task WriteStderrAsync(byte[] p0);
		public abstract Task WriteStdoutAsync(byte[] p0);
		public string GetCommandEol() {
			return CommandEol;
		}
		public void SetCommandEol(string e) {
			CommandEol = ((e != null) ? e : "");
		}
		public string GetTerminalType() {
			return TerminalType;
		}
		public void SetTerminalType(string e) {
			TerminalType = e;
		}
		/// <summary>
		/// Reads pairs of an opcode byte and a 32-bit value until it reaches a zero opcode, then
		/// joins them as "op=value" separated by commas, so encoded opcode 53 with value 1 is
		/// returned as "53=1".
		/// </summary>
		public string GetTerminalModes() {
			Packet e = new Packet(EncodedTerminalModes);
			byte o = 0;
			StringAccumulator builder;
			builder = new StringAccumulator();
			while ((o = e.ReadByte()) != 0) {
				if (builder.Length > 0) builder.Append(",");
				builder.Append(o.ToString() + "=" + e.ReadInt32().ToString());
			}
			return builder.GetText();
		}
		/// <summary>
		/// Builds the same layout that GetTerminalModes reads. For example, "53=1,54=0" writes
		/// opcode 53 with value 1, then opcode 54 with value 0, then the terminator. An entry whose
		/// opcode is 0 stops parsing, and any later entries are dropped.
		/// </summary>
		public void SetTerminalModes(string e) {
			string[] array = StringHelper.Split(e, ",", true);
			Packet packet = new Packet();
			for (int i = 0; i < array.Length; i++) {
				string[] array2 = StringHelper.Split(array[i], "=", true);
				Byte o = Byte.Parse(array2[0]);
				if (o == 0) {
					break;
				}
				packet.WriteByte(o);
				packet.WriteInt32(Int32.Parse(array2[1]));
			}
			// The closing zero is always written, including for empty input, so GetTerminalModes
			// has a point where it stops.
			packet.WriteUInt8(0);
			EncodedTerminalModes = packet.ToArray();
		}
		public int GetExitStatus() {
			return ExitStatus;
		}
		public string GetExitSignal() {
			return ExitSignal;
		}
		public async Task SendDataAsync(byte[] e) {
			await WriteRemoteAsync(e).ConfigureAwait(false);
		}
		public async Task SendEncodedTextAsync(string e) {
			await WriteRemoteAsync(StringHelper.ToBytes(e, GetCharset())).ConfigureAwait(false);
		}
		/// <summary>
		/// When no channel is open, the bytes are kept as a BufferStream in StdInStream, where
		/// PumpStdinAsync can later send them. Each call replaces the earlier stream, so only the
		/// last buffer is kept.
		/// </summary>
		public async Task WriteRemoteAsync(byte[] e) {
			if (Channel != null) {
				await Channel.WriteAsync(e, 0, e.Length).ConfigureAwait(false);
			}
			else {
				StdInStream = new BufferStream(e);
			}
		}
		public override async Task WriteAllAsync(byte[] e) {
			await WriteSegmentAsync(e, 0, e.Length).ConfigureAwait(false);
		}
		/// <summary>
		/// With no channel open, the data is dropped without an error.
		/// </summary>
		public virtual async Task WriteSegmentAsync(byte[] e, int o, int @as) {
			if (Channel != null) {
				await Channel.WriteAsync(e, o, @as).ConfigureAwait(false);
			}
		}
		/// <summary>
		/// Unlike WriteSegmentAsync, this does not check for null, so Channel must be set before it
		/// is called.
		/// </summary>
		public async Task WriteBufferAsync(byte[] e, int o, int @as) {
			await Channel.WriteAsync(e, o, @as).ConfigureAwait(false);
		}
		public void SetStdInStream(LocalFileStream e) {
			StdInStream = e;
		}
		public void SetStdOutStream(LocalFileStream e) {
			StdOutStream = e;
		}
		public void SetStdErrStream(LocalFileStream e) {
			StdErrStream = e;
		}
		public override async Task LoginAsync() {
			ResetState();
			await base.LoginAsync().ConfigureAwait(false);
		}
		public async Task SendLineAsync(string e) {
			await SendTextAsync(e).ConfigureAwait(false);
		}
		public override async Task FlushAsync() {
			await FlushPendingAsync().ConfigureAwait(false);
		}
		/// <summary>
		/// Clears the collected output and the EOF flag together, so a new read does not see the
		/// end state of the previous command.
		/// </summary>
		internal void ResetOutput() {
			Output = "";
			EofReceived = false;
			ResetBuffers();
		}
		/// <summary>
		/// When no channel is open, or it has been disposed, the path is only stored in StdInFile
		/// and nothing is sent. Otherwise the file is streamed in 16 KB chunks and the running
		/// total is logged after each write.
		/// </summary>
		protected internal async Task SendStdInFileAsync(string e) {
			if (Channel == null || Channel.IsDisposed()) {
				StdInFile = e;
				return;
			}
			LocalFileReader reader = null;
			try {
				reader = new LocalFileReader(e);
				int count = 0;
				// 16KB per send
				byte[] buffer = new byte[16384];
				long total = 0;
				bool aborted = false;
				await LogAsync("[StdInFile] Start sending \"" + e + "\".").ConfigureAwait(false);
				while (((count = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)) {
					await Channel.WriteAsync(buffer, 0, count).ConfigureAwait(false);
					total = total + count;
					await LogAsync("[StdInFile] " + total.ToString() + " bytes sent for \"" + e + "\".").ConfigureAwait(false);
					// TransferError is checked only after a write, so the chunk that was just read
					// has already been sent when the loop stops.
					if (TransferError != null) {
						await LogAsync("[StdInFile] " + TransferError.GetMessage()).ConfigureAwait(false);
						aborted = true;
						break;
					}
				}
				if (!aborted) {
					await LogAsync("[StdInFile] Finish sending \"" + e + "\".").ConfigureAwait(false);
				}
				buffer = null;
			}
			catch (IOException ex) {
				// Any IOException from reading the file or from the channel becomes SshException
				// code 305. The finally block still closes the reader and clears StdInFile.
				throw new SshException(305, "An I/O exception has occurred: " + SshException.GetMessage(ex));
			}
			finally {
				if (reader != null) {
					try {
						reader.Close();
					}
					catch (Exception) {
					}
					reader = null;
				}
				StdInFile = "";
			}
		}
		/// <summary>
		/// Each known option name is handled in the same way: a query returns the current value as
		/// a string, and a set stores the value and returns an empty string. Names not handled here
		/// go to the base class.
		/// </summary>
		protected internal override async Task<string> ReadHostIdentityAsync(OptionReader e) {
			if (e.Is("CommandEOL")) {
				if (e.IsQuery()) {
					return GetCommandEol();
				}
				SetCommandEol(e.GetValue());
				return "";
			}
			else if (e.Is("TerminalModes")) {
				if (e.IsQuery()) {
					return GetTerminalModes();
				}
				SetTerminalModes(e.GetValue());
				return "";
			}
			else if (e.Is("EncodedTerminalModes")) {
				if (e.IsQuery()) {
					// The raw bytes, including the trailing zero, go back as a raw string so a
					// caller can pass them unchanged to the set branch below.
					return StringHelper.GetRawString(EncodedTerminalModes);
				}
				EncodedTerminalModes = StringHelper.GetRawBytes(e.GetValue());
				return "";
			}
			else if (e.Is("TerminalWidth")) {
				if (e.IsQuery()) {
					return TerminalWidth.ToString();
				}
				TerminalWidth = e.GetInt();
				return "";
			}
			else if (e.Is("TerminalHeight")) {
				if (e.IsQuery()) {
					return TerminalHeight.ToString();
				}
				TerminalHeight = e.GetInt();
				return "";
			}
			else if (e.Is("TerminalUsePixel")) {
				if (e.IsQuery()) {
					return TerminalUsePixel.ToString();
				}
				TerminalUsePixel = e.GetBool();
				return "";
			}
			else if (e.Is("StdInFile") && !e.IsQuery()) {
				await SendStdInFileAsync(e.GetValue()).ConfigureAwait(false);
				return "";
			}
			else if (e.Is("DisconnectOnChannelClose")) {
				if (e.IsQuery()) {
					return DisconnectOnChannelClose.ToString();
				}
				DisconnectOnChannelClose = e.GetBool();
				return "";
			}
			else if (e.Is("UseTerminal")) {
				if (e.IsQuery()) {
					return UseTerminal.ToString();
				}
				UseTerminal = e.GetBool();
				return "";
			}
			else if (e.Is("TerminalType")) {
				if (e.IsQuery()) {
					return GetTerminalType();
				}
				SetTerminalType(e.GetStringValue());
				return "";
			}
			return await base.ReadHostIdentityAsync(e).ConfigureAwait(false);
		}
		/// <summary>
		/// Acts only for this session's own Channel. It sets EofReceived and DataSignal so that
		/// code waiting on DataSignal can see the end state. If DisconnectOnChannelClose is set, it
		/// also resets the session.
		/// </summary>
		protected internal override async Task DispatchCoreAsync(SshChannel2 e, CancellationToken o) {
			if (e == Channel) {
				EofReceived = true;
				CollectionHelper.Set(DataSignal);
				if (DisconnectOnChannelClose) await ResetAsync().ConfigureAwait(false);
			}
		}
		/// <summary>
		/// Copies StdInStream to Channel in 16 KB reads until a read returns zero or less. It does
		/// nothing when no stream is set, but Channel must not be null.
		/// </summary>
		protected internal async Task PumpStdinAsync() {
			if (StdInStream != null) {
				try {
					byte[] buffer = new byte[16384];
					for (; ; ) {
						int o = await StdInStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
						if (o <= 0) {
							break;
						}
						await Channel.WriteAsync(buffer, 0, o).ConfigureAwait(false);
					}
					buffer = null;
				}
				catch (IOException ex) {
					throw new SshException(ex, 305, "Could not send std in to executing command: " + SshException.GetMessage(ex));
				}
			}
		}
		/// <summary>
		/// The bytes reach StdOutStream before stripping, so that stream gets the data unfiltered,
		/// while WriteStdoutAsync gets the stripped data.
		/// </summary>
		protected internal override async Task InvokeWithResultAsync(SshChannel2 e, Packet o, CancellationToken @as) {
			if (e == Channel) {
				byte[] data = o.ReadBytes();
				if (StdOutStream != null) {
					try {
						await StdOutStream.WriteAsync(data, 0, data.Length, @as).ConfigureAwait(false);
					}
					catch (IOException ex) {
						await OnErrorWithTokenAsync(304, "Could not write to StdOutStream: " + SshException.GetMessage(ex), @as).ConfigureAwait(false);
						// After a failed write, the stream is dropped so later packets skip it
						// instead of failing again.
						StdOutStream = null;
					}
				}
				if (Compressor != null) data = Compressor.Strip(data);
				await WriteStdoutAsync(data).ConfigureAwait(false);
				data = null;
			}
		}
		protected internal override async Task HandleExtendedDataAsync(SshChannel2 e, Packet o, CancellationToken @as) {
			if (e == Channel) {
				int dataType = o.ReadInt32();
				// Type 1 is the SSH stderr stream. Any other type is reported as error 304, and
				// its payload is not read.
				if (dataType == 1) {
					byte[] data = o.ReadBytes();
					if (StdErrStream != null) {
						try {
							await StdErrStream.WriteAsync(data, 0, data.Length, @as).ConfigureAwait(false);
						}
						catch (IOException ex) {
							await OnErrorWithTokenAsync(304, "Could not write to StdErrStream: " + SshException.GetMessage(ex), @as).ConfigureAwait(false);
							StdErrStream = null;
						}
					}
					if (Compressor != null) data = Compressor.Strip(data);
					await WriteStderrAsync(data).ConfigureAwait(false);
					data = null;
				}
				else {
					await OnErrorWithTokenAsync(304, "Unexpected channel extended data type: " + dataType.ToString() + ".", @as).ConfigureAwait(false);
				}
			}
		}
		/// <summary>
		/// Reads the request type in o. For exit-status, the 32-bit code is stored. For
		/// exit-signal, the first string and the boolean are skipped, the next string is stored as
		/// UTF-8 in ExitSignal, and the last string is skipped.
		/// </summary>
		protected internal override async Task StreamItemAsync(SshChannel2 e, string o, Packet @as, bool[] by, CancellationToken ce) {
			if (e == Channel) {
				if (o.Equals("exit-status")) {
					ExitStatus = @as.ReadInt32();
				}
				else if (o.Equals("exit-signal")) {
					@as.SkipString();
					@as.ReadBoolean();
					ExitSignal = @as.ReadString("UTF-8");
					@as.SkipString();
					by[0] = true;
					return;
				}
				else if (HandlesKeepAlive() && o.Equals("keepalive@openssh.com")) {
					by[0]=false;
					return;
				}
			}
			by[0]=true;
		}
	}
}
