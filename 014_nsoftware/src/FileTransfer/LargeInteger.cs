/*
 * Implements fixed-capacity multiprecision integers in sign-magnitude form: each value holds a
 * little-endian array of MaxDigits 32-bit words, a count of words in use and a sign flag. Nearly
 * every operation is static and writes into a caller-supplied result object, reusing its
 * preallocated array instead of allocating. Values enter from big-endian byte ranges or BigNumber
 * word arrays. Arithmetic builds from word add, subtract and multiply up to long multiplication,
 * squaring and bitwise remainder. ModPow sits on top: it derives a Montgomery constant with
 * ModInverse, puts the base into Montgomery form with Remainder, then runs square-and-multiply
 * through MontgomeryMultiply.
 */
using System;
using System.Security.Cryptography;

namespace FileTransfer {
/// <summary>
/// The value is the sum of Digits[i] * 2^(32i) for i below DigitCount, negated when IsPositive is
/// false; words at or above DigitCount are not part of the value.
/// </summary>
internal class LargeInteger {
	/// <summary>
	/// A long masked with this keeps its low 32 bits. After an arithmetic shift right by 32, the
	/// mask also strips sign-extension bits, which recovers the unsigned high word of a 64-bit sum
	/// that wrapped negative.
	/// </summary>
	public const long UintMask = 4294967295L;
	public const string NumberTooLargeMessage = "Number too large";
	public const string DivideByZeroMessage = "Division by zero";

	/// <summary>
	/// Number of words in use. Most methods assume it is at least 1 and that the top used word is
	/// nonzero, as Trim leaves it.
	/// </summary>
	public int DigitCount;
	/// <summary>
	/// Index 0 is least significant. The array always has MaxDigits words, so operations can write
	/// spill words above DigitCount without reallocating.
	/// </summary>
	public uint[] Digits;
	/// <summary>
	/// Zero may carry either sign; AreEqual tolerates this.
	/// </summary>
	public bool IsPositive;

	/// <summary>
	/// Parameterless construction yields the value 1, which ModInverse relies on for its starting
	/// coefficient.
	/// </summary>
	public LargeInteger() : this(1) {
	}

	public LargeInteger(uint value) {
		Digits = new uint[MaxDigits];
		Digits[0] = value;
		DigitCount = 1;
		IsPositive = true;
	}

	public void Reset() {
		SetToOne(this);
	}

	/// <summary>
	/// Words above index 0 are cleared by copying from the shared Zero instance, so Zero's array
	/// must stay all zero for this and SetZero to work.
	/// </summary>
	public static void SetToOne(LargeInteger number) {
		number.DigitCount = 1;
		number.Digits[0] = 1;
		Array.Copy(Zero.Digits, 1, number.Digits, 1, MaxDigits - 1);
		number.IsPositive = true;
	}

	/// <summary>
	/// count must be below MaxDigits. The top word can come out zero, and DigitCount is set to
	/// count without trimming, so the value may have fewer significant words than its count.
	/// </summary>
	public static void FillRandom(LargeInteger number, int count) {
		if (count >= MaxDigits) 
            throw new CryptographicException(NumberTooLargeMessage);
	
	  int i;
	  byte[] buffer = new byte[4];

	  for (i = 0; i < count; i++) {
            RandomBytes.FillRandom(buffer, 0, 4);
		  number.Digits[i] = (uint)StringHelper.ReadUInt32(buffer);
	  }

	  number.DigitCount = count;
	  number.IsPositive = true;
	  Array.Copy(Zero.Digits, 0, number.Digits, number.DigitCount, MaxDigits - number.DigitCount);
	}

	/// <summary>
	/// Reverses word order, so MagnitudeWords holds the most significant word first; only
	/// DigitCount words are copied, and a negative value maps to Sign 0.
	/// </summary>
	public static BigNumber ToSignedInts(LargeInteger number) {
	  int count;
	  count = number.DigitCount;
	  int[] words = new int[count];

	  for(int i = 0; i < count; i++)
		words[i] = (int)number.Digits[count - 1 - i];

      BigNumber bi = new BigNumber(new byte[1]){
        MagnitudeWords = words,
        Sign = number.IsPositive ? 1 : 0
      };

      return bi;
  }


	/// <summary>
	/// Index 0 of MagnitudeWords becomes the top word. Words above the new count keep their old
	/// contents, the count is not trimmed, and any Sign of zero or more reads as positive.
	/// </summary>
	public static void FromSignedInts(BigNumber biVal, LargeInteger result) {
	  int count = biVal.MagnitudeWords.Length;

	  result.DigitCount = count;

	  for (int i = 0; i < count; i++)
		result.Digits[count - 1 - i] = (uint)biVal.MagnitudeWords[i];

	  result.IsPositive = biVal.Sign >= 0 ? true : false;
	}

	public static void FromBytes(byte[] data, LargeInteger result) {
		FromByteRange(data, 0, data.Length, result);
	}

	public static void FromByteRange(byte[] data, int offset, int length, LargeInteger result) {
	  if (length >> 2 > MaxDigits) 
            throw new CryptographicException(NumberTooLargeMessage);
	
	  // Whole 4-byte groups are read backward from the end of the range, big-endian within each
	  // group, so the last four bytes form Digits[0].
	  result.DigitCount = length >> 2;
	  int remaining = length;
		
	  for (int digit = 0; digit < result.DigitCount; digit++) {
		result.Digits[digit] = ((data[offset + remaining - 4] & 0xFFu) << 24) | 
			((data[offset + remaining - 3] & 0xFFu) << 16) | 
			((data[offset + remaining - 2] & 0xFFu) << 8) | 
			(data[offset + remaining - 1] & 0xFFu);
		remaining -= 4;
	  }

	  // One to three leading bytes remain and form one extra top word, read backward so the byte
	  // just before the consumed groups lands in bits 0-7. For bytes 01 02 03 04 05, Digits[0] =
	  // 0x02030405 and Digits[1] = 0x01.
	  if (remaining > 0) {
		int shift;
		
		result.DigitCount++;
		result.Digits[result.DigitCount - 1] = 0;
		
		for (shift = 0; remaining > 0; shift += 8, remaining--)
		  result.Digits[result.DigitCount - 1] |= result.Digits[result.DigitCount - 1] | (uint)(data[offset + remaining - 1] & 0xFF) << shift;
	  }

	  // Leading zero bytes can leave zero top words; these are dropped, keeping at least one word.
	  while (result.Digits[result.DigitCount - 1] == 0 && result.DigitCount > 1)
		result.DigitCount--;
	}

