/*
 * Answers the SOCKS5 negotiation of one accepted connection and records where that connection asks
 * to go. ProcessInput handles the greeting in state 1, choosing method 0 when the client offers it
 * and 255 otherwise. It handles the request in state 2 and ends in state 0. The owner reads the
 * destination host and port once both are set.
 */
using AeadCiphers ;
using ScpIO ;

namespace AeadCiphers {
#pragma warning disable 1573, 1591
internal class SocksHandshake {
public const int StateDone = 0;
public const int StateGreeting = 1;
public const int StateRequest = 2;
private int state ;
private string destinationHost = "";
private int destinationPort ;
private string originHost = "";
private int originPort ;
private SshChannel channel ;
private ConnectionBase connection ;
public SocksHandshake ( ConnectionBase e , SshChannel o ) {
connection = e;
channel = o;
originHost = e . GetRemoteAddress ( );
originPort = e . GetRemotePort ( );
state = 1;
}
public int GetState () {
return state ;
}
public string GetDestinationHost () {
return destinationHost ;
}
public int GetDestinationPort () {
return destinationPort ;
}
public string GetOriginHost () {
return originHost ;
}
public int GetOriginPort () {
return originPort ;
}
public SshChannel GetChannel () {
return channel ;
}
public ConnectionBase GetConnection () {
return connection ;
}
public void ProcessInput ( byte [] e ) {
DataEventArgs o = new DataEventArgs( e);
if (state == 1 )
{
o . ReadByte ( );
int @as = o . ReadByte ( );
byte [] by = o . ReadBytes ( @as );
int ce = 255;
int @do;
for ( @do = 0; @do < by . Length; @do ++ )
{
if (by [ @do ] == 0 )
{
ce = 0;
break;
}
}
byte [] @if = new byte [ 2 ];
@if[0] = 5;
@if[1] = ( byte )ce;
connection . Write ( @if );
state = 2;
}
else if (state == 2 )
{
byte evt = o . ReadByte ( );
int @in = o . ReadByte ( );
int @is = o . ReadByte ( );
int on = 0;
// Only version 5, command 1 and a zero reserved byte are accepted; otherwise reply code 7 is sent.
// Address types other than 1, 3 and 4 get code 8, and any non-zero code closes the connection
// after the reply.
if (evt == 5 && @in == 1 && @is == 0 )
{
int sc = o . ReadByte ( );
if (sc == 1 )
{
int si = o . ReadInt32 ( );
destinationHost = ( ( si >> 24 & 255) ) + "." + ( ( si >> 16 & 255) ) + "." + ( ( si >> 8 & 255) ) + "." + ( ( si & 255) );
}
else if (sc == 3 )
{
destinationHost = BufferHelper . ToAsciiString ( o . ReadBytes ( o . ReadByte ( ) ) );
}
else if (sc == 4 )
{
byte [] @and = o . ReadBytes ( 16 );
int ctl;
for ( ctl = 0; ctl < 16; ctl ++ )
{
destinationHost += BufferHelper . ToHex ( @and [ ctl ] );
// A colon follows every second byte except the last, which gives eight groups.
if (ctl % 2 == 1 && ctl < 15 )
{
destinationHost += ":";
}
}
}
else
{
on = 8;
}
destinationPort = o . ReadUInt16 ( );
}
else
{
on = 7;
}
DataEventArgs @or = new DataEventArgs ( );
@or . WriteByte ( 5 );
@or . WriteByte ( on );
@or . WriteByte ( 0 );
@or . WriteByte ( 1 );
@or . WriteInt32 ( 0 );
@or . WriteUInt16 ( 0 );
connection . Write ( @or . ToArray ( ) );
if (on != 0 )
{
connection . SetConnected ( false );
}
state = 0;
}
}
}}
