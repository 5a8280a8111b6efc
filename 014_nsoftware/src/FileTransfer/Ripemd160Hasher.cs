/*
 * Computes a RIPEMD-160 digest as a .NET HashAlgorithm. HashCore gathers input into a 64-byte
 * buffer, and each time the buffer fills, ProcessBuffer turns it into sixteen little-endian words
 * for Compress. Compress runs two parallel 80-step lines and folds them into the five-word
 * chaining state. HashFinal appends the 0x80 marker and the 64-bit bit count, compresses the last
 * one or two blocks, and writes the state out as 20 bytes. The byte counters, buffer, buffer
 * offset and state are shared by all of these and are reset by Initialize before a new message.
 */
using System;
using System.Security.Cryptography;

namespace FileTransfer
{
    internal class Ripemd160Hasher : HashAlgorithm
    {
        public Ripemd160Hasher()
        {
            // HashSizeValue feeds the base class HashSize and sizes the HashFinal output (160 / 8
            // = 20 bytes). Initialize must run before any data, because the state array starts as
            // all zeros rather than the chaining constants.
            HashSizeValue = 160;
            this.Initialize();
        }


        /// <summary>
        /// Returns a fresh instance carrying this one's byte counters, pending buffer bytes and
        /// chaining state. The copy and the original can then each continue or finish the same
        /// partly hashed message on their own. The element-by-element loops give the copy its own
        /// arrays, so later updates to one object never reach the other.
        /// </summary>
        public virtual object Clone()
        {
            var result = new Ripemd160Hasher();
            result._lengthHigh = _lengthHigh;
            result._lengthLow = _lengthLow;
            result._bufferOffset = _bufferOffset;
            for (int i = 0; i < _buffer.Length; i++)
            {
                result._buffer[i] = _buffer[i];
            }
            for (int j = 0; j < _state.Length; j++)
            {
                result._state[j] = _state[j];
            }
            return result;
        }

        /// <summary>
        /// Resets the byte counters and buffer offset and loads the five RIPEMD-160 starting words.
        /// Stale bytes left in _buffer are harmless, because HashCore overwrites them before
        /// HashFinal reads any, and HashFinal only reads _lengthLow mod 64 of them.
        /// </summary>
        public override void Initialize()
        {
            _bufferOffset = 0;
            _lengthHigh = 0;
            _lengthLow = 0L;

            _state[0] = 0x67452301;
            _state[1] = 0xefcdab89;
            _state[2] = 0x98badcfe;
            _state[3] = 0x10325476;
            _state[4] = 0xc3d2e1f0;
        }

        /// <summary>
        /// The buffer holds exactly _lengthLow mod 64 unprocessed bytes, since HashCore compresses
        /// every full 64-byte block at once. This loop packs those bytes little-endian into sixteen
        /// words, so byte i lands in word i / 4 at bit offset 8 * (i mod 4).
        /// </summary>
        protected override byte[] HashFinal()
        {
            var pad = new uint[16];
            for (int i = 0; i < ((int)_lengthLow & 0x3f); i++)
            {
                pad[i >> 2] |= (uint)(_buffer[i] & 0xff) << (8 * (i & 3));
            }

            // Places the 0x80 marker in the byte right after the message. For 5 pending bytes, the
            // index is word 5 >> 2 = 1 and the shift is 8 * (5 & 3) + 7 = 15, so word 1 gets
            // 0x8000, which is byte 5 in little-endian order.
            pad[((int)_lengthLow & 0x3f) >> 2] |= (uint)(0x1 << (8 * (((int)_lengthLow & 3)) + 7));
            // Words 14 and 15 must hold the bit length. If more than 55 bytes are pending, the
            // marker reaches into them, so this block is compressed as is and the length goes into
            // a second, otherwise zero block. With 55 or fewer, the marker sits in word 13 or
            // below and plain assignment to words 14 and 15 cannot overwrite it.
            if (((int)_lengthLow & 0x3f) > 55)
            {
                Compress(pad);
                pad = new uint[16];
            }

            // The message length in bits is the byte count times 8, split over two words. The low
            // word is the low byte count shifted left by 3; the truncating cast drops the bits
            // that carry out. Those bits, _lengthLow >> 29, go into the high word together with
            // the wrap count times 8. For example, 0x20000000 bytes gives a low word of 0 and a
            // high word of 1.
            pad[14] = (uint)((int)_lengthLow << 3);
            pad[15] = (uint)((int)(_lengthLow >> 29) | (_lengthHigh << 3));
            Compress(pad);

            // The digest is the five state words in order, each written least significant byte
            // first. Storing it in HashValue as well keeps the base class Hash property in step
            // with the returned array.
            var result = new byte[HashSizeValue / 8];
            WriteUInt32(_state[0], result, 0);
            WriteUInt32(_state[1], result, 4);
            WriteUInt32(_state[2], result, 8);
            WriteUInt32(_state[3], result, 12);
            WriteUInt32(_state[4], result, 16);
            HashValue = result;
            return result;
        }