	/// <summary>
	/// bitIndex is 1-based here: 1 is the least significant bit, and 33 reads bit 0 of Digits[1].
	/// Remainder and ModPow count bits this way.
	/// </summary>
	public static int GetBit(LargeInteger number, int bitIndex) {
	  return (int)(number.Digits[(bitIndex - 1) >> 5] >> ((bitIndex - 1) & 0x1F)) & 1;
	}

	/// <summary>
	/// bitIndex is 0-based here, unlike GetBit. Setting a bit above the top word raises DigitCount
	/// to include it; clearing a bit never lowers the count.
	/// </summary>
	public static void SetBit(LargeInteger number, int bitIndex, bool set) {
	  if ((number.DigitCount > MaxDigits) || ((bitIndex >> 5) >= MaxDigits))
		throw new CryptographicException(NumberTooLargeMessage);

	  if (set)
		number.Digits[bitIndex >> 5] |= (uint)(1 << (bitIndex & 31));
	  else
		number.Digits[bitIndex >> 5] &= (uint)~(1 << (bitIndex & 31));

	  if ((bitIndex >> 5) >= number.DigitCount)
		number.DigitCount = (bitIndex >> 5) + 1;
	}

	public static void Increment(LargeInteger number) { // number++
	  Add(number, One, number);
	}

	/// <summary>
	/// The word just above the top receives the bit carried out of the top word, so DigitCount must
	/// be below MaxDigits. Walking from the top down reads each lower word before it is shifted.
	/// </summary>
	public static void ShiftLeftBit(LargeInteger number) { // number << 1
	  if (number.DigitCount >= MaxDigits) 
                throw new CryptographicException(NumberTooLargeMessage);
	
	  number.Digits[number.DigitCount] = 0;
	  for (int i = number.DigitCount; i >= 1; i--)
		number.Digits[i] = (number.Digits[i] << 1) | (number.Digits[i - 1] >> 31);

	  number.Digits[0] = number.Digits[0] << 1;
	  // The count grows only if a bit actually moved into the spill word.
	  if (number.Digits[number.DigitCount] != 0)
		number.DigitCount++;
	}

	/// <summary>
	/// The shift splits into whole words and leftover bits; for bits = 37, wordShift = 1 and
	/// bitShift = 5.
	/// </summary>
	public static void ShiftLeft(LargeInteger number, int bits) { // number << bits
	  if (bits == 0)
		return;

	  int wordShift = (int)bits >> 5;
	  int bitShift = bits & 31;

	  if (number.DigitCount + wordShift >= MaxDigits) 
            throw new CryptographicException(NumberTooLargeMessage);

	  // For a pure word shift, words are copied from the top down so no source is overwritten
	  // before it moves, then the vacated low words are zeroed.
	  if (bitShift == 0) {
		for (int i = number.DigitCount - 1; i >= 0; i--)
		  number.Digits[i + wordShift] = number.Digits[i];

		for (int i = wordShift - 1; i >= 0; i--)
		  number.Digits[i] = 0;

		number.DigitCount += wordShift;
		return;
	  }

	  // The high bitShift bits of the top word spill into a new word, which is counted only if
	  // nonzero.
	  number.Digits[number.DigitCount + wordShift] = number.Digits[number.DigitCount - 1] >> (32 - bitShift);
	  // Each destination word combines the low bits of one word with the high bits of the next
	  // lower word. The loop runs top-down for the same in-place reason.
	  for (int i = number.DigitCount - 1; i >= 1; i--)
		number.Digits[i + wordShift] = (number.Digits[i] << bitShift) | (number.Digits[i - 1] >> (32 - bitShift));

	  number.Digits[wordShift] = number.Digits[0] << bitShift;
	  for (int i = wordShift - 1; i >= 0; i--)
		number.Digits[i] = 0;

	  if (number.Digits[number.DigitCount + wordShift] > 0) {
		number.DigitCount = number.DigitCount + wordShift + 1;
		return;
	  }
	  number.DigitCount += wordShift;
	}

	/// <summary>
	/// Writes source &lt;&lt; bits into result one bit at a time. It works on a copy, so source
	/// stays unchanged; result's sign is not set here.
	/// </summary>
	public static void CopyBitsShifted(LargeInteger source, int bits, LargeInteger result) {
	  int wordShift = (int)bits >> 5;
	  int bitShift = bits % 32;
	  int i;
	  int bit;
	  
	  if ((wordShift + source.DigitCount + 1) > MaxDigits) 
            throw new CryptographicException(NumberTooLargeMessage);

	  LargeInteger temp = new LargeInteger();
	  Assign(ref temp, source);

	  for (i = 0; i < (wordShift + source.DigitCount + 1); i++)
		result.Digits[i] = 0;

	  // Source bit i lands at overall bit i + bits, and wordIndex is kept one-based and
	  // decremented on use. For bits = 40 and i = 30, bitPos 38 wraps to 6 and the word becomes 3
	  // - 1 = 2, which is bit 70.
	  for (i = 0; IsZero(temp) != true; i++) {
		bit = (int)(temp.Digits[0] & 1);
		uint wordIndex = (uint)((i >> 5) + wordShift + 1);
		int bitPos = (int)(i % 32) + bitShift;
		if (bitPos >= 32) {
		  bitPos -= 32;
		  wordIndex++;
		}
		result.Digits[wordIndex - 1] = result.Digits[wordIndex - 1] | (uint)(bit << bitPos);
		ShiftRightBit(temp);
	  }
	  // The count first covers every word that could hold a bit; Trim then removes the empty top
	  // words.
	  result.DigitCount = source.DigitCount + wordShift + 1;
	  Trim(result);
	}

	/// <summary>
	/// Clearing the word above the top lets the loop read Digits[i + 1] for the top word and shift
	/// in a zero. At most one word can empty, and a single word is never dropped.
	/// </summary>
	public static void ShiftRightBit(LargeInteger number) { // number >> 1
	  if (number.DigitCount > MaxDigits) 
            throw new CryptographicException(NumberTooLargeMessage);
	
	  number.Digits[number.DigitCount] = 0;
	  for (int i = 0; i < number.DigitCount; i++) 
		number.Digits[i] = number.Digits[i] >> 1 | (number.Digits[i + 1] << 31);
	  
	  
	  if ((number.Digits[number.DigitCount - 1] == 0) && (number.DigitCount > 1))
		number.DigitCount--;
	}

