/*
 * Holds the state of one remote channel on top of UploadSession: its exit status and exit signal,
 * its command and input, and its terminal settings (type, size, echo and mode bytes). Incoming
 * packets are parsed here and passed to the Uploader. Request packets forward their blob through
 * SendPayloadAsync. Extended data of type 1 goes through SendDataAsync, and any other type is
 * reported through OpenSessionAsync with code 304. ApplyOptions records exit-status and
 * exit-signal values and tells the caller through handled[0] whether it consumed the request.
 */
namespace FileTransfer {
    using System;
    using System.Threading.Tasks;
    using CertificateModel;
    internal class ChannelSession : UploadSession {
        
        /// <summary>
        /// State codes. Active and Ready share the value 2, so a comparison against either one
        /// matches both.
        /// </summary>
        public const int Unknown = 0;
        
        public const int Pending = 1;
        
        public const int Active = 2;
        
        public const int Ready = 2;
        
        public const int Closed = 3;

        private bool useTerminalModes;

        private bool open;

        private int exitStatus;

        protected internal long byteCount;

        /// <summary>
        /// Set by SetInputBuffer, which wraps a byte array in a BufferStream or stores null when no
        /// array is given. OnInitialize and OnChildAttached also replace it.
        /// </summary>
        protected internal LocalFileStream inputBuffer;

        /// <summary>
        /// The echo and terminal fields keep their values across OnInitialize. Only their setters
        /// and OnChildAttached change them.
        /// </summary>
        private bool echoEnabled = true;

        private string terminalType = "vt100";

        private int terminalWidth = 80;

        private int terminalHeight = 24;

        private byte[] terminalModes = RuntimeInfo.EmptyData;

        private string command = "";

        /// <summary>
        /// Appended by SetCommand2 to any non-empty command that does not already end with it.
        /// </summary>
        private string lineTerminator = RuntimeInfo.Newline;

        private string exitSignal = "";

        protected internal string inputText = "";
        
        public ChannelSession(string name) : 
                base(name) {
        }
        
        /// <summary>
        /// Resets the run state: the open flag, exit status, byte count, Attempts, command,
        /// terminator and input. Terminal settings and exitSignal are left as they are.
        /// </summary>
        public override void OnInitialize() {
            this.open = false;
            this.exitStatus = 0;
            this.byteCount = 0;
            this.Attempts = 0;
            this.command = "";
            this.lineTerminator = RuntimeInfo.Newline;
            this.inputText = "";
            this.inputBuffer = null;
        }
        
        /// <summary>
        /// Copies values from child into this session. Every line casts child, so a child that is
        /// not a ChannelSession throws InvalidCastException. inputBuffer and terminalModes are
        /// reference types, so both sessions then share the same stream and array objects.
        /// </summary>
        public override void OnChildAttached(UploadSession child) {
            this.command = ((ChannelSession)(child)).command;
            this.lineTerminator = ((ChannelSession)(child)).lineTerminator;
            this.inputText = ((ChannelSession)(child)).inputText;
            this.inputBuffer = ((ChannelSession)(child)).inputBuffer;
            this.echoEnabled = ((ChannelSession)(child)).echoEnabled;
            this.terminalType = ((ChannelSession)(child)).terminalType;
            this.terminalWidth = ((ChannelSession)(child)).terminalWidth;
            this.terminalHeight = ((ChannelSession)(child)).terminalHeight;
            this.useTerminalModes = ((ChannelSession)(child)).useTerminalModes;
            this.terminalModes = ((ChannelSession)(child)).terminalModes;
        }
        
        public void SetOpen(bool value) {
            this.open = value;
        }
        
        public void SetExitStatus2(int value) {
            this.exitStatus = value;
        }
        
        public void SetLineTerminator(string value) {
            this.lineTerminator = value;
        }
        
        public void SetInputText(string value) {
            this.inputText = value;
        }

        public void SetEchoEnabled(bool value) {
            this.echoEnabled = value;
        }
        
        public void SetTerminalType(string value) {
            this.terminalType = value;
        }
        
        public void SetTerminalWidth(int value) {
            this.terminalWidth = value;
        }
        
        public void SetTerminalHeight(int value) {
            this.terminalHeight = value;
        }
        
        public void SetUseTerminalModes(bool value) {
            this.useTerminalModes = value;
        }
        
        public void SetTerminalModes(byte[] value) {
            this.terminalModes = value;
        }
        
        public bool IsOpen() {
            return this.open;
        }
        
