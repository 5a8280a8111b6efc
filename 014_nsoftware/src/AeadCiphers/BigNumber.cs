/*
 * Implements fixed-capacity multi-precision integers as a sign flag plus a magnitude. The
 * magnitude is held as little-endian 32-bit words in an array of MaxDigits words, allocated when
 * the instance is built. Most operations are static and write into a result instance the caller
 * supplies, so callers reuse buffers and swap them through one-element arrays. Addition and
 * subtraction dispatch on the signs to magnitude-only helpers, and Modulo is bit-serial long
 * division. ModPow puts the base into Montgomery form, runs left-to-right square-and-multiply with
 * MontgomeryMultiply, and calls ExtendedGcd once to get the per-word Montgomery constant. Sizes
 * beyond the fixed capacity raise CryptographicException instead of growing the array.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
	internal class BigNumber
	{
		public const long UintMask = 0xffffffffL;
		public const string OverflowMessage = "Number too large";
		public const string DivideByZeroMessage = "Division by zero";
		/// <summary>
		/// Number of words in use, counted up from Digits[0], with a minimum of one. Words at or
		/// above Length are not guaranteed to be zero. IsGreater decides by Length first, so zero
		/// top words left inside Length make a value compare as larger.
		/// </summary>
		public int Length;
		public uint[] Digits;
		/// <summary>
		/// Zero is normally marked positive too. Add and Subtract flip this flag on their inputs
		/// for an inner call and then restore it.
		/// </summary>
		public bool Positive;
		/// <summary>
		/// Capacity in 32-bit words for every instance, 768 × 32 = 24576 bits; each constructor
		/// allocates this many words.
		/// </summary>
		public static short MaxDigits = 768;
		/// <summary>
		/// Shared instances. SetZero, AssignOne and FillRandom copy Zero's words to clear other
		/// numbers, and Increment adds One, so neither instance may be written to.
		/// </summary>
		public static BigNumber Zero = new BigNumber(0);
		public static BigNumber One = new BigNumber(1);

		/// <summary>
		/// The parameterless constructor yields 1, not 0, so temporaries made with it start as one
		/// until they are overwritten.
		/// </summary>
		public BigNumber()
			: this(1)
		{
		}

		public BigNumber(uint value)
		{
			Digits = new uint[MaxDigits];
			Digits[0] = value;
			Length = 1;
			Positive = true;
		}

		public void SetOne()
		{
			AssignOne(this);
		}

		/// <summary>
		/// Resets to +1 and clears every word above the first by copying from Zero. Unlike SetZero,
		/// it also sets Positive.
		/// </summary>
		public static void AssignOne(BigNumber value)
		{
			value.Length = 1;
			value.Digits[0] = 1u;
			Array.Copy(Zero.Digits, 1, value.Digits, 1, MaxDigits - 1);
			value.Positive = true;
		}

		/// <summary>
		/// Fills the lowest count words with random 32-bit words, one 4-byte draw per word, and
		/// zeroes the words above them; count must be below MaxDigits. Length is set to count even
		/// when the top random word happens to be zero.
		/// </summary>
		public static void FillRandom(BigNumber value, int count)
		{
			if (count >= MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			byte[] buffer = new byte[4];
			for (int i = 0; i < count; i++)
			{
				RandomGenerator.FillRandom(buffer, 0, 4);
				value.Digits[i] = (uint)BufferHelper.ReadUInt32(buffer);
			}
			value.Length = count;
			value.Positive = true;
			Array.Copy(Zero.Digits, 0, value.Digits, value.Length, MaxDigits - value.Length);
		}

		/// <summary>
		/// Copies the words into an int array in reverse order, most significant word first, and
		/// records the sign as 1 for positive and 0 otherwise.
		/// </summary>
		public static Asn1Integer ToSignedParts(BigNumber value)
		{
			int count = value.Length;
			int[] words = new int[count];
			for (int i = 0; i < count; i++)
			{
				words[i] = (int)value.Digits[count - 1 - i];
			}
			return new Asn1Integer(new byte[1])
			{
				MagnitudeWords = words,
				Sign = (value.Positive ? 1 : 0)
			};
		}

		/// <summary>
		/// Reverses the word order used by ToSignedParts, so MagnitudeWords[0] lands in the top
		/// word. Only count words are written, and higher words keep their old contents. Any Sign
		/// of zero or more gives Positive.
		/// </summary>
		public static void FromSignedParts(Asn1Integer source, BigNumber target)
		{
			int count = source.MagnitudeWords.Length;
			target.Length = count;
			for (int i = 0; i < count; i++)
			{
				target.Digits[count - 1 - i] = (uint)source.MagnitudeWords[i];
			}
			target.Positive = source.Sign >= 0;
		}

		public static void FromBytes(byte[] data, BigNumber result)
		{
			FromBytesRange(data, 0, data.Length, result);
		}

		/// <summary>
		/// Reads count bytes as a big-endian unsigned integer. Full words are taken from the end of
		/// the range backwards, so the last four bytes become Digits[0]. Example: bytes 01 02 03 04
		/// 05 give Digits[0] = 0x02030405 with one byte left over, then Digits[1] = 0x01 and Length
		/// 2.
		/// </summary>
		public static void FromBytesRange(byte[] data, int offset, int count, BigNumber result)
		{
			if (count >> 2 > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			result.Length = count >> 2;
			int remaining = count;
			for (int i = 0; i < result.Length; i++)
			{
				result.Digits[i] = (uint)(((data[offset + remaining - 4] & 0xFF) << 24) | ((data[offset + remaining - 3] & 0xFF) << 16) | ((data[offset + remaining - 2] & 0xFF) << 8) | (data[offset + remaining - 1] & 0xFF));
				remaining -= 4;
			}
			// The one to three leading bytes left over form a partial top word, filled from its
			// low byte upward as remaining counts down.
			if (remaining > 0)
			{
				result.Length++;
				result.Digits[result.Length - 1] = 0u;
				for (int i = 0; remaining > 0; i += 8)
				{
					result.Digits[result.Length - 1] |= result.Digits[result.Length - 1] | ((uint)(data[offset + remaining - 1] & 0xFF) << i);
					remaining--;
				}
			}
			// Drops zero top words while keeping at least one, so leading zero bytes do not
			// inflate Length.
			for (; result.Digits[result.Length - 1] == 0 && result.Length > 1; result.Length--)
			{
			}
		}

		/// <summary>
		/// Positions here are 1-based: position 1 is bit 0 of Digits[0], and position 33 is bit 0
		/// of Digits[1]. This matches GetBitLength, which Modulo and ModPow pair with this method.
		/// </summary>
		public static int GetBit(BigNumber value, int position)
		{
			return (int)(value.Digits[position - 1 >> 5] >> (position - 1 & 0x1F)) & 1;
		}

		/// <summary>
		/// Positions here are 0-based, unlike GetBit. Setting a bit beyond Length raises Length to
		/// cover that word, but words between the old and new length are not cleared.
		/// </summary>
		public static void SetBit(BigNumber value, int position, bool bitValue)
		{
			if (value.Length > MaxDigits || position >> 5 >= MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			if (bitValue)
			{
				value.Digits[position >> 5] |= (uint)(1 << (position & 0x1F));
			}
			else
			{
				value.Digits[position >> 5] &= (uint)(~(1 << (position & 0x1F)));
			}
			if (position >> 5 >= value.Length)
			{
				value.Length = (position >> 5) + 1;
			}
		}

		/// <summary>
		/// Adds the shared One into value itself through Add, so the usual sign handling applies.
		/// </summary>
		public static void Increment(BigNumber value)
		{
			Add(value, One, value);
		}

		/// <summary>
		/// Needs a spare word above Length, because the carry out of the top word is written to
		/// Digits[Length]. Example: Length 1 with Digits[0] = 0x80000000 becomes Digits[0] = 0,
		/// Digits[1] = 1, Length 2.
		/// </summary>
		public static void ShiftLeftOne(BigNumber value)
		{
			if (value.Length >= MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			value.Digits[value.Length] = 0u;
			// Runs from the top down, so each word reads its lower neighbour before that neighbour
			// is shifted.
			for (int i = value.Length; i >= 1; i--)
			{
				value.Digits[i] = (value.Digits[i] << 1) | (value.Digits[i - 1] >> 31);
			}
			value.Digits[0] <<= 1;
			if (value.Digits[value.Length] != 0)
			{
				value.Length++;
			}
		}

		/// <summary>
		/// Splits bits into whole words and a remainder of 0 to 31 bits; for example, 40 gives one
		/// word and 8 bits.
		/// </summary>
		public static void ShiftLeft(BigNumber value, int bits)
		{
			if (bits == 0)
			{
				return;
			}
			int words = bits >> 5;
			int bitShift = bits & 0x1F;
			if (value.Length + words >= MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			int i;
			if (bitShift == 0)
			{
				// Moves words top-down so that an overlapping move never overwrites a word that
				// has not been read yet.
				for (i = value.Length - 1; i >= 0; i--)
				{
					value.Digits[i + words] = value.Digits[i];
				}
				for (i = words - 1; i >= 0; i--)
				{
					value.Digits[i] = 0u;
				}
				value.Length += words;
				return;
			}
			// Bits pushed out of the old top word go into a new top word, which stays inside
			// Length only if it is nonzero.
			value.Digits[value.Length + words] = value.Digits[value.Length - 1] >> 32 - bitShift;
			for (i = value.Length - 1; i >= 1; i--)
			{
				value.Digits[i + words] = (value.Digits[i] << bitShift) | (value.Digits[i - 1] >> 32 - bitShift);
			}
			value.Digits[words] = value.Digits[0] << bitShift;
			for (i = words - 1; i >= 0; i--)
			{
				value.Digits[i] = 0u;
			}
			if (value.Digits[value.Length + words] != 0)
			{
				value.Length = value.Length + words + 1;
			}
			else
			{
				value.Length += words;
			}
		}

		/// <summary>
		/// Writes source shifted left by bits into result one bit at a time. It consumes a copy of
		/// source from its low end with ShiftRightOne, so source itself is unchanged. Result words
		/// up to the needed length are cleared first, and the result's sign is not set.
		/// </summary>
		public static void ShiftLeftTo(BigNumber source, int bits, BigNumber result)
		{
			int wordShift = bits >> 5;
			int bitShift = bits % 32;
			if (wordShift + source.Length + 1 > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			BigNumber remaining = new BigNumber();
			CopyFrom(ref remaining, source);
			for (uint i = 0u; i < (uint)(wordShift + source.Length + 1); i++)
			{
				result.Digits[(int)i] = 0u;
			}
			for (uint i = 0u; !IsZero(remaining); i++)
			{
				int bit = (int)remaining.Digits[0] & 1;
				// index sits one above the target word so that a shift past bit 31 can bump it,
				// and the -1 below undoes that offset. Example: bits = 0 and i = 0 give index 1
				// and shift 0, so the bit goes to Digits[0].
				uint index = (uint)((long)(i >> 5) + (long)wordShift + 1L);
				int shift = (int)(i % 32) + bitShift;
				if (shift >= 32)
				{
					shift -= 32;
					index += 1;
				}
				result.Digits[(int)index - 1] = result.Digits[(int)index - 1] | (uint)(bit << shift);
				ShiftRightOne(remaining);
			}
			result.Length = source.Length + wordShift + 1;
			TrimLeadingZeros(result);
		}

		/// <summary>
		/// Digits[Length] is zeroed first so the top word gets a zero shifted in from above. At
		/// most one word is trimmed, which is enough because a one-bit shift shrinks the value by
		/// at most one word.
		/// </summary>
		public static void ShiftRightOne(BigNumber value)
		{
			if (value.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			value.Digits[value.Length] = 0u;
			for (int i = 0; i < value.Length; i++)
			{
				value.Digits[i] = (value.Digits[i] >> 1) | (value.Digits[i + 1] << 31);
			}
			if (value.Digits[value.Length - 1] == 0 && value.Length > 1)
			{
				value.Length--;
			}
		}

		/// <summary>
		/// Example: bits = 33 gives words 1 and bitShift 1. Each kept word combines its source word
		/// shifted right by one with the low bit of the next higher word.
		/// </summary>
		public static void ShiftRight(BigNumber value, int bits)
		{
			if (bits == 0)
			{
				return;
			}
			if (value.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			int words = bits >> 5;
			int bitShift = bits & 0x1F;
			// Shifting out as many words as the value holds, or more, gives zero.
			if (words >= value.Length)
			{
				value.Length = 1;
				value.Digits[0] = 0u;
				return;
			}
			int i;
			if (bitShift == 0)
			{
				for (i = 0; i < value.Length - words; i++)
				{
					value.Digits[i] = value.Digits[i + words];
				}
				value.Length = value.Length - words;
				return;
			}
			for (i = 0; i < value.Length - words - 1; i++)
			{
				value.Digits[i] = (value.Digits[i + words + 1] << 32 - bitShift) | (value.Digits[i + words] >> bitShift);
			}
			// The top kept word takes bits only from the old top word. It is dropped from Length
			// when all of its bits were shifted out.
			value.Digits[value.Length - words - 1] = value.Digits[value.Length - 1] >> bitShift;
			if (value.Digits[value.Length - words - 1] == 0)
			{
				value.Length = value.Length - words - 1;
			}
			else
			{
				value.Length -= words;
			}
		}

		/// <summary>
		/// Adds a 32-bit addend to the magnitude, writing result words 0 to Length-1; the result's
		/// sign is not set. A carry out of Digits[0] is detected when Digits[0] &gt; 0xFFFFFFFF -
		/// addend, as with 0xFFFFFFFF + 1. The carry turns a run of all-ones words into zeros and
		/// adds one to the first word that is not all ones, or else appends a new top word of 1.
		/// </summary>
		public static void AddUint(BigNumber value, uint addend, BigNumber result)
		{
			if (value.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			result.Length = value.Length;
			if (value.Length == 0)
			{
				return;
			}
			if ((ulong)(value.Digits[0] & 0xFFFFFFFFu) > 4294967295uL - (uint)(addend & 0xFFFFFFFFu))
			{
				result.Digits[0] = value.Digits[0] + addend;
				int i;
				for (i = 1; i < value.Length && value.Digits[i] == uint.MaxValue; i++)
				{
					result.Digits[i] = 0u;
				}
				if (i < value.Length)
				{
					result.Digits[i] = value.Digits[i] + 1;
					i++;
					for (; i < value.Length; i++)
					{
						result.Digits[i] = value.Digits[i];
					}
				}
				else
				{
					if (result.Length >= MaxDigits)
					{
						throw new CryptographicException("Number too large");
					}
					result.Digits[i] = 1u;
					result.Length++;
				}
			}
			else
			{
				result.Digits[0] = value.Digits[0] + addend;
				for (int i = 1; i < value.Length; i++)
				{
					result.Digits[i] = value.Digits[i];
				}
			}
		}

		/// <summary>
		/// Signed addition: mixed signs become a magnitude subtraction, and equal signs add the
		/// magnitudes and keep the sign. For mixed signs, the negative input's flag is set to
		/// positive for the subtraction. It is restored afterwards unless that input is also
		/// result, whose sign Subtract has just set.
		/// </summary>
		public static void Add(BigNumber left, BigNumber right, BigNumber result)
		{
			if (left.Length > MaxDigits || right.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			if (left.Positive && !right.Positive)
			{
				right.Positive = true;
				Subtract(left, right, result);
				if (!object.ReferenceEquals(right, result))
				{
					right.Positive = false;
				}
			}
			else if (!left.Positive && right.Positive)
			{
				left.Positive = true;
				Subtract(right, left, result);
				if (!object.ReferenceEquals(left, result))
				{
					left.Positive = false;
				}
			}
			else
			{
				BigNumber target = result;
				// AddMagnitudes needs the operand with more words passed first.
				if (left.Length < right.Length)
				{
					AddMagnitudes(right, left, target);
				}
				else
				{
					AddMagnitudes(left, right, target);
				}
			}
		}

		/// <summary>
		/// The larger operand must have at least as many words as the smaller one. Words are added
		/// with a 64-bit accumulator whose upper half carries into the next word, and any carry
		/// then ripples through the larger operand's remaining words. The result is negative only
		/// if both inputs are negative.
		/// </summary>
		private static void AddMagnitudes(BigNumber larger, BigNumber smaller, BigNumber result)
		{
			result.Positive = true;
			uint[] largerDigits = larger.Digits;
			uint[] smallerDigits = smaller.Digits;
			uint[] resultDigits = result.Digits;
			int largerLength = larger.Length;
			int smallerLength = smaller.Length;
			long sum = 0L;
			int i;
			for (i = 0; i < smallerLength; i++)
			{
				sum = (long)(largerDigits[i] & 0xFFFFFFFFu) + (long)(smallerDigits[i] & 0xFFFFFFFFu) + (sum >> 32);
				resultDigits[i] = (uint)sum;
			}
			bool carry = (sum >> 32) != 0;
			for (; i < largerLength && carry; i++)
			{
				// A word becomes zero after adding one only if it was 0xFFFFFFFF, and in that case
				// the carry continues.
				carry = (resultDigits[i] = largerDigits[i] + 1u) == 0;
			}
			for (; i < largerLength; i++)
			{
				resultDigits[i] = largerDigits[i];
			}
			if (carry)
			{
				result.Digits[largerLength] = 1u;
				result.Length = largerLength + 1;
			}
			else
			{
				result.Length = largerLength;
			}
			if (!larger.Positive && !smaller.Positive)
			{
				result.Positive = false;
			}
		}

		/// <summary>
		/// Signed subtraction by cases: -a - b = -(a + b), a - (-b) = a + b, and -a - (-b) = b - a.
		/// With both signs positive, the smaller magnitude is taken from the larger, and the result
		/// is negated when right exceeds left. Input sign flags are flipped for the inner call and
		/// restored afterwards.
		/// </summary>
		public static void Subtract(BigNumber left, BigNumber right, BigNumber result)
		{
			if (!left.Positive && right.Positive)
			{
				left.Positive = true;
				Add(left, right, result);
				left.Positive = false;
				result.Positive = false;
				return;
			}
			if (left.Positive && !right.Positive)
			{
				right.Positive = true;
				Add(left, right, result);
				right.Positive = false;
				result.Positive = true;
				return;
			}
			if (!left.Positive && !right.Positive)
			{
				left.Positive = true;
				right.Positive = true;
				Subtract(right, left, result);
				if (!object.ReferenceEquals(right, result))
				{
					right.Positive = false;
				}
				if (!object.ReferenceEquals(left, result))
				{
					left.Positive = false;
				}
				return;
			}
			if (IsGreater(right, left))
			{
				SubtractMagnitudes(right, left, result);
				result.Positive = false;
			}
			else
			{
				SubtractMagnitudes(left, right, result);
			}
			if (!left.Positive && !right.Positive)
			{
				result.Positive = !result.Positive;
			}
		}

		/// <summary>
		/// Requires |larger| ≥ |smaller|; equal magnitudes go straight to SetZero. Borrows travel
		/// in the signed 64-bit difference, whose arithmetic shift right by 32 is -1 after a borrow
		/// and 0 otherwise. Example: 0 - 1 stores 0xFFFFFFFF and passes -1 into the next word.
		/// </summary>
		private static void SubtractMagnitudes(BigNumber larger, BigNumber smaller, BigNumber result)
		{
			if (AreEqual(larger, smaller))
			{
				SetZero(result);
				return;
			}
			int largerLength = larger.Length;
			int smallerLength = smaller.Length;
			uint[] resultDigits = result.Digits;
			uint[] largerDigits = larger.Digits;
			uint[] smallerDigits = smaller.Digits;
			long difference = 0L;
			int i;
			for (i = 0; i < smallerLength; i++)
			{
				difference = (long)(largerDigits[i] & 0xFFFFFFFFu) - (long)(smallerDigits[i] & 0xFFFFFFFFu) + (difference >> 32);
				resultDigits[i] = (uint)difference;
			}
			for (bool borrow = (difference >> 32) != 0; i < largerLength && borrow; i++)
			{
				// A word becomes 0xFFFFFFFF after subtracting one only if it was zero, and in that
				// case the borrow continues.
				borrow = (resultDigits[i] = largerDigits[i] - 1u) == uint.MaxValue;
			}
			for (; i < largerLength; i++)
			{
				resultDigits[i] = largerDigits[i];
			}
			result.Length = largerLength;
			while (result.Digits[result.Length - 1] == 0 && result.Length > 1)
			{
				result.Length--;
			}
			result.Positive = true;
		}

		/// <summary>
		/// Adds multiplier times the top count words of source, starting at index Length - count,
		/// into target from target[index] upward. It returns the final carry word.
		/// </summary>
		private static uint MultiplyAccumulate(uint[] target, BigNumber source, int index, int count, uint multiplier)
		{
			long factor = multiplier & 0xFFFFFFFFu;
			long carry = 0L;
			uint[] digits = source.Digits;
			int length = source.Length;
			for (int i = length - count; i < length; i++)
			{
				long sum = ((long)(digits[i] & 0xFFFFFFFFu) * factor) + (long)(target[index] & 0xFFFFFFFFu) + carry;
				target[index++] = (uint)sum;
				carry = (sum >> 32) & 0xFFFFFFFFu;
			}
			return (uint)carry;
		}

		/// <summary>
		/// Adds addend to words[index + count]. If that overflows, it increments up to count higher
		/// words until one does not wrap to zero, and returns 1 only if the carry passes all of
		/// them.
		/// </summary>
		private static int PropagateCarry(uint[] words, int index, int count, uint addend)
		{
			index += count;
			long sum = (long)(words[index] & 0xFFFFFFFFu) + (long)(addend & 0xFFFFFFFFu);
			words[index] = (uint)sum;
			if ((sum >> 32) == 0L)
			{
				return 0;
			}
			while (--count >= 0)
			{
				index++;
				words[index]++;
				if (words[index] != 0)
				{
					return 0;
				}
			}
			return 1;
		}

		/// <summary>
		/// Shifts the used words left by 1 to 31 bits in place. Bits shifted out of the top word
		/// are dropped, so the caller must leave room in the top word.
		/// </summary>
		private static void ShiftLeftBits(BigNumber value, int bits)
		{
			if (value.Length == 0 || bits == 0)
			{
				return;
			}
			int backShift = 32 - bits;
			uint current;
			uint next = value.Digits[value.Length - 1];
			for (int i = value.Length - 1; i >= 1; i--)
			{
				current = next;
				next = value.Digits[i - 1];
				value.Digits[i] = (current << bits) | (next >> backShift);
			}
			value.Digits[0] <<= bits;
		}

		/// <summary>
		/// Squares by halving and doubling. The first pass stores the squares of all words, shifted
		/// right one bit. The second adds each cross product word[i]·word[j] with i &lt; j once,
		/// and a final left shift by one gives the squares plus twice the cross products. result
		/// must be a separate instance from value.
		/// </summary>
		public static void Square(BigNumber value, ref BigNumber result)
		{
			int count = value.Length << 1;
			if (count > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			result.Length = count;
			uint[] source = value.Digits;
			uint[] target = result.Digits;
			int lastBit = 0;
			int index = count - 1;
			ulong product;
			for (int i = value.Length - 1; i >= 0; i--)
			{
				ulong word = (ulong)(source[i] & 0xFFFFFFFFu);
				product = word * (word & 0xFFFFFFFFu);
				// lastBit carries the lowest bit of the higher word's square, which the right
				// shift dropped, into bit 31 of the word below. Casting to int and shifting by 31
				// keeps only that bit.
				target[index--] = (uint)((lastBit << 31) | (int)(product >> 33));
				target[index--] = (uint)(product >> 1);
				lastBit = (int)product;
			}
			index = 0;
			int position = 1;
			for (; index < value.Length; index++)
			{
				uint digit = source[index];
				digit = MultiplyAccumulate(target, value, position, value.Length - index - 1, digit);
				// The products of word index with the words above it land from position 2·index +
				// 1 upward. The returned carry is added just past them, at index + Length.
				PropagateCarry(target, position - 1, value.Length - index, digit);
				position += 2;
			}
			ShiftLeftBits(result, 1);
			// The doubling cannot restore the bit halved away from the lowest square. A square has
			// the same parity as its root, so that bit equals the low bit of the lowest word.
			target[0] |= (uint)((int)source[0] & 1);
			TrimLeadingZeros(result);
		}

		/// <summary>
		/// Schoolbook multiplication: the first row writes right times the lowest word of left.
		/// Each later row j accumulates right times word j of left into target from word j, and
		/// stores its carry at word right.Length + j. result must be a separate instance, because
		/// its words are written while input words are still being read. A zero input sends the
		/// result through SetZero.
		/// </summary>
		public static void Multiply(BigNumber left, BigNumber right, ref BigNumber result)
		{
			if (left.Length > MaxDigits || right.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			if (IsZero(left) || IsZero(right))
			{
				SetZero(result);
				return;
			}
			long carry = 0L;
			int leftLength = left.Length;
			int rightLength = right.Length;
			uint[] leftDigits = left.Digits;
			uint[] rightDigits = right.Digits;
			uint[] target = result.Digits;
			int offset = 0;
			int i;
			for (i = 0; i < rightLength; i++)
			{
				long product = (long)(rightDigits[i] & 0xFFFFFFFFu) * (leftDigits[0] & 0xFFFFFFFFu) + carry;
				target[i] = (uint)product;
				carry = (product >> 32) & 0xFFFFFFFFu;
			}
			target[offset + i] = (uint)carry;
			for (int j = 1; j < leftLength; j++)
			{
				carry = 0L;
				int index = j;
				i = 0;
				for (; i < rightLength; i++)
				{
					long product = (long)(rightDigits[i] & 0xFFFFFFFFu) * (leftDigits[j] & 0xFFFFFFFFu) + (target[index] & 0xFFFFFFFFu) + carry;
					target[index++] = (uint)product;
					carry = (product >> 32) & 0xFFFFFFFFu;
				}
				target[rightLength + j] = (uint)carry;
			}
			result.Length = leftLength + rightLength;
			if (left.Positive ^ right.Positive)
			{
				result.Positive = false;
			}
			else
			{
				result.Positive = true;
			}
			TrimLeadingZeros(result);
		}

		/// <summary>
		/// Keeps at least one word, so zero ends with Length 1.
		/// </summary>
		public static void TrimLeadingZeros(BigNumber value)
		{
			if (value.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			int index = value.Length - 1;
			for (; index > 0 && value.Digits[index] == 0; index--)
			{
			}
			value.Length = index + 1;
		}

		/// <summary>
		/// The one-element arrays act as swappable slots, so two buffers trade roles without
		/// copying their words.
		/// </summary>
		public static void SwapReferences(BigNumber[] first, BigNumber[] second)
		{
			BigNumber temp = first[0];
			first[0] = second[0];
			second[0] = temp;
		}

		/// <summary>
		/// Returns true if Length is below 1 or every used word is 0; the sign is ignored.
		/// </summary>
		public static bool IsZero(BigNumber value)
		{
			if (value.Length < 1 || (value.Length == 1 && value.Digits[0] == 0))
			{
				return true;
			}
			for (int i = 0; i < value.Length; i++)
			{
				if (value.Digits[i] != 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Positions here are 0-based, and negative positions return false. There is no check
		/// against Length, so words above Length are read as stored.
		/// </summary>
		public static bool TestBit(BigNumber value, int position)
		{
			if (position < 0)
			{
				return false;
			}
			return (value.Digits[position >> 5] & (1 << (position & 0x1F))) != 0;
		}

		/// <summary>
		/// Compares magnitudes only and ignores signs. Length decides first, so both values are
		/// assumed trimmed; with equal lengths it scans down from the top word to the first
		/// difference.
		/// </summary>
		public static bool IsGreater(BigNumber left, BigNumber right)
		{
			int leftLength = left.Length;
			int rightLength = right.Length;
			if (leftLength == rightLength)
			{
				int i;
				for (i = leftLength - 1; i > 0 && left.Digits[i] == right.Digits[i]; i--)
				{
				}
				return left.Digits[i] > right.Digits[i];
			}
			return leftLength > rightLength;
		}

		/// <summary>
		/// Requires equal lengths and words. A sign mismatch counts only when the value is nonzero,
		/// so +0 and -0 compare equal.
		/// </summary>
		public static bool AreEqual(BigNumber left, BigNumber right)
		{
			if (left.Length != right.Length)
			{
				return false;
			}
			if ((left.Positive ^ right.Positive) && (!IsZero(left) || !IsZero(right)))
			{
				return false;
			}
			for (int i = 0; i < left.Length; i++)
			{
				if (left.Digits[i] != right.Digits[i])
				{
					return false;
				}
			}
			return true;
		}

		public static bool IsEven(BigNumber value)
		{
			if ((value.Digits[0] & 1) == 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clears all words and sets Length to 1, but leaves Positive as it was.
		/// </summary>
		public static void SetZero(BigNumber value)
		{
			Array.Copy(Zero.Digits, 0, value.Digits, 0, MaxDigits);
			value.Length = 1;
		}

		/// <summary>
		/// Copies all MaxDigits words, not only Length, along with the length and sign; target is
		/// modified in place.
		/// </summary>
		public static void CopyFrom(ref BigNumber target, BigNumber source)
		{
			Array.Copy(source.Digits, 0, target.Digits, 0, MaxDigits);
			target.Length = source.Length;
			target.Positive = source.Positive;
		}

		/// <summary>
		/// Returns the 1-based position of the highest set bit, which is the top position to pass
		/// to GetBit. Example: Digits[0] = 5 with Length 1 gives 3, binary 101. Zero gives 0.
		/// </summary>
		public static int GetBitLength(BigNumber value)
		{
			int index = value.Length - 1;
			for (; index > 1 && value.Digits[index] == 0; index--)
			{
			}
			uint top = value.Digits[index];
			for (index <<= 5; top != 0; top >>= 1, index++)
			{
			}
			return index;
		}

		/// <summary>
		/// Multiplies by 2^(32·words) by moving words up from the top down and zeroing the vacated
		/// low words.
		/// </summary>
		public static void ShiftWordsLeft(BigNumber value, int words)
		{
			if (value.Length + words > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			if (words == 0)
			{
				return;
			}
			int i;
			for (i = value.Length - 1; i >= 0; i--)
			{
				value.Digits[words + i] = value.Digits[i];
			}
			i = 0;
			for (; i < words; i++)
			{
				value.Digits[i] = 0u;
			}
			value.Length += words;
		}

		/// <summary>
		/// Bit-serial long division that keeps only the remainder. For each dividend bit from the
		/// top, the remainder is doubled, the bit is appended, and the divisor is subtracted once
		/// when the remainder reaches it. One subtraction is enough because the remainder was below
		/// the divisor before doubling. Example: 13 mod 5 reads bits 1,1,0,1, giving remainders 1,
		/// 3, 6→1, 3. remainder must differ from dividend, because it is cleared first.
		/// </summary>
		public static void Modulo(BigNumber dividend, BigNumber divisor, ref BigNumber remainder)
		{
			if (dividend.Length > MaxDigits || divisor.Length > MaxDigits || divisor.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			if (IsZero(divisor))
			{
				throw new CryptographicException("Division by zero");
			}
			BigNumber difference = new BigNumber();
			SetZero(remainder);
			for (int bit = GetBitLength(dividend); bit >= 1; bit--)
			{
				ShiftLeftOne(remainder);
				remainder.Digits[0] = remainder.Digits[0] | (uint)GetBit(dividend, bit);
				if (IsGreater(remainder, divisor))
				{
					Subtract(remainder, divisor, difference);
					CopyFrom(ref remainder, difference);
				}
				else if (AreEqual(remainder, divisor))
				{
					SetZero(remainder);
				}
			}
		}

		/// <summary>
		/// Multiplies by a single word. Each word is read before the same index is written, and a
		/// final carry becomes an extra top word before trimming. The result's sign is not set.
		/// </summary>
		public static void MultiplyByUint(BigNumber value, uint multiplier, BigNumber result)
		{
			if (value.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			int i;
			int length = value.Length;
			uint[] source = value.Digits;
			uint[] target = result.Digits;
			long factor = multiplier & 0xFFFFFFFFu;
			long carry = 0L;
			for (i = 0; i < length; i++)
			{
				long product = ((long)(source[i] & 0xFFFFFFFFu) * factor) + carry;
				target[i] = (uint)product;
				carry = (product >> 32) & 0xFFFFFFFFu;
			}
			if (carry != 0)
			{
				if (length >= MaxDigits)
				{
					throw new CryptographicException("Number too large");
				}
				target[length] = (uint)carry;
				result.Length = length + 1;
			}
			else
			{
				result.Length = length;
			}
			for (i = result.Length - 1; i > 0 && target[i] == 0; i--)
			{
			}
			result.Length = i + 1;
		}

		/// <summary>
		/// Computes baseValue^exponent mod modulus with Montgomery arithmetic for R = 2^(32·words),
		/// where words is the modulus length. For an even modulus it returns without writing
		/// result, since Montgomery reduction needs a modulus coprime to 2^32. baseValue's words
		/// from its Length up to words are zeroed, which changes the caller's instance.
		/// </summary>
		public static void ModPow(BigNumber baseValue, BigNumber exponent, BigNumber modulus, ref BigNumber result)
		{
			if (baseValue.Length > MaxDigits || exponent.Length > MaxDigits || modulus.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			if (IsZero(modulus))
			{
				throw new CryptographicException("Division by zero");
			}
			if (IsEven(modulus))
			{
				return;
			}
			BigNumber[] current = new BigNumber[1];
			BigNumber[] scratch = new BigNumber[1];
			BigNumber radix = new BigNumber();
			current[0] = new BigNumber();
			scratch[0] = new BigNumber();
			BigNumber montgomeryBase = new BigNumber();
			// radix briefly holds 2^32 (word 1 set) so that ExtendedGcd can invert the modulus's
			// low word modulo 2^32.
			radix.Length = 2;
			radix.Digits[0] = 0u;
			radix.Digits[1] = 1u;
			current[0].Digits[0] = modulus.Digits[0];
			ExtendedGcd(current[0], radix, ref montgomeryBase, ref scratch[0]);
			// The coefficient c from ExtendedGcd satisfies c·m0 ≡ 1 (mod 2^32), where m0 is the
			// low word of the modulus. The wrapping uint arithmetic gives -c, which is -m0⁻¹ mod
			// 2^32, the per-word factor MontgomeryMultiply needs.
			uint inverse = uint.MaxValue - scratch[0].Digits[0] + 1u;
			int words = modulus.Length;
			// radix becomes R = 2^(32·words); R mod m multiplied by the base, reduced mod m, is
			// the base in Montgomery form.
			radix.Length = words + 1;
			radix.Digits[radix.Length - 1] = 1u;
			int i;
			for (i = 0; i < words; i++)
			{
				radix.Digits[i] = 0u;
			}
			for (i = baseValue.Length; i < words; i++)
			{
				baseValue.Digits[i] = 0u;
			}
			Modulo(radix, modulus, ref current[0]);
			Multiply(current[0], baseValue, ref scratch[0]);
			Modulo(scratch[0], modulus, ref montgomeryBase);
			// MontgomeryMultiply reads exactly words words of each operand, so the Montgomery base
			// is zero-padded to that length.
			for (i = montgomeryBase.Length; i < words; i++)
			{
				montgomeryBase.Digits[i] = 0u;
			}
			montgomeryBase.Length = words;
			CopyFrom(ref current[0], montgomeryBase);
			// Starting from the base accounts for the top exponent bit, so the loop covers
			// positions GetBitLength - 1 down to 1. Each step squares into scratch, then either
			// multiplies by the base into current or swaps slots so current holds the square.
			// Example: for exponent 5 (101), start with b; position 2 is 0, giving b²; position 1
			// is 1, giving b⁴·b = b⁵.
			for (i = GetBitLength(exponent) - 1; i >= 1; i--)
			{
				MontgomeryMultiply(current[0], current[0], modulus, inverse, words, ref scratch[0]);
				if (GetBit(exponent, i) == 1)
				{
					MontgomeryMultiply(scratch[0], montgomeryBase, modulus, inverse, words, ref current[0]);
				}
				else
				{
					SwapReferences(current, scratch);
				}
			}
			// Montgomery-multiplying by a plain 1 divides by R, which takes the value out of
			// Montgomery form.
			scratch[0].Length = 1;
			scratch[0].Digits[0] = 1u;
			for (i = 1; i < words; i++)
			{
				scratch[0].Digits[i] = 0u;
			}
			MontgomeryMultiply(current[0], scratch[0], modulus, inverse, words, ref result);
			TrimLeadingZeros(result);
		}

		/// <summary>
		/// Binary extended GCD on copies of a and b. Common factors of two are removed and
		/// collected as a power of two. u starts at b and v at a, with pairs kept so that u =
		/// uFirst·b + uSecond·a and v = vFirst·b + vSecond·a. Halving an even u or v also halves
		/// its pair; when the pair is not both even, a is added to the first and b subtracted from
		/// the second first, which leaves the sum unchanged. The larger of u and v then loses the
		/// other, together with its pair, until u is zero.
		/// </summary>
		public static void ExtendedGcd(BigNumber a, BigNumber b, ref BigNumber gcd, ref BigNumber coefficient)
		{
			if (b.Length > MaxDigits || a.Length > MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			if (IsZero(b) || IsZero(a))
			{
				throw new CryptographicException("Division by zero");
			}
			BigNumber second = new BigNumber();
			BigNumber first = new BigNumber();
			BigNumber u = new BigNumber();
			BigNumber v = new BigNumber();
			BigNumber gcdValue = new BigNumber();
			BigNumber coefficientValue = new BigNumber();
			BigNumber[] temp = new BigNumber[1];
			BigNumber[] uFirst = new BigNumber[1];
			BigNumber[] uSecond = new BigNumber[1];
			BigNumber[] vFirst = new BigNumber[1];
			BigNumber[] vSecond = new BigNumber[1];
			BigNumber[] factor = new BigNumber[1];
			temp[0] = new BigNumber();
			uFirst[0] = new BigNumber();
			uSecond[0] = new BigNumber();
			vFirst[0] = new BigNumber();
			vSecond[0] = coefficientValue;
			CopyFrom(ref second, b);
			CopyFrom(ref first, a);
			factor[0] = gcdValue;
			factor[0].Length = 1;
			factor[0].Digits[0] = 1u;
			for (; IsEven(second) && IsEven(first); ShiftLeftOne(factor[0]))
			{
				ShiftRightOne(second);
				ShiftRightOne(first);
			}
			CopyFrom(ref u, second);
			CopyFrom(ref v, first);
			SetZero(uSecond[0]);
			SetZero(vFirst[0]);
			vSecond[0].Length = 1;
			vSecond[0].Digits[0] = 1u;
			do
			{
				while (IsEven(u))
				{
					ShiftRightOne(u);
					if (IsEven(uFirst[0]) && IsEven(uSecond[0]))
					{
						ShiftRightOne(uFirst[0]);
						ShiftRightOne(uSecond[0]);
					}
					else
					{
						Add(uFirst[0], first, temp[0]);
						SwapReferences(uFirst, temp);
						ShiftRightOne(uFirst[0]);
						Subtract(uSecond[0], second, temp[0]);
						SwapReferences(uSecond, temp);
						ShiftRightOne(uSecond[0]);
					}
				}
				while (IsEven(v))
				{
					ShiftRightOne(v);
					if (IsEven(vFirst[0]) && IsEven(vSecond[0]))
					{
						ShiftRightOne(vFirst[0]);
						ShiftRightOne(vSecond[0]);
					}
					else
					{
						Add(vFirst[0], first, temp[0]);
						SwapReferences(vFirst, temp);
						ShiftRightOne(vFirst[0]);
						Subtract(vSecond[0], second, temp[0]);
						SwapReferences(vSecond, temp);
						ShiftRightOne(vSecond[0]);
					}
				}
				if (IsGreater(u, v) || AreEqual(u, v))
				{
					Subtract(u, v, u);
					Subtract(uFirst[0], vFirst[0], temp[0]);
					SwapReferences(uFirst, temp);
					Subtract(uSecond[0], vSecond[0], temp[0]);
					SwapReferences(uSecond, temp);
				}
				else
				{
					Subtract(v, u, v);
					Subtract(vFirst[0], uFirst[0], temp[0]);
					SwapReferences(vFirst, temp);
					Subtract(vSecond[0], uSecond[0], temp[0]);
					SwapReferences(vSecond, temp);
				}
			}
			while (!IsZero(u));
			// The gcd is the final v times the collected power of two, and vSecond is the
			// coefficient of a. Adding b to it until it is non-negative keeps it correct modulo b.
			Multiply(factor[0], v, ref temp[0]);
			SwapReferences(factor, temp);
			// After a swap the value may sit in the other buffer, so the local is pointed at
			// whichever slot holds it before copying out.
			if (!object.ReferenceEquals(factor[0], gcdValue))
			{
				gcdValue = factor[0];
			}
			while (!vSecond[0].Positive)
			{
				Add(vSecond[0], b, temp[0]);
				SwapReferences(temp, vSecond);
			}
			if (!object.ReferenceEquals(coefficientValue, vSecond[0]))
			{
				coefficientValue = vSecond[0];
			}
			CopyFrom(ref gcd, gcdValue);
			CopyFrom(ref coefficient, coefficientValue);
		}

		/// <summary>
		/// Computes left·right·R⁻¹ mod modulus with R = 2^(32·words), reading words words of each
		/// operand. For each word of left, it adds that word times right plus quotient times
		/// modulus, which zeroes the lowest word, and stores every sum one index lower, dividing by
		/// 2^32. At the end, modulus is subtracted once if the result is greater. result must be
		/// distinct from the inputs because it is cleared first, and it ends with Length words,
		/// untrimmed.
		/// </summary>
		public static void MontgomeryMultiply(BigNumber left, BigNumber right, BigNumber modulus, uint inverse, int words, ref BigNumber result)
		{
			if (left.Length > MaxDigits || right.Length > MaxDigits || modulus.Length > MaxDigits || words >= MaxDigits)
			{
				throw new CryptographicException("Number too large");
			}
			if (IsZero(modulus))
			{
				throw new CryptographicException("Division by zero");
			}
			int i;
			for (i = 0; i < words + 1; i++)
			{
				result.Digits[i] = 0u;
			}
			uint rightLow = right.Digits[0];
			for (i = 0; i < words; i++)
			{
				uint digit = left.Digits[i];
				// quotient is chosen so that result[0] + digit·right[0] + quotient·m[0] ≡ 0 (mod
				// 2^32), because inverse is -m[0]⁻¹.
				uint quotient = (result.Digits[0] + digit * rightLow) * inverse;
				uint carryHigh = 0u;
				uint carryLow = 0u;
				ulong product = (ulong)(digit & 0xFFFFFFFFu) * (ulong)(right.Digits[0] & 0xFFFFFFFFu);
				ulong reduction = (ulong)(quotient & 0xFFFFFFFFu) * (ulong)(modulus.Digits[0] & 0xFFFFFFFFu);
				// The low and high halves of the two products are summed in separate steps so that
				// no 64-bit sum overflows. The carry can exceed one word, which is why it is split
				// into carryLow and carryHigh.
				ulong sum = (ulong)(product & 0xFFFFFFFFu) + (ulong)(reduction & 0xFFFFFFFFu) + (ulong)(result.Digits[0] & 0xFFFFFFFFu) + (ulong)(carryLow & 0xFFFFFFFFu);
				sum = (ulong)(sum >> 32) + (ulong)(product >> 32) + (ulong)(reduction >> 32) + (ulong)(carryHigh & 0xFFFFFFFFu);
				carryLow = (uint)sum;
				carryHigh = (uint)((ulong)sum >> 32);
				int j;
				for (j = 1; j < words; j++)
				{
					product = (ulong)(digit & 0xFFFFFFFFu) * (ulong)(right.Digits[j] & 0xFFFFFFFFu);
					reduction = (ulong)(quotient & 0xFFFFFFFFu) * (ulong)(modulus.Digits[j] & 0xFFFFFFFFu);
					sum = (ulong)(product & 0xFFFFFFFFu) + (ulong)(reduction & 0xFFFFFFFFu) + (ulong)(result.Digits[j] & 0xFFFFFFFFu) + (ulong)(carryLow & 0xFFFFFFFFu);
					result.Digits[j - 1] = (uint)sum;
					sum = (ulong)(sum >> 32) + (ulong)(product >> 32) + (ulong)(reduction >> 32) + (ulong)(carryHigh & 0xFFFFFFFFu);
					carryLow = (uint)sum;
					carryHigh = (uint)((ulong)sum >> 32);
				}
				// The top of this row's accumulation goes into words - 1 and words.
				sum = (ulong)(result.Digits[words] & 0xFFFFFFFFu) + (ulong)(carryLow & 0xFFFFFFFFu);
				result.Digits[words - 1] = (uint)sum;
				sum = (ulong)(sum >> 32) + (ulong)(carryHigh & 0xFFFFFFFFu);
				result.Digits[words] = (uint)sum;
			}
			result.Length = words + 1;
			TrimLeadingZeros(result);
			if (IsGreater(result, modulus))
			{
				Subtract(result, modulus, result);
			}
			result.Length = words;
		}
	}
}
