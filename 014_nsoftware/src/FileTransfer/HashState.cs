/*
 * Keeps the input-side state of a hash: a fixed 64-byte block buffer with a count of bytes held, a
 * bit counter, and a word array sized by the caller.
 */
namespace FileTransfer
{
    internal class HashState
    {
        #region Constants
        public const int WideSize = 1024;
        public const int NarrowSize = 32;
        public const int BufferSize = 64;
        #endregion

        #region Fields
        public byte[] inputBuffer;
        public byte[] buffer;
        public int bufferedLength;
        public int bitCount;
        public UInt64Value[] words;
        #endregion

        #region Constructors and Initializers
        public HashState(int wordCount)
        {
            // inputBuffer stays null until a caller assigns it; the block buffer and every word
            // object are allocated up front.
            inputBuffer = null;
            buffer = new byte[BufferSize];
            bufferedLength = 0;
            bitCount = 0;
            words = new UInt64Value[wordCount];
            for (int i = 0; i < wordCount; i++)
            {
                words[i] = new UInt64Value();
            }
        }
        #endregion
    }
}
