/*
 * Drives an interactive SSH shell and decides when each command's output is finished. Setting
 * values are stored through ReadHostIdentityAsync. CloseAsync opens a session channel, optionally
 * requests a terminal and starts a shell, and WriteTextAsync sends one command line. When a shell
 * prompt or prompt expression is set, both CloseAsync and WriteTextAsync keep calling
 * ReadOutputAsync until WriteStdoutAsync spots the prompt in the buffered output and sets
 * EofReceived. With neither set, they return without reading. WriteStdoutAsync also answers the
 * extra user and password prompts, and all stdout, stderr and error notifications go to the events
 * object only while one is attached.
 */
namespace FileTransfer {
    using CertificateModel;
    using System;
    using System.Threading.Tasks;
    using System.Threading;
    using System.Text;

    internal class ShellSession : SshChannel {

        /// <summary>
        /// Stays null when the supplied events object does not implement ISessionEvents, and every
        /// Fire call below is then skipped.
        /// </summary>
        private ISessionEvents _events;

        private byte[] _shellPrompt = LicenseChecker.EmptyBytes;

        private byte[] _extraUserPrompt = LicenseChecker.EmptyBytes;

        private byte[] _extraUser = LicenseChecker.EmptyBytes;

        private byte[] _extraPasswordPrompt = LicenseChecker.EmptyBytes;

        private byte[] _extraPassword = LicenseChecker.EmptyBytes;

        private string _shellPromptExpression = "";

        /// <summary>
        /// Holds stdout received since the last command was written; prompt matching runs against
        /// it.
        /// </summary>
        private ByteAccumulator _outputBuffer = new ByteAccumulator();

        public ShellSession(object events, object context) : base(events, context) {
            if (events is ISessionEvents) {
                _events = (ISessionEvents) events;
            }
            ResetState();
        }

        /// <summary>
        /// Restores the defaults: a terminal is requested as "vt100", and the prompt, auto-response
        /// and expression settings are cleared.
        /// </summary>
        private void ResetState() {
            _shellPrompt = LicenseChecker.EmptyBytes;
            UseTerminal = true;
            TerminalType = "vt100";
            _extraUserPrompt = LicenseChecker.EmptyBytes;
            _extraUser = LicenseChecker.EmptyBytes;
            _extraPasswordPrompt = LicenseChecker.EmptyBytes;
            _extraPassword = LicenseChecker.EmptyBytes;
            _shellPromptExpression = "";
            _outputBuffer=new ByteAccumulator();
        }

        public override void AttachContext(object e) {
            if (e is ISessionEvents) {
                _events = (ISessionEvents) e;
            }
            base.AttachContext(e);
        }

        public override void DetachContext() {
            _events = null;
            base.DetachContext();
        }

        /// <summary>
        /// Resets state after the base login finishes, so prompt or terminal settings made before
        /// login do not carry into the new session.
        /// </summary>
        public override async Task LoginAsync() {
            await base.LoginAsync().ConfigureAwait(false);
            ResetState();
        }

