/*
 * Wraps a single ulong as a mutable reference object that can be loaded from bytes through
 * StringHelper, turned back into eight big-endian bytes or a hex string, and combined
 * arithmetically. Loading methods overwrite the stored value in place, while every arithmetic,
 * shift and bitwise method returns a new instance and leaves both operands unchanged.
 */
using System;

namespace FileTransfer
{
    internal class UInt64Value
    {
        #region Fields
        private ulong value;
        #endregion

        #region Constructors and Initializers
        public UInt64Value()
        {
            value = 0x0;
        }

        public UInt64Value(ulong initialValue)
        {
            value = initialValue;
        }

        public UInt64Value(byte[] data, int offset) : this(data, offset, 8)
        {
        }

        /// <summary>
        /// Size sets how many bytes StringHelper.ToInt64 reads from offset; the signed result is
        /// reinterpreted as unsigned, so a negative result becomes a large value.
        /// </summary>
        public UInt64Value(byte[] data, int offset, int size)
        {
            value = (ulong)StringHelper.ToInt64(data, offset, size);
        }

        public void ReadFromBytes(byte[] data, int offset)
        {
            ReadFromBytesSized(data, offset, 8);
        }

        public void ReadFromBytesSized(byte[] data, int offset, int size)
        {
            value = (ulong)StringHelper.ToInt64(data, offset, size);
        }
        #endregion

        #region Arithmetic, boolean, and comparison methods
        public byte[] ToBytes()
        {
            byte[] result = new byte[8];
            // Writes the most significant byte first: 0x0102030405060708 yields bytes 01 02 03 04
            // 05 06 07 08.
            result[7] = (byte)(value       & 0xFF);
            result[6] = (byte)(value >> 8  & 0xFF);
            result[5] = (byte)(value >> 16 & 0xFF);
            result[4] = (byte)(value >> 24 & 0xFF);
            result[3] = (byte)(value >> 32 & 0xFF);
            result[2] = (byte)(value >> 40 & 0xFF);
            result[1] = (byte)(value >> 48 & 0xFF);
            result[0] = (byte)(value >> 56 & 0xFF);
            return result;
        }

        public ulong GetValue()
        {
            return value;
        }

        public void Reset()
        {
            value = 0;
        }

        /// <summary>
        /// Sums wrap modulo 2^64 in the default unchecked context instead of throwing.
        /// </summary>
        public UInt64Value Add(UInt64Value other)
        {
            return new UInt64Value() { value = this.value + other.value };
        }

        public UInt64Value AddUInt32(uint other)
        {
            return new UInt64Value() { value = this.value + other };
        }

        public UInt64Value Subtract(UInt64Value other)
        {
            return new UInt64Value() { value = this.value - other.value };
        }

        public UInt64Value SubtractInt32(int other)
        {
            // A negative argument casts to a huge ulong, so SubtractInt32(-1) wraps around and
            // adds one.
            return new UInt64Value() { value = this.value - (ulong)other };
        }

        public UInt64Value Multiply(UInt64Value other)
        {
            return new UInt64Value() { value = this.value * other.value };
        }

        public UInt64Value MultiplyInt32(int other)
        {
            return new UInt64Value() { value = this.value * (ulong)other };
        }

        public static UInt64Value MultiplyUInt32(uint left, uint right)
        {
            // Both factors are widened before multiplying, so the product cannot overflow:
            // (2^32-1)^2 still fits in 64 bits.
            return new UInt64Value() { value = (ulong)left * (ulong)right };
        }

        public UInt64Value Modulo(UInt64Value other)
        {
            // A zero divisor throws DivideByZeroException.
            return new UInt64Value() { value = this.value % other.value };
        }

        public UInt64Value ShiftRight(int bits)
        {
            // Only the low six bits of the shift count are used, so ShiftRight(64) returns the
            // value unchanged.
            return new UInt64Value() { value = this.value >> bits };
        }

        public UInt64Value And(UInt64Value other)
        {
            return new UInt64Value() { value = this.value & other.value };
        }

        public UInt64Value Xor(UInt64Value other)
        {
            return new UInt64Value() { value = this.value ^ other.value };
        }

        public int CompareTo(UInt64Value other)
        {
            return value.CompareTo(other.value);
        }
        #endregion

        #region Object overrides
        public override string ToString()
        {
            // The hex text follows the big-endian byte order of ToBytes.
            return StringHelper.ToHexString(ToBytes());
        }
        #endregion
    }
}
