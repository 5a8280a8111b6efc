/*
 * Runs an interactive shell over a channel and, when a prompt is configured, waits for that prompt
 * after connecting and after each command. ResetKeyState opens a "session" channel, requests a
 * terminal if UseTerminal is set, and starts the shell, while SendText sends one EOL-terminated
 * command. Both calls then loop on ProcessIncoming until ChannelClosed is set. OnStdOutData sets
 * it once buffered output ends with ShellPrompt or matches ShellPromptExpression, and along the
 * way it answers the extra user and password prompts. Settings pass through GetOrSetConfig, and
 * channel events go to core when one is attached.
 */
using System;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
    internal class NativeSShellEngine : CommandChannel2
    {
        /// <summary>
        /// Set only when the owner object implements ISShellCore; while it is null, the event
        /// forwards below do nothing.
        /// </summary>
        private ISShellCore core;

        /// <summary>
        /// When this and shellPromptExpression are both empty, no call waits for a prompt and no
        /// output is buffered.
        /// </summary>
        private byte[] shellPrompt = EmptyBytes.Empty;

        private byte[] extraUserPrompt = EmptyBytes.Empty;

        /// <summary>
        /// Sent with an EOL appended when output ends with extraUserPrompt; extraPassword is used
        /// the same way for extraPasswordPrompt.
        /// </summary>
        private byte[] extraUser = EmptyBytes.Empty;

        private byte[] extraPasswordPrompt = EmptyBytes.Empty;

        private byte[] extraPassword = EmptyBytes.Empty;

        private string shellPromptExpression = "";

        /// <summary>
        /// Stdout collected since the last SendText, searched for prompts in OnStdOutData.
        /// </summary>
        private ByteQueue2 outputBuffer = new ByteQueue2();

        public NativeSShellEngine(object obj, object sink)
            : base(obj, sink)
        {
            if (obj is ISShellCore)
            {
                core = (ISShellCore)obj;
            }
            ResetPromptState();
        }

        /// <summary>
        /// Called from the constructor and from ResetSessionState, so every session reset drops
        /// configured prompts and credentials and restores a vt100 terminal.
        /// </summary>
        private void ResetPromptState()
        {
            shellPrompt = EmptyBytes.Empty;
            UseTerminal = true;
            TerminalType = "vt100";
            extraUserPrompt = EmptyBytes.Empty;
            extraUser = EmptyBytes.Empty;
            extraPasswordPrompt = EmptyBytes.Empty;
            extraPassword = EmptyBytes.Empty;
            shellPromptExpression = "";
            outputBuffer = new ByteQueue2();
        }

        public override void AttachEvents(object obj)
        {
            if (obj is ISShellCore)
            {
                core = (ISShellCore)obj;
            }
            base.AttachEvents(obj);
        }

        public override void DetachEvents()
        {
            core = null;
            base.DetachEvents();
        }

        public override void ResetSessionState()
        {
            base.ResetSessionState();
            ResetPromptState();
        }

        /// <summary>
        /// Set branches fall through to return an empty string, and names not handled here go to
        /// the base class.
        /// </summary>
        protected internal override string GetOrSetConfig(ConfigArgs e)
        {
            if (e.Is("ShellPrompt"))
            {
                if (e.IsQuery())
                {
                    return BufferHelper.BytesToString(shellPrompt);
                }
                shellPrompt = BufferHelper.StringToBytes(e.GetValue());
            }
            else if (e.Is("ShellPromptExpression"))
            {
                if (e.IsQuery())
                {
                    return shellPromptExpression;
                }
                shellPromptExpression = e.GetValue();
            }
            else if (e.Is("ExtraUserPrompt"))
            {
                if (e.IsQuery())
                {
                    return BufferHelper.BytesToString(extraUserPrompt);
                }
                extraUserPrompt = BufferHelper.StringToBytes(e.GetValue());
            }
            else if (e.Is("ExtraUser"))
            {
                if (e.IsQuery())
                {
                    return BufferHelper.BytesToString(extraUser);
                }
                extraUser = BufferHelper.StringToBytes(e.GetValue());
            }
            else if (e.Is("ExtraPasswordPrompt"))
            {
                if (e.IsQuery())
                {
                    return BufferHelper.BytesToString(extraPasswordPrompt);
                }
                extraPasswordPrompt = BufferHelper.StringToBytes(e.GetValue());
            }
            else if (e.Is("ExtraPassword"))
            {
                if (e.IsQuery())
                {
                    return BufferHelper.BytesToString(extraPassword);
                }
                extraPassword = BufferHelper.StringToBytes(e.GetValue());
            }
            else if (e.Is("UpdateTerminalSize") && e.IsQuery())
            {
                if (UseTerminal)
                {
                    ResizeTerminal(Channel, TerminalWidth, TerminalHeight, UsePixelTerminal);
                }
            }
            else if (e.Is("StripANSI"))
            {
                if (e.IsQuery())
                {
                    if (!IsFilterEnabled())
                    {
                        return "False";
                    }
                    return "True";
                }
                EnableFilter(e.GetBoolValue());
            }
            else
            {
                return base.GetOrSetConfig(e);
            }
            return "";
        }

        protected internal override void ResetKeyState()
        {
            // Holding SyncRoot for the whole connect keeps it from interleaving with SendText.
            // EndOperation in the finally block runs even if opening the channel or the shell
            // throws.
            lock (SyncRoot)
            {
                try
                {
                    base.ResetKeyState();
                    Channel = CreateChannelByName("session");
                    // The terminal is requested before the shell is started, so the shell runs
                    // under it.
                    if (UseTerminal)
                    {
                        OpenTerminalChannel(Channel, GetTerminalType(), TerminalWidth, TerminalHeight, UsePixelTerminal, BufferHelper.BytesToString(EncodedModes));
                    }
                    StartChannelService(Channel, "shell", null);
                    // With a prompt configured, this blocks until OnStdOutData sees the first
                    // prompt and sets ChannelClosed.
                    if (shellPrompt.Length > 0 || (shellPromptExpression != null && shellPromptExpression.Length > 0))
                    {
                        while (!ChannelClosed)
                        {
                            ProcessIncoming();
                        }
                    }
                }
                finally
                {
                    EndOperation();
                }
            }
        }

        /// <summary>
        /// Null or empty text sends nothing. Otherwise it connects on first use and clears earlier
        /// output so that prompt detection sees only this command's output. It appends the command
        /// EOL if missing, e.g. "ls" becomes "ls" plus GetCommandEol().
        /// </summary>
        public override void SendText(string sText)
        {
            lock (SyncRoot)
            {
                try
                {
                    if (sText != null && sText.Length > 0)
                    {
                        if (!IsConnected())
                        {
                            ConnectTo(GetLocalHostName(), GetChannelWindowDefault());
                        }
                        outputBuffer.Clear();
                        ClearOutput();
                        if (!sText.EndsWith(GetCommandEol(), StringComparison.Ordinal))
                        {
                            sText += GetCommandEol();
                        }
                        OutputText = sText;
                        Channel.Send(BufferHelper.StringToBytes(OutputText));
                        // Without a prompt the call returns right after sending, and output then
                        // arrives through events only.
                        if (shellPrompt.Length > 0 || (shellPromptExpression != null && shellPromptExpression.Length > 0))
                        {
                            while (!ChannelClosed)
                            {
                                ProcessIncoming();
                            }
                        }
                    }
                }
                finally
                {
                    EndOperation();
                }
            }
        }

        /// <summary>
        /// Close notices are reported through core.FireConnected.
        /// </summary>
        public override void OnCloseReceived(int iStatusCode, string sDescription)
        {
            if (core != null)
            {
                core.FireConnected(iStatusCode, sDescription);
            }
        }

        public override void OnDisconnectReceived(int iStatusCode, string sDescription)
        {
            if (core != null)
            {
                core.FireDisconnected(iStatusCode, sDescription);
            }
        }

        public override void OnError(int iErrorCode, string sDescription)
        {
            if (core != null)
            {
                core.FireError(iErrorCode, sDescription);
            }
        }

        public override void OnStdErrData(byte[] bOutErr)
        {
            if (core != null)
            {
                core.FireStderr(bOutErr);
            }
        }

        /// <summary>
        /// Every chunk reaches core first; prompt handling follows only when a prompt is
        /// configured.
        /// </summary>
        public override void OnStdOutData(byte[] bOutText)
        {
            if (core != null)
            {
                core.FireStdout(bOutText);
            }
            if (shellPrompt.Length > 0 || (shellPromptExpression != null && shellPromptExpression.Length > 0))
            {
                outputBuffer.Append(bOutText);
                // The user prompt is checked before the password prompt, and the shell prompt only
                // when neither matched, so sending a credential never ends the wait.
                if (EndsWithPrompt(outputBuffer.ToArray(), extraUserPrompt))
                {
                    OnData(AppendEol(extraUser));
                }
                else if (EndsWithPrompt(outputBuffer.ToArray(), extraPasswordPrompt))
                {
                    OnData(AppendEol(extraPassword));
                }
                else
                {
                    // Reassigned on each chunk, so it becomes true only on a chunk after which the
                    // buffered output ends at the prompt.
                    ChannelClosed = EndsWithPrompt(outputBuffer.ToArray(), shellPrompt) || MatchesPromptExpression(outputBuffer.ToArray(), shellPromptExpression);
                }
                // After the checks, the buffer is trimmed by KeepTail using the latest chunk.
                outputBuffer.KeepTail(bOutText);
            }
        }

        private byte[] AppendEol(byte[] input)
        {
            string text = BufferHelper.BytesToString(input);
            if (!text.EndsWith(GetCommandEol(), StringComparison.Ordinal))
            {
                text += GetCommandEol();
            }
            return BufferHelper.StringToBytes(text);
        }

        /// <summary>
        /// An empty pattern never matches, so unset extra prompts are ignored. If the exact suffix
        /// check fails, trailing spaces (byte 32) are dropped and the check is tried again: "user$
        /// " with pattern "$" is cut to "user$" and matches. A buffer with no trailing spaces, or
        /// with only spaces, gets no second try.
        /// </summary>
        private bool EndsWithPrompt(byte[] buf, byte[] pattern)
        {
            if (pattern.Length == 0)
            {
                return false;
            }
            bool found = ByteQueue2.EndsWith(buf, pattern);
            if (!found)
            {
                int i;
                for (i = buf.Length; i > 0 && buf[i - 1] == 32; i--)
                {
                }
                if (i > 0 && i < buf.Length)
                {
                    byte[] array = new byte[i];
                    Array.Copy(buf, 0, array, 0, i);
                    found = ByteQueue2.EndsWith(array, pattern);
                }
            }
            return found;
        }

        /// <summary>
        /// Matches the expression against the whole buffered output as text, building a new
        /// RegexMatcher on each call; a null or empty pattern returns false.
        /// </summary>
        private bool MatchesPromptExpression(byte[] buf, string pattern)
        {
            if (pattern != null && pattern.Length > 0)
            {
                RegexMatcher matcher = new RegexMatcher(pattern, 2);
                return matcher.IsMatch(BufferHelper.BytesToString(buf));
            }
            return false;
        }
    }
}