        /// <summary>
        /// For each recognised setting name, a query returns the current value as a string, while
        /// any other call stores the supplied value and returns an empty string. Unrecognised names
        /// fall through to the base implementation.
        /// </summary>
        protected internal override async Task<string> ReadHostIdentityAsync(OptionReader eventArgs) {
            string text2;
            if (eventArgs.Is("ShellPrompt")) {
                if (eventArgs.IsQuery()) {
                    text2 = StringHelper.GetString(this._shellPrompt);
                } else {
                    this._shellPrompt = StringHelper.GetBytes(eventArgs.GetValue());
                    text2 = "";
                }
            } else if (eventArgs.Is("ShellPromptExpression")) {
                if (eventArgs.IsQuery()) {
                    text2 = this._shellPromptExpression;
                } else {
                    this._shellPromptExpression = eventArgs.GetValue();
                    text2 = "";
                }
            } else if (eventArgs.Is("ExtraUserPrompt")) {
                if (eventArgs.IsQuery()) {
                    text2 = StringHelper.GetString(this._extraUserPrompt);
                } else {
                    this._extraUserPrompt = StringHelper.GetBytes(eventArgs.GetValue());
                    text2 = "";
                }
            } else if (eventArgs.Is("ExtraUser")) {
                if (eventArgs.IsQuery()) {
                    text2 = StringHelper.GetString(this._extraUser);
                } else {
                    this._extraUser = StringHelper.GetBytes(eventArgs.GetValue());
                    text2 = "";
                }
            } else if (eventArgs.Is("ExtraPasswordPrompt")) {
                if (eventArgs.IsQuery()) {
                    text2 = StringHelper.GetString(this._extraPasswordPrompt);
                } else {
                    this._extraPasswordPrompt = StringHelper.GetBytes(eventArgs.GetValue());
                    text2 = "";
                }
            } else if (eventArgs.Is("ExtraPassword")) {
                if (eventArgs.IsQuery()) {
                    text2 = StringHelper.GetString(this._extraPassword);
                } else {
                    this._extraPassword = StringHelper.GetBytes(eventArgs.GetValue());
                    text2 = "";
                }
            } else if (eventArgs.Is("UpdateTerminalSize") && eventArgs.IsQuery()) {
                if (this.UseTerminal) {
                    await this.ResizeTerminalAsync(this.Channel, this.TerminalWidth, this.TerminalHeight, this.TerminalUsePixel).ConfigureAwait(false);
                }
                text2 = "";
            } else if (eventArgs.Is("StripANSI")) {
                if (eventArgs.IsQuery()) {
                    text2 = (base.IsCompressionEnabled() ? "True" : "False");
                } else {
                    base.SetCompression(eventArgs.GetBool());
                    text2 = "";
                }
            } else {
                text2 = await base.ReadHostIdentityAsync(eventArgs).ConfigureAwait(false);
            }
            return text2;
        }

        protected internal override async Task CloseAsync() {
            try {
                await base.CloseAsync().ConfigureAwait(false);
                // The session channel is opened only after the base close completes; every later
                // request on this path targets it.
                SshChannel2 authSessionObj = await this.OpenChannelAsync("session").ConfigureAwait(false);
                this.Channel = authSessionObj;
                //If opening a PTY, then request one (optionally with a terminal emulator)
                if (this.UseTerminal) {
                    await this.OpenTerminalChannelAsync(this.Channel, this.GetTerminalType(), this.TerminalWidth, this.TerminalHeight, this.TerminalUsePixel, StringHelper.GetString(this.EncodedTerminalModes)).ConfigureAwait(false);
                }
                await this.SendChannelRequestAsync(this.Channel, "shell", null).ConfigureAwait(false);
                // When a prompt is configured, this waits for the shell's first prompt, so
                // WriteTextAsync starts from a ready shell.
                if (this._shellPrompt.Length != 0 || (this._shellPromptExpression != null && this._shellPromptExpression.Length > 0)) {
                    while (!this.EofReceived) {
                        await this.ReadOutputAsync().ConfigureAwait(false);
                    }
                }
            } finally {
                // Runs whether the setup succeeds or throws.
                EndOperation();
            }
        }

        public override async Task WriteTextAsync(string inputLine) {
            try {
                // A null or empty line sends nothing, but EndOperation still runs.
                if (inputLine != null && inputLine.Length > 0) {
                    if (!IsConnected()) {
                        await ConnectPortAsync(GetHost(), GetPort()).ConfigureAwait(false);
                    }
                    // Clearing the buffer keeps the prompt from the previous command from matching
                    // before new output arrives.
                    _outputBuffer.Clear();
                    ResetOutput();
                    // For example, with a "\r\n" command EOL, "ls" is sent as "ls\r\n", while
                    // "ls\r\n" is sent unchanged.
                    if (!inputLine.EndsWith(GetCommandEol(), StringComparison.Ordinal)) {
                        inputLine = inputLine + GetCommandEol();
                    }
                    Output = inputLine;
                    await Channel.WriteAllAsync(StringHelper.GetBytes(Output)).ConfigureAwait(false);
                    // EofReceived is set only by WriteStdoutAsync when the prompt is found, so
                    // this loop ends on prompt detection or not at all.
                    if (_shellPrompt.Length != 0 || (_shellPromptExpression != null && _shellPromptExpression.Length > 0)) {
                        while (!EofReceived) {
                            await ReadOutputAsync().ConfigureAwait(false);
                        }
                    }
                }
            } finally {
                EndOperation();
            }
        }

