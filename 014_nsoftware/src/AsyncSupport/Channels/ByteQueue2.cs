namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of ByteQueue2.</summary>
	partial class ByteQueue2
	{
	}
}
