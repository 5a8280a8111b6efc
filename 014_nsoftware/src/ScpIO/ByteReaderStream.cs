/*
 * Turns a source that is read one byte at a time into a read-only, non-seekable Stream. A subclass
 * overrides ReadSourceByte, and Read treats -1 from it as the end of data. The subclass also
 * overrides GetSourceLength, which Length reports; the base versions of both return 0. Read fills
 * the caller's array by calling ReadSourceByte in a loop.
 */
using System;
using System.IO;

namespace ScpIO {
    internal class ByteReaderStream : Stream {

        public override bool CanRead {
            get { return true; }
        }
        public override bool CanSeek {
            get { return false; }
        }
        public override bool CanWrite {
            get { return false; }
        }

        public override void Flush() {
        }

        public override long Length {
            get { return this.GetSourceLength(); }
        }
        public override long Position {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            if (buffer == null) {
                throw new NullReferenceException();
            }

            // For example, a buffer of length 10 with offset 8 and count 3 fails, because 3 is
            // greater than 10 - 8.
            if (offset < 0 || count < 0 || count > buffer.Length - offset) {
                throw new IndexOutOfRangeException();
            }

            // A zero count returns before the source is touched, so no byte is consumed.
            if (count == 0) {
                return 0;
            }

            // At end of source this returns 0, as Stream.Read normally gives at end.
            int x = this.ReadSourceByte();

            if (x == -1) {
                return 0;
            }

            buffer[offset] = (byte)x;

            int c = 1;

            // Only bytes after the first are read inside the try. An IOException on the first byte
            // reaches the caller, but a later one ends the read with the bytes already stored; for
            // example, a count of 5 that fails on the fourth byte returns 3.
            try {

                for (; c < count; c++) {

                    x = this.ReadSourceByte();

                    if (x == -1) {
                        break;
                    }

                    buffer[offset + c] = (byte)x;
                }

            } catch (IOException) {
                //Read may return less bytes than requested and does not guarantee that all bytes requested are actually read
            }

            return c;
        }

        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }

        public override void SetLength(long value) {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) {
            throw new NotSupportedException();
        }

        public virtual int GetSourceLength() {
            return 0;
        }

        public virtual int ReadSourceByte() {
            return 0;
        }

        public override int ReadByte() {
            // A -1 from the source passes straight through as the Stream end-of-data value.
            return ReadSourceByte();
        }
    }
}