	/// <summary>
	/// Example with bits = 40 on three words: wordShift is 1 and bitShift is 8, so Digits[0] = D[2]
	/// &lt;&lt; 24 | D[1] &gt;&gt; 8 and Digits[1] = D[2] &gt;&gt; 8. The count becomes 1 if that
	/// second word is zero.
	/// </summary>
	public static void ShiftRight(LargeInteger number, int bits) { // number >> bits
	  if (bits == 0)
		return;

	  if (number.DigitCount > MaxDigits) 
            throw new CryptographicException(NumberTooLargeMessage);
	
	  int wordShift = bits >> 5;
	  int bitShift = bits & 31;

	  // Shifting out every digit, or more, yields zero.
	  if (wordShift >= number.DigitCount) {
		number.DigitCount = 1;
		number.Digits[0] = 0;
		return;
	  }

	  if (bitShift == 0) {
		for (int i = 0; i < (number.DigitCount - wordShift); i++)
		  number.Digits[i] = number.Digits[i + wordShift];

		number.DigitCount = number.DigitCount - wordShift;
		return;
	  }

	  // The loop runs from low to high, and each write reads only higher indexes, which are still
	  // unmodified.
	  for (int i = 0; i < (number.DigitCount - wordShift - 1); i++)
		number.Digits[i] = (number.Digits[i + wordShift + 1] << (32 - bitShift)) | (number.Digits[i + wordShift] >> bitShift);


	  number.Digits[number.DigitCount - wordShift - 1] = number.Digits[number.DigitCount - 1] >> bitShift;

	  if (number.Digits[number.DigitCount - wordShift - 1] == 0) {
		number.DigitCount = number.DigitCount - wordShift - 1;
		return;
	  }
	  number.DigitCount = number.DigitCount - wordShift;
	}

	/// <summary>
	/// Adds one 32-bit word, rippling the carry upward; result's sign is left as it was. A count of
	/// zero writes nothing.
	/// </summary>
	public static void AddWord(LargeInteger number, uint value, LargeInteger result) { // number + value -> result
	  if (number.DigitCount > MaxDigits)
		throw new CryptographicException(NumberTooLargeMessage);

	  result.DigitCount = number.DigitCount;
	  if (number.DigitCount == 0)
		return;

	  // The sum overflows 32 bits exactly when Digits[0] exceeds 0xffffffff - value. The low word
	  // then keeps the wrapped sum, and a carry of one moves up.
	  if ((long)(((long)number.Digits[0]) & 0xffffffff) > (0xffffffff - ((long)value & 0xffffffff))) { // i.e. has overflow
		result.Digits[0] = number.Digits[0] + value;
		int i;
		// Words equal to 0xffffffff become zero as the carry passes through them.
		for (i = 1; (i < number.DigitCount) && (number.Digits[i] == 0xffffffff); i++)
		  result.Digits[i] = 0;

		// The carry stopped inside the number; the remaining higher digits are copied unchanged.
		if (i < number.DigitCount) {
		  result.Digits[i] = number.Digits[i] + 1;
		  for (i++; i < number.DigitCount; i++)
			result.Digits[i] = number.Digits[i];
		  return;
		}

		// If the carry passes every word, a new top word 1 is added; for example, {0xffffffff,
		// 0xffffffff} + 1 gives {0, 0, 1}.
		if (result.DigitCount >= MaxDigits)
                    throw new CryptographicException(NumberTooLargeMessage);
		
		result.Digits[i] = 1;
		result.DigitCount += 1;
		return;
	  }

	  // Without overflow only the low word changes; the remaining words are copied in case result
	  // is a different object from number.
	  result.Digits[0] = number.Digits[0] + value;
	  for (int i = 1; i < number.DigitCount; i++)
		result.Digits[i] = number.Digits[i];
	}

	/// <summary>
	/// Mixed signs become a subtraction of magnitudes, and like signs add magnitudes. An operand's
	/// sign is flipped temporarily so Subtract can be reused. It is restored afterward unless that
	/// operand is also result, whose sign Subtract has just set.
	/// </summary>
	public static void Add(LargeInteger first, LargeInteger second, LargeInteger result) { // first + second = result
	  if ((first.DigitCount > MaxDigits) || (second.DigitCount > MaxDigits))
                throw new CryptographicException(NumberTooLargeMessage);

	  if (first.IsPositive && ! second.IsPositive) {  // only second is negative
		second.IsPositive = true;
		Subtract(first, second, result);
		if (second != result)
		  second.IsPositive = false;
		return;
	  }

	  if (! first.IsPositive && second.IsPositive) {  // only first is negative
		first.IsPositive = true;
		Subtract(second, first, result);
		if (first != result)
		  first.IsPositive = false;
		return;
	  }

	  LargeInteger sum = result;

	  // AddMagnitudes expects its first argument to have at least as many words as its second.
	  if (first.DigitCount < second.DigitCount) {
		AddMagnitudes(second, first, sum);
		return;
	  }
	  AddMagnitudes(first, second, sum); // first is at least as long as second
	}

	/// <summary>
	/// The shared low words are added with a 64-bit accumulator whose bits above 32 carry into the
	/// next word. The carry then ripples through the longer operand's extra words. Example:
	/// 0xffffffff + 1 leaves word 0 as zero, and the carry becomes a new top word 1.
	/// </summary>
	private static void AddMagnitudes(LargeInteger longer, LargeInteger shorter, LargeInteger result) {
	  result.IsPositive = true;
	  uint[] longDigits = longer.Digits;
	  uint[] shortDigits = shorter.Digits;
	  uint[] resultDigits = result.Digits;
	  int longCount = longer.DigitCount;
	  int shortCount = shorter.DigitCount;
	  int i;
	  long sum = 0;

	  for (i = 0; i < shortCount; i++) {
	    sum = (longDigits[i] & UintMask) + (shortDigits[i] & UintMask) + (sum >> 32);
		resultDigits[i] = (uint)sum;
	  }

	  bool carry = ((sum >> 32) != 0); // has carry

	  // The carry continues only while an incremented word wraps to zero.
	  for (; (i < longCount) && carry; i++)
		carry = ((resultDigits[i] = longDigits[i] + 1) == 0);

	  for (; i < longCount; i++)
		resultDigits[i] = longDigits[i];

	  if (carry) {
		result.Digits[longCount] = 1;
		result.DigitCount = longCount + 1;
	  } else
		result.DigitCount = longCount;

	  // The sum stays negative only when both inputs are negative.
	  if (!longer.IsPositive && !shorter.IsPositive)
		result.IsPositive = false;
	}

