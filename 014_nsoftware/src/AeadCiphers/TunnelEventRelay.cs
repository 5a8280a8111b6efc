/*
 * Passes each SSH session callback on to the owning SshTunnelClient and holds no state but the
 * owner. Channel events pass the channel id, which the owner maps to a client connection. Session
 * errors use "-1" as the connection id, and a disconnect from the server makes the owner close
 * every client.
 */
using AeadCiphers ;
using ScpIO ;
using System.Net.Sockets ;
namespace AeadCiphers {
#pragma warning disable 1573, 1591
internal class TunnelEventRelay : SshClientSession {
private SshTunnelClient owner ;
/// <summary>
/// The base gets null as its first argument; all callbacks go to the owner field instead.
/// </summary>
internal TunnelEventRelay ( SshTunnelClient e , object o ) : base ( null , o ) {
owner = e;
}
protected internal override void NotifyServiceRequest ( string e ) {
owner . HandleSshStatus ( e );
}
public override void OnLog ( int e , string o , string @as ) {
owner . HandleLog ( e , o , @as );
}
public override void OnError ( int e , string o ) {
owner . HandleError ( "-1" , e , o );
}
public override void OnDisconnectReceived ( int e , string o ) {
owner . HandleServerClosed ( e , o );
}
protected internal override void OnServerAuthentication ( byte [] e , string o , string @as , string by , string ce , string @do , bool [] @if ) {
owner . HandleServerAuthentication ( e , o , @as , by , ce , @do , @if );
}
protected internal override void OnKeyboardInteractive ( string e , string o , string @as , string [] by , bool ce ) {
owner . HandleKeyboardInteractive ( e , o , @as , by , ce );
}
/// <summary>
/// Channel data arrives here and is written to the mapped client connection.
/// </summary>
protected internal override void NotifyChannelRequest ( SshChannel e , DataEventArgs o ) {
owner . SendChannelData ( e . GetId ( ) , o . GetData ( ) );
}
protected internal override void NotifyChannelClosed ( SshChannel e ) {
owner . CloseChannel ( e . GetId ( ) );
}
/// <summary>
/// On EOF, the owner closes the channel when the shutdown-on-EOF option is set.
/// </summary>
protected internal override void OnChannelEof ( SshChannel e ) {
owner . NotifyChannelReady ( e . GetId ( ) );
}
protected internal override void OnCustomAuth ( string [] e ) {
owner . HandleCustomAuth ( e );
}
protected internal override void ConnectToHost ( string e , int o , int @as , int by , int ce , int @do , int @if , int @in , bool [] @is ) {
owner . HandleReconnectAttempt ( e , o , @as , by , ce , @do , @if , @in , @is );
}
}}
