/*
 * Runs a shell over a channel and answers prompts in its output automatically. StartAsync
 * optionally opens a terminal channel, requests a shell and, when a fallback byte pattern or regex
 * is configured, waits until output matches it. Incoming data goes through ProcessRequestAsync,
 * which applies the optional filter and calls SendPayloadAsync. SendPayloadAsync collects output
 * in the input buffer and checks it against a primary and a secondary prompt, each answered with
 * its reply, and then against the fallback pattern, which sets the open flag. RequestSecretAsync
 * moves Attempts through states 0, 2 and 3 to send the command, wait on that flag and report the
 * result to the uploader.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FileTransfer
{
    internal partial class TerminalSession : ChannelSession
    {
        /// <summary>
        /// When set, this filter is applied to every data block read in ProcessRequestAsync and
        /// RecoverAsync before the block is passed on.
        /// </summary>
        private AnsiStripFilter _cipherFilter = null;
        /// <summary>
        /// Prompt and reply pairs used by SendPayloadAsync. An empty match array disables its pair,
        /// because MatchesPrompt returns false for an empty prompt.
        /// </summary>
        private byte[] _primaryMatch = RuntimeInfo.EmptyData;
        private byte[] _primaryReply = RuntimeInfo.EmptyData;
        private byte[] _secondaryMatch = RuntimeInfo.EmptyData;
        private byte[] _secondaryReply = RuntimeInfo.EmptyData;
        /// <summary>
        /// When both the fallback match and the fallback regex are empty, prompt handling is off.
        /// SendPayloadAsync returns early, StartAsync does not wait and state 2 goes straight to
        /// state 3.
        /// </summary>
        private byte[] _fallbackMatch = RuntimeInfo.EmptyData;
        private String _fallbackRegex = "";
        /// <summary>
        /// Collects shell output for matching. It is cleared in OnInitialize and at the end of
        /// StartAsync, and OnChildAttached replaces it with a new one.
        /// </summary>
        private ByteAccumulator _inputBuffer = new ByteAccumulator();

        public TerminalSession(string name) : base(name)
        {
        }

        public void SetPrimaryMatch(byte[] value) { _primaryMatch = value; }
        public void SetPrimaryReply(byte[] value) { _primaryReply = value; }
        public void SetSecondaryMatch(byte[] value) { _secondaryMatch = value; }
        public void SetSecondaryReply(byte[] value) { _secondaryReply = value; }
        public void SetFallbackMatch(byte[] value) { _fallbackMatch = value; }
        public void SetFallbackRegex(String value) { _fallbackRegex = value; }
        public byte[] GetPrimaryMatch() { return _primaryMatch; }
        public byte[] GetPrimaryReply() { return _primaryReply; }
        public byte[] GetSecondaryMatch() { return _secondaryMatch; }
        public byte[] GetSecondaryReply() { return _secondaryReply; }
        public byte[] GetFallbackMatch() { return _fallbackMatch; }
        public String GetFallbackRegex() { return _fallbackRegex; }
        public ByteAccumulator GetInputBuffer() { return _inputBuffer; }
        public void SetCipherFilter(AnsiStripFilter e) { _cipherFilter = e; }
        public AnsiStripFilter GetCipherFilter() { return _cipherFilter; }

        /// <summary>
        /// Restores defaults of vt100, 80x24, echo on and no terminal modes, and empties all prompt
        /// settings and the buffer before the base initialization runs.
        /// </summary>
        public override void OnInitialize()
        {
            SetEchoEnabled(true);
            SetTerminalType("vt100");
            SetTerminalWidth(80);
            SetTerminalHeight(24);
            SetUseTerminalModes(false);
            SetTerminalModes(RuntimeInfo.EmptyData);
            _primaryMatch = RuntimeInfo.EmptyData;
            _primaryReply = RuntimeInfo.EmptyData;
            _secondaryMatch = RuntimeInfo.EmptyData;
            _secondaryReply = RuntimeInfo.EmptyData;
            _fallbackMatch = RuntimeInfo.EmptyData;
            _fallbackRegex = "";
            _inputBuffer.Clear();
            base.OnInitialize();
        }

        public override async Task StartAsync(FileTransferClient e)
        {
            await base.StartAsync(e).ConfigureAwait(false);
            // The terminal channel is opened only when echo is enabled, but the shell request is
            // sent either way.
            if (GetEchoEnabled())
            {
                await e.OpenTerminalChannelAsync(this, GetTerminalType(), GetTerminalWidth(), GetTerminalHeight(), GetUseTerminalModes(), StringHelper.GetString(GetTerminalModes())).ConfigureAwait(false);
            }
            await e.SendChannelRequestAsync(this, "shell", null).ConfigureAwait(false);
            if ((_fallbackMatch.Length > 0) || (String.IsNullOrEmpty(_fallbackRegex) == false))
            {
                // Blocks until SendPayloadAsync has set the open flag through a fallback match.
                // The SetOpen(false) that follows clears the flag so that state 2 of
                // RequestSecretAsync waits for a new match.
                while (IsOpen() == false)
                    await Uploader.WaitForDataAsync().ConfigureAwait(false);
            }
            SetOpen(false);
            GetInputBuffer().Clear();
            Attempts = 0;
        }

        /// <summary>
        /// The attached session must be a TerminalSession or the casts throw; the filter is shared
        /// with it by reference, not copied, and the buffer is a new, empty one.
        /// </summary>
        public override void OnChildAttached(UploadSession e)
        {
            _primaryMatch = ((TerminalSession)e)._primaryMatch;
            _primaryReply = ((TerminalSession)e)._primaryReply;
            _secondaryMatch = ((TerminalSession)e)._secondaryMatch;
            _secondaryReply = ((TerminalSession)e)._secondaryReply;
            _fallbackMatch = ((TerminalSession)e)._fallbackMatch;
            _fallbackRegex = ((TerminalSession)e)._fallbackRegex;
            _inputBuffer = new ByteAccumulator();
            _cipherFilter = ((TerminalSession)e)._cipherFilter;
            base.OnChildAttached(e);
        }

        public override async Task FinalizeAsync()
        {
            // RequestSecretAsync runs only when Completed is true, and then the do-while makes
            // exactly one pass.
            if (Completed)
                await RequestSecretAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Each pass handles one state. State 0 writes Command2 and moves to 2, state 2 waits for a
        /// fallback match and then moves to 3, and state 3 reports and resets to 0. When Completed
        /// is true, every call advances one state. For example, with Command2 "ls" the first call
        /// writes it and returns with Attempts at 2. When Completed is false, the loop repeats
        /// until it reaches state 3.
        /// </summary>
        public async Task<string> RequestSecretAsync()
        {
            do
            {
                Exception caught = null;
                try
                {
                    switch (Attempts)
                    {
                        case 0:
                            // If Command2 is empty, Attempts stays 0 and nothing is sent.
                            if (StringHelper.IsEmpty(GetCommand2()) == false)
                            {
                                Status = null;
                                if (Completed)
                                    SessionLabel = Uploader.GetCurrentPath();
                                byte[] data = StringHelper.GetBytes(GetCommand2());
                                await WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                                Attempts = 2;
                            }
                            break;
                        case 2:
                            if ((_fallbackMatch.Length == 0) && ((_fallbackRegex == null) || (_fallbackRegex.Length <= 0)))
                            {
                                Attempts = 3;
                                break;
                            }
                            // Waits for data until a fallback match sets the open flag or
                            // Completed becomes true. The move to state 3 happens only on a match.
                            do
                                await Uploader.WaitForDataAsync().ConfigureAwait(false);
                            while ((Completed == false) && (IsOpen() == false));
                            if (IsOpen())
                                Attempts = 3;
                            break;
                    }
                }
                catch (Exception exception)
                {
                    caught = exception;
                }
                // Any exception is wrapped in an SshException unless it already is one. It is
                // reported through OpenSessionAsync, and the state then jumps to 3.
                if (caught != null)
                {
                    if (caught is SshException)
                        Status = (SshException)caught;
                    else
                        Status = new SshException(caught);
                    await Uploader.OpenSessionAsync(SessionLabel, Status.GetCode(), Status.GetMessage()).ConfigureAwait(false);
                    Attempts = 3;
                }
                if (Attempts == 3)
                {
                    if (Completed)
                    {
                        // With no error recorded, the report uses code 0 and an empty message,
                        // together with the exit status.
                        int code = Status != null ? Status.GetCode() : 0;
                        string message = Status != null ? Status.GetMessage() : "";
                        await Uploader.ResolveAddressAsync(SessionLabel, code, message, GetExitStatus2()).ConfigureAwait(false);
                        SetCommand2("");
                    }
                    Attempts = 0;
                    break;
                }
            }
            while (Completed == false);
            // The stored error is rethrown only when Completed is false. Otherwise the caller gets
            // only the session label.
            if (Completed == false)
            {
                if (Status != null)
                    throw Status;
            }
            return SessionLabel;
        }

        public override async Task SendDataAsync(byte[] data)
        {
            // Sends the data directly to the uploader with no prompt matching. The call does
            // nothing when there is no uploader.
            if (Uploader != null)
                await Uploader.SendBytesAsync(SessionLabel, this, data).ConfigureAwait(false);
        }

        public override async Task SendPayloadAsync(byte[] data)
        {
            await base.SendPayloadAsync(data).ConfigureAwait(false);
            if ((_fallbackMatch.Length == 0) && ((_fallbackRegex == null) || (_fallbackRegex.Length <= 0)))
                return;
            _inputBuffer.Append(data);
            // The primary prompt is tested first, so if both prompts match, only the primary reply
            // is sent. The open flag changes only when neither prompt matches.
            if (MatchesPrompt(_inputBuffer.ToArray(), _primaryMatch))
            {
                await WriteAllAsync(AppendLineTerminator(_primaryReply)).ConfigureAwait(false);
            }
            else if (MatchesPrompt(_inputBuffer.ToArray(), _secondaryMatch))
            {
                await WriteAllAsync(AppendLineTerminator(_secondaryReply)).ConfigureAwait(false);
            }
            else
            {
                SetOpen(MatchesPrompt(_inputBuffer.ToArray(), _fallbackMatch) || MatchesRegex(_inputBuffer.ToArray(), _fallbackRegex));
            }
            // Advance is called with the same chunk only after every match test has seen the whole
            // buffer.
            _inputBuffer.Advance(data);
        }

        public override async Task ProcessRequestAsync(Packet e)
        {
            byte[] data = e.ReadBlob();
            if (_cipherFilter != null)
                data = _cipherFilter.Apply(data);
            await SendPayloadAsync(data).ConfigureAwait(false);
        }

        public override async Task RecoverAsync(Packet e)
        {
            int dataType = e.ReadInt32();
            // Type 1, the SSH extended-data type for standard error, is forwarded through
            // SendDataAsync and skips prompt matching. Any other type is reported with code 304.
            if (dataType == 1)
            {
                byte[] data = e.ReadBlob();
                if (_cipherFilter != null)
                    data = _cipherFilter.Apply(data);
                await SendDataAsync(data).ConfigureAwait(false);
            }
            else
            {
                await Uploader.OpenSessionAsync(SessionLabel, 304, "Unexpected channel extended data type: " + dataType.ToString() + ".").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Adds the line terminator only if the reply does not already end with it, using an
        /// ordinal comparison. With a terminator of "\r\n", "yes" becomes "yes\r\n" and "yes\r\n"
        /// stays unchanged.
        /// </summary>
        private byte[] AppendLineTerminator(byte[] reply)
        {
            String text = StringHelper.GetString(reply);
            if (text.EndsWith(GetLineTerminator(), StringComparison.Ordinal) == false)
            {
                text += GetLineTerminator();
            }
            return StringHelper.GetBytes(text);
        }

        private bool MatchesPrompt(byte[] buffer, byte[] prompt)
        {
            if (prompt.Length == 0)
            {
                return false;
            }
            bool matched = ByteAccumulator.Contains(buffer, prompt);
            if (matched == false)
            {
                int length = buffer.Length;
                while ((length > 0) && ((int)buffer[length - 1] == 32))
                    length--;
                if ((length > 0) && (length < buffer.Length))
                {
                    byte[] trimmed = new byte[length];
                    Array.Copy(buffer, 0, trimmed, 0, length);
                    matched = ByteAccumulator.Contains(trimmed, prompt);
                }
            }
            return matched;
        }

        private bool MatchesRegex(byte[] buffer, String pattern)
        {
            // A null or empty pattern never matches. Otherwise the buffer is converted to a string
            // and tested with a new matcher on every call.
            if ((pattern != null) && (pattern.Length > 0))
            {
                PatternMatcher2 matcher = new PatternMatcher2(pattern, 2);
                return matcher.IsMatch(StringHelper.GetString(buffer));
            }
            return false;
        }
    }
}