        /// <summary>
        /// start is the offset into data and len the number of bytes to take from there. Both feed
        /// Array.Copy, which throws if they fall outside data.
        /// </summary>
        protected override void HashCore(byte[] data, int start, int len)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // _lengthLow holds the low 32 bits of the total byte count and _lengthHigh counts how
            // many times it wrapped past 2^32. For example, 0xFFFFFFF0 plus 0x20 exceeds
            // 0xffffffff, so _lengthHigh rises by one and _lengthLow becomes 0x1_0000_0010 -
            // 0x1_0000_0000 = 0x10. Subtracting 2^32 keeps the value mod 64, which HashFinal
            // relies on.
            if ((_lengthLow + len) > 0xffffffffL)
            {
                _lengthHigh++;
                _lengthLow = (_lengthLow + len) - 0xffffffffL - 1L; ;
            }
            else
            {
                _lengthLow += len;
            }
            // Fills the buffer up to 64 bytes and compresses it for as long as the remaining input
            // can complete a block. The amount copied is subtracted from len before _bufferOffset
            // is cleared, so that amount is still 64 minus the old offset. With 60 bytes pending
            // and len 10: 4 bytes complete the block, it is compressed, len becomes 6 and start
            // moves 4. After the loop, 6 bytes are buffered.
            while (len >= (_buffer.Length - _bufferOffset))
            {
                Array.Copy(data, start, _buffer, _bufferOffset, _buffer.Length - _bufferOffset);
                ProcessBuffer();
                len -= ((_buffer.Length - _bufferOffset));
                start += (_buffer.Length - _bufferOffset);
                _bufferOffset = 0;
            }
            // Any tail shorter than a block waits in the buffer, and the offset records how much
            // of it is valid for the next call or for HashFinal.
            if (len > 0)
            {
                Array.Copy(data, start, _buffer, _bufferOffset, len);
                _bufferOffset += (len);
            }
        }

        /// <summary>
        /// Splits the 64-byte buffer into sixteen words. Word j is read from bytes 4j through 4j+3
        /// with the first byte least significant, which is the word order Compress and HashFinal
        /// use.
        /// </summary>
        private void ProcessBuffer()
        {
            var x = new uint[16];
            int i = 0, j = 0;
            while (j < (_buffer.Length / 4))
            {
                x[j] = ReadUInt32(_buffer, i);
                j++;
                i += 4;
            }

            Compress(x);
        }