	/// <summary>
	/// Every sign combination reduces to work on nonnegative values: (-a) - b = -(a + b), a - (-b)
	/// = a + b, and (-a) - (-b) = b - a. Signs changed on the inputs are restored afterward, except
	/// on an input that is also result.
	/// </summary>
	public static void Subtract(LargeInteger minuend, LargeInteger subtrahend, LargeInteger result) { // minuend - subtrahend = result
	  if (!minuend.IsPositive && subtrahend.IsPositive) { // minuend < 0, subtrahend >= 0
		minuend.IsPositive = true;
		Add(minuend, subtrahend, result);
		minuend.IsPositive = false;
		result.IsPositive = false;
		return;
	  }

	  if (minuend.IsPositive && ! subtrahend.IsPositive) { // minuend >= 0, subtrahend < 0
		subtrahend.IsPositive = true;
		Add(minuend, subtrahend, result);
		subtrahend.IsPositive = false;
		result.IsPositive = true;
		return;
	  }

	  if (!minuend.IsPositive && !subtrahend.IsPositive) { // both < 0
		minuend.IsPositive = true;
		subtrahend.IsPositive = true;
		Subtract(subtrahend, minuend, result);
		if (subtrahend != result)
		  subtrahend.IsPositive = false;
		if (minuend != result)
		  minuend.IsPositive = false;
		return;
	  }

	  // both >= 0
	  if (IsGreater(subtrahend, minuend)) {
		SubtractMagnitudes(subtrahend, minuend, result);
		result.IsPositive = false;
	  } else
		SubtractMagnitudes(minuend, subtrahend, result);

	  if (!minuend.IsPositive && !subtrahend.IsPositive)
		result.IsPositive = ! result.IsPositive;
	}

	/// <summary>
	/// Requires larger &gt;= smaller in magnitude. Equal values return zero early, and SetZero
	/// leaves result's sign as it was.
	/// </summary>
	private static void SubtractMagnitudes(LargeInteger larger, LargeInteger smaller, LargeInteger result) { // larger >= smaller
	  if (AreEqual(larger, smaller)) {
	    SetZero(result);
            return;
	  }

	  int largerCount = larger.DigitCount;
	  int smallerCount = smaller.DigitCount;
	  uint[] resultDigits = result.Digits;
	  uint[] largerDigits = larger.Digits;
	  uint[] smallerDigits = smaller.Digits;
	  long diff = 0;
	  int i;

	  // diff is signed, so a borrow makes it negative and diff >> 32 becomes -1, which is taken
	  // from the next word. Example {0, 1} - {1}: word 0 becomes 0xffffffff with a borrow, word 1
	  // becomes 0, and trimming leaves the single word 0xffffffff.
	  for (i = 0; i < smallerCount; i++) {
		diff = (largerDigits[i] & UintMask) - (smallerDigits[i] & UintMask) + (diff >> 32);
		resultDigits[i] = (uint)diff;
	  }

	  bool borrow = ((diff >> 32) != 0); // has borrow

	  // A borrow keeps rippling while the decremented word wraps to 0xffffffff.
	  for (; (i < largerCount) && borrow; i++)
		borrow = ((resultDigits[i] = largerDigits[i] - 1) == 0xffffffff);

	  for (; i < largerCount; i++)
		resultDigits[i] = largerDigits[i];

	  result.DigitCount = largerCount;
	  while (result.Digits[result.DigitCount - 1] == 0 && result.DigitCount > 1)
		result.DigitCount--;

	  result.IsPositive = true;
	}

	/// <summary>
	/// Adds multiplier times the top count words of number into target, starting at offset, and
	/// returns the final carry word. A 32x32 product plus two 32-bit words is at most 2^64 - 1.
	/// When that wraps past long.MaxValue, shifting and then masking still yields the correct
	/// unsigned high word.
	/// </summary>
	private static uint MultiplyAccumulate(uint[] target, LargeInteger number, int offset, int count, uint multiplier) {
	  long factor = multiplier & UintMask;
	  long carry = 0;

	  long product;
	  uint[] digits = number.Digits;
	  int length = number.DigitCount;

	  for (int i = length - count; i < length; i++) {
	    product = (digits[i] & UintMask) * factor + (target[offset] & UintMask) + carry;
	    target[offset++] = (uint)product;
	    carry = (product >> 32) & UintMask;
	  }
	  return (uint)carry;
	}

	/// <summary>
	/// Adds value at index position + remaining. On overflow it increments up to remaining further
	/// words, and returns 1 only if the carry passes all of them.
	/// </summary>
	private static int PropagateCarry(uint[] digits, int position, int remaining, uint value) {
	  int index = remaining + position;

	  long sum = (digits[index] & UintMask) + (value & UintMask);
	  digits[index] = (uint)sum;

	  if ((sum >> 32) == 0)
	    return 0;

	  while (--remaining >= 0) {
	    ++index;
	    if (++digits[index] != 0)
		  return 0;
	  }

	  return 1;
	}

        /// <summary>
        /// Shifts by 1 to 31 bits within the current count. Bits leaving the top word are lost and
        /// the count never grows, so callers must leave the top bits free.
        /// </summary>
        private static void ShiftLeftInPlace(LargeInteger number, int bits) {
		  if (number.DigitCount == 0 || bits == 0)
		    return;

		  int backShift = 32 - bits;
		  uint current;
		  uint next = number.Digits[number.DigitCount - 1];
		  for (int i = number.DigitCount - 1; i >= 1; i--) {
		    current = next;
		    next = number.Digits[i - 1];
		    number.Digits[i] = (current << bits) | (next >> backShift);
		  }
		  number.Digits[0] <<= bits;
	}

