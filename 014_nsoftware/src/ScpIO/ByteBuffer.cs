/*
 * Puts a byte buffer in front of a stream. Reads take buffered bytes first and go to the stream
 * only when the buffer is empty. WriteAll and AppendBuffered add bytes to the buffer behind those
 * still unread.
 */
using System;

namespace ScpIO {
    internal class ByteBuffer : StreamAdapter {

        /// <summary>
        /// The unread buffered bytes run from _position for _count bytes.
        /// </summary>
        private byte[] _buffer;
        private int _position;
        private int _count;

        // Creates a new instance with the default size of pushback buffer
        internal ByteBuffer(StreamAdapter input)
            : this(input, 1024) {
        }

        // Creates a new instance with the specified size of pushback buffer
        internal ByteBuffer(StreamAdapter input, int size)
            : base(StreamAdapter.GetBaseStream(input)) {
                _buffer = new byte[size];
                _position = 0;
                _count = 0;
        }

        public override int ReadByte() {
            if (_count > 0) {
                return ReadBufferedByte();
            }
            return base.ReadByte();
        }

        public override int Read(byte[] array, int off, int count) {
            if (_count > 0) {
                // A read served from the buffer returns at most _count bytes and does not top up
                // from the stream; for example, 3 buffered bytes and a request for 10 return 3.
                return ReadBuffered(array, off, count);
            }

            return base.Read(array, off, count);
        }

        public override int Available() {
            return _count + base.Available();
        }

        private int ReadBufferedByte() {
            _count--;
            return _buffer[_position++];
        }

        private int ReadBuffered(byte[] array, int off, int count) {
            count = Math.Min(_count, count);
            Array.Copy(_buffer, _position, array, off, count);
            _position += count;
            _count -= count;
            return count;
        }

        /// <summary>
        /// Stores only the low 8 bits but returns b as given, so 0x1FF stores 0xFF and returns
        /// 0x1FF.
        /// </summary>
        public int WriteSingleByte(int b) {
            WriteAll(new byte[] { (byte)b });
            return b;
        }

        public int WriteAll(byte[] b) {
            return AppendBuffered(b, 0, b.Length);
        }

        public int AppendBuffered(byte[] b, int off, int len) {
            // Unread bytes move to the front first; for example, 2 unread bytes at position 6 move
            // to indices 0 and 1, and 3 appended bytes land at indices 2 to 4, giving _count 5.
            Array.Copy(_buffer, _position, _buffer, 0, _count);
            _position = 0;
            Array.Copy(b, off, _buffer, _count, len);
            _count += len;
            return len;
        }
    }
}
