/*
 * Runs the server side of SSH on top of SecureServer. It holds server-wide settings such as
 * algorithm lists, Kerberos and logging options and host certificates, and exposes them by name
 * through HandleRequestAsync. CreateConnection copies them into each new SshSession2, and session
 * callbacks are forwarded as events to an optional IDisposableComponent owner. Channels from all
 * connections share one dictionary keyed by channel label, which the open, close and disconnect
 * handlers keep in step. A keep-alive watch runs as a chain of WatchIdleAsync rounds started by
 * RestartIdleWatch, and the RestartSignal field lets a new round cancel the pending one.
 */
namespace FileTransfer
{
    internal partial class SshServer : SecureServer
    {
        /// <summary>
        /// Error codes passed to SshException; ErrorNoServerCertificate is thrown by
        /// StartAsync(true) when slot 0 of altCertificates has no private key.
        /// </summary>
        public const int ErrorAuthFailed = 1300;
        public const int ErrorNoServerCertificate = 1301;
        /// <summary>
        /// Levels compared by WriteLogAsync against logLevel: a message passes only when its level
        /// is at most logLevel. LogLevelMinimal has the same value as LogLevelInfo.
        /// </summary>
        public const int LogLevelOff = 0;
        public const int LogLevelInfo = 1;
        public const int LogLevelWarning = 2;
        public const int LogLevelDebug = 3;
        public const int LogLevelMinimal = 1;
        public const string LogCategoryInfo = "Info";
        /// <summary>
        /// When set, OnChannelEofAsync closes a channel as soon as its peer sends EOF, before the
        /// EOF event fires; set through ShutdownChannelOutputOnEOF or ShutdownChannelOnEOF.
        /// </summary>
        private bool shutdownChannelOnEof;
        /// <summary>
        /// Cancels the pending idle-watch round, if any, and starts a new chain when seconds is
        /// positive; 0 or below only stops the watch. SetSSHKeepAliveInterval and StartAsync(bool)
        /// call it.
        /// </summary>
        protected internal void RestartIdleWatch(int seconds)
        {
// Swaps out the current round's signal atomically, leaving null until the next round publishes its
// own; the signal from the field initializer is simply completed on the first call.
System.Threading.Tasks.TaskCompletionSource<int> previous = System.Threading.Interlocked.Exchange<System.Threading.Tasks.TaskCompletionSource<int>>(ref RestartSignal, (System.Threading.Tasks.TaskCompletionSource<int>)null);

if ((object)previous != null)
{
// Completing the signal wakes the waiting WatchIdleAsync round through Task.WhenAny; since the
// delay did not win, that round returns without scheduling another.
previous.SetResult(0);
}
if (seconds > 0)
{
// The new chain runs on the thread pool and is not awaited, so this method returns at once.
System.Threading.Tasks.Task.Run(async () => await WatchIdleAsync(seconds));
}
        }
        private int gssapiMechanisms;
        private bool logDebug;
        /// <summary>
        /// True while the server listens; otherwise true only if some connected session has a
        /// positive keep-alive interval. With no connections and no listener it returns false,
        /// which ends the idle-watch chain.
        /// </summary>
        private bool NeedsKeepAlive()
        {
if (IsListening())
{
return true;
}

// The connections field is read once so the whole scan walks a single dictionary.
System.Collections.Concurrent.ConcurrentDictionary<object, object> current = connections;

System.Collections.IEnumerator keys = CollectionHelper.Keys(current);

while (keys.MoveNext())
{
object key = keys.Current;

SshSession2 session = (SshSession2)CollectionHelper.Get<object, object>(current, key);

// One session with a positive interval is enough; the scan stops there.
if (session != null && session.GetKeepAliveInterval() > 0)
{
return true;
}
}

return false;
        }
        /// <summary>
        /// One round of the idle watch. It waits `seconds` (30 gives Task.Delay(30000)), runs WaitForDataAsync
        /// if keep-alive is still needed, and then schedules the next round with the same interval.
        /// </summary>
        private async System.Threading.Tasks.Task WatchIdleAsync(int seconds)
        {
// Each round makes its own signal and publishes it so RestartIdleWatch can cancel this round while
// it waits.
System.Threading.Tasks.TaskCompletionSource<int> signal = new System.Threading.Tasks.TaskCompletionSource<int>();
System.Threading.Interlocked.Exchange<System.Threading.Tasks.TaskCompletionSource<int>>(ref RestartSignal, signal);

System.Threading.Tasks.Task delay = System.Threading.Tasks.Task.Delay(seconds * 1000);
// Whichever of the delay and the signal finishes first decides the round.
System.Threading.Tasks.Task completed = await System.Threading.Tasks.Task.WhenAny(delay, (System.Threading.Tasks.Task)signal.Task);

// Either a restart completed the signal first or nothing needs keep-alive any more; both end the
// chain here without scheduling a new round.
if ((object)delay != (object)completed || !NeedsKeepAlive())
{
return;
}

// Clears the field only if it still holds this round's signal, so a signal published by a newer
// round stays in place; this round's own signal is then completed with 1.
System.Threading.Interlocked.CompareExchange<System.Threading.Tasks.TaskCompletionSource<int>>(ref RestartSignal, (System.Threading.Tasks.TaskCompletionSource<int>)null, signal);
signal.SetResult(1);

await WaitForDataAsync();

// Keep-alive need is checked again after the wait, since the server may have stopped listening or
// sessions may have closed meanwhile.
if (NeedsKeepAlive() && seconds > 0)
{
System.Threading.Tasks.Task.Run(async () => await WatchIdleAsync(seconds));
}
        }
        private IDisposableComponent component;
        private int keepAliveInterval;
        private bool fireAuthRequestAfterSig;
        /// <summary>
        /// Starts the base server and then calls Reset, so the settings Reset covers are back at
        /// their defaults after this returns and must be set again afterwards.
        /// </summary>
        public override async System.Threading.Tasks.Task StartAsync()
        {
await base.StartAsync().ConfigureAwait(false);
Reset();
        }
        /// <summary>
        /// Signal of the idle-watch round now waiting, or null between rounds; RestartIdleWatch and
        /// WatchIdleAsync share it through Interlocked calls.
        /// </summary>
        protected System.Threading.Tasks.TaskCompletionSource<int> RestartSignal = new System.Threading.Tasks.TaskCompletionSource<int>();
        /// <summary>
        /// Configured algorithm lists. The getters filter most of them through SshAlgorithmLists on
        /// each read, and CreateConnection copies the filtered lists into every new session.
        /// </summary>
        private string[] kexAlgorithms = SshAlgorithmLists.KexAlgorithmsNoGss;
        private string[] publicKeyAlgorithms = SshAlgorithmLists.HostKeyNames;
        private string[] encryptionAlgorithms = SshAlgorithmLists.CipherNames;
        private string[] macAlgorithms = SshAlgorithmLists.MacNames;
        private string[] compressionAlgorithms = SshAlgorithmLists.CompressionNames;
        /// <summary>
        /// Channels of all connections keyed by channel label; GetChannel and the channel write
        /// methods look ids up here.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, SshChannel2> channels = new System.Collections.Concurrent.ConcurrentDictionary<string, SshChannel2>();
        private string serverSshVersion = "";
        private string authenticationMethods = "password,publickey";
        private bool maskPublicKeys;
        private bool increaseBufFast;
        private long keyRenegotiationThreshold = 1073741824L;
        private CertificateModel.AlgorithmList trustedKeys = new CertificateModel.AlgorithmList();
        private string keyboardInteractiveMessage = "";
        private string kerberosSpn = "";
        private string kerberosRealm = "";
        private string kerberosUser = "";
        private string kerberosPassword = "";
        /// <summary>
        /// Copied into each new session by CreateConnection; set through the MaxAuthAttempts
        /// setting.
        /// </summary>
        private int maxAuthAttempts = 3;
        /// <summary>
        /// Passed to SetMaxReceiveBuffer of each new session.
        /// </summary>
        private int maxPacketSize = 32768;
        protected internal override async System.Threading.Tasks.Task<string> HandleRequestAsync(OptionReader request)
        {
// Each setting name either returns the current value as text (when IsQuery is true) or stores the new
// value and returns "". Names joined by || are aliases for the same setting. Names not matched
// here go to the base class.
if (request.Is("ServerSSHVersion") || request.Is("ServerSSHVersionString"))
{
if (request.IsQuery())
{
return GetServerSSHVersion();
}
// May throw SshException 1002 when the value fails sshVersionPattern.
SetServerSSHVersion(request.GetValue());
return "";
}
// Query only and per connection: a set with this name matches nothing here and falls through to
// the base class.
if ((request.Is("ClientSSHVersion") || request.Is("ClientSSHVersionString")) && request.IsQuery())
{
SshSession2 session = (SshSession2)(object)GetConnection(request.GetIndex());
if (session == null)
{
// An unknown connection index gives an empty string rather than an error.
return "";
}
return session.GetServiceName();
}
if (request.Is("ShutdownChannelOutputOnEOF") || request.Is("ShutdownChannelOnEOF"))
{
if (request.IsQuery())
{
// bool.ToString gives "True" or "False", the same text the IncreaseBufFast and MaskPublicKeys
// queries spell out by hand.
return shutdownChannelOnEof.ToString();
}
shutdownChannelOnEof = request.GetBool();
return "";
}
if (request.Is("SSHEncryptionAlgorithms"))
{
if (request.IsQuery())
{
return GetEncryptionAlgorithmsString();
}
SetEncryptionAlgorithmsText(request.GetValue());
return "";
}
if (request.Is("SSHMacAlgorithms"))
{
if (request.IsQuery())
{
return GetMacAlgorithmsString();
}
SetMacAlgorithmsText(request.GetValue());
return "";
}
if (request.Is("SSHCompressionAlgorithms"))
{
if (request.IsQuery())
{
return GetCompressionAlgorithmsString();
}
SetCompressionAlgorithmsText(request.GetValue());
return "";
}
if (request.Is("SSHKeyExchangeAlgorithms"))
{
if (request.IsQuery())
{
return GetKeyExchangeAlgorithmsString();
}
SetKeyExchangeAlgorithmsText(request.GetValue());
return "";
}
if (request.Is("SSHPublicKeyAlgorithms"))
{
if (request.IsQuery())
{
return GetPublicKeyAlgorithmsString();
}
SetPublicKeyAlgorithmsText(request.GetValue());
return "";
}
if (request.Is("GSSAPIMechanisms"))
{
if (request.IsQuery())
{
return GetGSSAPIMechanisms().ToString();
}
SetGSSAPIMechanisms(request.GetInt());
return "";
}
if (request.Is("KerberosSPN"))
{
if (request.IsQuery())
{
return GetKerberosSpn();
}
SetKerberosSpn(request.GetValue());
return "";
}
if (request.Is("KerberosRealm"))
{
if (request.IsQuery())
{
return kerberosRealm;
}
kerberosRealm = request.GetValue();
return "";
}
if (request.Is("KerberosUser"))
{
if (request.IsQuery())
{
return kerberosUser;
}
kerberosUser = request.GetValue();
return "";
}
if (request.Is("KerberosPassword"))
{
if (request.IsQuery())
{
return kerberosPassword;
}
kerberosPassword = request.GetValue();
return "";
}
if (request.Is("LogDebug"))
{
if (request.IsQuery())
{
return logDebug.ToString();
}
logDebug = request.GetBool();
return "";
}
if (request.Is("LogSSHPackets"))
{
if (request.IsQuery())
{
// Packet logging counts as on when logLevel is above 1.
return (logLevel > 1).ToString();
}
if (request.GetBool())
{
// Turning it on raises logLevel straight to 3, the debug level.
logLevel = 3;
return "";
}
// Turning it off caps logLevel at 1 without raising it: 3 becomes 1, while 0 stays 0.
logLevel = logLevel < 1 ? logLevel : 1;
return "";
}
if (request.Is("LogSSHPacketsBytes"))
{
if (request.IsQuery())
{
// Byte logging counts as on only at logLevel 3.
return (logLevel > 2).ToString();
}
if (request.GetBool())
{
logLevel = 3;
return "";
}
// Turning it off caps logLevel at 2: 3 becomes 2, while 1 stays 1.
logLevel = logLevel < 2 ? logLevel : 2;
return "";
}
if (request.Is("KeyRenegotiationThreshold"))
{
if (request.IsQuery())
{
return GetKeyRenegotiationThreshold().ToString();
}
// The threshold is copied into each new session in CreateConnection.
SetKeyRenegotiationThreshold(request.GetLong());
return "";
}
if (request.Is("MaxAuthAttempts"))
{
if (request.IsQuery())
{
return maxAuthAttempts.ToString();
}
maxAuthAttempts = request.GetInt();
return "";
}
if (request.Is("UserAuthBanner"))
{
// Banner text lives on the session, so the index picks the connection; an unknown one makes both
// query and set return "" with no effect.
SshSession2 session = (SshSession2)(object)GetConnection(request.GetIndex());
if (session == null)
{
return "";
}
if (request.IsQuery())
{
return session.GetInstructionText();
}
session.SetInstructionText(request.GetValue());
return "";
}
if (request.Is("KeyboardInteractivePrompts"))
{
// Prompts are stored per session as text that ParsePrompts reads and SerializePrompts writes.
SshSession2 session = (SshSession2)(object)GetConnection(request.GetIndex());
if (session == null)
{
return "";
}
if (request.IsQuery())
{
return session.SerializePrompts();
}
session.ParsePrompts(request.GetValue());
return "";
}
// Needs a non-empty index; without one the name falls through to the base class.
if (request.Is("AcceptData") && !StringHelper.IsEmpty(request.GetIndex()))
{
if (request.IsQuery())
{
// GetChannel throws SshException 1021 for an unknown channel id, for both query and set.
return GetChannel(request.GetIndex()).IsActive().ToString();
}
await GetChannel(request.GetIndex()).SetActiveStateAsync(request.GetBool()).ConfigureAwait(false);
return "";
}
if (request.Is("Utf8Auth"))
{
if (request.IsQuery())
{
return utf8Auth.ToString();
}
utf8Auth = request.GetBool();
return "";
}
if (request.Is("SSHKeepAliveInterval"))
{
if (request.IsQuery())
{
return keepAliveInterval.ToString();
}
// Goes through SetSSHKeepAliveInterval so the idle watch restarts at once with the new interval.
SetSSHKeepAliveInterval(request.GetInt());
return "";
}
if (request.Is("SSHKeepAliveCountMax"))
{
if (request.IsQuery())
{
return keepAliveCountMax.ToString();
}
// Copied only into sessions created after this is set.
keepAliveCountMax = request.GetInt();
return "";
}
if (request.Is("LogLevel"))
{
if (request.IsQuery())
{
return logLevel.ToString();
}
// Any integer is stored; WriteLogAsync then passes messages whose level is not above it.
logLevel = request.GetInt();
return "";
}
if (request.Is("SSHVersionPattern"))
{
if (request.IsQuery())
{
return sshVersionPattern;
}
// Later calls to SetServerSSHVersion, including the one in Reset, are checked against this
// pattern.
sshVersionPattern = request.GetValue();
return "";
}
if (request.Is("SSHPubKeyAuthSigAlgorithms"))
{
if (request.IsQuery())
{
return GetPubKeyAuthSigAlgorithmsString();
}
SetPubKeyAuthSigAlgorithmsText(request.GetValue());
return "";
}
if (request.Is("SendExtInfoCReply"))
{
if (request.IsQuery())
{
return sendExtInfoCReply.ToString();
}
sendExtInfoCReply = request.GetBool();
return "";
}
if (request.Is("AltSSHCertCount"))
{
if (request.IsQuery())
{
// The count leaves out slot 0: a list of 3 reports 2, and an empty list reports 0 rather than -1.
return System.Math.Max(altCertificates.Count - 1, 0).ToString();
}
// The stored list has one more entry than the count given, so slot 0 is kept apart from the
// alternates. For example, AltSSHCertCount=2 gives a list of 3. Growing adds empty handles. Any
// other case passes the same count to Truncate.
int count = request.GetInt() + 1;
// Growing pads with new empty CertificateHandle objects until the list holds count entries.
if (count > 0 && altCertificates.Count < count)
{
while (altCertificates.Count < count)
{
altCertificates.Add((object)new CertificateHandle());
}
}
else
{
// Also reached when count is not above the current size or when the given count is below 0; -1
// gives count 0.
altCertificates.Truncate(count);
}
return "";
}
if (request.Is("AltSSHCertStoreType"))
{
// Alternate index 0 maps to slot 1, so slot 0 cannot be reached through these names.
int index = request.GetIndexNumber() + 1;
// An index past the list ends the request with "" for both query and set, so AltSSHCertCount must
// be raised first.
if (index >= altCertificates.Count)
{
return "";
}
if (request.IsQuery())
{
return ((CertificateHandle)altCertificates[index]).GetStoreType().ToString();
}
((CertificateHandle)altCertificates[index]).SetStoreType(request.GetInt());
return "";
}
if (request.Is("AltSSHCertStore"))
{
int index = request.GetIndexNumber() + 1;
if (index >= altCertificates.Count)
{
return "";
}
if (request.IsQuery())
{
// Store data is kept as bytes and converted to and from text with StringHelper.
return StringHelper.GetString(((CertificateHandle)altCertificates[index]).GetStoreData());
}
((CertificateHandle)altCertificates[index]).SetStoreData(StringHelper.ToBytes(request.GetValue()));
return "";
}
if (request.Is("AltSSHCertStorePassword"))
{
int index = request.GetIndexNumber() + 1;
if (index >= altCertificates.Count)
{
return "";
}
if (request.IsQuery())
{
return ((CertificateHandle)altCertificates[index]).GetStorePassword();
}
((CertificateHandle)altCertificates[index]).SetStorePassword(request.GetValue());
return "";
}
if (request.Is("AltSSHCertSubject"))
{
int index = request.GetIndexNumber() + 1;
if (index >= altCertificates.Count)
{
return "";
}
if (request.IsQuery())
{
return ((CertificateHandle)altCertificates[index]).GetSubject();
}
((CertificateHandle)altCertificates[index]).SetStoreSubject(request.GetValue());
return "";
}
if (request.Is("MaxPacketSize"))
{
if (request.IsQuery())
{
return maxPacketSize.ToString();
}
// Stored as given and passed to each new session as its maximum receive buffer.
maxPacketSize = request.GetInt();
return "";
}
if (request.Is("FireAuthRequestAfterSig"))
{
if (request.IsQuery())
{
return fireAuthRequestAfterSig.ToString();
}
fireAuthRequestAfterSig = request.GetBool();
return "";
}
if (request.Is("UseStrictKeyExchange"))
{
if (request.IsQuery())
{
return useStrictKeyExchange.ToString();
}
// Stored as an int, not a bool, and passed to each new session through SetProtocolMajor.
useStrictKeyExchange = request.GetInt();
return "";
}
if (request.Is("IncreaseBufFast"))
{
if (request.IsQuery())
{
return increaseBufFast ? "True" : "False";
}
increaseBufFast = request.GetBool();
return "";
}
if (request.Is("NegotiatedStrictKex") && request.IsQuery())
{
// Query only and per connection; an unknown connection gives "".
SshSession2 session = (SshSession2)(object)GetConnection(request.GetIndex());
if (session == null)
{
return "";
}
return session.GetIsX11Forwarded().ToString();
}
if (request.Is("MaskPublicKeys"))
{
if (request.IsQuery())
{
return maskPublicKeys ? "True" : "False";
}
maskPublicKeys = request.GetBool();
return "";
}
if (request.Is("MaxStartupsConnections"))
{
if (request.IsQuery())
{
return GetMaxStartupsConnections().ToString();
}
// A set writes the field directly, while the query reads through GetMaxStartupsConnections.
maxStartupsConnections = request.GetInt();
return "";
}

return await base.HandleRequestAsync(request).ConfigureAwait(false);
        }
        /// <summary>
        /// Limit that CheckConnectionAsync compares with CountActiveConnections.
        /// </summary>
        private int maxStartupsConnections = 50;
        private bool utf8Auth = true;
        private int keepAliveCountMax = 5;
        /// <summary>
        /// The default 1 lets only level-1 messages through WriteLogAsync.
        /// </summary>
        private int logLevel = 1;
        /// <summary>
        /// Comma-separated patterns that SetServerSSHVersion checks values against.
        /// </summary>
        private string sshVersionPattern = "*SSH-1.99-*,*SSH-2.0-*";
        /// <summary>
        /// Default signature algorithms for public key authentication; GetPubKeyAuthSigAlgorithms
        /// filters them on each read.
        /// </summary>
        private string[] pubKeyAuthSigAlgorithms = new string[]{ "ssh-rsa", "rsa-sha2-256", "rsa-sha2-512", "x509v3-sign-rsa", "ssh-dss", "x509v3-sign-dss", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "ssh-ed25519" };
        private bool sendExtInfoCReply = true;
        private int useStrictKeyExchange = 1;
        /// <summary>
        /// Slot 0 holds the certificate StartAsync(true) requires, and slots 1 and up are the
        /// alternates reached through the AltSSHCert names. The whole list goes to each new
        /// session.
        /// </summary>
        private CertificateModel.AlgorithmList altCertificates = new CertificateModel.AlgorithmList();
        public SshServer(object owner, object options) : base(owner, options)
        {
// Only an owner implementing IDisposableComponent receives events; otherwise the On*Async
// forwarders do nothing beyond their own channel bookkeeping.
if (owner is IDisposableComponent)
{
component = (IDisposableComponent)owner;
}
Reset();
        }
        /// <summary>
        /// Restores defaults for the settings listed and empties channels and altCertificates;
        /// fields not touched here, such as keepAliveInterval, maxPacketSize, sshVersionPattern and
        /// logDebug, keep their values.
        /// </summary>
        private void Reset()
        {
channels = new System.Collections.Concurrent.ConcurrentDictionary<string, SshChannel2>();
kexAlgorithms = SshAlgorithmLists.KexAlgorithmsNoGss;
publicKeyAlgorithms = SshAlgorithmLists.HostKeyNames;
encryptionAlgorithms = SshAlgorithmLists.CipherNames;
macAlgorithms = SshAlgorithmLists.MacNames;
compressionAlgorithms = SshAlgorithmLists.CompressionNames;
altCertificates.Clear();
serverSshVersion = "";
authenticationMethods = "password,publickey";
shutdownChannelOnEof = false;
keyRenegotiationThreshold = 1073741824L;
trustedKeys = new CertificateModel.AlgorithmList();
keyboardInteractiveMessage = "";
gssapiMechanisms = 0;
kerberosSpn = "";
maxAuthAttempts = 3;
utf8Auth = true;
logLevel = 1;
SetLocalPort(22);
SetIdleTimeout(60);
// Goes through the version check, so it throws if sshVersionPattern was changed to one this string
// does not match.
SetServerSSHVersion("SSH-2.0-RaldaRix Daemon 2026");
SetKeepAlive(true);
SetCertificate(LicenseChecker._SUA);
        }
        public bool GetUtf8Auth()
        {
return utf8Auth;
        }
        public void SetUtf8Auth(bool value)
        {
utf8Auth = value;
        }
        public CertificateModel.AlgorithmList GetAltCertificates()
        {
return altCertificates;
        }
        public string[] GetCompressionAlgorithms()
        {
return compressionAlgorithms;
        }
        /// <summary>
        /// Filters on every read, so the stored list may hold names the filter leaves out.
        /// </summary>
        public string[] GetEncryptionAlgorithms()
        {
return SshAlgorithmLists.FilterCiphers(encryptionAlgorithms);
        }
        public string[] GetKeyExchangeAlgorithms()
        {
return SshAlgorithmLists.FilterKexAlgorithms(kexAlgorithms);
        }
        public string[] GetMacAlgorithms()
        {
return SshAlgorithmLists.FilterMacs(macAlgorithms);
        }
        public string[] GetPubKeyAuthSigAlgorithms()
        {
return SshAlgorithmLists.FilterSignatures(pubKeyAuthSigAlgorithms);
        }
        public string[] GetPublicKeyAlgorithms()
        {
return SshAlgorithmLists.FilterPublicKeys(GetCertificatePublicKeyAlgorithms());
        }
        /// <summary>
        /// Collects, in first-seen order and without repeats, the key algorithms every certificate
        /// slot can serve, then narrows the configured list to them.
        /// </summary>
        public string[] GetCertificatePublicKeyAlgorithms()
        {
CertificateModel.AlgorithmList supported = new CertificateModel.AlgorithmList();
for (int i = 0; i < altCertificates.Count; i++)
{
// Slots whose key type or curve is unknown give null and add nothing.
string[] algorithms = GetKeyAlgorithmsForCertificate((CertificateHandle)altCertificates[i]);
if (algorithms != null)
{
for (int j = 0; j < algorithms.Length; j++)
{
if (!supported.Contains((object)algorithms[j]))
{
supported.Add((object)algorithms[j]);
}
}
}
}
// With no usable certificate the configured list comes back unfiltered. For example, one RSA
// key-only certificate gives rsa-sha2-256, rsa-sha2-512 and ssh-rsa, which then narrow the
// configured list.
if (supported.Count == 0)
{
return publicKeyAlgorithms;
}
try
{
return SshAlgorithmLists.FilterAlgorithms(publicKeyAlgorithms, "public key", StringHelper.ToStringArray(supported));
}
catch (SshException)
{
// A failed filter yields an empty list, which CreateConnection turns into SshException 1005.
return new string[0];
}
        }
        /// <summary>
        /// These string getters join the filtered lists with commas for HandleRequestAsync queries.
        /// </summary>
        public string GetCompressionAlgorithmsString()
        {
return StringHelper.Join(",", GetCompressionAlgorithms());
        }
        public string GetEncryptionAlgorithmsString()
        {
return StringHelper.Join(",", GetEncryptionAlgorithms());
        }
        public string GetKeyExchangeAlgorithmsString()
        {
return StringHelper.Join(",", GetKeyExchangeAlgorithms());
        }
        public string GetMacAlgorithmsString()
        {
return StringHelper.Join(",", GetMacAlgorithms());
        }
        public string GetPublicKeyAlgorithmsString()
        {
return StringHelper.Join(",", GetPublicKeyAlgorithms());
        }
        public string GetPubKeyAuthSigAlgorithmsString()
        {
return StringHelper.Join(",", GetPubKeyAuthSigAlgorithms());
        }
        public bool GetSendExtInfoCReply()
        {
return sendExtInfoCReply;
        }
        public int GetSSHKeepAliveInterval()
        {
return keepAliveInterval;
        }
        public int GetSSHKeepAliveCountMax()
        {
return keepAliveCountMax;
        }
        public int GetMaxPacketSize()
        {
return maxPacketSize;
        }
        public bool GetFireAuthRequestAfterSig()
        {
return fireAuthRequestAfterSig;
        }
        public int GetMaxAuthAttempts()
        {
return maxAuthAttempts;
        }
        public int GetMaxStartupsConnections()
        {
return maxStartupsConnections;
        }
        public bool GetIncreaseBufFast()
        {
return increaseBufFast;
        }
        public bool GetMaskPublicKeys()
        {
return maskPublicKeys;
        }
        public void SetIncreaseBufFast(bool value)
        {
increaseBufFast = value;
        }
        public string GetKeyboardInteractiveMessage()
        {
return keyboardInteractiveMessage;
        }
        public void SetKeyboardInteractiveMessage(string value)
        {
// Null is stored as an empty string.
keyboardInteractiveMessage = value != null ? value : "";
        }
        public CertificateModel.AlgorithmList GetTrustedKeys()
        {
return trustedKeys;
        }
        public int GetGSSAPIMechanisms()
        {
return gssapiMechanisms;
        }
        public void SetGSSAPIMechanisms(int value)
        {
gssapiMechanisms = value;
        }
        public override string GetKerberosSpn()
        {
return kerberosSpn;
        }
        public string GetKerberosRealm()
        {
return kerberosRealm;
        }
        public string GetKerberosUser()
        {
return kerberosUser;
        }
        public string GetKerberosPassword()
        {
return kerberosPassword;
        }
        public override void SetKerberosSpn(string value)
        {
kerberosSpn = value;
        }
        public override int GetLogLevel()
        {
return logLevel;
        }
        public override void SetLogLevel(int value)
        {
logLevel = value;
        }
        public bool GetLogDebug()
        {
return logDebug;
        }
        public void SetKeyRenegotiationThreshold(long value)
        {
keyRenegotiationThreshold = value;
        }
        public long GetKeyRenegotiationThreshold()
        {
return keyRenegotiationThreshold;
        }
        /// <summary>
        /// Stores the interval and restarts the idle watch at once; 0 or less stops it.
        /// </summary>
        public void SetSSHKeepAliveInterval(int value)
        {
keepAliveInterval = value;
RestartIdleWatch(value);
        }
        public int GetUseStrictKeyExchange()
        {
return useStrictKeyExchange;
        }
        public string GetServerSSHVersion()
        {
return serverSshVersion;
        }
        public void SetServerSSHVersion(string value)
        {
// On a mismatch the previous version string stays in place.
if (!SshSessionBase.IsVersionMatch(value, sshVersionPattern))
{
string message = "Unrecognized remote SSH version string format: " + value;
throw new SshException(1002, message);
}
serverSshVersion = value;
        }
        public string GetAuthenticationMethods()
        {
return authenticationMethods;
        }
        public void SetAuthenticationMethods(string value)
        {
authenticationMethods = value;
        }
        public override void SetIdleTimeout(int value)
        {
// Zero passes; only negative values are rejected, with code 202.
if (value < 0)
{
throw new SshException(202, "DefaultTimeout must be a positive value.");
}
base.SetIdleTimeout(value);
        }
        /// <summary>
        /// Each text setter splits a comma-separated list and hands the array to the matching array
        /// setter.
        /// </summary>
        public void SetCompressionAlgorithmsText(string value)
        {
SetCompressionAlgorithms(StringHelper.Split(value, ",", true));
        }
        public void SetEncryptionAlgorithmsText(string value)
        {
SetEncryptionAlgorithms(StringHelper.Split(value, ",", true));
        }
        public void SetKeyExchangeAlgorithmsText(string value)
        {
SetKeyExchangeAlgorithms(StringHelper.Split(value, ",", true));
        }
        public void SetMacAlgorithmsText(string value)
        {
SetMacAlgorithms(StringHelper.Split(value, ",", true));
        }
        public void SetPublicKeyAlgorithmsText(string value)
        {
SetPublicKeyAlgorithms(StringHelper.Split(value, ",", true));
        }
        public void SetPubKeyAuthSigAlgorithmsText(string value)
        {
SetPubKeyAuthSigAlgorithms(StringHelper.Split(value, ",", true));
        }
        public void SetCompressionAlgorithms(string[] value)
        {
// Unlike the other array setters, this one stores the filtered result.
compressionAlgorithms = SshAlgorithmLists.FilterCompressions(value);
        }
        public void SetEncryptionAlgorithms(string[] value)
        {
// The filter's result is dropped; the list is kept as given and filtered again by
// GetEncryptionAlgorithms. The setters below follow the same pattern.
SshAlgorithmLists.FilterCiphers(value);
encryptionAlgorithms = value;
        }
        public void SetKeyExchangeAlgorithms(string[] value)
        {
SshAlgorithmLists.FilterKexAlgorithms(value);
kexAlgorithms = value;
        }
        public void SetMacAlgorithms(string[] value)
        {
SshAlgorithmLists.FilterMacs(value);
macAlgorithms = value;
        }
        public void SetPublicKeyAlgorithms(string[] value)
        {
SshAlgorithmLists.FilterPublicKeys(value);
publicKeyAlgorithms = value;
        }
        public void SetPubKeyAuthSigAlgorithms(string[] value)
        {
SshAlgorithmLists.FilterSignatures(value);
pubKeyAuthSigAlgorithms = value;
        }
        /// <summary>
        /// Returns the live channel dictionary, not a copy.
        /// </summary>
        public System.Collections.IDictionary GetChannelsDictionary()
        {
return channels;
        }
        /// <summary>
        /// Does nothing if the listening state already matches `active`. Starting needs slot 0 to
        /// hold a certificate for which HasPrivateKey is true. The idle watch is restarted after every state
        /// change.
        /// </summary>
        public override async System.Threading.Tasks.Task StartAsync(bool active)
        {
if (active == IsListening())
{
return;
}
if (active)
{
if (altCertificates.Count == 0 || !((CertificateHandle)altCertificates[0]).HasPrivateKey())
{
throw new SshException(ErrorNoServerCertificate, "No server certificate specified or no private key found.");
}
}
await base.StartAsync(active).ConfigureAwait(false);
// With keepAliveInterval at 0 this only cancels a pending round.
RestartIdleWatch(keepAliveInterval);
        }
        public SshChannel2 GetChannel(string channelId)
        {
// Callers of this method get SshException 1021 for an unknown id.
if (!channels.ContainsKey(channelId))
{
throw new SshException(1021, "Invalid channel id.");
}
return (SshChannel2)CollectionHelper.Get<string, SshChannel2>(channels, channelId);
        }
        public async System.Threading.Tasks.Task CloseChannelAsync(string channelId)
        {
SshChannel2 channel = GetChannel(channelId);
// EOF is sent before close.
await channel.SendEofAsync().ConfigureAwait(false);
await channel.SendCloseAsync().ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task<string> OpenForwardedTcpipAsync(string connectionId, string host, int port, string originator, int originatorPort)
        {
SshSession2 session = (SshSession2)(object)GetConnection(connectionId);
if (session == null)
{
throw new SshException(1021, "Invalid connection id.");
}
// The channel is registered under its label only after the open succeeds; that label is what
// callers later pass as channelId.
SshChannel2 channel = await session.RequestServiceAsync("forwarded-tcpip").ConfigureAwait(false);
await session.OpenTcpChannelAsync(channel, host, port, originator, originatorPort).ConfigureAwait(false);
CollectionHelper.Put<string, SshChannel2>(channels, channel.GetLabel(), channel);
return channel.GetLabel();
        }
        public string GetChannelBaseId(string channelId)
        {
// Ids with a dot name a channel, and the part before the first dot is returned; for example "5.2"
// gives "5".
int dot = channelId.IndexOf('.');
// Needs a registered id that contains a dot; otherwise SshException 1021.
if (!channels.ContainsKey(channelId) || dot == -1)
{
throw new SshException(1021, "Invalid channel id.");
}
return StringHelper.SubstringRange(channelId, 0, dot);
        }
        public async System.Threading.Tasks.Task WriteChannelAsync(string channelId, byte[] data)
        {
await GetChannel(channelId).WriteAllAsync(data).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task SendChannelDataRangeAsync(string channelId, byte[] data, int offset, int count)
        {
await GetChannel(channelId).WriteAsync(data, offset, count).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task SendStringDataAsync(string channelId, string text)
        {
// Text is encoded with the server's GetCharset before writing.
await WriteChannelAsync(channelId, StringHelper.GetBytes(text, GetCharset())).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task SetChannelSizeAsync(string channelId, int size)
        {
await GetChannel(channelId).SetPacketSizeAsync(size).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task<byte[]> EncryptDataAsync(byte[] data, string name)
        {
return ChannelRequestCodec.ReadField(data, name);
        }
        public byte[] EncryptData(byte[] data, string name)
        {
return ChannelRequestCodec.ReadField(data, name);
        }
        public async System.Threading.Tasks.Task<string> DecryptDataAsync(byte[] data, string name)
        {
return ChannelRequestCodec.ReadFieldText(data, name);
        }
        public string DecryptData(byte[] data, string name)
        {
return ChannelRequestCodec.ReadFieldText(data, name);
        }
        public async System.Threading.Tasks.Task<byte[]> ComputeSignatureAsync(byte[] data, string name, string value)
        {
return ChannelRequestCodec.WriteField(data, name, value);
        }
        public byte[] ComputeSignature(byte[] data, string name, string value)
        {
return ChannelRequestCodec.WriteField(data, name, value);
        }
        public async System.Threading.Tasks.Task WriteChannelBytesAsync(string channelId, byte[] data)
        {
await GetChannel(channelId).WriteAllAsync(data).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task SendSshRequestAsync(string id, int messageType, byte[] payload)
        {
// The packet starts with messageType cut to a byte; 300 would become 44.
Packet packet = SshSessionBase.ToPacket((byte)messageType);
// An id without a dot is taken as a connection id, and the payload follows the type directly; a
// dotted id is a channel, and its recipient channel number goes before the payload.
if (id.IndexOf('.') == -1)
{
SshSession2 session = (SshSession2)(object)GetConnection(id);
packet.WriteBytes(payload);
// The last argument is true only when GetTimeout() returns 0.
await session.ProcessKeyExchangeAsync(packet, false, GetTimeout() == 0).ConfigureAwait(false);
return;
}
SshChannel2 channel = GetChannel(id);
packet.WriteInt(channel.GetRecipientChannel());
packet.WriteBytes(payload);
await channel.SendMessageWithFlagsAsync(packet, false, GetTimeout() == 0).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task DisconnectConnectionAsync2(string connectionId)
        {
SshSession2 session = (SshSession2)(object)GetConnection(connectionId);
if (session != null)
{
await session.ReadKexInitAsync().ConfigureAwait(false);
}
        }
        public async System.Threading.Tasks.Task<string> CreateChannelAsync(string connectionId, string channelType)
        {
SshSession2 session = (SshSession2)(object)GetConnection(connectionId);
if (session == null)
{
throw new SshException(1021, "Invalid connection id.");
}
// Same order as OpenForwardedTcpipAsync: request the channel, send, then register it under its
// label.
SshChannel2 channel = await session.RequestServiceAsync(channelType).ConfigureAwait(false);
await session.SendChannelMessageAsync(channel, null).ConfigureAwait(false);
CollectionHelper.Put<string, SshChannel2>(channels, channel.GetLabel(), channel);
return channel.GetLabel();
        }
        protected internal override SshConnectionBase CreateConnection(System.Net.Sockets.Socket socket, string connectionId)
        {
// Setting values are copied into the session here, so later changes to them reach only sessions
// created afterwards.
SshSession2 session = new SshSession2(this, socket, connectionId);

session.SetSupportedKeys(altCertificates);
session.ApplyKexList(GetCompressionAlgorithms());
session.ApplyCipherList(GetEncryptionAlgorithms());
session.ApplyMacList(GetKeyExchangeAlgorithms());
session.ApplyHostKeyList(GetMacAlgorithms());

// The key list is computed after the certificates are given to the session; an empty result stops
// the connection with SshException 1005.
string[] keyAlgorithms = GetPublicKeyAlgorithms();

if (keyAlgorithms.Length == 0)
{
throw new SshException(1005, "The specified certificate does not support any configured SSHPublicKeyAlgorithms.");
}

session.ApplyCompressionList(keyAlgorithms);
session.SetServerKeyList(GetPubKeyAuthSigAlgorithmsString());
session.SetCompressionEnabled(GetSendExtInfoCReply());
session.SetRemoteVersion(serverSshVersion);
session.SetSessionNumber(GetGSSAPIMechanisms());
session.SetServerIdentification(GetKerberosSpn());
session.SetIsStrictMode(GetLogDebug());
session.SetProtocolMinor(GetLogLevel());
session.SetHostKeyAlgorithms(GetAuthenticationMethods());
session.SetSequenceNumber(GetKeyRenegotiationThreshold());
session.SetMaxAuthAttempts(maxAuthAttempts);
session.SetMaxReceiveBuffer(GetMaxPacketSize());
session.SetKeepAliveInterval(GetSSHKeepAliveInterval());
session.SetKeepAliveCountMax(GetSSHKeepAliveCountMax());
session.SetIsKeyboardAuth(GetFireAuthRequestAfterSig());
session.SetProtocolMajor(useStrictKeyExchange);
session.SetChannelFlag(increaseBufFast);
session.SetStrictKex(maskPublicKeys);

// When GetKeyboardInteractiveMessage() is not empty, its value joined with "_" and the connection id goes to SetConnectionName. For
// example, "x" and "7" give "x_7".
if (GetServerName().Length > 0)
{
session.SetConnectionName(GetServerName() + "_" + connectionId);
}

return session;
        }
        internal override async System.Threading.Tasks.Task ProcessAsync(int timeout)
        {
await base.ProcessAsync(timeout).ConfigureAwait(false);
// Without a server-wide keep-alive interval no per-session reads are done.
if (keepAliveInterval <= 0)
{
return;
}
System.Collections.Concurrent.ConcurrentDictionary<object, object> current = connections;
System.Collections.IEnumerator keys = CollectionHelper.Keys(current);
while (keys.MoveNext())
{
object key = keys.Current;
SshSession2 session = (SshSession2)CollectionHelper.Get<object, object>(current, key);
if (session != null && session.GetKeepAliveInterval() > 0)
{
// Sessions are read one after another, each awaited before the next.
await session.ReadAsync(timeout).ConfigureAwait(false);
}
}
        }
        /// <summary>
        /// Counts sessions whose GetIsTracing is false; null entries are skipped.
        /// </summary>
        public int CountActiveConnections()
        {
int count = 0;
System.Collections.Concurrent.ConcurrentDictionary<object, object> current = connections;
System.Collections.IEnumerator keys = CollectionHelper.Keys(current);
while (keys.MoveNext())
{
object key = keys.Current;
SshSession2 session = (SshSession2)CollectionHelper.Get<object, object>(current, key);
if (session != null && !session.GetIsTracing())
{
count++;
}
}
return count;
        }
        public async System.Threading.Tasks.Task LogInfoAsync(string connectionId, string message)
        {
await WriteLogAsync(connectionId, 1, message, LogCategoryInfo).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task LogDebugAsync(string connectionId, string message, string logType)
        {
await WriteLogAsync(connectionId, 3, message, logType).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task LogWarningAsync(string connectionId, string message, string logType)
        {
await WriteLogAsync(connectionId, 2, message, logType).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task WriteLogAsync(string connectionId, int level, string message, string logType)
        {
// For example, with logLevel 2, info (1) and warning (2) pass and debug (3) is dropped.
if (level > logLevel)
{
return;
}
await OnLogAsync(connectionId, level, message, logType).ConfigureAwait(false);
        }
        protected internal override async System.Threading.Tasks.Task ConnectAsync(object connection)
        {
await ((SshSession2)connection).NegotiateAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Maps a certificate to the SSH key algorithm names it can serve, judged by the returned
        /// names: code 1 for RSA, 2 for DSS, 3 for ECDSA and 4 for EdDSA. When IsKeyOnly is true the
        /// x509v3 names are left out. An unknown type or curve gives null, which callers skip.
        /// </summary>
        private string[] GetKeyAlgorithmsForCertificate(CertificateHandle certificate)
        {
if (certificate == null)
{
return null;
}
if (certificate.GetKeyType() == 1)
{
if (certificate.IsKeyOnly())
{
return new string[]{ "rsa-sha2-256", "rsa-sha2-512", "ssh-rsa" };
}
return new string[]{ "rsa-sha2-256", "rsa-sha2-512", "ssh-rsa", "x509v3-sign-rsa" };
}
if (certificate.GetKeyType() == 3)
{
// The key's CurveId picks the ECDSA name: 0 gives nistp256, 1 gives nistp384 and 2 gives nistp521.
EcCurveKey key = (EcCurveKey)SshSessionBase.ExportKey(certificate, true);
// A curve outside 0 to 2 falls through to the final null.
if (key.CurveId == 0)
{
return new string[]{ "ecdsa-sha2-nistp256" };
}
if (key.CurveId == 1)
{
return new string[]{ "ecdsa-sha2-nistp384" };
}
if (key.CurveId == 2)
{
return new string[]{ "ecdsa-sha2-nistp521" };
}
}
else if (certificate.GetKeyType() == 4)
{
// With LicenseChecker._Kqf true, an EdDSA certificate throws SshException 271 instead of returning
// names.
if (LicenseChecker._Kqf)
{
throw new SshException(271, "EdDSA is not supported in FIPS compliance mode.");
}
EcCurveKey key = (EcCurveKey)SshSessionBase.ExportKey(certificate, true);
if (key.CurveId == 3)
{
return new string[]{ "ssh-ed25519" };
}
if (key.CurveId == 4)
{
return new string[]{ "ssh-ed448" };
}
}
else if (certificate.GetKeyType() == 2)
{
if (certificate.IsKeyOnly())
{
return new string[]{ "ssh-dss" };
}
return new string[]{ "ssh-dss", "x509v3-sign-dss" };
}
return null;
        }
        protected internal override async System.Threading.Tasks.Task CheckConnectionAsync(string host, int port, bool[] accept)
        {
// With the default limit 50, once 50 sessions count as active, the new connection is marked
// rejected.
if (CountActiveConnections() >= GetMaxStartupsConnections())
{
await LogInfoAsync("-1", "MaxStartups throttling, drop connection from [" + host + "]:" + port.ToString() + " past MaxStartups").ConfigureAwait(false);
// The log uses connection id "-1" because the connection has no id yet; the component is still
// called afterwards with the same accept array.
accept[0] = false;
}
if (component != null)
{
await component.FireConnectionRequest(host, port, accept, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnChannelEofAsync(string connectionId, string channelId)
        {
// Closing happens before the EOF event fires.
if (shutdownChannelOnEof)
{
await CloseChannelAsync(channelId).ConfigureAwait(false);
}
if (component != null)
{
await component.FireSSHChannelEOF(connectionId, channelId, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnUserAuthRequestAsync(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string keyAlgorithm)
        {
if (component != null)
{
// accept, partialSuccess and availableMethods are arrays the handler can write into; without a
// component they stay as passed.
await component.FireSSHUserAuthRequest(connectionId, user, service, authMethod, authParam, accept, partialSuccess, availableMethods, keyAlgorithm, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnChannelOpenRequestAsync(string connectionId, string channelId, string service, byte[] parameters, bool[] accept)
        {
if (component != null)
{
await component.FireSSHChannelOpenRequest(connectionId, channelId, service, parameters, accept, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnChannelDataInAsync(string connectionId, string channelId, byte[] data)
        {
if (component != null)
{
await component.FireSSHChannelDataIn(connectionId, channelId, data, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnChannelRequestAsync(string connectionId, string channelId, string requestType, byte[] packet, bool[] success)
        {
if (component != null)
{
await component.FireSSHChannelRequest(connectionId, channelId, requestType, packet, success, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnChannelRequestedAsync(string connectionId, string channelId, string requestType, byte[] packet)
        {
if (component != null)
{
await component.FireSSHChannelRequested(connectionId, channelId, requestType, packet, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnServiceRequestAsync(string connectionId, string service, bool[] accept)
        {
if (component != null)
{
await component.FireSSHServiceRequest(connectionId, service, accept, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnChannelReadyToSendAsync(string connectionId, string channelId)
        {
if (component != null)
{
await component.FireSSHChannelReadyToSend(connectionId, channelId, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnStatusAsync(string connectionId, string message)
        {
if (component != null)
{
await component.FireSSHStatus(connectionId, message, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnLogAsync(string connectionId, int level, string message, string logType)
        {
if (component != null)
{
await component.FireLog(connectionId, level, message, logType, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnChannelClosedAsync(string connectionId, SshChannel2 channel)
        {
// The label is removed before the event fires, so GetChannel no longer finds the channel inside
// the handler.
CollectionHelper.Remove<string, SshChannel2>(channels, channel.GetLabel());
if (component != null)
{
await component.FireSSHChannelClosed(connectionId, channel.GetLabel(), GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnChannelOpenedAsync(string connectionId, SshChannel2 channel)
        {
// Registered before the event so the handler can use the channel id at once.
CollectionHelper.Put<string, SshChannel2>(channels, channel.GetLabel(), channel);
if (component != null)
{
await component.FireSSHChannelOpened(connectionId, channel.GetLabel(), GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnConnectedAsync(string connectionId, int statusCode, string description, int[] certStoreType, string[] certStore, string[] certPassword, string[] certSubject)
        {
if (component != null)
{
await component.FireConnected(connectionId, statusCode, description, certStoreType, certStore, certPassword, certSubject, GetCancellationToken()).ConfigureAwait(false);
}
        }
        protected internal override async System.Threading.Tasks.Task SendAsyncLine(string connectionId, int statusCode, string description)
        {
// One-element arrays let the Connected handler send back a certificate; the defaults are store
// type 2, empty store and password, and subject "*".
int[] certStoreType = new int[]{ 2 };
string[] certStore = new string[]{ "" };
string[] certPassword = new string[]{ "" };
string[] certSubject = new string[]{ "*" };
await OnConnectedAsync(connectionId, statusCode, description, certStoreType, certStore, certPassword, certSubject).ConfigureAwait(false);
// Only a handler that fills a store swaps the session's certificate, and the session's key
// algorithm list is then replaced with that certificate's names.
if (!StringHelper.IsEmpty(certStore[0]))
{
CertificateHandle certificate = new CertificateHandle(certStoreType[0], certStore[0], certPassword[0], certSubject[0]);
SshSession2 session = (SshSession2)(object)GetConnection(connectionId);
session.SetHostCertificate(certificate);
session.ApplyCompressionList(GetKeyAlgorithmsForCertificate(certificate));
}
        }
        protected internal override async System.Threading.Tasks.Task ExecuteCommandAsync(string connectionId, int statusCode, string description)
        {
// Every channel held in the session's properties is dropped from the server dictionary before the
// Disconnected event fires.
System.Collections.IEnumerator entries = CollectionHelper.Enumerate(((SshSession2)(object)GetConnection(connectionId)).GetProperties().Values);
while (entries.MoveNext())
{
SshChannel2 channel = (SshChannel2)entries.Current;
if (channel != null)
{
CollectionHelper.Remove<string, SshChannel2>(channels, channel.GetLabel());
}
}
if (component != null)
{
await component.FireDisconnected(connectionId, statusCode, description, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnTunnelRequestedAsync(string connectionId, int direction, string address, int[] port, bool[] accept)
        {
if (component != null)
{
await component.FireSSHTunnelRequested(connectionId, direction, address, port, accept, GetCancellationToken()).ConfigureAwait(false);
}
        }
        public virtual async System.Threading.Tasks.Task OnTunnelClosedAsync(string connectionId, string address, int port)
        {
if (component != null)
{
await component.FireSSHTunnelClosed(connectionId, address, port, GetCancellationToken()).ConfigureAwait(false);
}
        }
    }
}
