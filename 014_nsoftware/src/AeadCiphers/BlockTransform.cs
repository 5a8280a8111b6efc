/*
 * Abstract contract: transform bytes starting at an offset, returning a byte array.
 */
namespace AeadCiphers
{
	internal abstract class BlockTransform
	{
		public abstract byte[] Transform(byte[] data, int offset);
	}
}