	/// <summary>
	/// The square equals twice the sum of all cross products a_i*a_j with i &lt; j, plus every
	/// a_i^2. The squares are stored pre-halved, so one final left shift both doubles the cross
	/// products and restores the squares. result must be a separate object, because its words are
	/// written while number's are still read.
	/// </summary>
	public static void Square(LargeInteger number, ref LargeInteger result) { // result = number * number
	  int length = number.DigitCount << 1;

	  if (length > MaxDigits) 
                throw new CryptographicException(NumberTooLargeMessage);
	

	  result.DigitCount = length;
	  uint[] digits = number.Digits;
	  uint[] resultDigits = result.Digits;
	  uint carry = 0;   // carry
	  ulong square;
	  int i = (int)(length - 1);
	  // Each a_j^2 occupies words 2j and 2j+1 and is stored shifted right one bit across the whole
	  // array. The low bit of each square, held in carry, becomes bit 31 of the word below. Only
	  // bit 0 of a_0^2 is lost, and that bit equals the low bit of a_0.
	  for (int j = number.DigitCount - 1; j >= 0; j--) { // squares of single digits, from the top
	    ulong digit = (ulong)digits[j] & 0xffffffff;
		square = digit * digit;
	    resultDigits[i--] = (uint)((carry << 31) | ((uint)(square >> 33))); // bit 0 from carry
	    resultDigits[i--] = (uint)(square >> 1);
	    carry = (uint)square; // for bit 0
	  }

	  i = 0;
	  // For each a_i, a_i times the words above it is added starting at word 2i + 1. The returned
	  // carry is then pushed in at word n + i, just past those products.
	  for (int j = 1; i < number.DigitCount; j += 2) {
		uint digit = digits[i];
		digit = MultiplyAccumulate(resultDigits, number, j, number.DigitCount - i - 1, digit);
		PropagateCarry(resultDigits, j - 1, number.DigitCount - i , digit);
	  	++i;
	  }

	  // Example for the value 3: the halved square leaves 4, the shift makes 8, and restoring the
	  // low bit 1 gives 9.
	  ShiftLeftInPlace(result, 1);  // result << 1
	  resultDigits[0] |= digits[0] &0x01;  // bit 0 = number[0] & 0x00000001
	  Trim(result);
	}

	/// <summary>
	/// Schoolbook multiplication. product must be a different object from both inputs, because its
	/// words are written while theirs are still read.
	/// </summary>
	public static void Multiply(LargeInteger first, LargeInteger second, ref LargeInteger product) { // product = first * second
	  if ((first.DigitCount > MaxDigits) || (second.DigitCount > MaxDigits))
                throw new CryptographicException(NumberTooLargeMessage);

	  if (IsZero(first) || IsZero(second)) {
	    SetZero(product);
            return;
	  }

	  long carry = 0; // long is 64 bits
	  long partial;
	  int firstCount = first.DigitCount;
	  int secondCount = second.DigitCount;
	  uint[] firstDigits = first.Digits;
	  uint[] secondDigits = second.Digits;
	  uint[] productDigits = product.Digits;
	  int i = 0;
	  int k = 0;

	  // The first row, first's word 0 times second, is stored outright, so product needs no
	  // clearing beforehand.
	  for (; i < secondCount; i++) {
		partial = ((long)(secondDigits[i] & UintMask)) * ((long)(firstDigits[0] & UintMask)) + carry;
		productDigits[k++] = (uint)partial;
		carry = (partial >> 32) & UintMask;
	  }
	  productDigits[k++] = (uint)carry;

	  // Each later row j adds into words j onward and writes its final carry at secondCount + j, a
	  // word no earlier row has filled.
	  for (int j = 1; j < firstCount; j++) {
		carry = 0;
		k = j;
		 
		for (i = 0; i < secondCount; i++) {
			// The 64-bit sum can wrap past long.MaxValue; shifting and then masking still recovers
			// the true unsigned high word.
			partial = ((long)(secondDigits[i] & UintMask)) * ((long)(firstDigits[j] & UintMask)) + ((long)(productDigits[k] & UintMask)) + carry;
			productDigits[k++] = (uint)partial;
			carry = (partial >> 32) & UintMask;
		}
		productDigits[secondCount + j] = (uint)carry;
	  }

	  product.DigitCount = firstCount + secondCount;
	  // Signs combine by XOR, so like signs give a positive product.
	  product.IsPositive = (first.IsPositive ^ second.IsPositive) ? false : true;
	  Trim(product);
	}

	/// <summary>
	/// The for loop has an empty body, and the following assignment runs once. At least one word is
	/// kept, so zero remains a single 0 word with count 1.
	/// </summary>
	public static void Trim(LargeInteger number) { // drops leading zero digits
	  if (number.DigitCount > MaxDigits)
		throw new CryptographicException(NumberTooLargeMessage);
  
	  int i = number.DigitCount - 1;

	  for (; i > 0 && number.Digits[i] == 0; i--);
		number.DigitCount = i + 1;
	}

	/// <summary>
	/// Single-element arrays act as reference cells, letting callers exchange which objects their
	/// names point to without copying any digits.
	/// </summary>
	public static void Swap(LargeInteger[] first, LargeInteger[] second) { // swap first[0] & second[0]
	  LargeInteger temp = first[0];
	  first[0] = second[0];
	  second[0] = temp;
	}

	/// <summary>
	/// A count below one also reads as zero. The scan catches untrimmed values whose used words are
	/// all zero.
	/// </summary>
	public static bool IsZero(LargeInteger number) {
	  if (number.DigitCount < 1 || ((number.DigitCount == 1) && 	(number.Digits[0] == 0))) 
            return true;

          for (int i = 0; i < number.DigitCount; i++) 
                if (number.Digits[i] != 0)
                  return false;

          return true;
	}

	/// <summary>
	/// bitIndex is 0-based here, unlike GetBit.
	/// </summary>
	public static bool TestBit(LargeInteger number, int bitIndex) {
	  if (bitIndex < 0) 
                return false;

          return (number.Digits[bitIndex >> 5] & (1 << (bitIndex & 31))) != 0;
	}

	/// <summary>
	/// Compares magnitudes only, ignoring IsPositive, and relies on trimmed counts: more words
	/// means greater. With equal counts it scans from the top down to the first differing word,
	/// stopping at word 0.
	/// </summary>
	public static bool IsGreater(LargeInteger first, LargeInteger second) {
	  int firstCount = first.DigitCount;
	  int secondCount = second.DigitCount;
	  int i = firstCount;

	  if (i == secondCount) {
	    while (--i > 0 &&  first.Digits[i] == second.Digits[i]);
	    return first.Digits[i] > second.Digits[i];
	  }
	  return i > secondCount;
	}