        /// <summary>
        /// Runs the left and right lines on the same sixteen words, each in its own word order and
        /// with its own shift amounts, and then adds both results into _state. Only _state is
        /// changed; inputs is only read.
        /// </summary>
        private void Compress(uint[] inputs)
        {
            // Both lines start from the same current chaining state. The left line works in aa..ee
            // and the right line in aaa..eee, so they never touch each other's registers until the
            // final combination.
            uint aa = _state[0], bb = _state[1], cc = _state[2], dd = _state[3], ee = _state[4];
            uint aaa = _state[0], bbb = _state[1], ccc = _state[2], ddd = _state[3], eee = _state[4];

            //left
            uint[] temp1 = LeftRound1(aa, bb, cc, dd, ee, inputs[0], 11);
            // Each step returns two values: the new first register and the third register rotated
            // left by 10. The caller writes those two back. The next call then moves the register
            // names one place (a b c d e, then e a b c d), which lets one helper serve every step
            // of a group.
            aa = temp1[0];
            cc = temp1[1];

            uint[] temp2 = LeftRound1(ee, aa, bb, cc, dd, inputs[1], 14);
            ee = temp2[0];
            bb = temp2[1];

            uint[] temp3 = LeftRound1(dd, ee, aa, bb, cc, inputs[2], 15);
            dd = temp3[0];
            aa = temp3[1];

            uint[] temp4 = LeftRound1(cc, dd, ee, aa, bb, inputs[3], 12);
            cc = temp4[0];
            ee = temp4[1];

            uint[] temp5 = LeftRound1(bb, cc, dd, ee, aa, inputs[4], 5);
            bb = temp5[0];
            dd = temp5[1];

            uint[] temp6 = LeftRound1(aa, bb, cc, dd, ee, inputs[5], 8);
            aa = temp6[0];
            cc = temp6[1];

            uint[] temp7 = LeftRound1(ee, aa, bb, cc, dd, inputs[6], 7);
            ee = temp7[0];
            bb = temp7[1];

            uint[] temp8 = LeftRound1(dd, ee, aa, bb, cc, inputs[7], 9);
            dd = temp8[0];
            aa = temp8[1];

            uint[] temp9 = LeftRound1(cc, dd, ee, aa, bb, inputs[8], 11);
            cc = temp9[0];
            ee = temp9[1];

            uint[] temp10 = LeftRound1(bb, cc, dd, ee, aa, inputs[9], 13);
            bb = temp10[0];
            dd = temp10[1];

            uint[] temp11 = LeftRound1(aa, bb, cc, dd, ee, inputs[10], 14);
            aa = temp11[0];
            cc = temp11[1];

            uint[] temp12 = LeftRound1(ee, aa, bb, cc, dd, inputs[11], 15);
            ee = temp12[0];
            bb = temp12[1];

            uint[] temp13 = LeftRound1(dd, ee, aa, bb, cc, inputs[12], 6);
            dd = temp13[0];
            aa = temp13[1];

            uint[] temp14 = LeftRound1(cc, dd, ee, aa, bb, inputs[13], 7);
            cc = temp14[0];
            ee = temp14[1];

            uint[] temp15 = LeftRound1(bb, cc, dd, ee, aa, inputs[14], 9);
            bb = temp15[0];
            dd = temp15[1];

            uint[] temp16 = LeftRound1(aa, bb, cc, dd, ee, inputs[15], 8);
            aa = temp16[0];
            cc = temp16[1];

            // The second group of 16 steps uses F2 with its own constant and reads the words in a
            // permuted order (7, 4, 13, 1, ...) rather than 0 to 15.
            uint[] temp17 = LeftRound2(ee, aa, bb, cc, dd, inputs[7], 7);
            ee = temp17[0];
            bb = temp17[1];

            uint[] temp18 = LeftRound2(dd, ee, aa, bb, cc, inputs[4], 6);
            dd = temp18[0];
            aa = temp18[1];

            uint[] temp19 = LeftRound2(cc, dd, ee, aa, bb, inputs[13], 8);
            cc = temp19[0];
            ee = temp19[1];

            uint[] temp20 = LeftRound2(bb, cc, dd, ee, aa, inputs[1], 13);
            bb = temp20[0];
            dd = temp20[1];

            uint[] temp21 = LeftRound2(aa, bb, cc, dd, ee, inputs[10], 11);
            aa = temp21[0];
            cc = temp21[1];

            uint[] temp22 = LeftRound2(ee, aa, bb, cc, dd, inputs[6], 9);
            ee = temp22[0];
            bb = temp22[1];

            uint[] temp23 = LeftRound2(dd, ee, aa, bb, cc, inputs[15], 7);
            dd = temp23[0];
            aa = temp23[1];

            uint[] temp24 = LeftRound2(cc, dd, ee, aa, bb, inputs[3], 15);
            cc = temp24[0];
            ee = temp24[1];

            uint[] temp25 = LeftRound2(bb, cc, dd, ee, aa, inputs[12], 7);
            bb = temp25[0];
            dd = temp25[1];

            uint[] temp26 = LeftRound2(aa, bb, cc, dd, ee, inputs[0], 12);
            aa = temp26[0];
            cc = temp26[1];

            uint[] temp27 = LeftRound2(ee, aa, bb, cc, dd, inputs[9], 15);
            ee = temp27[0];
            bb = temp27[1];

            uint[] temp28 = LeftRound2(dd, ee, aa, bb, cc, inputs[5], 9);
            dd = temp28[0];
            aa = temp28[1];

            uint[] temp29 = LeftRound2(cc, dd, ee, aa, bb, inputs[2], 11);
            cc = temp29[0];
            ee = temp29[1];

            uint[] temp30 = LeftRound2(bb, cc, dd, ee, aa, inputs[14], 7);
            bb = temp30[0];
            dd = temp30[1];

            uint[] temp31 = LeftRound2(aa, bb, cc, dd, ee, inputs[11], 13);
            aa = temp31[0];
            cc = temp31[1];

            uint[] temp32 = LeftRound2(ee, aa, bb, cc, dd, inputs[8], 12);
            ee = temp32[0];
            bb = temp32[1];

            // The third group uses F3 and a third word order. It continues the same five-way
            // rotation of register roles without a break between groups.
            uint[] temp33 = LeftRound3(dd, ee, aa, bb, cc, inputs[3], 11);
            dd = temp33[0];
            aa = temp33[1];

            uint[] temp34 = LeftRound3(cc, dd, ee, aa, bb, inputs[10], 13);
            cc = temp34[0];
            ee = temp34[1];

            uint[] temp35 = LeftRound3(bb, cc, dd, ee, aa, inputs[14], 6);
            bb = temp35[0];
            dd = temp35[1];

            uint[] temp36 = LeftRound3(aa, bb, cc, dd, ee, inputs[4], 7);
            aa = temp36[0];
            cc = temp36[1];

            uint[] temp37 = LeftRound3(ee, aa, bb, cc, dd, inputs[9], 14);
            ee = temp37[0];
            bb = temp37[1];

            uint[] temp38 = LeftRound3(dd, ee, aa, bb, cc, inputs[15], 9);
            dd = temp38[0];
            aa = temp38[1];

            uint[] temp39 = LeftRound3(cc, dd, ee, aa, bb, inputs[8], 13);
            cc = temp39[0];
            ee = temp39[1];

            uint[] temp40 = LeftRound3(bb, cc, dd, ee, aa, inputs[1], 15);
            bb = temp40[0];
            dd = temp40[1];

            uint[] temp41 = LeftRound3(aa, bb, cc, dd, ee, inputs[2], 14);
            aa = temp41[0];
            cc = temp41[1];

            uint[] temp42 = LeftRound3(ee, aa, bb, cc, dd, inputs[7], 8);
            ee = temp42[0];
            bb = temp42[1];

            uint[] temp43 = LeftRound3(dd, ee, aa, bb, cc, inputs[0], 13);
            dd = temp43[0];
            aa = temp43[1];

            uint[] temp44 = LeftRound3(cc, dd, ee, aa, bb, inputs[6], 6);
            cc = temp44[0];
            ee = temp44[1];

            uint[] temp45 = LeftRound3(bb, cc, dd, ee, aa, inputs[13], 5);
            bb = temp45[0];
            dd = temp45[1];

            uint[] temp46 = LeftRound3(aa, bb, cc, dd, ee, inputs[11], 12);
            aa = temp46[0];
            cc = temp46[1];

            uint[] temp47 = LeftRound3(ee, aa, bb, cc, dd, inputs[5], 7);
            ee = temp47[0];
            bb = temp47[1];

            uint[] temp48 = LeftRound3(dd, ee, aa, bb, cc, inputs[12], 5);
            dd = temp48[0];
            aa = temp48[1];

            // The fourth group uses F4, which picks bits of its first or second argument depending
            // on its third argument.
            uint[] temp49 = LeftRound4(cc, dd, ee, aa, bb, inputs[1], 11);
            cc = temp49[0];
            ee = temp49[1];

            uint[] temp50 = LeftRound4(bb, cc, dd, ee, aa, inputs[9], 12);
            bb = temp50[0];
            dd = temp50[1];

            uint[] temp51 = LeftRound4(aa, bb, cc, dd, ee, inputs[11], 14);
            aa = temp51[0];
            cc = temp51[1];

            uint[] temp52 = LeftRound4(ee, aa, bb, cc, dd, inputs[10], 15);
            ee = temp52[0];
            bb = temp52[1];

            uint[] temp53 = LeftRound4(dd, ee, aa, bb, cc, inputs[0], 14);
            dd = temp53[0];
            aa = temp53[1];

            uint[] temp54 = LeftRound4(cc, dd, ee, aa, bb, inputs[8], 15);
            cc = temp54[0];
            ee = temp54[1];

            uint[] temp55 = LeftRound4(bb, cc, dd, ee, aa, inputs[12], 9);
            bb = temp55[0];
            dd = temp55[1];

            uint[] temp56 = LeftRound4(aa, bb, cc, dd, ee, inputs[4], 8);
            aa = temp56[0];
            cc = temp56[1];

            uint[] temp57 = LeftRound4(ee, aa, bb, cc, dd, inputs[13], 9);
            ee = temp57[0];
            bb = temp57[1];

            uint[] temp58 = LeftRound4(dd, ee, aa, bb, cc, inputs[3], 14);
            dd = temp58[0];
            aa = temp58[1];

            uint[] temp59 = LeftRound4(cc, dd, ee, aa, bb, inputs[7], 5);
            cc = temp59[0];
            ee = temp59[1];

            uint[] temp60 = LeftRound4(bb, cc, dd, ee, aa, inputs[15], 6);
            bb = temp60[0];
            dd = temp60[1];

            uint[] temp61 = LeftRound4(aa, bb, cc, dd, ee, inputs[14], 8);
            aa = temp61[0];
            cc = temp61[1];

            uint[] temp62 = LeftRound4(ee, aa, bb, cc, dd, inputs[5], 6);
            ee = temp62[0];
            bb = temp62[1];

            uint[] temp63 = LeftRound4(dd, ee, aa, bb, cc, inputs[6], 5);
            dd = temp63[0];
            aa = temp63[1];

            uint[] temp64 = LeftRound4(cc, dd, ee, aa, bb, inputs[2], 12);
            cc = temp64[0];
            ee = temp64[1];

            // The fifth and last left group uses F5 with the largest left constant. After it,
            // aa..ee hold the left line's result.
            uint[] temp65 = LeftRound5(bb, cc, dd, ee, aa, inputs[4], 9);
            bb = temp65[0];
            dd = temp65[1];

            uint[] temp66 = LeftRound5(aa, bb, cc, dd, ee, inputs[0], 15);
            aa = temp66[0];
            cc = temp66[1];

            uint[] temp67 = LeftRound5(ee, aa, bb, cc, dd, inputs[5], 5);
            ee = temp67[0];
            bb = temp67[1];

            uint[] temp68 = LeftRound5(dd, ee, aa, bb, cc, inputs[9], 11);
            dd = temp68[0];
            aa = temp68[1];

            uint[] temp69 = LeftRound5(cc, dd, ee, aa, bb, inputs[7], 6);
            cc = temp69[0];
            ee = temp69[1];

            uint[] temp70 = LeftRound5(bb, cc, dd, ee, aa, inputs[12], 8);
            bb = temp70[0];
            dd = temp70[1];

            uint[] temp71 = LeftRound5(aa, bb, cc, dd, ee, inputs[2], 13);
            aa = temp71[0];
            cc = temp71[1];

            uint[] temp72 = LeftRound5(ee, aa, bb, cc, dd, inputs[10], 12);
            ee = temp72[0];
            bb = temp72[1];

            uint[] temp73 = LeftRound5(dd, ee, aa, bb, cc, inputs[14], 5);
            dd = temp73[0];
            aa = temp73[1];

            uint[] temp74 = LeftRound5(cc, dd, ee, aa, bb, inputs[1], 12);
            cc = temp74[0];
            ee = temp74[1];

            uint[] temp75 = LeftRound5(bb, cc, dd, ee, aa, inputs[3], 13);
            bb = temp75[0];
            dd = temp75[1];

            uint[] temp76 = LeftRound5(aa, bb, cc, dd, ee, inputs[8], 14);
            aa = temp76[0];
            cc = temp76[1];

            uint[] temp77 = LeftRound5(ee, aa, bb, cc, dd, inputs[11], 11);
            ee = temp77[0];
            bb = temp77[1];

            uint[] temp78 = LeftRound5(dd, ee, aa, bb, cc, inputs[6], 8);
            dd = temp78[0];
            aa = temp78[1];

            uint[] temp79 = LeftRound5(cc, dd, ee, aa, bb, inputs[15], 5);
            cc = temp79[0];
            ee = temp79[1];

            uint[] temp80 = LeftRound5(bb, cc, dd, ee, aa, inputs[13], 6);
            bb = temp80[0];
            dd = temp80[1];

            //right
            uint[] temp81 = RightRound1(aaa, bbb, ccc, ddd, eee, inputs[5], 8);
            // The right line applies the same five Boolean functions in reverse order, F5 first
            // and F1 last, each with its own constant. It starts from a different word order (5,
            // 14, 7, 0, ...), so the two lines diverge from the first step.
            aaa = temp81[0];
            ccc = temp81[1];

            uint[] temp82 = RightRound1(eee, aaa, bbb, ccc, ddd, inputs[14], 9);
            eee = temp82[0];
            bbb = temp82[1];

            uint[] temp83 = RightRound1(ddd, eee, aaa, bbb, ccc, inputs[7], 9);
            ddd = temp83[0];
            aaa = temp83[1];

            uint[] temp84 = RightRound1(ccc, ddd, eee, aaa, bbb, inputs[0], 11);
            ccc = temp84[0];
            eee = temp84[1];

            uint[] temp85 = RightRound1(bbb, ccc, ddd, eee, aaa, inputs[9], 13);
            bbb = temp85[0];
            ddd = temp85[1];

            uint[] temp86 = RightRound1(aaa, bbb, ccc, ddd, eee, inputs[2], 15);
            aaa = temp86[0];
            ccc = temp86[1];

            uint[] temp87 = RightRound1(eee, aaa, bbb, ccc, ddd, inputs[11], 15);
            eee = temp87[0];
            bbb = temp87[1];

            uint[] temp88 = RightRound1(ddd, eee, aaa, bbb, ccc, inputs[4], 5);
            ddd = temp88[0];
            aaa = temp88[1];

            uint[] temp89 = RightRound1(ccc, ddd, eee, aaa, bbb, inputs[13], 7);
            ccc = temp89[0];
            eee = temp89[1];

            uint[] temp90 = RightRound1(bbb, ccc, ddd, eee, aaa, inputs[6], 7);
            bbb = temp90[0];
            ddd = temp90[1];

            uint[] temp91 = RightRound1(aaa, bbb, ccc, ddd, eee, inputs[15], 8);
            aaa = temp91[0];
            ccc = temp91[1];

            uint[] temp92 = RightRound1(eee, aaa, bbb, ccc, ddd, inputs[8], 11);
            eee = temp92[0];
            bbb = temp92[1];

            uint[] temp93 = RightRound1(ddd, eee, aaa, bbb, ccc, inputs[1], 14);
            ddd = temp93[0];
            aaa = temp93[1];

            uint[] temp94 = RightRound1(ccc, ddd, eee, aaa, bbb, inputs[10], 14);
            ccc = temp94[0];
            eee = temp94[1];

            uint[] temp95 = RightRound1(bbb, ccc, ddd, eee, aaa, inputs[3], 12);
            bbb = temp95[0];
            ddd = temp95[1];

            uint[] temp96 = RightRound1(aaa, bbb, ccc, ddd, eee, inputs[12], 6);
            aaa = temp96[0];
            ccc = temp96[1];

            // The second right group uses F4 with constant 0x5c4dd124, and its word order begins
            // 6, 11, 3, 7.
            uint[] temp97 = RightRound2(eee, aaa, bbb, ccc, ddd, inputs[6], 9);
            eee = temp97[0];
            bbb = temp97[1];

            uint[] temp98 = RightRound2(ddd, eee, aaa, bbb, ccc, inputs[11], 13);
            ddd = temp98[0];
            aaa = temp98[1];

            uint[] temp99 = RightRound2(ccc, ddd, eee, aaa, bbb, inputs[3], 15);
            ccc = temp99[0];
            eee = temp99[1];

            uint[] temp100 = RightRound2(bbb, ccc, ddd, eee, aaa, inputs[7], 7);
            bbb = temp100[0];
            ddd = temp100[1];

            uint[] temp101 = RightRound2(aaa, bbb, ccc, ddd, eee, inputs[0], 12);
            aaa = temp101[0];
            ccc = temp101[1];

            uint[] temp102 = RightRound2(eee, aaa, bbb, ccc, ddd, inputs[13], 8);
            eee = temp102[0];
            bbb = temp102[1];

            uint[] temp103 = RightRound2(ddd, eee, aaa, bbb, ccc, inputs[5], 9);
            ddd = temp103[0];
            aaa = temp103[1];

            uint[] temp104 = RightRound2(ccc, ddd, eee, aaa, bbb, inputs[10], 11);
            ccc = temp104[0];
            eee = temp104[1];

            uint[] temp105 = RightRound2(bbb, ccc, ddd, eee, aaa, inputs[14], 7);
            bbb = temp105[0];
            ddd = temp105[1];

            uint[] temp106 = RightRound2(aaa, bbb, ccc, ddd, eee, inputs[15], 7);
            aaa = temp106[0];
            ccc = temp106[1];

            uint[] temp107 = RightRound2(eee, aaa, bbb, ccc, ddd, inputs[8], 12);
            eee = temp107[0];
            bbb = temp107[1];

            uint[] temp108 = RightRound2(ddd, eee, aaa, bbb, ccc, inputs[12], 7);
            ddd = temp108[0];
            aaa = temp108[1];

            uint[] temp109 = RightRound2(ccc, ddd, eee, aaa, bbb, inputs[4], 6);
            ccc = temp109[0];
            eee = temp109[1];

            uint[] temp110 = RightRound2(bbb, ccc, ddd, eee, aaa, inputs[9], 15);
            bbb = temp110[0];
            ddd = temp110[1];

            uint[] temp111 = RightRound2(aaa, bbb, ccc, ddd, eee, inputs[1], 13);
            aaa = temp111[0];
            ccc = temp111[1];

            uint[] temp112 = RightRound2(eee, aaa, bbb, ccc, ddd, inputs[2], 11);
            eee = temp112[0];
            bbb = temp112[1];

            // The third right group uses F3 with constant 0x6d703ef3.
            uint[] temp113 = RightRound3(ddd, eee, aaa, bbb, ccc, inputs[15], 9);
            ddd = temp113[0];
            aaa = temp113[1];

            uint[] temp114 = RightRound3(ccc, ddd, eee, aaa, bbb, inputs[5], 7);
            ccc = temp114[0];
            eee = temp114[1];

            uint[] temp115 = RightRound3(bbb, ccc, ddd, eee, aaa, inputs[1], 15);
            bbb = temp115[0];
            ddd = temp115[1];

            uint[] temp116 = RightRound3(aaa, bbb, ccc, ddd, eee, inputs[3], 11);
            aaa = temp116[0];
            ccc = temp116[1];

            uint[] temp117 = RightRound3(eee, aaa, bbb, ccc, ddd, inputs[7], 8);
            eee = temp117[0];
            bbb = temp117[1];

            uint[] temp118 = RightRound3(ddd, eee, aaa, bbb, ccc, inputs[14], 6);
            ddd = temp118[0];
            aaa = temp118[1];

            uint[] temp119 = RightRound3(ccc, ddd, eee, aaa, bbb, inputs[6], 6);
            ccc = temp119[0];
            eee = temp119[1];

            uint[] temp120 = RightRound3(bbb, ccc, ddd, eee, aaa, inputs[9], 14);
            bbb = temp120[0];
            ddd = temp120[1];

            uint[] temp121 = RightRound3(aaa, bbb, ccc, ddd, eee, inputs[11], 12);
            aaa = temp121[0];
            ccc = temp121[1];

            uint[] temp122 = RightRound3(eee, aaa, bbb, ccc, ddd, inputs[8], 13);
            eee = temp122[0];
            bbb = temp122[1];

            uint[] temp123 = RightRound3(ddd, eee, aaa, bbb, ccc, inputs[12], 5);
            ddd = temp123[0];
            aaa = temp123[1];

            uint[] temp124 = RightRound3(ccc, ddd, eee, aaa, bbb, inputs[2], 14);
            ccc = temp124[0];
            eee = temp124[1];

            uint[] temp125 = RightRound3(bbb, ccc, ddd, eee, aaa, inputs[10], 13);
            bbb = temp125[0];
            ddd = temp125[1];

            uint[] temp126 = RightRound3(aaa, bbb, ccc, ddd, eee, inputs[0], 13);
            aaa = temp126[0];
            ccc = temp126[1];

            uint[] temp127 = RightRound3(eee, aaa, bbb, ccc, ddd, inputs[4], 7);
            eee = temp127[0];
            bbb = temp127[1];

            uint[] temp128 = RightRound3(ddd, eee, aaa, bbb, ccc, inputs[13], 5);
            ddd = temp128[0];
            aaa = temp128[1];

            // The fourth right group uses F2 with constant 0x7a6d76e9.
            uint[] temp129 = RightRound4(ccc, ddd, eee, aaa, bbb, inputs[8], 15);
            ccc = temp129[0];
            eee = temp129[1];

            uint[] temp130 = RightRound4(bbb, ccc, ddd, eee, aaa, inputs[6], 5);
            bbb = temp130[0];
            ddd = temp130[1];

            uint[] temp131 = RightRound4(aaa, bbb, ccc, ddd, eee, inputs[4], 8);
            aaa = temp131[0];
            ccc = temp131[1];

            uint[] temp132 = RightRound4(eee, aaa, bbb, ccc, ddd, inputs[1], 11);
            eee = temp132[0];
            bbb = temp132[1];

            uint[] temp133 = RightRound4(ddd, eee, aaa, bbb, ccc, inputs[3], 14);
            ddd = temp133[0];
            aaa = temp133[1];

            uint[] temp134 = RightRound4(ccc, ddd, eee, aaa, bbb, inputs[11], 14);
            ccc = temp134[0];
            eee = temp134[1];

            uint[] temp135 = RightRound4(bbb, ccc, ddd, eee, aaa, inputs[15], 6);
            bbb = temp135[0];
            ddd = temp135[1];

            uint[] temp136 = RightRound4(aaa, bbb, ccc, ddd, eee, inputs[0], 14);
            aaa = temp136[0];
            ccc = temp136[1];

            uint[] temp137 = RightRound4(eee, aaa, bbb, ccc, ddd, inputs[5], 6);
            eee = temp137[0];
            bbb = temp137[1];

            uint[] temp138 = RightRound4(ddd, eee, aaa, bbb, ccc, inputs[12], 9);
            ddd = temp138[0];
            aaa = temp138[1];

            uint[] temp139 = RightRound4(ccc, ddd, eee, aaa, bbb, inputs[2], 12);
            ccc = temp139[0];
            eee = temp139[1];

            uint[] temp140 = RightRound4(bbb, ccc, ddd, eee, aaa, inputs[13], 9);
            bbb = temp140[0];
            ddd = temp140[1];

            uint[] temp141 = RightRound4(aaa, bbb, ccc, ddd, eee, inputs[9], 12);
            aaa = temp141[0];
            ccc = temp141[1];

            uint[] temp142 = RightRound4(eee, aaa, bbb, ccc, ddd, inputs[7], 5);
            eee = temp142[0];
            bbb = temp142[1];

            uint[] temp143 = RightRound4(ddd, eee, aaa, bbb, ccc, inputs[10], 15);
            ddd = temp143[0];
            aaa = temp143[1];

            uint[] temp144 = RightRound4(ccc, ddd, eee, aaa, bbb, inputs[14], 8);
            ccc = temp144[0];
            eee = temp144[1];

            // The last right group uses F1 with no constant added, mirroring the first left group.
            uint[] temp145 = RightRound5(bbb, ccc, ddd, eee, aaa, inputs[12], 8);
            bbb = temp145[0];
            ddd = temp145[1];

            uint[] temp146 = RightRound5(aaa, bbb, ccc, ddd, eee, inputs[15], 5);
            aaa = temp146[0];
            ccc = temp146[1];

            uint[] temp147 = RightRound5(eee, aaa, bbb, ccc, ddd, inputs[10], 12);
            eee = temp147[0];
            bbb = temp147[1];

            uint[] temp148 = RightRound5(ddd, eee, aaa, bbb, ccc, inputs[4], 9);
            ddd = temp148[0];
            aaa = temp148[1];

            uint[] temp149 = RightRound5(ccc, ddd, eee, aaa, bbb, inputs[1], 12);
            ccc = temp149[0];
            eee = temp149[1];

            uint[] temp150 = RightRound5(bbb, ccc, ddd, eee, aaa, inputs[5], 5);
            bbb = temp150[0];
            ddd = temp150[1];

            uint[] temp151 = RightRound5(aaa, bbb, ccc, ddd, eee, inputs[8], 14);
            aaa = temp151[0];
            ccc = temp151[1];

            uint[] temp152 = RightRound5(eee, aaa, bbb, ccc, ddd, inputs[7], 6);
            eee = temp152[0];
            bbb = temp152[1];

            uint[] temp153 = RightRound5(ddd, eee, aaa, bbb, ccc, inputs[6], 8);
            ddd = temp153[0];
            aaa = temp153[1];

            uint[] temp154 = RightRound5(ccc, ddd, eee, aaa, bbb, inputs[2], 13);
            ccc = temp154[0];
            eee = temp154[1];

            uint[] temp155 = RightRound5(bbb, ccc, ddd, eee, aaa, inputs[13], 6);
            bbb = temp155[0];
            ddd = temp155[1];

            uint[] temp156 = RightRound5(aaa, bbb, ccc, ddd, eee, inputs[14], 5);
            aaa = temp156[0];
            ccc = temp156[1];

            uint[] temp157 = RightRound5(eee, aaa, bbb, ccc, ddd, inputs[0], 15);
            eee = temp157[0];
            bbb = temp157[1];

            uint[] temp158 = RightRound5(ddd, eee, aaa, bbb, ccc, inputs[3], 13);
            ddd = temp158[0];
            aaa = temp158[1];

            uint[] temp159 = RightRound5(ccc, ddd, eee, aaa, bbb, inputs[9], 11);
            ccc = temp159[0];
            eee = temp159[1];

            uint[] temp160 = RightRound5(bbb, ccc, ddd, eee, aaa, inputs[11], 11);
            bbb = temp160[0];
            ddd = temp160[1];

            // Each new state word is one old state word plus one left register plus one right
            // register, taken crosswise. The sum for word 0 is built in ddd first, because
            // _state[1] is overwritten on the next line. _state[0] is assigned last, because the
            // line before it still reads the old value.
            ddd += cc + _state[1];
            _state[1] = _state[2] + dd + eee;
            _state[2] = _state[3] + ee + aaa;
            _state[3] = _state[4] + aa + bbb;
            _state[4] = _state[0] + bb + ccc;
            _state[0] = ddd;
        }

