/*
 * Forwards each accepted local connection over its own channel on one SSH session. HandleConnected
 * creates the channel and records it in connectionToChannel and channelToConnection. HandleDataIn
 * sends connection bytes into the channel, and SendChannelData, called through TunnelEventRelay,
 * sends channel bytes back. The target is host and port, or the socket path, or, when neither is
 * set, the destination a SOCKS5 handshake on the connection asks for. When either side closes, its
 * map entry is removed, the other side is closed, and DoEvents is pumped until the other entry is
 * gone.
 */
using System ;
using AeadCiphers ;
using ScpIO ;
using System.Runtime.ConstrainedExecution ;
using System.Collections ;
namespace AeadCiphers { 
#pragma warning disable 1573, 1591
internal class SshTunnelClient : IConnectionHost {
/// <summary>
/// Error codes passed to OnError for failures in closing a channel, sending channel data and
/// forwarding a connection.
/// </summary>
public const int ChannelCloseError = 1200;
public const int ChannelDataError = 1202;
public const int ForwardError = 1201;
private int port ;
/// <summary>
/// Events reach a component only when the first argument implements ITunnelComponent2; every
/// handler checks component for null and otherwise fires nothing.
/// </summary>
public SshTunnelClient ( object e , object o ) : base (e, o ) {
if (e is ITunnelComponent2 )
{
component = (ITunnelComponent2 )e ;
}
Initialize ();
}
/// <summary>
/// Restart calls this too, so the maps, flags and session are all replaced, dropping any existing
/// channel mappings.
/// </summary>
private void Initialize () {
host = "" ;
port = 0 ;
socketPath = "" ;
connectionToChannel = new Hashtable (  ) ;
channelToConnection = new Hashtable (  ) ;
pendingHandshakes = new Hashtable (  ) ;
shutdownOnEof = false ;
closing = false ;
session = new TunnelEventRelay ( this , Context );
session . SetAutoReconnect ( 1 );
SetEol ( EmptyBytes . Value );
}
internal override void OnIdle ( int e ) {
base . OnIdle( e);
if (session != null )
{
try
{
// Only EngineException is swallowed, so a failed keep-alive tick does not stop idle processing;
// other exceptions still propagate.
session . OnKeepAliveTick ( e );
}
catch ( EngineException ) {
}
}
}
public override void CloseConnection () {
// Waits while HandleDisconnected is still pumping events for a channel close, so the session is
// not closed under it.
while (closing )
{
DoEvents ();
}
base . CloseConnection( );
session . Close ( false , false );
}
private TunnelEventRelay session ;
public void SetRemoteHost ( string e ) {
session . SetRemoteVersion2 ( e );
}
public string GetRemoteHost () {
return session . GetLocalHostName ( );
}
public void SetRemotePort ( int e ) {
session . SetMaxChannelCountInternal ( e );
}
public int GetRemotePort () {
return session . GetChannelWindowDefault ( );
}
private string host = "";
public void SetHost ( string e ) {
host = e;
}
public string GetHost () {
return host ;
}
public void SetPort ( int e ) {
port = e;
}
public int GetPort () {
return port ;
}
public void SetCertificate ( NativeCertificate e ) {
session . SetHostKey2 ( e );
}
public NativeCertificate GetCertificate () {
return session . GetHostKey2 ( );
}
public void SetKeyType ( int e ) {
session . SetAuthMode ( e );
}
public int GetKeyType () {
return session . GetAuthMode ( );
}
public void SetPrivateKey ( NativeCertificate e ) {
session . SetHostKey ( e );
}
public NativeCertificate GetPrivateKey () {
return session . GetHostKey ( );
}
public void SetUserName ( string e ) {
session . SetCompressionAlgorithms ( e );
}
public string GetUserName () {
return session . GetCompressionAlgorithms ( );
}
public void SetPassword ( string e ) {
session . SetCipherAlgorithms ( e );
}
public string GetPassword () {
return session . GetCipherAlgorithms ( );
}
public void SetPrivateKeyPath ( string e ) {
session . SetKexAlgorithms ( e );
}
public string GetPrivateKeyPath () {
return session . GetKexAlgorithms ( );
}
public void SetPassphrase ( string e ) {
session . SetMacAlgorithms ( e );
}
public string GetPassphrase () {
return session . GetMacAlgorithms ( );
}
public void SetHostKey ( string e ) {
session . SetPublicKeyAlgorithms ( e );
}
public string GetHostKey () {
return session . GetPublicKeyAlgorithms ( );
}
public void SetProxyHost ( string e ) {
session . SetUsername ( e );
}
public string GetProxyHost () {
return session . GetUsername ( );
}
public void SetProxyUser ( string e ) {
session . SetPassword ( e );
}
public string GetProxyUser () {
return session . GetPassword ( );
}
private string socketPath = "";
/// <summary>
/// True only when host, port and socket path are all unset; this selects SOCKS mode in
/// HandleConnected and HandleDataIn.
/// </summary>
public bool IsUnconfigured () {
return host . Length == 0 && port == 0 && socketPath . Length == 0;
}
public bool UsesSocketPath () {
return socketPath . Length > 0;
}
public override NativeFirewall GetOptions () {
return session . GetOptions( );
}
public override void SetOptions ( NativeFirewall e ) {
session . SetOptions ( e );
}
public override void SetConnectionState ( bool e ) {
// Returns early when the state already matches, so the session is not connected or dropped a
// second time.
if (GetConnectionState ( ) == e )
{
return;
}
if (e )
{
if (! session . IsConnected ( ) )
{
session . ConnectTo ( GetRemoteHost ( ) , GetRemotePort ( ) );
}
}
else
{
session . SetConnected ( false );
}
base . SetConnectionState( e);
}
public override void Process () {
session . Process ( );
}
/// <summary>
/// Re-applies the values read by GetRemoteHost and GetRemotePort through the same session calls
/// their setters use, then starts the session.
/// </summary>
public override void Apply () {
session . SetRemoteVersion2 ( GetRemoteHost ( ) );
session . SetMaxChannelCountInternal ( GetRemotePort ( ) );
session . StartSession ( );
}
public override bool IsConnected () {
return session . IsConnected( );
}
public override void Restart () {
base . Restart( );
Initialize ( );
}
protected internal override string GetOption ( ConfigArgs e ) {
// Keys in this list are handled entirely by the session, for both reads and writes.
if (e . IsKey ( "AuthModeList" ) || e . IsKey ( "DisableKeyboardInteractive" ) || e . IsKey ( "AcceptAnyServerCert" ) || e . IsKey ( "SSHAcceptAnyServerHostKey" ) || e . IsKey ( "SSHAcceptServerHostKeyFingerPrint" ) || e . IsKey ( "KerberosRealm" ) || e . IsKey ( "KerberosDelegation" ) || e . IsKey ( "KerberosSPN" ) || e . IsKey ( "KeyRenegotiationThreshold" ) || e . IsKey ( "SSHKeyExchangeAlgorithms" ) || e . IsKey ( "LogSSHPackets" ) || e . IsKey ( "ClientSSHVersionString" ) || e . IsKey ( "SignedSSHCert" ) || e . IsKey ( "SSHAcceptServerCAKey" ) || e . IsKey ( "SSHMacAlgorithms" ) || e . IsKey ( "SSHKeepAliveCountMax" ) || e . IsKey ( "SSHKeepAliveInterval" ) || e . IsKey ( "SSHKeyRenegotiate" ) || e . IsKey ( "MaxPacketSize" ) || e . IsKey ( "MaxWindowSize" ) || e . IsKey ( "PreferredDHGroupBits" ) || e . IsKey ( "LogDebug" ) || e . IsKey ( "ConnectionTimeout" ) || e . IsKey ( "SSHPubKeyAuthSigAlgorithms" ) || e . IsKey ( "SSHPublicKeyAlgorithms" ) || e . IsKey ( "AutoReconnect" ) || e . IsKey ( "MaxRetryCount" ) || e . IsKey ( "Interrupt" ) || e . IsKey ( "RetryInterval" ) )
{
return session . GetOrSetConfig ( e );
}
else if (e . IsKey ( "ShutdownChannelOutputOnEOF" ) || e . IsKey ( "ShutdownChannelOnEOF" ) )
{
// Both keys share the one shutdownOnEof flag; a read returns bool.ToString, "True" or "False".
if (e . IsGet ( ) )
{
return shutdownOnEof. ToString() ?? "";
}
else
shutdownOnEof = e . GetBoolValue ( );
}
else if (e . IsKey ( "SSHForwardSocketPath" ) )
{
if (e . IsGet ( ) )
{
return socketPath ;
}
else
socketPath = e . GetValue ( );
}
else if (e . IsKey ( "LogLevel" ) )
{
// LogLevel is set on the session and also handled by the base, whose result is returned.
session . GetOrSetConfig ( e );
return base . GetOption ( e );
}
else
{
return base . GetOption ( e );
}
// Reached only after setting a key that is stored locally.
return "" ;
}
public byte [] EncryptBytes ( byte [] e , string o ) {
return session . EncryptBytes ( e , o );
}
public string DigestToString ( byte [] e , string o ) {
return session . DecryptToString ( e , o );
}
public byte [] SignBytes ( byte [] e , string o , string @as ) {
return session . HashBytes ( e , o , @as );
}
public string EncodeToBase64 ( byte [] e ) {
return session . ToHexString ( e );
}
public byte [] DecodeFromBase64 ( string e ) {
return session . FromHexString ( e );
}
private Hashtable connectionToChannel = new Hashtable ( ) ;
private Hashtable channelToConnection = new Hashtable ( ) ;
private Hashtable pendingHandshakes = new Hashtable ( ) ;
protected internal override void HandleConnected ( string e , int o , string @as ) {
if (component != null )
{
component . FireConnected ( e , o , @as );
}
// Channel setup happens only when o is 0; any other value just fires the event.
if (o == 0 )
{
ConnectionBase by = GetConnection ( e );
try
{
if (! session . IsConnected ( ) )
{
session . SetConnected ( true );
}
}
catch ( EngineException ce ) {
// If the session cannot connect, the new connection is closed and no channel is created.
HandleError ( "" , ce . GetCode ( ) , "Error connecting to SSH server: " + EngineException . Describe ( ce ) );
session . SetConnected ( false );
by . Close ( false , false );
return;
}
try
{
if (! session . IsConnected ( ) )
{
session . SetConnected ( true );
}
SshChannel @do = UsesSocketPath ( ) ? session . CreateDirectStreamChannel ( ) : session . CreateDirectTcpChannel ( );
// Both mappings exist before the channel is opened, so channel data or a close arriving during the
// open can find the connection.
ThreadWaiter . Put ( connectionToChannel , e , @do . GetId ( ) );
ThreadWaiter . Put ( channelToConnection , @do . GetId ( ) , e );
if (IsUnconfigured ( ) )
{
// In SOCKS mode the channel is created now but opened only after HandleDataIn has parsed the
// destination.
ThreadWaiter . Put ( pendingHandshakes , e , new SocksHandshake ( by , @do ) );
}
else if (UsesSocketPath ( ) )
{
session . OpenStreamLocalChannel ( @do , socketPath , "" , 0 );
}
else
{
session . OpenTcpChannel ( @do , host , port , by . GetRemoteAddress ( ) , by . GetRemotePort ( ) );
}
}
catch ( System . Exception @if ) {
OnError ( ForwardError , "Error forwarding connection: " + EngineException . Describe ( @if ) );
by . Close ( false , false );
}
}
}
protected internal override void HandleConnectionRequest ( string e , int o , bool [] @as ) {
if (component != null )
{
component . FireConnectionRequest ( e , o , @as );
}
}
protected internal override void HandleDataIn ( string e , byte [] o , bool @as ) {
if (IsUnconfigured ( ) )
{
SocksHandshake by = ( SocksHandshake )( ThreadWaiter . Get ( pendingHandshakes , e ) );
// Until the handshake reaches state 0, each data block goes to it alone and is neither fired as an
// event nor forwarded.
if (by != null && by . GetState ( ) != 0 )
{
by . ProcessInput ( o );
// The channel opens once both a host and a non-zero port have been parsed.
if (by . GetDestinationHost ( ) . Length > 0 && by . GetDestinationPort ( ) > 0 )
{
try
{
session . OpenTcpChannel ( by . GetChannel ( ) , by . GetDestinationHost ( ) , by . GetDestinationPort ( ) , by . GetOriginHost ( ) , by . GetOriginPort ( ) );
}
catch ( System . Exception ce ) {
OnError ( ForwardError , "Error forwarding connection: " + EngineException . Describe ( ce ) );
by . GetConnection ( ).Close ( false , false );
}
}
return;
}
}
if (component != null )
{
component . FireDataIn ( e , o , @as );
}
if (connectionToChannel. ContainsKey((object) e) )
{
string @do = ( string )( ThreadWaiter . Get ( connectionToChannel , e ) );
// Data for a missing or closed channel, or one that has already sent EOF, is dropped without an
// error.
if (session . GetChannel ( @do ) != null && ! session . GetChannel ( @do ) . IsClosed ( ) && ! session . GetChannel ( @do ) . IsEofSent ( ) )
{
try
{
session . SendChannelDataWindowed ( @do , o );
// The third argument asks for the EOL bytes to follow the data.
if (@as )
{
session . SendChannelDataWindowed ( @do , GetEol ( ) );
}
}
catch ( System . Exception @is ) {
EngineException @if = new EngineException( @is );
HandleError ( @do , @if. GetCode(), "Error forwarding plaintext connection data: " + @if. GetMessageText () );
}
}
}
}
protected internal override void HandleDisconnected ( string e , int o , string @as ) {
if (connectionToChannel. ContainsKey((object) e) )
{
string by = ( string )( ThreadWaiter . Get ( connectionToChannel , e ) );
// Removing this entry before closing the channel makes CloseChannel's wait on connectionToChannel
// end at once, so the two waits cannot block each other.
connectionToChannel . Remove ( e );
try
{
session . CloseChannel ( by );
closing = true;
// Pumps events until CloseChannel, reached through TunnelEventRelay, removes the reverse entry;
// meanwhile closing keeps CloseConnection waiting.
while ( channelToConnection. ContainsKey((object) by) )
{
DoEvents ();
}
}
catch ( System . Exception ce ) {
OnError ( ChannelCloseError , "Error closing channel: " + EngineException . Describe ( ce ) );
}
closing = false;
}
if (pendingHandshakes. ContainsKey((object) e) )
{
pendingHandshakes . Remove ( e );
}
if (component != null )
{
component . FireDisconnected ( e , o , @as );
}
}
protected internal override void HandleError ( string e , int o , string @as ) {
if (component != null )
{
component . FireError ( e , o , @as );
}
}
private bool closing = false;
public void HandleSshStatus ( string e ) {
if (component != null )
{
component . FireSSHStatus ( e );
}
}
public override void HandleLog ( int e , string o , string @as ) {
if (component != null )
{
component . FireLog ( e , o , @as );
}
}
public void HandleServerClosed ( int e , string o ) {
// Reports the session's own disconnect with id "-1", the id the relay also uses for session-level
// errors, then closes each client.
HandleDisconnected ( "-1" , e , o );
HandleLog ( 1 , "Connection to SSH server closed. All clients will be disconnected." , "Info" );
global::System.Collections.IEnumerator iter = ThreadWaiter . GetKeys ( channelToConnection );
while ( iter . MoveNext ( ) )
{
string key = ( string )iter . Current ;
string value = ( string )( ThreadWaiter . Get ( channelToConnection , key ) );
// Each entry is removed before its connection closes, so HandleDisconnected finds no reverse entry
// to wait on; the loop then waits for connectionToChannel to drop the id.
channelToConnection . Remove ( key );
GetConnection ( value ).Close ( false , true );
while ( connectionToChannel. ContainsKey((object) value) )
{
DoEvents ();
}
}
}
private bool shutdownOnEof ;
private ITunnelComponent2 component ;
public virtual void HandleServerAuthentication ( byte [] e , string o , string @as , string by , string ce , string @do , bool [] @if ) {
if (component != null )
{
component . FireSSHServerAuthentication ( e , o , @as , by , ce , @do , @if );
}
}
public void HandleKeyboardInteractive ( string e , string o , string @as , string [] by , bool ce ) {
if (component != null )
{
component . FireSSHKeyboardInteractive ( e , o , @as , by , ce );
}
}
public void HandleCustomAuth ( string [] e ) {
if (component != null )
{
component . FireSSHCustomAuth ( e );
}
}
public void SendChannelData ( string e , byte [] o ) {
// The component sees channel data through the same DataIn event as client data, keyed by the
// connection id.
if (channelToConnection. ContainsKey((object) e) )
{
global::System. String t = ( string )( ThreadWaiter . Get ( channelToConnection , e ) );
if (component != null )
{
component . FireDataIn ( t , o , false );
}
ConnectionBase by = GetConnection ( t );
try
{
by . Send ( o , 1 );
}
catch ( System . Exception ce ) {
// A failed send closes the client connection.
OnError ( ChannelDataError , "Error forwarding SSH channel data: " + EngineException . Describe ( ce ) );
by . Close ( false , false );
}
}
}
public void CloseChannel ( string e ) {
if (channelToConnection. ContainsKey((object) e) )
{
global::System. String o = ( string )( ThreadWaiter . Get ( channelToConnection , e ) );
// The reverse entry is removed first, so HandleDisconnected, if reached for this connection, finds
// nothing to wait on.
channelToConnection . Remove ( e );
GetConnection ( o ).Close ( false , true );
while ( connectionToChannel. ContainsKey((object) o) )
{
DoEvents ();
}
}
}
/// <summary>
/// Called when the channel reports EOF; with the shutdown-on-EOF option set the channel is closed,
/// otherwise nothing happens.
/// </summary>
public void NotifyChannelReady ( string e ) {
if (channelToConnection. ContainsKey((object) e) )
{
if (shutdownOnEof )
{
session . CloseChannelInternal ( session . GetChannel ( e ) );
}
}
}
public void HandleReconnectAttempt ( string e , int o , int @as , int by , int ce , int @do , int @if , int @in , bool [] @is ) {
if (component != null )
{
component . FireReconnectAttempt ( e , o , @as , by , ce , @do , @if , @in , @is );
}
}
}}