	/// <summary>
	/// Values of differing sign still compare equal when both are zero. Counts must match, so an
	/// untrimmed value differs from its trimmed equivalent.
	/// </summary>
	public static bool AreEqual(LargeInteger first, LargeInteger second) {
	  if (first.DigitCount != second.DigitCount)
		return false;

	  if (first.IsPositive ^ second.IsPositive) // signs differ
		if (! IsZero(first) || ! IsZero(second))
		  return false;

	  for (int i = 0; i < first.DigitCount; i++)
		if (first.Digits[i] != second.Digits[i])
		  return false;
	  return true;
	}

        public static bool IsEven(LargeInteger number) {
          if ((number.Digits[0] & 1) == 0)
                return true;

          return false;
	}

	/// <summary>
	/// Clears all words by copying from the shared Zero array; the sign flag is not touched.
	/// </summary>
	public static void SetZero(LargeInteger number) { // number = 0
	  Array.Copy(Zero.Digits, 0, number.Digits, 0, MaxDigits);
	  number.DigitCount = 1;
	}

	/// <summary>
	/// Copies every word into target's own array, so the two stay independent. target must be an
	/// existing instance, and the ref parameter is never reassigned.
	/// </summary>
	public static void Assign(ref LargeInteger target, LargeInteger source) {
	  Array.Copy(source.Digits, 0, target.Digits, 0, MaxDigits);
	  target.DigitCount = source.DigitCount;
	  target.IsPositive = source.IsPositive;
	}

	/// <summary>
	/// Finds the top nonzero word, then adds the bits it uses. For words {x, 5} with count 2, the
	/// result is 32 + 3 = 35.
	/// </summary>
	public static int BitLength(LargeInteger number) {
	  int i = number.DigitCount - 1;

	  for (; i > 1 && number.Digits[i] == 0; i--);

	  uint top = number.Digits[i];

	  i <<= 5; // i *= 32 
	  while (top > 0) { // get numbers of bits
	    top >>= 1; i++;
	  }
	  return i;
	}

	/// <summary>
	/// Shifts by whole words, copying top-down so nothing is overwritten before it moves, then
	/// zeroing the vacated low words.
	/// </summary>
	public static void ShiftWords(LargeInteger number, int words) {
	  if (number.DigitCount + words > MaxDigits) 
                throw new CryptographicException(NumberTooLargeMessage);
	
	  if (words == 0)
		return;

	  for (int i = number.DigitCount - 1; i >= 0; i--) 
		number.Digits[words + i] = number.Digits[i];

	  for (int i = 0; i < words; i++)
		number.Digits[i] = 0;
	  number.DigitCount += words;
	}

        /// <summary>
        /// Binary long division that keeps only the remainder. For each dividend bit from the top,
        /// remainder becomes 2 * remainder + bit, and one subtraction suffices because the
        /// remainder was below the divisor before doubling. Example, 13 mod 5 over bits 1101: 1, 3,
        /// 6 reduced to 1, then 3.
        /// </summary>
        public static void Remainder(LargeInteger dividend, LargeInteger divisor, ref LargeInteger remainder) {
          if ((dividend.DigitCount > MaxDigits) || (divisor.DigitCount > MaxDigits) || (divisor.DigitCount > MaxDigits))
                throw new CryptographicException(NumberTooLargeMessage);

          if (IsZero(divisor)) 
                throw new CryptographicException(DivideByZeroMessage);

	  LargeInteger difference = new LargeInteger();
	  SetZero(remainder); // remainder = 0
	  for (int i = BitLength(dividend); i >= 1; i--) {
	    ShiftLeftBit(remainder); // remainder << 1
	    remainder.Digits[0] = remainder.Digits[0] | (uint)GetBit(dividend, i);

		    // Together, these two tests check remainder >= divisor; equality resets the remainder
		    // straight to zero.
		    if (IsGreater(remainder, divisor)) { // remainder > divisor
				    Subtract(remainder, divisor, difference); // remainder = remainder - divisor
					Assign(ref remainder, difference);
		    } else if (AreEqual(remainder, divisor)) // remainder == divisor
				    SetZero(remainder);
	    }
	}

	/// <summary>
	/// A carry above the last word becomes one extra word, and zero top words, such as those from a
	/// zero multiplier, are trimmed.
	/// </summary>
	public static void MultiplyByWord(LargeInteger number, uint multiplier, LargeInteger result) {
	  if (number.DigitCount > MaxDigits)
                throw new CryptographicException(NumberTooLargeMessage);

	  int i;
	  int count = number.DigitCount;
	  uint[] digits = number.Digits;
	  uint[] resultDigits = result.Digits;
	  long factor = multiplier & UintMask;
	  long carry = 0;
	
	  for (i = 0; i < count; i++) {
	    long product = ((long)(digits[i] & UintMask)) * factor + carry;
		resultDigits[i] = (uint)product;
	    carry = (product >> 32) & UintMask;
	  }

	  if (carry != 0) {
		if (count >= MaxDigits) 
                    throw new CryptographicException(NumberTooLargeMessage);
		resultDigits[count] = (uint)carry;
		result.DigitCount = count + 1;
	  } else
		result.DigitCount = count;

	  for (i = result.DigitCount - 1; i > 0 && resultDigits[i] == 0; i--);
	  result.DigitCount = i + 1;
	}