        /// <summary>
        /// Reads four bytes as one little-endian word: the byte at start is bits 0-7 and the byte
        /// at start + 3 is bits 24-31. The caller must make sure start + 3 is inside the array.
        /// </summary>
        private static uint ReadUInt32(byte[] bytes, int start)
        {
            return (((uint)bytes[start + 3]) << 24) & 0xff000000 |
                       (((uint)bytes[start + 2]) << 16) & 0xff0000 |
                       (((uint)bytes[start + 1]) << 8) & 0xff00 |
                       (((uint)bytes[start])) & 0xff;
        }

        /// <summary>
        /// The inverse of ReadUInt32. It stores the word least significant byte first at start
        /// through start + 3 of the given array.
        /// </summary>
        private static void WriteUInt32(uint bits, byte[] inputs, int start)
        {
            inputs[start + 3] = (byte)((bits >> 24) & 0xff);
            inputs[start + 2] = (byte)((bits >> 16) & 0xff);
            inputs[start + 1] = (byte)((bits >> 8) & 0xff);
            inputs[start] = (byte)((bits) & 0xff);
        }
        /// <summary>
        /// Rotates the 32-bit value left by y bits. The callers pass amounts from 5 to 15, or 10,
        /// so both shift counts stay between 1 and 31.
        /// </summary>
        private static uint RotateLeft(uint x, uint y)
        {
            return ((x << (int)y) | (x >> (int)(32 - (int)y)));
        }

