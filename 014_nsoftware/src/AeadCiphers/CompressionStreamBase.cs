/*
 * Holds the state shared by a compressing stream. SetInput supplies a byte range that
 * ReadInputByte consumes, output bits collect in bitBuffer, and ReadOutput or FlushAndRead drain
 * them to the caller. phase starts at 0, becomes 1 after BeginFinish and 3 after MarkEnded, and
 * the Is* checks pair it with an empty output buffer. Subclasses implement Decompress.
 */
using ScpIO ;

namespace AeadCiphers {
#pragma warning disable 1573, 1591
internal abstract class CompressionStreamBase {
internal byte [] history ;
internal int currentState ;
internal int nextState ;
internal byte [] inputBuffer ;
internal int inputPosition ;
internal int inputEnd ;
internal long totalBytesRead ;
internal int phase ;
internal BitBuffer bitBuffer ;
public abstract int Decompress ( byte [] p0 ,int p1 ,int p2 );
public virtual void Reset () {
phase = 0;
totalBytesRead = 0L;
bitBuffer . ResetPositions ( );
currentState = 1;
nextState = 1;
}
public long GetTotalBytesRead () {
return totalBytesRead ;
}
public bool IsInputExhausted () {
return inputPosition == inputEnd && bitBuffer . IsEmpty ();
}
public bool IsFlushComplete () {
return phase == 2 && bitBuffer . IsEmpty ();
}
public bool IsIdle () {
return phase == 0 && bitBuffer . IsEmpty ();
}
public int ReadOutput ( byte [] e , int o , int @as ) {
// Only ReadOutput adds to totalBytesRead; bytes drained through FlushAndRead are not counted.
int by = bitBuffer . ReadBytes ( e , o , @as );
totalBytesRead += by;
return by ;
}
public int FlushAndRead ( byte [] e , int o , int @as ) {
// Pending partial bits are closed off with an empty stored block: three zero header bits, byte
// alignment, then a zero length and its complement 0xFFFF, so the output ends on a byte boundary.
if (bitBuffer . bitCount > 0 )
{
bitBuffer . WriteBits ( 0 , 3 );
bitBuffer . FlushBits ( );
bitBuffer . WriteBits ( 0 , 16 );
bitBuffer . WriteBits ( StoredSyncMarker ,16 );
}
return bitBuffer . ReadBytes ( e , o , @as );
}
public void SetInput ( byte [] e ) {
SetInput ( e , 0, e . Length );
}
public void SetInput ( byte [] e , int o , int @as ) {
inputBuffer = e;
inputPosition = o;
inputEnd = o + @as ;
}
public void BeginFinish () {
phase = 1;
}
public void MarkEnded () {
phase = 3;
}
internal int ReadInputByte () {
if (inputPosition < inputEnd )
{
return inputBuffer [ inputPosition ++ ] & 255 ;
}
else
return -1 ;
}
internal const int StateInit = 0;
internal const int StateBusy = 1;
internal const int StateFlush = 2;
internal const int StateEnd = 3;
protected CompressionStreamBase () {
}
internal static short UnsetCode = -1;
internal const int StoredSyncMarker = 65535;
internal const int LiteralLengthCodes = 257;
public const int DefaultBlockSize = 1000;
}}