	/// <summary>
	/// Montgomery exponentiation with R = 2^(32*digits), where digits is the modulus word count.
	/// The modulus must be odd; an even one returns at once and leaves result unchanged.
	/// </summary>
	public static void ModPow(LargeInteger baseValue, LargeInteger exponent, LargeInteger modulus, ref LargeInteger result) {
	  if (baseValue.DigitCount > MaxDigits || exponent.DigitCount > MaxDigits || modulus.DigitCount > MaxDigits)
                throw new CryptographicException(NumberTooLargeMessage);

	  if (IsZero(modulus)) 
		throw new CryptographicException(DivideByZeroMessage);

	  if (IsEven(modulus)) {
	    return;
	  }

	  // acc and temp are reference cells, so Swap can exchange the accumulator and the scratch
	  // value without copying.
	  LargeInteger[] acc = new LargeInteger[1];
	  LargeInteger[] temp = new LargeInteger[1];
	  LargeInteger radix = new LargeInteger();
 	  acc[0] = new LargeInteger();
	  temp[0] = new LargeInteger();

	  LargeInteger montBase = new LargeInteger();
	  // radix starts as 2^32, so ModInverse yields the inverse of the modulus's low word modulo
	  // 2^32.
	  radix.DigitCount = 2;
	  radix.Digits[0] = 0;
 	  radix.Digits[1] = 1;

	  acc[0].Digits[0] = modulus.Digits[0];
	  ModInverse(acc[0], radix, ref montBase, ref temp[0]);
	  // 0xffffffff - inverse + 1 equals 2^32 - inverse, that is -m^-1 mod 2^32. This constant
	  // makes each Montgomery step cancel one low word.
	  uint mPrime = 0xffffffffU - temp[0].Digits[0] + 1;

	  int i;
	  int digits = modulus.DigitCount;

	  // radix becomes R: a 1 above digits zero words.
	  radix.DigitCount = digits + 1;
	  radix.Digits[radix.DigitCount - 1] = 1;

	  for (i = 0; i < digits; i++)
		radix.Digits[i] = 0;

	  for (i = baseValue.DigitCount; i < digits; i++)
		baseValue.Digits[i] = 0;

	  // montBase = R * base mod m, which is the base in Montgomery form.
	  Remainder(radix, modulus, ref acc[0]);
	  Multiply(acc[0], baseValue, ref temp[0]);
	  Remainder(temp[0], modulus, ref montBase);

	  // MontgomeryMultiply reads exactly digits words of each operand, so montBase is zero-padded
	  // to that count.
	  for (i = montBase.DigitCount; i < digits; i++)
		montBase.Digits[i] = 0;

	  montBase.DigitCount = digits;
	  Assign(ref acc[0], montBase);

    int bit;
	  // Left-to-right square-and-multiply. acc starts as the Montgomery base, covering the
	  // exponent's top bit, and GetBit is 1-based, so bits BitLength-1 down to 1 are the rest. For
	  // exponent 5 (101): bit 2 squares to b^2, then bit 1 squares to b^4 and multiplies to b^5.
	  for (bit = BitLength(exponent) - 1; bit >= 1; bit--) {
 	    MontgomeryMultiply(acc[0], acc[0], modulus, mPrime, digits, ref temp[0]);

	    // The square goes into temp. A set bit multiplies it back into acc, while a clear bit
	    // swaps so that acc holds the square.
	    if (GetBit(exponent, bit) == 1)
	      MontgomeryMultiply(temp[0], montBase, modulus, mPrime, digits, ref acc[0]);
	    else Swap(acc, temp);
	  }

	  // Montgomery multiplication by a plain 1 removes the R factor, leaving base^exponent mod m.
	  temp[0].DigitCount = 1;
	  temp[0].Digits[0] = 1;
	  for (i = 1; i < digits; i++)
		temp[0].Digits[i] = 0;

	  MontgomeryMultiply(acc[0], temp[0], modulus, mPrime, digits, ref result);
	  Trim(result);
	}


	/// <summary>
	/// Binary extended Euclid on x = modulus and y = value. It keeps A*x + B*y = u and C*x + D*y =
	/// v while reducing u and v, so at the end D*y is congruent to v modulo x. gcd receives factor
	/// * v, and inverse receives D made nonnegative; when the gcd is 1, that is the inverse of
	/// value.
	/// </summary>
	public static void ModInverse(LargeInteger value, LargeInteger modulus, ref LargeInteger gcd, ref LargeInteger inverse) {
	  if (modulus.DigitCount > MaxDigits || value.DigitCount > MaxDigits)
                throw new CryptographicException(NumberTooLargeMessage);

	  if (IsZero(modulus) || IsZero(value)) 
	        throw new CryptographicException(DivideByZeroMessage);

	  LargeInteger[] temp = new LargeInteger[1];
	  LargeInteger[] coeffA = new LargeInteger[1];
	  LargeInteger[] coeffB = new LargeInteger[1];
	  LargeInteger[] coeffC = new LargeInteger[1];
	  LargeInteger[] coeffD = new LargeInteger[1];
	  LargeInteger[] factor = new LargeInteger[1];
	  LargeInteger u = new LargeInteger();
	  LargeInteger v = new LargeInteger();
	  LargeInteger common = new LargeInteger();
	  LargeInteger result = new LargeInteger();

	  temp[0] = new LargeInteger();
	  coeffA[0] = new LargeInteger();
	  coeffB[0] = new LargeInteger();
	  coeffC[0] = new LargeInteger();
	  // coeffD aliases result, and coeffA starts at 1 because the parameterless constructor sets
	  // 1.
	  coeffD[0] = result;

	  LargeInteger x = new LargeInteger();
	  LargeInteger y = new LargeInteger();
	  Assign(ref x, modulus);
	  Assign(ref y, value);

	  factor[0] = common;
	  factor[0].DigitCount = 1;
	  factor[0].Digits[0] = 1;

	  // Common factors of two are removed from both values and collected in factor, which is
	  // multiplied back into the gcd at the end.
	  while (IsEven(x) && IsEven(y)) { // while x & y are even
	    ShiftRightBit(x);
		ShiftRightBit(y);
		ShiftLeftBit(factor[0]); // factor << 1
	  }

	  Assign(ref u, x);
	  Assign(ref v, y);
	  SetZero(coeffB[0]); // coeffB = 0
	  SetZero(coeffC[0]); // coeffC = 0
	  coeffD[0].DigitCount = 1;
	  coeffD[0].Digits[0] = 1;

	  do {
		// Halving u preserves the invariant. A and B are halved directly when both are even;
		// otherwise y is added to A and x taken from B first, which keeps A*x + B*y unchanged and
		// makes both even.
		while (IsEven(u)) { // while u is even
		  ShiftRightBit(u); // u = u >> 1
		  if (IsEven(coeffA[0]) && IsEven(coeffB[0])) {
			ShiftRightBit(coeffA[0]); // coeffA = coeffA >> 1
			ShiftRightBit(coeffB[0]);
		  } else {
			Add(coeffA[0], y, temp[0]); // coeffA = coeffA + y
			Swap(coeffA, temp);
			ShiftRightBit(coeffA[0]); // coeffA = coeffA >> 1
			Subtract(coeffB[0], x, temp[0]); // coeffB = coeffB - x
			Swap(coeffB, temp);
			ShiftRightBit(coeffB[0]);
		  }
		}
		   
		// The same halving step for v, using C and D.
		while (IsEven(v)) { // while v is even
		    ShiftRightBit(v);
			if (IsEven(coeffC[0]) && IsEven(coeffD[0])) {
			  ShiftRightBit(coeffC[0]); // coeffC = coeffC >> 1
			  ShiftRightBit(coeffD[0]);
			} else {
			  Add(coeffC[0], y, temp[0]); // coeffC = coeffC + y
			  Swap(coeffC, temp);
			  ShiftRightBit(coeffC[0]); // coeffC = coeffC >> 1
			  Subtract(coeffD[0], x, temp[0]); // coeffD = coeffD - x
			  Swap(coeffD, temp);
			  ShiftRightBit(coeffD[0]);
			}
		}

	      // The larger of u and v is reduced by the smaller, and its coefficient pair by the other
	      // pair, until u reaches zero.
	      if (IsGreater(u, v) || AreEqual(u, v)) { // if (u >= v)
			Subtract(u, v, u); // u = u - v
			Subtract(coeffA[0], coeffC[0], temp[0]); // coeffA = coeffA - coeffC
			Swap(coeffA, temp);
			Subtract(coeffB[0], coeffD[0], temp[0]);
			Swap(coeffB, temp);
	      } else {
			Subtract(v, u, v); // v = v - u
			Subtract(coeffC[0], coeffA[0], temp[0]);
			Swap(coeffC, temp);
			Subtract(coeffD[0], coeffB[0], temp[0]);
			Swap(coeffD, temp);
	      }
	  } while (!IsZero(u));
	
	  // Swap moved the product into the object factor[0] now names, so common is pointed at that
	  // object before being copied out; coeffD and result below follow the same pattern.
	  Multiply(factor[0], v, ref temp[0]);
	  Swap(factor, temp);
	  if (factor[0] != common)
		common = factor[0];

	  // Adding modulus until D is nonnegative keeps D congruent to its value modulo modulus.
	  while (!coeffD[0].IsPositive) {
		Add(coeffD[0], modulus, temp[0]); // coeffD = coeffD + modulus
		Swap(coeffD, temp);
	  }

	  if (result != coeffD[0])
		result = coeffD[0];

	  Assign(ref gcd, common);
	  Assign(ref inverse, result);
	}