        public override async Task SendDisconnectAsync(int replycode, string description) {
            if (_events != null) {
                await _events.FireConnected(replycode, description, GetCancellationToken()).ConfigureAwait(false);
            }
        }

        public override async Task OnErrorAsync(int replycode, string description) {
            if (_events != null) {
                await _events.FireDisconnected(replycode, description, GetCancellationToken()).ConfigureAwait(false);
            }
        }

        public override async Task OnErrorWithTokenAsync(int errorcode, string description, CancellationToken cancelationToken) {
            if (_events != null) {
                await _events.FireError(errorcode, description, cancelationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Synchronous variant: it starts the error handler and returns without awaiting it.
        /// </summary>
        public override void OnError(int errorcode, string description) {
            if (_events != null) {
                TaskHelper.Forget(_events.FireError(errorcode, description, GetCancellationToken()));
            }
        }

        public override async Task WriteStderrAsync(byte[] text) {
            if (this._events != null) {
                await this._events.FireStderr(text, this.GetCancellationToken()).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Stdout goes to the handler before prompt checks, so the caller sees every chunk,
        /// including prompt text.
        /// </summary>
        public override async Task WriteStdoutAsync(byte[] text) {
            if (this._events != null) {
                await this._events.FireStdout(text, this.GetCancellationToken()).ConfigureAwait(false);
            }
            if (_shellPrompt.Length != 0 || (_shellPromptExpression != null && _shellPromptExpression.Length > 0)) {
                _outputBuffer.Append(text);
                // The user prompt is checked before the password prompt. When either matches, the
                // reply is written and EofReceived is left untouched for this chunk.
                if (EndsWithPrompt(_outputBuffer.ToArray(), _extraUserPrompt)) {
                    await WriteAllAsync(AppendEol(_extraUser)).ConfigureAwait(false);
                } else if (EndsWithPrompt(_outputBuffer.ToArray(), _extraPasswordPrompt)) {
                    await WriteAllAsync(AppendEol(_extraPassword)).ConfigureAwait(false);
                } else {
                    // A match on either the literal prompt or the expression ends the command. The
                    // expression is tested against the whole buffer, not only its tail.
                    EofReceived = EndsWithPrompt(_outputBuffer.ToArray(), _shellPrompt) || MatchesExpression(_outputBuffer.ToArray(), _shellPromptExpression);
                }
                _outputBuffer.Advance(text);
            }
        }

        /// <summary>
        /// Adds the command EOL unless the text already ends with it, the same rule WriteTextAsync
        /// applies.
        /// </summary>
        private byte[] AppendEol(byte[] input) {
            string text = StringHelper.GetString(input);
            if (!text.EndsWith(GetCommandEol(), StringComparison.Ordinal)) {
                text += GetCommandEol();
            }
            return StringHelper.GetBytes(text);
        }

        /// <summary>
        /// An empty match string never matches. Otherwise the buffer matches if it ends with the
        /// prompt, either exactly or after trailing spaces (byte 32) are dropped.
        /// </summary>
        private bool EndsWithPrompt(byte[] _current, byte[] _match) {
            if (_match.Length == 0) return false;
            bool result = ByteAccumulator.EndsWith(_current, _match);
            if (!result) {
                int textLength = _current.Length;
                while (textLength > 0 && _current[textLength - 1] == 32) textLength--;
                // Retries only when trailing spaces were actually removed and some text remains.
                // For example, prompt "$" with buffer "host$  " trims to "host$" and matches.
                if (textLength > 0 && textLength < _current.Length) {
                    byte[] short_current = new byte[textLength];
                    Array.Copy(_current, 0, short_current, 0, textLength);
                    result = ByteAccumulator.EndsWith(short_current, _match);
                }
            }
            return result;
        }

        /// <summary>
        /// A null or empty expression never matches. Otherwise the buffer is decoded to a string
        /// and tested with the pattern.
        /// </summary>
        private bool MatchesExpression(byte[] _current, string _match) {
            if (_match != null && _match.Length > 0) {
                PatternMatcher2 regex = new PatternMatcher2(_match, 2);
                return regex.IsMatch(StringHelper.GetString(_current));
            }
            return false;
        }

    }
}