        /// <summary>
        /// Bitwise parity of the three words; each result bit is set when an odd number of the
        /// inputs have it set.
        /// </summary>
        private static uint F1(uint a1, uint a2, uint a3)
        {
            return a1 ^ a2 ^ a3;
        }
        /// <summary>
        /// Selection by x: where a bit of x is 1 the result takes y's bit, and where it is 0 it
        /// takes z's bit.
        /// </summary>
        private static uint F2(uint x, uint y, uint z)
        {
            return (x & y) | (~x & z);
        }
        /// <summary>
        /// OR of x with the complement of y, then XOR with z.
        /// </summary>
        private static uint F3(uint x, uint y, uint z)
        {
            return (x | ~y) ^ z;
        }

        /// <summary>
        /// Selection by z: where a bit of z is 1 the result takes x's bit, otherwise y's bit.
        /// </summary>
        private static uint F4(uint x, uint y, uint z)
        {
            return (x & z) | (y & ~z);
        }

        /// <summary>
        /// x XOR (y OR NOT z). In the RIPEMD-160 step order it is the fifth function.
        /// </summary>
        private static uint F5(uint x, uint y, uint z)
        {
            return x ^ (y | ~z);
        }

        /// <summary>
        /// One left step of the first group: add F1 of the next three registers and the message
        /// word, rotate by s, then add e. The third register is also rotated by 10, because the
        /// standard rotates c in every step. The two changed values are returned, since the uint
        /// arguments are copies.
        /// </summary>
        private static uint[] LeftRound1(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F1(b, c, d) + m;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// Same step shape as LeftRound1, with F2 and the constant 0x5a827999 added before the
        /// rotation.
        /// </summary>
        private static uint[] LeftRound2(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F2(b, c, d) + m + 0x5a827999;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// Same step shape, with F3 and the constant 0x6ed9eba1.
        /// </summary>
        private static uint[] LeftRound3(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F3(b, c, d) + m + 0x6ed9eba1;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// Same step shape, with F4 and the constant 0x8f1bbcdc.
        /// </summary>
        private static uint[] LeftRound4(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F4(b, c, d) + m + 0x8f1bbcdc;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// Same step shape, with F5 and the constant 0xa953fd4e; it is used for the last 16 left
        /// steps.
        /// </summary>
        private static uint[] LeftRound5(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F5(b, c, d) + m + 0xa953fd4e;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// The last right-line group: the same body as LeftRound1, F1 with no constant. Compress
        /// uses it for right steps 65 to 80.
        /// </summary>
        private static uint[] RightRound5(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F1(b, c, d) + m;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// The fourth right-line group: F2 with constant 0x7a6d76e9.
        /// </summary>
        private static uint[] RightRound4(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F2(b, c, d) + m + 0x7a6d76e9;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// The third right-line group: F3 with constant 0x6d703ef3.
        /// </summary>
        private static uint[] RightRound3(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F3(b, c, d) + m + 0x6d703ef3;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// The second right-line group: F4 with constant 0x5c4dd124.
        /// </summary>
        private static uint[] RightRound2(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F4(b, c, d) + m + 0x5c4dd124;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// The first right-line group: F5 with constant 0x50a28be6. The function order is reversed
        /// relative to the left line, which is why the numbering runs backwards.
        /// </summary>
        private static uint[] RightRound1(
            uint a, uint b, uint c, uint d, uint e,
            uint m,
            uint s)
        {
            a += F5(b, c, d) + m + 0x50a28be6;
            a = RotateLeft(a, s) + e;
            c = RotateLeft(c, 10);

            return new uint[] { a, c };
        }

        /// <summary>
        /// Counts how many times the byte count wrapped past 2^32. HashFinal shifts it left by 3 to
        /// form the upper part of the bit length.
        /// </summary>
        private int _lengthHigh;
        /// <summary>
        /// Bytes hashed so far, kept below 2^32 by HashCore. Its low 6 bits equal the number of
        /// bytes pending in _buffer.
        /// </summary>
        private long _lengthLow;
        /// <summary>
        /// Number of valid bytes at the start of _buffer, from 0 to 63 between calls. HashCore
        /// compresses the buffer as soon as it reaches 64.
        /// </summary>
        private int _bufferOffset;
        /// <summary>
        /// The block being assembled. One 64-byte block is the input unit of Compress.
        /// </summary>
        private byte[] _buffer = new byte[64];
        /// <summary>
        /// The five chaining words. Initialize loads them, Compress updates them, and HashFinal
        /// serialises them into the digest.
        /// </summary>
        private uint[] _state = new uint[5];
    }
}
