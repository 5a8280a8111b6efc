/*
 * Computes a 160-bit digest with the RIPEMD-160 compression, fitted into the streaming model of
 * the .NET HashAlgorithm base class. HashCore accepts input in chunks of any size and gathers the
 * bytes in a 64-byte buffer. Each full buffer is read as sixteen little-endian words and passed to
 * Compress, which updates the five-word chaining state. HashFinal pads the leftover bytes with a
 * 0x80 marker and the 64-bit message length in bits, runs one or two last compressions, and writes
 * the state out little-endian as 20 bytes. The counters, buffer and state are shared across these
 * calls, and HashFinal does not reset them, so Initialize has to run before a new message is
 * hashed.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
    /// <summary>
    /// Holds the running state of one message, so a single instance must not be fed two messages at
    /// once. Clone makes a separate copy of the state part-way through a message.
    /// </summary>
    internal class Ripemd160Hasher : HashAlgorithm
    {
        /// <summary>
        /// Counts how many times the byte counter has wrapped past 2^32 bytes. HashFinal shifts it
        /// left by 3 into the high word of the bit length.
        /// </summary>
        int countHigh;
        /// <summary>
        /// Bytes hashed so far, modulo 2^32. It is declared long only so that HashCore can test the
        /// sum for overflow before wrapping, and it is kept below 2^32. Its low six bits always
        /// equal bufferOffset, which is why HashFinal reads the buffer fill from it.
        /// </summary>
        long countLow;
        /// <summary>
        /// Number of bytes currently held in buffer. It is always below 64, because a full buffer
        /// is compressed and reset at once.
        /// </summary>
        int bufferOffset;

        /// <summary>
        /// Holds the bytes of a 64-byte block that is not yet complete. Compress does not read it
        /// directly; ProcessBuffer or HashFinal first turn it into words.
        /// </summary>
        byte[] buffer = new byte[64];
        /// <summary>
        /// The five 32-bit chaining words. Compress updates them in place, and HashFinal serialises
        /// them as the digest.
        /// </summary>
        uint[] state = new uint[5];

        public Ripemd160Hasher()
        {
            // HashSizeValue sets the base class HashSize to 160 bits. HashFinal divides it by 8 to
            // size the 20-byte output array.
            HashSizeValue = 160;
            Initialize();
        }

        /// <summary>
        /// Copies every field by value into a new instance, including the partial buffer, so the
        /// copy can finish a shared prefix on its own. For example, hashing a common header once
        /// and then cloning it for each variant avoids hashing the header again. HashValue is not
        /// copied.
        /// </summary>
        public virtual object Clone()
        {
            Ripemd160Hasher e = new Ripemd160Hasher();
            e.countHigh = countHigh;
            e.countLow = countLow;
            e.bufferOffset = bufferOffset;
            for (int i = 0; i < buffer.Length; i++) e.buffer[i] = buffer[i];
            for (int j = 0; j < state.Length; j++) e.state[j] = state[j];
            return e;
        }

        /// <summary>
        /// Resets the counters and loads the fixed starting chaining values. Any bytes left in
        /// buffer become stale, but they are ignored because bufferOffset and countLow are zero.
        /// </summary>
        public override void Initialize()
        {
            bufferOffset = 0;
            countHigh = 0;
            countLow = 0;
            // These five words are the standard initial chaining values. Every digest starts from
            // them, so changing any one of them changes all output.
            state[0] = 0x67452301;
            state[1] = 0xefcdab89;
            state[2] = 0x98badcfe;
            state[3] = 0x10325476;
            state[4] = 0xc3d2e1f0;
        }

        /// <summary>
        /// Builds the last block or blocks directly as words instead of going through buffer. The
        /// tail bytes are packed little-endian, followed by the 0x80 marker and then the bit
        /// length.
        /// </summary>
        protected override byte[] HashFinal()
        {
            uint[] block = new uint[16];
            int i;

            // Compute the message digest.
            for (i = 0; i < (countLow & 0x3F); i++)
            {
                // Byte i lands in word i/4 at bit offset 8*(i mod 4), which is the same
                // little-endian order that ReadUInt32 uses for full blocks.
                block[i >> 2] |= (uint)buffer[i] << ((i & 0x3) << 3);
            }

            // The 0x80 marker goes in the first free byte. For a 3-byte message it goes into word
            // 0 at shift 24, giving the byte sequence of the three data bytes and then 0x80.
            block[(countLow >> 2) & 15] |= (uint)0x80 << ((int)((countLow & 0x3) << 3));

            // Words 14 and 15 must stay free for the length. With 56 to 63 tail bytes, the marker
            // already reaches into them or past them, so this block is compressed and a fresh
            // zeroed block carries only the length. With 55 bytes, the marker sits in the last
            // byte of word 13 and the length still fits.
            if ((countLow & 0x3F) > 55)
            {
                Compress(block);
                block = new uint[16];
            }

            // The low 32 bits of the bit count are countLow*8, truncated. For 3 bytes this is 24,
            // and word 15 is 0.
            block[14] = (uint)(countLow << 3);
            // The high 32 bits of the bit count are the three bits that (countLow << 3) shifted
            // out, plus countHigh times 2^32 bytes expressed in bits (countHigh << 3).
            block[15] = (uint)((countLow >> 29) | ((long)countHigh << 3));
            Compress(block);

            // Marshals into bytes
            HashValue = new byte[HashSizeValue / 8];

            // The state words are written out in little-endian order, state[0] first, giving the
            // 20 bytes in output order.
            WriteUInt32(state[0], HashValue, 0);
            WriteUInt32(state[1], HashValue, 4);
            WriteUInt32(state[2], HashValue, 8);
            WriteUInt32(state[3], HashValue, 12);
            WriteUInt32(state[4], HashValue, 16);

            return HashValue;
        }

        /// <summary>
        /// Can be called any number of times with chunks of any size. Only whole 64-byte blocks are
        /// compressed here; the remainder waits in buffer for the next call or for HashFinal.
        /// </summary>
        protected override void HashCore(byte[] data, int offset, int count)
        {
            if (data == null) throw new ArgumentNullException("data");
            // The counter wraps at 2^32. Taking countLow = 2^32 - 10 and count = 20, countHigh
            // goes up by one and countLow becomes 10. Since count is below 2^31, one subtraction
            // is always enough.
            if (countLow + count > UInt32.MaxValue)
            {
                countHigh++;
                countLow += count - UInt32.MaxValue - 1;
            }
            else
            {
                countLow += count;
            }

            // Fills the buffer's free space and compresses as long as the input can complete a
            // block. Taking bufferOffset 60 and count 10, the first pass copies 4 bytes and
            // compresses. Then count is 6 and the loop stops.
            while (count >= (buffer.Length - bufferOffset))
            {
                Array.Copy(data, offset, buffer, bufferOffset, buffer.Length - bufferOffset);
                ProcessBuffer();

                // These subtractions use bufferOffset before it is reset on the next line, so they
                // account for exactly the bytes just copied.
                count -= (buffer.Length - bufferOffset);
                offset += (buffer.Length - bufferOffset);
                bufferOffset = 0;
            }

            // The leftover is always below 64 - bufferOffset, so it fits in the buffer without
            // overflowing.
            if (count > 0)
            {
                Array.Copy(data, offset, buffer, bufferOffset, count);
                bufferOffset += count;
            }
        }

        /// <summary>
        /// Converts the 64 buffered bytes into sixteen little-endian words and compresses them. It
        /// is called only when the buffer is full.
        /// </summary>
        private void ProcessBuffer()
        {
            uint[] block = new uint[16];
            int position = 0;
            int index = 0;
            // The loop runs sixteen times, reading four bytes per word.
            while (index < (buffer.Length / 4))
            {
                block[index] = ReadUInt32(buffer, position);
                index++;
                position += 4;
            }
            Compress(block);
        }

        /// <summary>
        /// Runs two independent lines of 80 steps each over the same sixteen words x, then folds
        /// both into state. Each step helper returns the new value of its first register and the
        /// rotated third register. The caller writes them back to whichever variables it passed in
        /// those positions, so the next step's argument order rotates the roles of the five
        /// registers.
        /// </summary>
        private void Compress(uint[] x)
        {
            // The left line starts from a copy of the current chaining words.
            uint al = state[0];
            uint bl = state[1];
            uint cl = state[2];
            uint dl = state[3];
            uint el = state[4];

            // The right line starts from the same values but uses its own word order, shift
            // amounts and functions. Its F1 to F5 are applied in reverse order compared with the
            // left line.
            uint ar = state[0];
            uint br = state[1];
            uint cr = state[2];
            uint dr = state[3];
            uint er = state[4];

            // Receives the two results of each step: the updated register and the register rotated
            // by 10.
            uint[] r;

            // Left round 1 uses F1 with no added constant and takes the words in natural order 0
            // to 15. Later rounds use permuted word orders and their own shift amounts. The
            // sequence in every group of sixteen steps must stay exactly as written, or the digest
            // changes.
            r = LeftRound1(al, bl, cl, dl, el, x[ 0], 11);
            al = r[0]; cl = r[1];
            r = LeftRound1(el, al, bl, cl, dl, x[ 1], 14);
            el = r[0]; bl = r[1];
            r = LeftRound1(dl, el, al, bl, cl, x[ 2], 15);
            dl = r[0]; al = r[1];
            r = LeftRound1(cl, dl, el, al, bl, x[ 3], 12);
            cl = r[0]; el = r[1];
            r = LeftRound1(bl, cl, dl, el, al, x[ 4],  5);
            bl = r[0]; dl = r[1];
            r = LeftRound1(al, bl, cl, dl, el, x[ 5],  8);
            al = r[0]; cl = r[1];
            r = LeftRound1(el, al, bl, cl, dl, x[ 6],  7);
            el = r[0]; bl = r[1];
            r = LeftRound1(dl, el, al, bl, cl, x[ 7],  9);
            dl = r[0]; al = r[1];
            r = LeftRound1(cl, dl, el, al, bl, x[ 8], 11);
            cl = r[0]; el = r[1];
            r = LeftRound1(bl, cl, dl, el, al, x[ 9], 13);
            bl = r[0]; dl = r[1];
            r = LeftRound1(al, bl, cl, dl, el, x[10], 14);
            al = r[0]; cl = r[1];
            r = LeftRound1(el, al, bl, cl, dl, x[11], 15);
            el = r[0]; bl = r[1];
            r = LeftRound1(dl, el, al, bl, cl, x[12],  6);
            dl = r[0]; al = r[1];
            r = LeftRound1(cl, dl, el, al, bl, x[13],  7);
            cl = r[0]; el = r[1];
            r = LeftRound1(bl, cl, dl, el, al, x[14],  9);
            bl = r[0]; dl = r[1];
            r = LeftRound1(al, bl, cl, dl, el, x[15],  8);
            al = r[0]; cl = r[1];

            r = LeftRound2(el, al, bl, cl, dl, x[ 7],  7);
            el = r[0]; bl = r[1];
            r = LeftRound2(dl, el, al, bl, cl, x[ 4],  6);
            dl = r[0]; al = r[1];
            r = LeftRound2(cl, dl, el, al, bl, x[13],  8);
            cl = r[0]; el = r[1];
            r = LeftRound2(bl, cl, dl, el, al, x[ 1], 13);
            bl = r[0]; dl = r[1];
            r = LeftRound2(al, bl, cl, dl, el, x[10], 11);
            al = r[0]; cl = r[1];
            r = LeftRound2(el, al, bl, cl, dl, x[ 6],  9);
            el = r[0]; bl = r[1];
            r = LeftRound2(dl, el, al, bl, cl, x[15],  7);
            dl = r[0]; al = r[1];
            r = LeftRound2(cl, dl, el, al, bl, x[ 3], 15);
            cl = r[0]; el = r[1];
            r = LeftRound2(bl, cl, dl, el, al, x[12],  7);
            bl = r[0]; dl = r[1];
            r = LeftRound2(al, bl, cl, dl, el, x[ 0], 12);
            al = r[0]; cl = r[1];
            r = LeftRound2(el, al, bl, cl, dl, x[ 9], 15);
            el = r[0]; bl = r[1];
            r = LeftRound2(dl, el, al, bl, cl, x[ 5],  9);
            dl = r[0]; al = r[1];
            r = LeftRound2(cl, dl, el, al, bl, x[ 2], 11);
            cl = r[0]; el = r[1];
            r = LeftRound2(bl, cl, dl, el, al, x[14],  7);
            bl = r[0]; dl = r[1];
            r = LeftRound2(al, bl, cl, dl, el, x[11], 13);
            al = r[0]; cl = r[1];
            r = LeftRound2(el, al, bl, cl, dl, x[ 8], 12);
            el = r[0]; bl = r[1];

            r = LeftRound3(dl, el, al, bl, cl, x[ 3], 11);
            dl = r[0]; al = r[1];
            r = LeftRound3(cl, dl, el, al, bl, x[10], 13);
            cl = r[0]; el = r[1];
            r = LeftRound3(bl, cl, dl, el, al, x[14],  6);
            bl = r[0]; dl = r[1];
            r = LeftRound3(al, bl, cl, dl, el, x[ 4],  7);
            al = r[0]; cl = r[1];
            r = LeftRound3(el, al, bl, cl, dl, x[ 9], 14);
            el = r[0]; bl = r[1];
            r = LeftRound3(dl, el, al, bl, cl, x[15],  9);
            dl = r[0]; al = r[1];
            r = LeftRound3(cl, dl, el, al, bl, x[ 8], 13);
            cl = r[0]; el = r[1];
            r = LeftRound3(bl, cl, dl, el, al, x[ 1], 15);
            bl = r[0]; dl = r[1];
            r = LeftRound3(al, bl, cl, dl, el, x[ 2], 14);
            al = r[0]; cl = r[1];
            r = LeftRound3(el, al, bl, cl, dl, x[ 7],  8);
            el = r[0]; bl = r[1];
            r = LeftRound3(dl, el, al, bl, cl, x[ 0], 13);
            dl = r[0]; al = r[1];
            r = LeftRound3(cl, dl, el, al, bl, x[ 6],  6);
            cl = r[0]; el = r[1];
            r = LeftRound3(bl, cl, dl, el, al, x[13],  5);
            bl = r[0]; dl = r[1];
            r = LeftRound3(al, bl, cl, dl, el, x[11], 12);
            al = r[0]; cl = r[1];
            r = LeftRound3(el, al, bl, cl, dl, x[ 5],  7);
            el = r[0]; bl = r[1];
            r = LeftRound3(dl, el, al, bl, cl, x[12],  5);
            dl = r[0]; al = r[1];

            r = LeftRound4(cl, dl, el, al, bl, x[ 1], 11);
            cl = r[0]; el = r[1];
            r = LeftRound4(bl, cl, dl, el, al, x[ 9], 12);
            bl = r[0]; dl = r[1];
            r = LeftRound4(al, bl, cl, dl, el, x[11], 14);
            al = r[0]; cl = r[1];
            r = LeftRound4(el, al, bl, cl, dl, x[10], 15);
            el = r[0]; bl = r[1];
            r = LeftRound4(dl, el, al, bl, cl, x[ 0], 14);
            dl = r[0]; al = r[1];
            r = LeftRound4(cl, dl, el, al, bl, x[ 8], 15);
            cl = r[0]; el = r[1];
            r = LeftRound4(bl, cl, dl, el, al, x[12],  9);
            bl = r[0]; dl = r[1];
            r = LeftRound4(al, bl, cl, dl, el, x[ 4],  8);
            al = r[0]; cl = r[1];
            r = LeftRound4(el, al, bl, cl, dl, x[13],  9);
            el = r[0]; bl = r[1];
            r = LeftRound4(dl, el, al, bl, cl, x[ 3], 14);
            dl = r[0]; al = r[1];
            r = LeftRound4(cl, dl, el, al, bl, x[ 7],  5);
            cl = r[0]; el = r[1];
            r = LeftRound4(bl, cl, dl, el, al, x[15],  6);
            bl = r[0]; dl = r[1];
            r = LeftRound4(al, bl, cl, dl, el, x[14],  8);
            al = r[0]; cl = r[1];
            r = LeftRound4(el, al, bl, cl, dl, x[ 5],  6);
            el = r[0]; bl = r[1];
            r = LeftRound4(dl, el, al, bl, cl, x[ 6],  5);
            dl = r[0]; al = r[1];
            r = LeftRound4(cl, dl, el, al, bl, x[ 2], 12);
            cl = r[0]; el = r[1];

            r = LeftRound5(bl, cl, dl, el, al, x[ 4],  9);
            bl = r[0]; dl = r[1];
            r = LeftRound5(al, bl, cl, dl, el, x[ 0], 15);
            al = r[0]; cl = r[1];
            r = LeftRound5(el, al, bl, cl, dl, x[ 5],  5);
            el = r[0]; bl = r[1];
            r = LeftRound5(dl, el, al, bl, cl, x[ 9], 11);
            dl = r[0]; al = r[1];
            r = LeftRound5(cl, dl, el, al, bl, x[ 7],  6);
            cl = r[0]; el = r[1];
            r = LeftRound5(bl, cl, dl, el, al, x[12],  8);
            bl = r[0]; dl = r[1];
            r = LeftRound5(al, bl, cl, dl, el, x[ 2], 13);
            al = r[0]; cl = r[1];
            r = LeftRound5(el, al, bl, cl, dl, x[10], 12);
            el = r[0]; bl = r[1];
            r = LeftRound5(dl, el, al, bl, cl, x[14],  5);
            dl = r[0]; al = r[1];
            r = LeftRound5(cl, dl, el, al, bl, x[ 1], 12);
            cl = r[0]; el = r[1];
            r = LeftRound5(bl, cl, dl, el, al, x[ 3], 13);
            bl = r[0]; dl = r[1];
            r = LeftRound5(al, bl, cl, dl, el, x[ 8], 14);
            al = r[0]; cl = r[1];
            r = LeftRound5(el, al, bl, cl, dl, x[11], 11);
            el = r[0]; bl = r[1];
            r = LeftRound5(dl, el, al, bl, cl, x[ 6],  8);
            dl = r[0]; al = r[1];
            r = LeftRound5(cl, dl, el, al, bl, x[15],  5);
            cl = r[0]; el = r[1];
            r = LeftRound5(bl, cl, dl, el, al, x[13],  6);
            bl = r[0]; dl = r[1];

            // Right round 1 uses F5 with its own constant. Each right round uses the function and
            // constant of the matching right-side helper, ending with F1 and no constant.
            r = RightRound1(ar, br, cr, dr, er, x[ 5],  8);
            ar = r[0]; cr = r[1];
            r = RightRound1(er, ar, br, cr, dr, x[14],  9);
            er = r[0]; br = r[1];
            r = RightRound1(dr, er, ar, br, cr, x[ 7],  9);
            dr = r[0]; ar = r[1];
            r = RightRound1(cr, dr, er, ar, br, x[ 0], 11);
            cr = r[0]; er = r[1];
            r = RightRound1(br, cr, dr, er, ar, x[ 9], 13);
            br = r[0]; dr = r[1];
            r = RightRound1(ar, br, cr, dr, er, x[ 2], 15);
            ar = r[0]; cr = r[1];
            r = RightRound1(er, ar, br, cr, dr, x[11], 15);
            er = r[0]; br = r[1];
            r = RightRound1(dr, er, ar, br, cr, x[ 4],  5);
            dr = r[0]; ar = r[1];
            r = RightRound1(cr, dr, er, ar, br, x[13],  7);
            cr = r[0]; er = r[1];
            r = RightRound1(br, cr, dr, er, ar, x[ 6],  7);
            br = r[0]; dr = r[1];
            r = RightRound1(ar, br, cr, dr, er, x[15],  8);
            ar = r[0]; cr = r[1];
            r = RightRound1(er, ar, br, cr, dr, x[ 8], 11);
            er = r[0]; br = r[1];
            r = RightRound1(dr, er, ar, br, cr, x[ 1], 14);
            dr = r[0]; ar = r[1];
            r = RightRound1(cr, dr, er, ar, br, x[10], 14);
            cr = r[0]; er = r[1];
            r = RightRound1(br, cr, dr, er, ar, x[ 3], 12);
            br = r[0]; dr = r[1];
            r = RightRound1(ar, br, cr, dr, er, x[12],  6);
            ar = r[0]; cr = r[1];

            r = RightRound2(er, ar, br, cr, dr, x[ 6],  9);
            er = r[0]; br = r[1];
            r = RightRound2(dr, er, ar, br, cr, x[11], 13);
            dr = r[0]; ar = r[1];
            r = RightRound2(cr, dr, er, ar, br, x[ 3], 15);
            cr = r[0]; er = r[1];
            r = RightRound2(br, cr, dr, er, ar, x[ 7],  7);
            br = r[0]; dr = r[1];
            r = RightRound2(ar, br, cr, dr, er, x[ 0], 12);
            ar = r[0]; cr = r[1];
            r = RightRound2(er, ar, br, cr, dr, x[13],  8);
            er = r[0]; br = r[1];
            r = RightRound2(dr, er, ar, br, cr, x[ 5],  9);
            dr = r[0]; ar = r[1];
            r = RightRound2(cr, dr, er, ar, br, x[10], 11);
            cr = r[0]; er = r[1];
            r = RightRound2(br, cr, dr, er, ar, x[14],  7);
            br = r[0]; dr = r[1];
            r = RightRound2(ar, br, cr, dr, er, x[15],  7);
            ar = r[0]; cr = r[1];
            r = RightRound2(er, ar, br, cr, dr, x[ 8], 12);
            er = r[0]; br = r[1];
            r = RightRound2(dr, er, ar, br, cr, x[12],  7);
            dr = r[0]; ar = r[1];
            r = RightRound2(cr, dr, er, ar, br, x[ 4],  6);
            cr = r[0]; er = r[1];
            r = RightRound2(br, cr, dr, er, ar, x[ 9], 15);
            br = r[0]; dr = r[1];
            r = RightRound2(ar, br, cr, dr, er, x[ 1], 13);
            ar = r[0]; cr = r[1];
            r = RightRound2(er, ar, br, cr, dr, x[ 2], 11);
            er = r[0]; br = r[1];

            r = RightRound3(dr, er, ar, br, cr, x[15],  9);
            dr = r[0]; ar = r[1];
            r = RightRound3(cr, dr, er, ar, br, x[ 5],  7);
            cr = r[0]; er = r[1];
            r = RightRound3(br, cr, dr, er, ar, x[ 1], 15);
            br = r[0]; dr = r[1];
            r = RightRound3(ar, br, cr, dr, er, x[ 3], 11);
            ar = r[0]; cr = r[1];
            r = RightRound3(er, ar, br, cr, dr, x[ 7],  8);
            er = r[0]; br = r[1];
            r = RightRound3(dr, er, ar, br, cr, x[14],  6);
            dr = r[0]; ar = r[1];
            r = RightRound3(cr, dr, er, ar, br, x[ 6],  6);
            cr = r[0]; er = r[1];
            r = RightRound3(br, cr, dr, er, ar, x[ 9], 14);
            br = r[0]; dr = r[1];
            r = RightRound3(ar, br, cr, dr, er, x[11], 12);
            ar = r[0]; cr = r[1];
            r = RightRound3(er, ar, br, cr, dr, x[ 8], 13);
            er = r[0]; br = r[1];
            r = RightRound3(dr, er, ar, br, cr, x[12],  5);
            dr = r[0]; ar = r[1];
            r = RightRound3(cr, dr, er, ar, br, x[ 2], 14);
            cr = r[0]; er = r[1];
            r = RightRound3(br, cr, dr, er, ar, x[10], 13);
            br = r[0]; dr = r[1];
            r = RightRound3(ar, br, cr, dr, er, x[ 0], 13);
            ar = r[0]; cr = r[1];
            r = RightRound3(er, ar, br, cr, dr, x[ 4],  7);
            er = r[0]; br = r[1];
            r = RightRound3(dr, er, ar, br, cr, x[13],  5);
            dr = r[0]; ar = r[1];

            r = RightRound4(cr, dr, er, ar, br, x[ 8], 15);
            cr = r[0]; er = r[1];
            r = RightRound4(br, cr, dr, er, ar, x[ 6],  5);
            br = r[0]; dr = r[1];
            r = RightRound4(ar, br, cr, dr, er, x[ 4],  8);
            ar = r[0]; cr = r[1];
            r = RightRound4(er, ar, br, cr, dr, x[ 1], 11);
            er = r[0]; br = r[1];
            r = RightRound4(dr, er, ar, br, cr, x[ 3], 14);
            dr = r[0]; ar = r[1];
            r = RightRound4(cr, dr, er, ar, br, x[11], 14);
            cr = r[0]; er = r[1];
            r = RightRound4(br, cr, dr, er, ar, x[15],  6);
            br = r[0]; dr = r[1];
            r = RightRound4(ar, br, cr, dr, er, x[ 0], 14);
            ar = r[0]; cr = r[1];
            r = RightRound4(er, ar, br, cr, dr, x[ 5],  6);
            er = r[0]; br = r[1];
            r = RightRound4(dr, er, ar, br, cr, x[12],  9);
            dr = r[0]; ar = r[1];
            r = RightRound4(cr, dr, er, ar, br, x[ 2], 12);
            cr = r[0]; er = r[1];
            r = RightRound4(br, cr, dr, er, ar, x[13],  9);
            br = r[0]; dr = r[1];
            r = RightRound4(ar, br, cr, dr, er, x[ 9], 12);
            ar = r[0]; cr = r[1];
            r = RightRound4(er, ar, br, cr, dr, x[ 7],  5);
            er = r[0]; br = r[1];
            r = RightRound4(dr, er, ar, br, cr, x[10], 15);
            dr = r[0]; ar = r[1];
            r = RightRound4(cr, dr, er, ar, br, x[14],  8);
            cr = r[0]; er = r[1];

            r = RightRound5(br, cr, dr, er, ar, x[12],  8);
            br = r[0]; dr = r[1];
            r = RightRound5(ar, br, cr, dr, er, x[15],  5);
            ar = r[0]; cr = r[1];
            r = RightRound5(er, ar, br, cr, dr, x[10], 12);
            er = r[0]; br = r[1];
            r = RightRound5(dr, er, ar, br, cr, x[ 4],  9);
            dr = r[0]; ar = r[1];
            r = RightRound5(cr, dr, er, ar, br, x[ 1], 12);
            cr = r[0]; er = r[1];
            r = RightRound5(br, cr, dr, er, ar, x[ 5],  5);
            br = r[0]; dr = r[1];
            r = RightRound5(ar, br, cr, dr, er, x[ 8], 14);
            ar = r[0]; cr = r[1];
            r = RightRound5(er, ar, br, cr, dr, x[ 7],  6);
            er = r[0]; br = r[1];
            r = RightRound5(dr, er, ar, br, cr, x[ 6],  8);
            dr = r[0]; ar = r[1];
            r = RightRound5(cr, dr, er, ar, br, x[ 2], 13);
            cr = r[0]; er = r[1];
            r = RightRound5(br, cr, dr, er, ar, x[13],  6);
            br = r[0]; dr = r[1];
            r = RightRound5(ar, br, cr, dr, er, x[14],  5);
            ar = r[0]; cr = r[1];
            r = RightRound5(er, ar, br, cr, dr, x[ 0], 15);
            er = r[0]; br = r[1];
            r = RightRound5(dr, er, ar, br, cr, x[ 3], 13);
            dr = r[0]; ar = r[1];
            r = RightRound5(cr, dr, er, ar, br, x[ 9], 11);
            cr = r[0]; er = r[1];
            r = RightRound5(br, cr, dr, er, ar, x[11], 11);
            br = r[0]; dr = r[1];

            // Combines both lines with a rotation across the chaining words: new state[0] = old
            // state[1] + cl + dr, and so on. dr takes the new state[0] first, because state[1] is
            // overwritten on the next line.
            dr += cl + state[1];
            state[1] = state[2] + dl + er;
            state[2] = state[3] + el + ar;
            state[3] = state[4] + al + br;
            state[4] = state[0] + bl + cr;
            // state[0] is written last, because the state[4] line above still needs the old
            // state[0].
            state[0] = dr;
        }

        /// <summary>
        /// Reads four bytes as a little-endian word, lowest byte first. It expects index + 3 to lie
        /// inside source.
        /// </summary>
        private static uint ReadUInt32(byte[] source, int index)
        {
            return (((uint)source[index+3]) << 24) & 0xFF000000
                | (((uint)source[index+2]) << 16) & 0x00FF0000
                | (((uint)source[index+1]) << 8) & 0x0000FF00
                | (((uint)source[index])) & 0x000000FF;
        }

        /// <summary>
        /// Writes a word as four little-endian bytes, the inverse of ReadUInt32.
        /// </summary>
        private static void WriteUInt32(uint value, byte[] target, int index)
        {
            target[index + 3] = (byte)((value >> 24) & 0xFF);
            target[index + 2] = (byte)((value >> 16) & 0xFF);
            target[index + 1] = (byte)((value >> 8) & 0xFF);
            target[index] = (byte)(value & 0xFF);
        }

        /// <summary>
        /// A 32-bit left rotation. The shift amounts used here are 5 to 15, so both shift counts
        /// lie in the range 1 to 31.
        /// </summary>
        private static uint RotateLeft(uint value, uint bits)
        {
            return (value << (int)bits) | (value >> (32 - (int)bits));
        }

        /// <summary>
        /// Bitwise XOR of all three inputs, used in the first left round and the last right round.
        /// </summary>
        private static uint F1(uint x, uint y, uint z)
        {
            return x ^ y ^ z;
        }

        /// <summary>
        /// Bitwise selection: where x has a 1 bit, y's bit is taken, otherwise z's.
        /// </summary>
        private static uint F2(uint x, uint y, uint z)
        {
            return (x & y) | ((~x) & z);
        }

        /// <summary>
        /// ORs x with the complement of y, then XORs the result with z. It is used in the middle
        /// round on both lines.
        /// </summary>
        private static uint F3(uint x, uint y, uint z)
        {
            return (x | (~y)) ^ z;
        }

        /// <summary>
        /// Bitwise selection keyed on z: where z has a 1 bit, x's bit is taken, otherwise y's.
        /// </summary>
        private static uint F4(uint x, uint y, uint z)
        {
            return (x & z) | (y & (~z));
        }

        /// <summary>
        /// ORs y with the complement of z, then XORs the result with x. It is used in the last left
        /// round and the first right round.
        /// </summary>
        private static uint F5(uint x, uint y, uint z)
        {
            return x ^ (y | (~z));
        }

        /// <summary>
        /// One step: a becomes rotl(F(b,c,d) + word + constant + a, shift) + e, and c is rotated
        /// left by 10. The other round helpers differ only in their function and their constant.
        /// Both results are returned in a new two-element array, a first.
        /// </summary>
        private static uint[] LeftRound1(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F1(b, c, d) + word + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] LeftRound2(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F2(b, c, d) + word + 0x5a827999 + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] LeftRound3(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F3(b, c, d) + word + 0x6ed9eba1 + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] LeftRound4(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F4(b, c, d) + word + 0x8f1bbcdc + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] LeftRound5(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F5(b, c, d) + word + 0xa953fd4e + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        /// <summary>
        /// Last right-line round, which pairs F1 with no added constant, matching the first left
        /// round.
        /// </summary>
        private static uint[] RightRound5(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F1(b, c, d) + word + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] RightRound4(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F2(b, c, d) + word + 0x7a6d76e9 + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] RightRound3(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F3(b, c, d) + word + 0x6d703ef3 + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        private static uint[] RightRound2(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F4(b, c, d) + word + 0x5c4dd124 + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }

        /// <summary>
        /// First right-line round, which pairs F5 with its own constant.
        /// </summary>
        private static uint[] RightRound1(uint a, uint b, uint c, uint d, uint e, uint word, uint shift)
        {
            a = F5(b, c, d) + word + 0x50a28be6 + a;
            a = RotateLeft(a, shift) + e;
            c = RotateLeft(c, 10);
            return new uint[] { a, c };
        }
    }
}
