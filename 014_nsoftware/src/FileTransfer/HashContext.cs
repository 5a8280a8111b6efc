/*
 * Holds the working storage for one hash computation: a HashState, chain, auxiliary and expanded
 * word arrays, and an output byte buffer, all sized from a single word count. Every array slot
 * gets its own zeroed UInt64Value, so elements can be used without null checks.
 */
namespace FileTransfer
{
    internal partial class HashContext
    {
        #region Fields
        public HashState state;
        public UInt64Value[] chainValues;
        public UInt64Value[] auxValues;
        public UInt64Value[] expandedWords;
        public byte[] outputBytes;
        public int outputOffset;
        #endregion

        #region Constructors and Initializers
        public HashContext(int wordCount)
        {
            state = new HashState(wordCount);
            chainValues = new UInt64Value[wordCount];
            auxValues = new UInt64Value[wordCount];
            for (int i = 0; i < wordCount; i++)
            {
                chainValues[i] = new UInt64Value();
                auxValues[i] = new UInt64Value();
            }
            // Four expanded words per chain word, so wordCount 8 gives 32 entries and a 32-byte
            // output buffer.
            expandedWords = new UInt64Value[wordCount*4];
            for (int j = 0; j < wordCount*4; j++)
            {
                expandedWords[j] = new UInt64Value();
            }
            outputBytes = new byte[wordCount*4];
            outputOffset = 0;
        }
        #endregion
    }
}