        public int GetExitStatus2() {
            return this.exitStatus;
        }
        
        public string GetCommand2() {
            return this.command;
        }
        
        public string GetLineTerminator() {
            return this.lineTerminator;
        }
        
        public string GetExitSignal() {
            return this.exitSignal;
        }
        
        public string GetInputText() {
            return this.inputText;
        }
        
        public bool GetEchoEnabled() {
            return this.echoEnabled;
        }
        
        public string GetTerminalType() {
            return this.terminalType;
        }
        
        public int GetTerminalWidth() {
            return this.terminalWidth;
        }
        
        public int GetTerminalHeight() {
            return this.terminalHeight;
        }
        
        public bool GetUseTerminalModes() {
            return this.useTerminalModes;
        }
        
        public byte[] GetTerminalModes() {
            return this.terminalModes;
        }

        public void SetCommand2(string value) {
            // The command always ends with the current line terminator, so a command set before
            // SetLineTerminator keeps the old ending. An empty or null value, as judged by
            // StringHelper.IsEmpty, is stored unchanged.
            if (!StringHelper.IsEmpty(value) && !value.EndsWith(this.lineTerminator, StringComparison.Ordinal)) {
                // With a terminator of "\n", "ls" becomes "ls\n", while "ls\n" is stored as it is.
                value = (value + this.lineTerminator);
            }
            this.command = value;
        }
        
        /// <summary>
        /// A null array clears the buffer instead of wrapping it.
        /// </summary>
        public void SetInputBuffer(byte[] value) {
            if (value == null) {
                this.inputBuffer = null;
                return;
            }
            this.inputBuffer = new BufferStream(value);
        }
        
        /// <summary>
        /// Does nothing when no Uploader is attached. The method is virtual, so a subclass can send
        /// data elsewhere.
        /// </summary>
        public virtual async Task SendDataAsync(byte[] data) {
            if (this.Uploader != null) {
                await this.Uploader.SendBytesAsync(this.SessionLabel, this, data).ConfigureAwait(false);
            }
        }
        
        public virtual async Task SendPayloadAsync(byte[] payload) {
            if (this.Uploader != null) {
                await this.Uploader.SendPayloadAsync(this.SessionLabel, this, payload).ConfigureAwait(false);
            }
        }
        
        public override async Task CloseAsync() {
            this.open = true;
            CollectionHelper.PulseAll(this.UploadKey);
            this.Reset();
        }
        
        public override async Task ProcessRequestAsync(Packet packet) {
            // The request body is read as a single blob and forwarded unparsed. If Uploader is
            // null, nothing is sent.
            byte[] payload = packet.ReadBlob();
            await this.SendPayloadAsync(payload).ConfigureAwait(false);
        }
        
        public override async Task RecoverAsync(Packet packet) {
            // The first integer picks the data type, and only type 1 carries a blob that is
            // forwarded. Any other value, for example 2, leaves the rest of the packet unread and
            // reports "Unexpected channel extended data type: 2." with code 304.
            int dataType = packet.ReadInt32();
            if ((dataType == 1)) {
                byte[] data = packet.ReadBlob();
                await this.SendDataAsync(data).ConfigureAwait(false);
            }
            else {
                await this.Uploader.OpenSessionAsync(this.SessionLabel, 304, ("Unexpected channel extended data type: " 
                                + (dataType + "."))).ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// The result goes to handled[0], so handled needs at least one element. Request names are
        /// compared with Equals, which is case-sensitive.
        /// </summary>
        public override void ApplyOptions(string requestType, Packet packet, bool[] handled) {
            if (requestType.Equals("exit-status")) {
                // exit-status carries one integer, which GetExitStatus2 returns from then on.
                this.exitStatus = packet.ReadInt32();
            }
            else if (requestType.Equals("exit-signal")) {
                // The exit-signal fields must be read in this order. Only the third, decoded as
                // UTF-8, is kept; the fields before and after it are read only to move past them.
                packet.ReadString();
                packet.ReadBoolean();
                this.exitSignal = packet.ReadString("UTF-8");
                packet.ReadString();
            }
            else if (Uploader.GetOpenSshCompatible() 
                        && requestType.Equals("keepalive@openssh.com")) {
                // The keepalive request is left unhandled only when Uploader.GetOpenSshCompatible() is true; in
                // every other case the request, known or not, is marked handled.
                handled[0] = false;
                return;
            }
            handled[0] = true;
        }
    }
}
