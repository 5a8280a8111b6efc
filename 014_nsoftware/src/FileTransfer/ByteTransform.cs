/*
 * Declares an abstract contract that maps a byte array and a length to a new byte array.
 */
namespace FileTransfer {
	internal abstract class ByteTransform {
		public abstract byte[] Transform(byte[] data, int length);		
	}
}
