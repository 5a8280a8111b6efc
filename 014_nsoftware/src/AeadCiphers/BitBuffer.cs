/*
 * Packs variable-width values into bytes, least-significant bit first. WriteBits collects bits in
 * an int accumulator and stores two bytes each time 16 or more are held, and FlushBits writes out
 * whatever partial bits remain. ReadBytes copies stored bytes to the caller; reads and writes
 * share one array, and both positions return to zero once every written byte has been read.
 */
using System ;
using AeadCiphers ;
using ScpIO ;

namespace AeadCiphers {
#pragma warning disable 1573, 1591
internal class BitBuffer {
public const int DefaultCapacity = 33068;
protected internal byte [] buffer ;
internal int readPosition ;
internal int writePosition ;
internal int bitAccumulator ;
internal int bitCount ;
internal int growThreshold ;
public BitBuffer () {
buffer = new byte [ DefaultCapacity];
// Set 20 bytes below capacity, the same margin Grow keeps, so the two-byte stores in WriteBits
// stay in range.
growThreshold = 33048;
}
public void ResetPositions () {
readPosition = 0;
writePosition = 0;
bitAccumulator = 0;
bitCount = 0;
}
public void Grow () {
byte [] e = new byte [ buffer . Length * 2 ];
ArrayHelper . Copy ( buffer , 0, e , 0, buffer . Length );
buffer = e;
growThreshold = buffer . Length - 20;
}
public void FlushBits () {
if (writePosition == buffer . Length )
{
Grow ();
}
if (bitCount > 0 )
{
buffer [ writePosition ++ ] = ( byte )bitAccumulator ;
}
if (bitCount > 8 )
{
buffer [ writePosition ++ ] = ( byte )( bitAccumulator >> 8 );
}
bitAccumulator = 0;
bitCount = 0;
}
public void WriteBits ( int e , int o ) {
// Example: with 3 bits pending, WriteBits(5, 3) places 101 at bits 3 to 5 of the accumulator.
bitAccumulator |= e << bitCount ;
bitCount += o;
if (bitCount >= 16 )
{
if (writePosition > growThreshold )
{
Grow ();
}
buffer [ writePosition ++ ] = ( byte )bitAccumulator ;
buffer [ writePosition ++ ] = ( byte )( bitAccumulator >> 8 );
bitAccumulator >>= 16;
bitCount -= 16;
}
}
public bool IsEmpty () {
return writePosition == 0 ;
}
public int ReadBytes ( byte [] e , int o , int @as ) {
int by;
if (bitCount >= 8 )
{
// One complete pending byte is moved into the buffer before copying; fewer than 8 leftover bits
// stay in the accumulator.
buffer [ by = writePosition ++ ] = ( byte )bitAccumulator ;
bitAccumulator >>= 8;
bitCount -= 8;
}
@as = System . Math . Min ( @as , writePosition - readPosition );
ArrayHelper . Copy ( buffer , readPosition, e , o, @as );
readPosition += @as;
if (readPosition == writePosition )
{
writePosition = ( by = 0 );
readPosition = by;
}
return @as ;
}
}}
