using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer {
    /// <summary>
    /// Runs one remote command per WriteTextAsync call, each over a new "session" channel, and
    /// passes output and errors to an IShellOutputEvents sink; each event method does nothing while
    /// no sink is attached.
    /// </summary>
    internal class CommandSession2 : SshChannel {
        private IShellOutputEvents events;

        /// <summary>
        /// The sink is kept only when the first argument implements IShellOutputEvents; the session
        /// starts blocking, single-channel and without a terminal.
        /// </summary>
        public CommandSession2(object e, object o) : base(e, o) { if (e is IShellOutputEvents) { events = (IShellOutputEvents)e; } SetBlocking(true); SetSingleChannel(true); DisconnectOnChannelClose = false; UseTerminal = false; }

        /// <summary>
        /// DisconnectOnChannelClose is set to false again after the base login, so closing a
        /// command channel leaves the connection open for the next command.
        /// </summary>
        public async override Task LoginAsync() { await BaseLoginAsync().ConfigureAwait(false); DisconnectOnChannelClose = false; }

        public override void AttachContext(object e) { if (e is IShellOutputEvents) { events = (IShellOutputEvents)e; } base.AttachContext(e); }

        public override void DetachContext() { events = null; base.DetachContext(); }

        /// <summary>
        /// Channel is set to null by WaitForExitAsync once a command ends, so this is false between
        /// commands.
        /// </summary>
        public bool IsRunning() { return ((Channel != null) && !(Channel.IsDisposed())); }

        protected internal override async Task<string> ReadHostIdentityAsync(OptionReader e) {
            // Returns the end-of-file flag as text, for example "True" once the remote side has
            // sent EOF.
            if (e.Is("CommandHasExited")) { return EofReceived.ToString(); }
            // Waits until the command exits and its channel is closed; EndOperation runs even when
            // waiting throws. Any other option goes to the base class.
            if (e.Is("CloseStdIn")) {
                try { await WaitForExitAsync().ConfigureAwait(false); }
                finally { EndOperation(); }
                return "";
            } else { return await BaseReadHostIdentityAsync(e).ConfigureAwait(false); }
        }

        public async override Task WriteTextAsync(string e) {
            // Blocking mode is switched back off afterwards only when this call had to turn it on
            // and Timeout is positive.
            bool restoreState = !IsConnected() && Timeout > 0;
            // A null or empty command does nothing: no channel is opened and no state change is
            // signalled.
            if ((e != null) && (e.Length > 0)) {
                try {
                    ResetOutput();
                    // Adds the command line ending only when it is missing, so "ls" is sent as
                    // "ls" followed by that ending, and a command that already ends with it is not
                    // doubled.
                    if (!e.EndsWith(GetCommandEol(), StringComparison.Ordinal)) { e += GetCommandEol(); }
                    Output = e;
                    if (!(IsConnected())) { await SetBlockingAsync(true).ConfigureAwait(false); }
                    // The channel cannot be opened before the connection exists, so this waits for
                    // incoming data until connected.
                    while (!(IsConnected())) { await WaitForDataAsync().ConfigureAwait(false); }
                    // With Timeout 0 the operation ends here, and the call returns right after
                    // sending EOF without waiting for the command to exit.
                    if (Timeout == 0) { EndOperation(); }
                    Channel = await OpenChannelAsync("session").ConfigureAwait(false);
                    if (UseTerminal) { await OpenTerminalChannelAsync(Channel, TerminalType, TerminalWidth, TerminalHeight, TerminalUsePixel, StringHelper.GetString(EncodedTerminalModes)).ConfigureAwait(false); }
                    await SendChannelRequestAsync(Channel, "exec", Output).ConfigureAwait(false);
                    // Piped input goes first, then the StdInFile if set, then EOF, so the remote
                    // process sees the end of its input only after all data.
                    await PumpStdinAsync().ConfigureAwait(false);
                    if (!StringHelper.IsEmpty(StdInFile)) { await SendStdInFileAsync(StdInFile).ConfigureAwait(false); }
                    await Channel.SendEofAsync().ConfigureAwait(false);
                    if (Timeout > 0) { await WaitForExitAsync().ConfigureAwait(false); }
                }
                catch (Exception ex) {
                    string message = "Error executing command: " + SshException.GetMessage(ex);
                    // For code 301 the message is kept without the prefix; any failure is wrapped
                    // with code 1033 and passed to ReportException.
                    if (ex is SshException && ((SshException)ex).GetCode() == 301) { message = SshException.GetMessage(ex); }
                    ReportException(new SshException(ex, 1033, message));
                }
                finally {
                    if (restoreState) { await SetBlockingAsync(false).ConfigureAwait(false); }
                    // Pairs with the EndOperation for Timeout 0, so the operation is ended once in
                    // either case.
                    if (Timeout > 0) { EndOperation(); }
                    SignalStateChanged();
                }
            }
        }

        /// <summary>
        /// Loops until EOF arrives and throws code 1001 after clearing Channel if the connection
        /// drops first. After EOF it sends close; a failed close is passed to the error event
        /// instead of thrown, and Channel is cleared either way.
        /// </summary>
        private async Task WaitForExitAsync() {
            while (EofReceived == false) { await WaitForDataAsync().ConfigureAwait(false); if ((EofReceived == false) && (!(IsConnected()))) { Channel = null; string message = ("Command execution failed: server disconnected before the process exited."); throw new SshException(1001, message); } }
            try {
                try {
                    if (Channel != null) { await Channel.SendCloseAsync().ConfigureAwait(false); }
                }
                catch (SshException ex) { await OnErrorWithTokenAsync(ex.GetCode(), ex.GetMessage(), GetCancellationToken()).ConfigureAwait(false); }
            }
            finally { Channel = null; }
        }

        private async Task BaseLoginAsync() { await base.LoginAsync().ConfigureAwait(false); }

        [DebuggerHidden]
        private async Task<string> BaseReadHostIdentityAsync(OptionReader e) { return await base.ReadHostIdentityAsync(e).ConfigureAwait(false); }

        /// <summary>
        /// This override is synchronous, so the error event is started without being awaited.
        /// </summary>
        public override void OnError(int e, string o) { if (events != null) { TaskHelper.Forget(events.FireError(e, o, GetCancellationToken())); } }

        public async override Task WriteStderrAsync(byte[] e) { if (events != null) { await events.FireStderr(e, GetCancellationToken()).ConfigureAwait(false); } }

        public async override Task WriteStdoutAsync(byte[] e) { if (events != null) { await events.FireStdout(e, GetCancellationToken()).ConfigureAwait(false); } }

        public async override Task SendDisconnectAsync(int e, string o) { if (events != null) { await events.FireConnected(e, o, GetCancellationToken()).ConfigureAwait(false); } }

        public async override Task OnErrorAsync(int e, string o) { if (events != null) { await events.FireDisconnected(e, o, GetCancellationToken()).ConfigureAwait(false); } }

        public async override Task OnErrorWithTokenAsync(int e, string o, CancellationToken cancellationToken) { if (events != null) { await events.FireError(e, o, cancellationToken).ConfigureAwait(false); } }
    }
}