	/// <summary>
	/// Computes first * second * R^-1 modulo modulus with R = 2^(32*digits), reading digits words
	/// of each operand. mPrime must be -modulus^-1 mod 2^32, and result must be a separate object
	/// because it is cleared first.
	/// </summary>
	public static void MontgomeryMultiply(LargeInteger first, LargeInteger second, LargeInteger modulus, uint mPrime, int digits, ref LargeInteger result) {
	  if (first.DigitCount > MaxDigits || second.DigitCount > MaxDigits || modulus.DigitCount > MaxDigits || digits >= MaxDigits)
                throw new CryptographicException(NumberTooLargeMessage);

	  if (IsZero(modulus)) 
		throw new CryptographicException(DivideByZeroMessage);

	  uint firstDigit, q, carryHigh, secondLow;
	  int i, j;

	  for (i = 0; i < digits + 1; i++) 
                result.Digits[i] = 0;

	  secondLow = second.Digits[0];

	  // For each word a_i of first, q is chosen so that adding a_i*second + q*modulus makes the
	  // accumulator's low word zero. That zero word is dropped by writing every word one index
	  // lower.
	  for (i = 0; i < digits; i++) { 
		firstDigit = first.Digits[i];
		q = (result.Digits[0] + (firstDigit * secondLow)) * mPrime;
		carryHigh = 0;
		uint carryLow = 0;

		ulong productA = (ulong)(firstDigit & 0xffffffff) * (ulong)(second.Digits[0] & 0xffffffff);
		ulong productB = (ulong)(q & 0xffffffff) * (ulong)(modulus.Digits[0] & 0xffffffff);
		// The low 32 bits of this sum are zero by the choice of q, so only its carry is used.
		ulong sum = (ulong)(productA & 0xffffffff) + (productB & 0xffffffff) + (result.Digits[0] & 0xffffffff) + (carryLow & 0xffffffff);

		// The carry is kept as two 32-bit halves, because three high words plus the carry can
		// exceed 32 bits.
		sum = (sum >> 32) + (productA >> 32) + (productB >> 32) + (carryHigh & 0xffffffff);
		carryLow = (uint)sum;
		carryHigh = (uint)(sum >> 32);

		for (j = 1; j < digits; j++) {
		  productA = (ulong)(firstDigit & 0xffffffff) * (ulong)(second.Digits[j] & 0xffffffff);
		  productB = (ulong)(q & 0xffffffff) * (ulong)(modulus.Digits[j] & 0xffffffff);
		  sum = (ulong)(productA & 0xffffffff) + (productB & 0xffffffff) + (result.Digits[j] & 0xffffffff) + (carryLow & 0xffffffff);

		  result.Digits[j - 1] = (uint)sum;
		  sum = (sum >> 32) + (productA >> 32) + (productB >> 32) + (carryHigh & 0xffffffff);
		  carryLow = (uint)sum;
		  carryHigh = (uint)(sum >> 32);
		}

		// The running carry joins the spare top word, so the accumulator holds up to digits + 1
		// words.
		sum = (ulong)(result.Digits[digits] & 0xffffffff) + (carryLow & 0xffffffff);
		result.Digits[digits - 1] = (uint)sum;
		sum = (sum >> 32) + (carryHigh & 0xffffffff);
		result.Digits[digits] = (uint)sum;
	  }

	  result.DigitCount = digits + 1;
	  Trim(result); 
	  // With inputs below modulus, the accumulated value stays below twice modulus, so at most one
	  // subtraction is needed before the count is fixed at digits.
	  if (IsGreater(result, modulus))
	    Subtract(result, modulus, result);
	  result.DigitCount = digits;
	}

	/// <summary>
	/// Capacity in 32-bit words of every Digits array. Static initializers run in textual order, so
	/// this field is set before Zero and One, whose constructor reads it.
	/// </summary>
	public static short MaxDigits = 768;
	/// <summary>
	/// Shared constants: SetToOne and SetZero copy from Zero's array, and Increment adds One.
	/// </summary>
	public static LargeInteger Zero = new LargeInteger(0);
	public static LargeInteger One = new LargeInteger(1);
    }
}
