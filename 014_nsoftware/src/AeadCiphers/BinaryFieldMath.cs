using System;
using System.Security.Cryptography;

#pragma warning disable 1591

namespace AeadCiphers
{
  /// Arithmetic over prime fields and binary fields GF(2^m), with the elliptic curve point operations built on it.
  internal class BinaryFieldMath {

    /// <summary>
    /// Integer field codes passed as the field argument; DispatchMultiply and ReduceByWords compare
    /// against them to pick a fixed reduction routine, and any other code sends a value down the
    /// general path, BigNumber.Modulo for prime fields and ReduceGeneral for binary ones. The
    /// numbers serve only as distinct keys, so callers must pass exactly these constants.
    /// </summary>
    private const int FieldP192 = 24833;
    private const int FieldP224 = 24834;
    private const int FieldP256 = 24835;
    private const int FieldP384 = 24836;
    private const int FieldP521 = 24837;
    /// <summary>
    /// Binary-field codes; ReduceByWords maps each of these five to its own word-folding reducer.
    /// </summary>
    private const int FieldB163 = 24838;
    private const int FieldB233 = 24839;
    private const int FieldB283 = 24840;
    private const int FieldB409 = 24841;
    private const int FieldB571 = 24842;

    /// <summary>
    /// Lookup table for SquareSpread, indexed by one byte of an input word, which is why it has 256
    /// entries in a fixed order; two lookups are joined into each output word, the second shifted
    /// up by 16 bits.
    /// </summary>
    private static uint[] SpreadTable = new uint[] {
      0x00000000, 0x00000001, 0x00000004, 0x00000005, 0x00000010, 0x00000011, 0x00000014, 0x00000015,
      0x00000040, 0x00000041, 0x00000044, 0x00000045, 0x00000050, 0x00000051, 0x00000054, 0x00000055,
      0x00000100, 0x00000101, 0x00000104, 0x00000105, 0x00000110, 0x00000111, 0x00000114, 0x00000115,
      0x00000140, 0x00000141, 0x00000144, 0x00000145, 0x00000150, 0x00000151, 0x00000154, 0x00000155,
      0x00000400, 0x00000401, 0x00000404, 0x00000405, 0x00000410, 0x00000411, 0x00000414, 0x00000415,
      0x00000440, 0x00000441, 0x00000444, 0x00000445, 0x00000450, 0x00000451, 0x00000454, 0x00000455,
      0x00000500, 0x00000501, 0x00000504, 0x00000505, 0x00000510, 0x00000511, 0x00000514, 0x00000515,
      0x00000540, 0x00000541, 0x00000544, 0x00000545, 0x00000550, 0x00000551, 0x00000554, 0x00000555,
      0x00001000, 0x00001001, 0x00001004, 0x00001005, 0x00001010, 0x00001011, 0x00001014, 0x00001015,
      0x00001040, 0x00001041, 0x00001044, 0x00001045, 0x00001050, 0x00001051, 0x00001054, 0x00001055,
      0x00001100, 0x00001101, 0x00001104, 0x00001105, 0x00001110, 0x00001111, 0x00001114, 0x00001115,
      0x00001140, 0x00001141, 0x00001144, 0x00001145, 0x00001150, 0x00001151, 0x00001154, 0x00001155,
      0x00001400, 0x00001401, 0x00001404, 0x00001405, 0x00001410, 0x00001411, 0x00001414, 0x00001415,
      0x00001440, 0x00001441, 0x00001444, 0x00001445, 0x00001450, 0x00001451, 0x00001454, 0x00001455,
      0x00001500, 0x00001501, 0x00001504, 0x00001505, 0x00001510, 0x00001511, 0x00001514, 0x00001515,
      0x00001540, 0x00001541, 0x00001544, 0x00001545, 0x00001550, 0x00001551, 0x00001554, 0x00001555,
      0x00004000, 0x00004001, 0x00004004, 0x00004005, 0x00004010, 0x00004011, 0x00004014, 0x00004015,
      0x00004040, 0x00004041, 0x00004044, 0x00004045, 0x00004050, 0x00004051, 0x00004054, 0x00004055,
      0x00004100, 0x00004101, 0x00004104, 0x00004105, 0x00004110, 0x00004111, 0x00004114, 0x00004115,
      0x00004140, 0x00004141, 0x00004144, 0x00004145, 0x00004150, 0x00004151, 0x00004154, 0x00004155,
      0x00004400, 0x00004401, 0x00004404, 0x00004405, 0x00004410, 0x00004411, 0x00004414, 0x00004415,
      0x00004440, 0x00004441, 0x00004444, 0x00004445, 0x00004450, 0x00004451, 0x00004454, 0x00004455,
      0x00004500, 0x00004501, 0x00004504, 0x00004505, 0x00004510, 0x00004511, 0x00004514, 0x00004515,
      0x00004540, 0x00004541, 0x00004544, 0x00004545, 0x00004550, 0x00004551, 0x00004554, 0x00004555,
      0x00005000, 0x00005001, 0x00005004, 0x00005005, 0x00005010, 0x00005011, 0x00005014, 0x00005015,
      0x00005040, 0x00005041, 0x00005044, 0x00005045, 0x00005050, 0x00005051, 0x00005054, 0x00005055,
      0x00005100, 0x00005101, 0x00005104, 0x00005105, 0x00005110, 0x00005111, 0x00005114, 0x00005115,
      0x00005140, 0x00005141, 0x00005144, 0x00005145, 0x00005150, 0x00005151, 0x00005154, 0x00005155,
      0x00005400, 0x00005401, 0x00005404, 0x00005405, 0x00005410, 0x00005411, 0x00005414, 0x00005415,
      0x00005440, 0x00005441, 0x00005444, 0x00005445, 0x00005450, 0x00005451, 0x00005454, 0x00005455,
      0x00005500, 0x00005501, 0x00005504, 0x00005505, 0x00005510, 0x00005511, 0x00005514, 0x00005515,
      0x00005540, 0x00005541, 0x00005544, 0x00005545, 0x00005550, 0x00005551, 0x00005554, 0x00005555
      };

    /// <summary>
    /// Reduces a product of up to 12 words with the standard fast-reduction pattern for p = 2^192 −
    /// 2^64 − 1, which rests on 2^192 ≡ 2^64 + 1. With the product split into 64-bit pairs A0..A5
    /// (two words each, tuples listed top first), the result is (A2,A1,A0) + (0,A3,A3) + (A4,A4,0)
    /// + (A5,A5,A5). sum and term are caller scratch, and the reduced words are copied back into
    /// value, so value needs room for 12 digits.
    /// </summary>
    public static void MultiplyKaratsuba6(BigNumber value, BigNumber modulus, BigNumber sum, BigNumber term) {
      int i = 0;
      // Clears the words above the product's length so the fixed indices below read zeros when the
      // product is shorter than 12 words.
      i = value.Length;
      while (i < 12) {
        value.Digits[i] = 0;
        i++;
      }

      sum.Digits[0] = (value.Digits[0]);
      sum.Digits[1] = (value.Digits[1]);
      sum.Digits[2] = (value.Digits[2]);
      sum.Digits[3] = (value.Digits[3]);
      sum.Digits[4] = (value.Digits[4]);
      sum.Digits[5] = (value.Digits[5]);
      sum.Length = 6;

      // (0, A3, A3): A3 is value words 6 and 7, placed at 64-bit positions 0 and 1 with Length 4.
      term.Digits[0] = (value.Digits[6]);
      term.Digits[1] = (value.Digits[7]);
      term.Digits[2] = (value.Digits[6]);
      term.Digits[3] = (value.Digits[7]);
      term.Length = 4;

      BigNumber.Add(sum, term, sum);

      term.Digits[0] = 0;
      term.Digits[1] = 0;
      // (A4, A4, 0): A4 (words 8 and 9) at 64-bit positions 1 and 2, with position 0 left zero.
      term.Digits[2] = ((value.Digits[8]));
      term.Digits[3] = ((value.Digits[9]));
      term.Digits[4] = ((value.Digits[8]));
      term.Digits[5] = ((value.Digits[9]));
      term.Length = 6;

      BigNumber.Add(sum, term, sum);

      // (A5, A5, A5): words 10 and 11 in all three 64-bit positions.
      term.Digits[0] = (value.Digits[10]);
      term.Digits[1] = (value.Digits[11]);
      term.Digits[2] = (value.Digits[10]);
      term.Digits[3] = (value.Digits[11]);
      term.Digits[4] = (value.Digits[10]);
      term.Digits[5] = (value.Digits[11]);
      term.Length = 6;

      BigNumber.Add(sum, term, sum);

      // Trims leading zero words so IsGreater sees the real length. Four terms each below 2^192
      // sum to less than 2^194, so the loop below subtracts the modulus only a few times.
      i = sum.Length - 1;
      while (i > 0 && sum.Digits[i] == 0) i--;

      sum.Length = (i + 1);
      while (BigNumber.IsGreater(sum, modulus)) BigNumber.Subtract(sum, modulus, sum);

      // Writes the reduced words back into the caller's value object.
      BigNumber.CopyFrom(ref value, sum);
    }

    /// <summary>
    /// Reduces a product of up to 14 words with the standard fast-reduction pattern for p = 2^224 −
    /// 2^96 + 1. With 32-bit words A0..A13, listed top first, the result is (A6..A0) + s2 + s3 − d1
    /// − d2, where s2 = (A10,A9,A8,A7,0,0,0), s3 = (0,A13,A12,A11,0,0,0), d1 = (A13..A7) and d2 =
    /// (0,0,0,0,A13,A12,A11). The additions come first, so the running sum is as large as possible
    /// before anything is subtracted.
    /// </summary>
    public static void MultiplyKaratsuba7(BigNumber value, BigNumber modulus, BigNumber sum, BigNumber term) {
      int i = 0;
      i = value.Length;
      while (i < 14) {
        value.Digits[i] = 0;
        i++;
      }
      sum.Length = (7);
      term.Length = (7);

      sum.Digits[0] = (value.Digits[0]);
      sum.Digits[1] = (value.Digits[1]);
      sum.Digits[2] = (value.Digits[2]);
      sum.Digits[3] = (value.Digits[3]);
      sum.Digits[4] = (value.Digits[4]);
      sum.Digits[5] = (value.Digits[5]);
      sum.Digits[6] = (value.Digits[6]);

      // s2: words 7..10 at positions 3..6, with the low three words zero.
      term.Digits[0] = 0;
      term.Digits[1] = 0;
      term.Digits[2] = 0;
      term.Digits[3] = (value.Digits[7]);
      term.Digits[4] = (value.Digits[8]);
      term.Digits[5] = (value.Digits[9]);
      term.Digits[6] = (value.Digits[10]);

      BigNumber.Add(sum, term, sum);

      // s3 keeps the zero low words of s2 and overwrites positions 3..6 with A11, A12, A13 and 0.
      term.Digits[3] = (value.Digits[11]);
      term.Digits[4] = (value.Digits[12]);
      term.Digits[5] = (value.Digits[13]);
      term.Digits[6] = 0;

      BigNumber.Add(sum, term, sum);

      // d1: the whole upper half A7..A13 at positions 0..6.
      term.Digits[0] = (value.Digits[7]);
      term.Digits[1] = (value.Digits[8]);
      term.Digits[2] = (value.Digits[9]);
      term.Digits[3] = (value.Digits[10]);
      term.Digits[4] = (value.Digits[11]);
      term.Digits[5] = (value.Digits[12]);
      term.Digits[6] = (value.Digits[13]);

      // Trims term to its highest nonzero word so that IsGreater compares magnitudes; an all-zero
      // term ends with Length 1.
      i = term.Length - 1;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      // Keeps the subtraction from going negative: when the subtrahend is larger, one modulus is
      // added first, which leaves the value unchanged mod p.
      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      // d2: A11, A12 and A13 at positions 0..2. Only those three words can be nonzero, so the trim
      // below starts at index 2.
      term.Digits[0] = (value.Digits[11]);
      term.Digits[1] = (value.Digits[12]);
      term.Digits[2] = (value.Digits[13]);
      term.Digits[3] = 0;
      term.Digits[4] = 0;
      term.Digits[5] = 0;
      term.Digits[6] = 0;

      i = 2;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      // Final trim, then repeated subtraction of the modulus, bring the sum below the modulus
      // before it is copied back.
      i = sum.Length - 1;
      while (i > 0 && sum.Digits[i] == 0) i--;

      sum.Length = (i + 1);
      while (BigNumber.IsGreater(sum, modulus)) BigNumber.Subtract(sum, modulus, sum);
      BigNumber.CopyFrom(ref value, sum);
    }

    /// <summary>
    /// Reduces a product of up to 16 words with the standard fast-reduction pattern for p = 2^256 −
    /// 2^224 + 2^192 + 2^96 − 1: result = s1 + 2·s2 + 2·s3 + s4 + s5 − d1 − d2 − d3 − d4. Each term
    /// is an 8-word arrangement of the product words A0..A15, and the tuples in the comments below
    /// are listed top word first. The doubled terms are added twice rather than shifted, and every
    /// subtraction first adds the modulus when the term exceeds the running sum.
    /// </summary>
    public static void MultiplyKaratsuba8(BigNumber value, BigNumber modulus, BigNumber sum, BigNumber term) {
      int i = 0;

      i = value.Length;
      while (i < 16) {
        value.Digits[i] = 0;
        i++;
      }
      sum.Length = (8);
      term.Length = (8);

      sum.Digits[0] = (value.Digits[0]);
      sum.Digits[1] = (value.Digits[1]);
      sum.Digits[2] = (value.Digits[2]);
      sum.Digits[3] = (value.Digits[3]);
      sum.Digits[4] = (value.Digits[4]);
      sum.Digits[5] = (value.Digits[5]);
      sum.Digits[6] = (value.Digits[6]);
      sum.Digits[7] = (value.Digits[7]);

      // s2 = (A15,A14,A13,A12,A11,0,0,0), added twice.
      term.Digits[0] = 0;
      term.Digits[1] = 0;
      term.Digits[2] = 0;
      term.Digits[3] = (value.Digits[11]);
      term.Digits[4] = (value.Digits[12]);
      term.Digits[5] = (value.Digits[13]);
      term.Digits[6] = (value.Digits[14]);
      term.Digits[7] = (value.Digits[15]);

      BigNumber.Add(sum, term, sum);
      BigNumber.Add(sum, term, sum);

      // s3 = (0,A15,A14,A13,A12,0,0,0), also added twice.
      term.Digits[0] = 0;
      term.Digits[1] = 0;
      term.Digits[2] = 0;
      term.Digits[3] = (value.Digits[12]);
      term.Digits[4] = (value.Digits[13]);
      term.Digits[5] = (value.Digits[14]);
      term.Digits[6] = (value.Digits[15]);
      term.Digits[7] = 0;

      BigNumber.Add(sum, term, sum);
      BigNumber.Add(sum, term, sum);

      // s4 = (A15,A14,0,0,0,A10,A9,A8).
      term.Digits[0] = (value.Digits[8]);
      term.Digits[1] = (value.Digits[9]);
      term.Digits[2] = (value.Digits[10]);
      term.Digits[3] = 0;
      term.Digits[4] = 0;
      term.Digits[5] = 0;
      term.Digits[6] = (value.Digits[14]);
      term.Digits[7] = (value.Digits[15]);

      BigNumber.Add(sum, term, sum);

      // s5 = (A8,A13,A15,A14,A13,A11,A10,A9).
      term.Digits[0] = ((value.Digits[9]));
      term.Digits[1] = ((value.Digits[10]));
      term.Digits[2] = ((value.Digits[11]));
      term.Digits[3] = ((value.Digits[13]));
      term.Digits[4] = ((value.Digits[14]));
      term.Digits[5] = ((value.Digits[15]));
      term.Digits[6] = ((value.Digits[13]));
      term.Digits[7] = ((value.Digits[8]));

      BigNumber.Add(sum, term, sum);

      // d1 = (A10,A8,0,0,0,A13,A12,A11).
      term.Digits[0] = (value.Digits[11]);
      term.Digits[1] = (value.Digits[12]);
      term.Digits[2] = (value.Digits[13]);
      term.Digits[3] = 0;
      term.Digits[4] = 0;
      term.Digits[5] = 0;
      term.Digits[6] = (value.Digits[8]);
      term.Digits[7] = (value.Digits[10]);

      // Each subtrahend is trimmed from word 7 down to its highest nonzero word so the IsGreater
      // check compares real lengths.
      i = 7;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      // d2 = (A11,A9,0,0,A15,A14,A13,A12).
      term.Digits[0] = (value.Digits[12]);
      term.Digits[1] = (value.Digits[13]);
      term.Digits[2] = (value.Digits[14]);
      term.Digits[3] = (value.Digits[15]);
      term.Digits[4] = 0;
      term.Digits[5] = 0;
      term.Digits[6] = (value.Digits[9]);
      term.Digits[7] = (value.Digits[11]);

      i = 7;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      // d3 = (A12,0,A10,A9,A8,A15,A14,A13).
      term.Digits[0] = (value.Digits[13]);
      term.Digits[1] = (value.Digits[14]);
      term.Digits[2] = (value.Digits[15]);
      term.Digits[3] = (value.Digits[8]);
      term.Digits[4] = (value.Digits[9]);
      term.Digits[5] = (value.Digits[10]);
      term.Digits[6] = 0;
      term.Digits[7] = (value.Digits[12]);

      i = 7;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      // d4 = (A13,0,A11,A10,A9,0,A15,A14).
      term.Digits[0] = (value.Digits[14]);
      term.Digits[1] = (value.Digits[15]);
      term.Digits[2] = 0;
      term.Digits[3] = (value.Digits[9]);
      term.Digits[4] = (value.Digits[10]);
      term.Digits[5] = (value.Digits[11]);
      term.Digits[6] = 0;
      term.Digits[7] = (value.Digits[13]);

      i = 7;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      i = sum.Length - 1;
      while (i > 0 && sum.Digits[i] == 0) i--;

      sum.Length = (i + 1);

      while (BigNumber.IsGreater(sum, modulus)) BigNumber.Subtract(sum, modulus, sum);
      BigNumber.CopyFrom(ref value, sum);
    }

    /// <summary>
    /// Reduces a product of up to 24 words with the standard fast-reduction pattern for p = 2^384 −
    /// 2^128 − 2^96 + 2^32 − 1: result = s1 + 2·s2 + s3 + s4 + s5 + s6 + s7 − d1 − d2 − d3. The
    /// terms are 12-word arrangements of the product words A0..A23, and positions in the comments
    /// below count from the low word. Each subtraction first adds the modulus when the term is
    /// larger than the running sum.
    /// </summary>
    public static void MultiplyKaratsuba12(BigNumber value, BigNumber modulus, BigNumber sum, BigNumber term) {
      int i = 0;
      i = value.Length;
      while (i < 24) {
        value.Digits[i] = 0;
        i++;
      }
      sum.Length = (12);
      term.Length = (12);

      sum.Digits[0] = (value.Digits[0]);
      sum.Digits[1] = (value.Digits[1]);
      sum.Digits[2] = (value.Digits[2]);
      sum.Digits[3] = (value.Digits[3]);
      sum.Digits[4] = (value.Digits[4]);
      sum.Digits[5] = (value.Digits[5]);
      sum.Digits[6] = (value.Digits[6]);
      sum.Digits[7] = (value.Digits[7]);
      sum.Digits[8] = (value.Digits[8]);
      sum.Digits[9] = (value.Digits[9]);
      sum.Digits[10] = (value.Digits[10]);
      sum.Digits[11] = (value.Digits[11]);

      // s2: A21, A22 and A23 at positions 4..6, added twice.
      term.Digits[0] = 0;
      term.Digits[1] = 0;
      term.Digits[2] = 0;
      term.Digits[3] = 0;
      term.Digits[4] = (value.Digits[21]);
      term.Digits[5] = (value.Digits[22]);
      term.Digits[6] = (value.Digits[23]);
      term.Digits[7] = 0;
      term.Digits[8] = 0;
      term.Digits[9] = 0;
      term.Digits[10] = 0;
      term.Digits[11] = 0;

      BigNumber.Add(sum, term, sum);
      BigNumber.Add(sum, term, sum);

      // s3: the whole upper half, A12..A23.
      term.Digits[0] = (value.Digits[12]);
      term.Digits[1] = (value.Digits[13]);
      term.Digits[2] = (value.Digits[14]);
      term.Digits[3] = (value.Digits[15]);
      term.Digits[4] = (value.Digits[16]);
      term.Digits[5] = (value.Digits[17]);
      term.Digits[6] = (value.Digits[18]);
      term.Digits[7] = (value.Digits[19]);
      term.Digits[8] = (value.Digits[20]);
      term.Digits[9] = (value.Digits[21]);
      term.Digits[10] = (value.Digits[22]);
      term.Digits[11] = (value.Digits[23]);

      BigNumber.Add(sum, term, sum);

      // s4: the upper half rotated, with A21..A23 at positions 0..2 and A12..A20 at positions
      // 3..11.
      term.Digits[0] = (value.Digits[21]);
      term.Digits[1] = (value.Digits[22]);
      term.Digits[2] = (value.Digits[23]);
      term.Digits[3] = (value.Digits[12]);
      term.Digits[4] = (value.Digits[13]);
      term.Digits[5] = (value.Digits[14]);
      term.Digits[6] = (value.Digits[15]);
      term.Digits[7] = (value.Digits[16]);
      term.Digits[8] = (value.Digits[17]);
      term.Digits[9] = (value.Digits[18]);
      term.Digits[10] = (value.Digits[19]);
      term.Digits[11] = (value.Digits[20]);

      BigNumber.Add(sum, term, sum);

      // s5: A23 at position 1, A20 at position 3, and A12..A19 at positions 4..11.
      term.Digits[0] = 0;
      term.Digits[1] = (value.Digits[23]);
      term.Digits[2] = 0;
      term.Digits[3] = (value.Digits[20]);
      term.Digits[4] = (value.Digits[12]);
      term.Digits[5] = (value.Digits[13]);
      term.Digits[6] = (value.Digits[14]);
      term.Digits[7] = (value.Digits[15]);
      term.Digits[8] = (value.Digits[16]);
      term.Digits[9] = (value.Digits[17]);
      term.Digits[10] = (value.Digits[18]);
      term.Digits[11] = (value.Digits[19]);

      BigNumber.Add(sum, term, sum);

      // s6: A20..A23 at positions 4..7.
      term.Digits[0] = 0;
      term.Digits[1] = 0;
      term.Digits[2] = 0;
      term.Digits[3] = 0;
      term.Digits[4] = (value.Digits[20]);
      term.Digits[5] = (value.Digits[21]);
      term.Digits[6] = (value.Digits[22]);
      term.Digits[7] = (value.Digits[23]);
      term.Digits[8] = 0;
      term.Digits[9] = 0;
      term.Digits[10] = 0;
      term.Digits[11] = 0;

      BigNumber.Add(sum, term, sum);

      // s7: A20 at position 0 and A21..A23 at positions 3..5.
      term.Digits[0] = (value.Digits[20]);
      term.Digits[1] = 0;
      term.Digits[2] = 0;
      term.Digits[3] = (value.Digits[21]);
      term.Digits[4] = (value.Digits[22]);
      term.Digits[5] = (value.Digits[23]);
      term.Digits[6] = 0;
      term.Digits[7] = 0;
      term.Digits[8] = 0;
      term.Digits[9] = 0;
      term.Digits[10] = 0;
      term.Digits[11] = 0;

      BigNumber.Add(sum, term, sum);

      // d1: the upper half rotated by one word, with A23 at position 0 and A12..A22 at positions
      // 1..11.
      term.Digits[0] = (value.Digits[23]);
      term.Digits[1] = (value.Digits[12]);
      term.Digits[2] = (value.Digits[13]);
      term.Digits[3] = (value.Digits[14]);
      term.Digits[4] = (value.Digits[15]);
      term.Digits[5] = (value.Digits[16]);
      term.Digits[6] = (value.Digits[17]);
      term.Digits[7] = (value.Digits[18]);
      term.Digits[8] = (value.Digits[19]);
      term.Digits[9] = (value.Digits[20]);
      term.Digits[10] = (value.Digits[21]);
      term.Digits[11] = (value.Digits[22]);

      i = 11;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      // d2: A20..A23 at positions 1..4.
      term.Digits[0] = 0;
      term.Digits[1] = (value.Digits[20]);
      term.Digits[2] = (value.Digits[21]);
      term.Digits[3] = (value.Digits[22]);
      term.Digits[4] = (value.Digits[23]);
      term.Digits[5] = 0;
      term.Digits[6] = 0;
      term.Digits[7] = 0;
      term.Digits[8] = 0;
      term.Digits[9] = 0;
      term.Digits[10] = 0;
      term.Digits[11] = 0;

      i = 11;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      // d3: A23 at positions 3 and 4. Position 0 is not written here and relies on the zero left
      // there by d2, so d2 must stay before d3.
      term.Digits[1] = 0;
      term.Digits[2] = 0;
      term.Digits[3] = (value.Digits[23]);
      term.Digits[4] = (value.Digits[23]);
      term.Digits[5] = 0;
      term.Digits[6] = 0;
      term.Digits[7] = 0;
      term.Digits[8] = 0;
      term.Digits[9] = 0;
      term.Digits[10] = 0;
      term.Digits[11] = 0;

      i = 11;
      while (i > 0 && term.Digits[i] == 0) i--;
      term.Length = (i + 1);

      if (BigNumber.IsGreater(term, sum)) BigNumber.Add(sum, modulus, sum);
      BigNumber.Subtract(sum, term, sum);

      // Final trim, then repeated subtraction of the modulus, before the copy back.
      i = sum.Length - 1;
      while (i > 0 && sum.Digits[i] == 0) i--;

      sum.Length = (i + 1);
      while (BigNumber.IsGreater(sum, modulus)) BigNumber.Subtract(sum, modulus, sum);
      BigNumber.CopyFrom(ref value, sum);
    }

    /// <summary>
    /// Reduces modulo 2^521 − 1 using 2^521 ≡ 1. The bits from 521 up (word 16 from bit 9, since
    /// 16·32 + 9 = 521) are shifted down into high, the low 521 bits stay in value, and the two
    /// parts are added. For a product of two values below p both parts are below 2^521, so their
    /// sum is under about 2p and the closing loop subtracts little. high is caller scratch.
    /// </summary>
    public static void ReduceModulo521(BigNumber value, BigNumber modulus, BigNumber high) {
      int i = 0;
      // Zeroes value up to word 34 so that reading word i + 17 for i = 16 sees zero when the
      // product is shorter.
      i = value.Length;
      while (i < 35) {
        value.Digits[i] = 0;
        i++;
      }
      high.Length = (17);
      i = 0;
      while (i < 17) {
        // Each high word takes the top 23 bits of word i + 16 and the low 9 bits of word i + 17,
        // which is value >> 521 computed one word at a time.
        high.Digits[i] = ((value.Digits[i + 16] >> 9) | (value.Digits[i + 17] << 23));
        i++;
      }
      // Keeps only the 9 low bits of word 16, leaving value mod 2^521 in words 0..16.
      value.Digits[16] = value.Digits[16] & 0x1ff;
      i = 17;
      while (i < 34) {
        value.Digits[i] = 0;
        i++;
      }
      value.Length = (17);

      BigNumber.Add(value, high, value);

      i = value.Length - 1;
      while (i > 0 && value.Digits[i] == 0) i--;
      value.Length = (i + 1);

      while (BigNumber.IsGreater(value, modulus)) BigNumber.Subtract(value, modulus, value);

    }

    /// <summary>
    /// Reduces a binary-field product of up to 11 words to 163 bits by folding with x^163 ≡ x^7 +
    /// x^6 + x^3 + 1, the relation the shifts encode. Word i starts at bit 32i = 163 + 32(i − 6) +
    /// 29, so its bits are XORed back in at offsets 29, 32, 35 and 36 from word i − 6, spilling
    /// into words i − 5 and i − 4. ReduceByWords uses it for FieldB163.
    /// </summary>
    public static void ReduceModulo192(BigNumber value) {
      int word = 10;
      uint temp;

      // Folds from the top word down, so bits that a fold pushes into a lower word still at index
      // 6 or above are folded again on a later pass.
      for (; word >= 6; word--) {
        temp = value.Digits[word];
        value.Digits[word - 6] ^= temp << 29;
        value.Digits[word - 5] ^= temp << 4 ^ temp << 3 ^ temp ^ temp >> 3;
        value.Digits[word - 4] ^= temp >> 28 ^ temp >> 29;
      }

      // Bits 163 and above now sit only in word 5 above bit 3 (5·32 + 3 = 163). They are folded
      // once more at offsets 0, 3, 6 and 7, with the overflow of the 6 and 7 shifts going to word
      // 1, and are then masked off.
      temp = value.Digits[5] >> 3;
      value.Digits[0] ^= temp << 7 ^ temp << 6 ^ temp << 3 ^ temp;
      value.Digits[1] ^= (temp >> 25) ^ (temp >> 26);
      value.Digits[5] &= 0x7;
      // Clears the words that held the product's upper half and fixes the Length at 6 words.
      for (word = 6; word < value.Length; word++) value.Digits[word] = 0;
      value.Length = 6;
    }

    /// <summary>
    /// Folds with x^233 ≡ x^74 + 1. Word i lies 32(i − 8) + 23 bits above bit 233, so it goes back
    /// at offset 23 (words i − 8 and i − 7) and at 23 + 74 = 97 = 3·32 + 1 (words i − 5 and i − 4).
    /// Words 15 down to 8 are folded first, and then the bits of word 7 above bit 9 (7·32 + 9 =
    /// 233), leaving 8 words.
    /// </summary>
    public static void ReduceModulo233(BigNumber value) {
      int i = 15;
      uint word;

      while (i >= 8) {
        word = (value.Digits[i]);
        value.Digits[(i) - 8] = (value.Digits[(i) - 8] ^ (word << 23));
        value.Digits[i - 7] = (value.Digits[i - 7] ^ (word >> 9));
        value.Digits[i - 5] = (value.Digits[i - 5] ^ (word << 1));
        value.Digits[i - 4] = (value.Digits[(i) - 4] ^ (word >> 31));
        i--;
      }
      // The leftover top bits of word 7 are folded at offsets 0 and 74 = 2·32 + 10, which gives
      // the shift by 10 into word 2 and by 22 into word 3.
      word = value.Digits[7] >> 9;
      value.Digits[0] = value.Digits[0] ^ word;
      value.Digits[2] = (value.Digits[2] ^ (word << 10));
      value.Digits[3] = (value.Digits[3] ^ (word >> 22));
      value.Digits[7] = (value.Digits[7] & 0x1ff);

      for (i = 8; i < value.Length; i++)
        value.Digits[i] = 0;
      value.Length = (8);
    }

    /// <summary>
    /// Folds with x^283 ≡ x^12 + x^7 + x^5 + 1. Word i lies 32(i − 9) + 5 bits above bit 283, which
    /// gives left shifts 5, 10, 12 and 17 into word i − 9 and the matching right shifts 27, 22, 20
    /// and 15 into word i − 8.
    /// </summary>
    public static void ReduceModulo283(BigNumber value) {
      int i = 17;
      uint word;

      while (i >= 9) {
        word = (value.Digits[i]);
        value.Digits[i - 9] = (value.Digits[i - 9] ^ (word << 5) ^ (word << 10) ^ (word << 12) ^ (word << 17));
        value.Digits[i - 8] = (value.Digits[i - 8] ^ (word >> 27) ^ (word >> 22) ^ (word >> 20) ^ (word >> 15));
        i--;
      }
      // The last partial word is word 8 above bit 27 (8·32 + 27 = 283); those few bits fold
      // straight into word 0 without spilling.
      word = value.Digits[8] >> 27;
      value.Digits[0] = (value.Digits[0] ^ word ^ (word << 5) ^ (word << 7) ^ (word << 12));
      value.Digits[8] = (value.Digits[8] & 0x7ffffff);

      for (i = 9; i < value.Length; i++)
        value.Digits[i] = 0;
      value.Length = (9);
    }

    /// <summary>
    /// Folds with x^409 ≡ x^87 + 1. Word i lies 32(i − 13) + 7 bits above bit 409, so it returns at
    /// offset 7 (words i − 13 and i − 12) and at 7 + 87 = 94 = 2·32 + 30 (words i − 11 and i − 10).
    /// </summary>
    public static void ReduceModulo409(BigNumber value) {
      int i = 25;
      uint word;

      while (i >= 13) {
        word = (value.Digits[i]);

        value.Digits[(i) - 13] = (value.Digits[(i) - 13] ^ (word << 7));
        value.Digits[(i) - 12] = (value.Digits[(i) - 12] ^ (word >> 25));
        value.Digits[(i) - 11] = (value.Digits[(i) - 11] ^ (word << 30));
        value.Digits[(i) - 10] = (value.Digits[(i) - 10] ^ (word >> 2));

        i--;
      }
      // Word 12 keeps 25 bits since 12·32 + 25 = 409; the 7 bits above fold into word 0 and,
      // shifted by 87 − 64 = 23, into word 2.
      word = value.Digits[12] >> 25;
      value.Digits[0] = (value.Digits[0] ^ word);
      value.Digits[2] = (value.Digits[2] ^ (word << 23));
      value.Digits[12] = (value.Digits[12] & 0x1FFFFFF);

      for (i = 13; i < (value.Length); i++)
        value.Digits[i] = 0;
      value.Length = (13);
    }

    /// <summary>
    /// Folds with x^571 ≡ x^10 + x^5 + x^2 + 1. Word i lies 32(i − 18) + 5 bits above bit 571,
    /// which gives shifts 5, 7, 10 and 15 into word i − 18 and 27, 25, 22 and 17 into word i − 17.
    /// </summary>
    public static void ReduceModulo571(BigNumber value) {
      int i = 35;
      uint word;

      while (i >= 18) {
        word = value.Digits[i];
        value.Digits[i - 18] = value.Digits[i - 18] ^ (word << 5) ^ (word << 7) ^ (word << 10) ^ (word << 15);
        value.Digits[i - 17] = value.Digits[i - 17] ^ (word >> 27) ^ (word >> 25) ^ (word >> 22) ^ (word >> 17);

        i--;
      }
      // Word 17 keeps 27 bits since 17·32 + 27 = 571; its top 5 bits fold into word 0 at offsets
      // 0, 2, 5 and 10, and the result is 18 words.
      word = value.Digits[17] >> 27;
      value.Digits[0] = value.Digits[0] ^ word ^ (word << 2) ^ (word << 5) ^ (word << 10);
      value.Digits[17] = value.Digits[17] & 0x7ffffff;

      for (i = 18; i < value.Length; i++)
        value.Digits[i] = 0;
      value.Length = 18;
    }

    /// <summary>
    /// Zeroes value across the modulus word count, the fixed width that both the prime and the
    /// binary helpers index into directly.
    /// </summary>
    public static void SetZero(ref BigNumber value, BigNumber modulus) {
      value.Length = modulus.Length;
      for (int i = 0; i < value.Length; i++)
        value.Digits[i] = 0;
    }

    /// <summary>
    /// Sets value to 1, padded with zero words to the modulus word count.
    /// </summary>
    public static void SetOne(ref BigNumber value, BigNumber modulus) {
      value.Length = modulus.Length;
      value.Digits[0] = 0x1;
      for (int i = 1; i < value.Length; i++)
        value.Digits[i] = 0;
    }

    /// <summary>
    /// Fills words 1..Length − 1 by copying from BigNumber.Zero, so that shared value must hold at
    /// least modulus.Length − 1 zero words.
    /// </summary>
    public static void SetShiftedWord(ref BigNumber value, BigNumber modulus, uint word) { // value equal to the single word
      value.Length = (modulus.Length);
      System.Array.Copy(BigNumber.Zero.Digits, 0, value.Digits, 1, value.Length - 1);
      value.Digits[0] = (word);
    }

    /// <summary>
    /// Reads the words directly and ignores value.Length, so the result is only right when value is
    /// zero-padded out to modulus.Length.
    /// </summary>
    public static bool IsOne(BigNumber value, BigNumber modulus) {
      if (value.Digits[0] != 0x1)
        return (false);

      for (int i = 1; i < (modulus.Length); i++) {
        if (value.Digits[i] != 0)
          return (false);
      }
      return (true);
    }

    /// <summary>
    /// Like IsOne, this checks raw words up to the modulus width and ignores value.Length.
    /// </summary>
    public static bool IsZeroUpTo(BigNumber value, BigNumber modulus) {
      for (int i = 0; i < (modulus.Length); i++) {
        if (value.Digits[i] != 0)
          return (false);
      }
      return (true);
    }

    #region Prime field arithmetic

    /// <summary>
    /// Squaring is done as a general multiply of value by itself.
    /// </summary>
    public static void SquareModulo(BigNumber value, BigNumber modulus, BigNumber scratchA, BigNumber scratchB, int field, ref BigNumber result) {
      MultiplyModulo(value, value, modulus, scratchA, scratchB, field, ref result);
    }

    /// <summary>
    /// Multiplies into result with BigNumber.Multiply, then reduces result in place through
    /// DispatchMultiply. scratchA and scratchB are only passed through as work space, so neither
    /// may be the result object.
    /// </summary>
    public static void MultiplyModulo(BigNumber a, BigNumber b, BigNumber modulus, BigNumber scratchA, BigNumber scratchB, int field, ref BigNumber result) {
      BigNumber.Multiply(a, b, ref result);
      DispatchMultiply(ref result, modulus, scratchA, scratchB, field);
    }

    /// <summary>
    /// The Karatsuba-named routines and ReduceModulo521 read fixed word positions, so value must be
    /// the product of two values below the matching prime. Any other field code reduces through
    /// BigNumber.Modulo into scratchA and copies the remainder back.
    /// </summary>
    public static void DispatchMultiply(ref BigNumber value, BigNumber modulus, BigNumber scratchA, BigNumber scratchB, int field)
    {
      switch (field)
      {
        case FieldP192:
          MultiplyKaratsuba6(value, modulus, scratchA, scratchB);
          break;
        case FieldP224:
          MultiplyKaratsuba7(value, modulus, scratchA, scratchB);
          break;
        case FieldP256:
          MultiplyKaratsuba8(value, modulus, scratchA, scratchB);
          break;
        case FieldP384:
          MultiplyKaratsuba12(value, modulus, scratchA, scratchB);
          break;
        case FieldP521:
          ReduceModulo521(value, modulus, scratchA);
          break;
        default:
          BigNumber.Modulo(value, modulus, ref scratchA);
          BigNumber.CopyFrom(ref value, scratchA);
          break;
      }
      // Pads the reduced value with zero words to exactly modulus.Length, the layout that
      // CompareValues, AddModulo and the other word loops rely on.
      for (int i = value.Length; i < modulus.Length; i++)
        value.Digits[i] = 0x0;
      value.Length = modulus.Length;
    }

    /// <summary>
    /// Compares a and b as unsigned numbers of modulus.Length words, from the top word down, and
    /// returns 1, −1 or 0; the Length fields are ignored. For example, with two words, (top 1, low
    /// 0) against (top 0, low 9) returns 1 at the first word examined.
    /// </summary>
    public static int CompareValues(BigNumber a, BigNumber b, BigNumber modulus)
    {
      int i;

      for (i = (modulus.Length - 1); i >= 0; i--) {
        if (a.Digits[i] != b.Digits[i])
          return (a.Digits[i] > b.Digits[i]) ? 1 : -1;
      }

      return (0);
    }

    /// <summary>
    /// After BigNumber.ModPow the result is zero-padded to the modulus word count so it can feed
    /// the word-indexed helpers.
    /// </summary>
    public static void ComputeRemainder(BigNumber value, BigNumber exponent, BigNumber modulus, ref BigNumber result) { // modular exponentiation
      BigNumber.ModPow(value, exponent, modulus, ref result);
      for (int i = result.Length; i < (modulus.Length); i++)
        result.Digits[i] = 0;
      result.Length = (modulus.Length);
    }

    /// <summary>
    /// Adds a and b, both below the modulus, then subtracts the modulus once if the sum carried out
    /// of the top word or is at least the modulus, which leaves a result in [0, p). Each word is
    /// added as two 31-bit low parts plus the top bits, so every carry fits in a uint without a
    /// 64-bit type.
    /// </summary>
    public static void AddModulo(BigNumber a, BigNumber b, BigNumber modulus, ref BigNumber result) { // Addition
      uint c = (0);
      int i = 0;
      for (; i < modulus.Length; i++) {
        // Worked example: 0xFFFFFFFF plus 0x00000001 with no carry in gives temp = 0x7FFFFFFF + 1
        // = 0x80000000 and c = 1 + 0 + 1 = 2. The stored word is 0 | (2 << 31) = 0 in 32 bits, and
        // c >> 1 = 1 carries into the next word.
        uint temp = (a.Digits[i] & 0x7fffffff) + (b.Digits[i] & 0x7fffffff) + c;
        c = (a.Digits[i] >> 31) + (b.Digits[i] >> 31) + (temp >> 31);
        result.Digits[i] = (temp & 0x7fffffff) | (c << 31);
        c >>= 1;
      }
      // c is still the carry out of the top word; a nonzero carry means the true sum is 2^(32·n)
      // or more and so lies above the modulus.
      if (c != 0 || CompareValues(result, modulus, modulus) >= 0) { // need to subtract modulus
        c = 0;
        // Subtraction with borrow: c is either 0 or all ones. With a pending borrow the word loses
        // temp + 1, and the borrow clears only when the word was strictly greater than temp.
        for (i = 0; i < modulus.Length; i++) {
          uint temp = modulus.Digits[i];
          if (c != 0) {
            if (result.Digits[i] > temp) c = 0;
            result.Digits[i] -= (temp + 1);
          }
          else {
            if (result.Digits[i] < temp) c = ~c;
            result.Digits[i] -= temp;
          }
        }
      }
      result.Length = (modulus.Length);
    }

    /// <summary>
    /// Returns a − b mod p for inputs below p. When a &lt; b it forms a + p and subtracts b in the
    /// same pass, running an add carry c and a subtract borrow c2 side by side so that a + p never
    /// needs a buffer of its own; otherwise it does a plain borrow subtraction. result may be the
    /// same object as a or b, since each word is read before it is written.
    /// </summary>
    public static void SubtractModulo(BigNumber a, BigNumber b, BigNumber modulus, ref BigNumber result) { // Subtraction
      uint c, c2, temp, temp2;
      int i;

      if (CompareValues(a, b, modulus) < 0) {
        c = (0);
        c2 = (0);

        for (i = 0; i < (modulus.Length); i++) {
          // Same split add as AddModulo: low 31-bit parts plus top bits, with the carry kept in c.
          temp = (a.Digits[i] & 0x7fffffff) + (modulus.Digits[i] & 0x7fffffff) + c;
          c = (a.Digits[i] >> 31) + (modulus.Digits[i] >> 31) + (temp >> 31);
          temp = (temp & (0x7fffffff)) | (c << 31);
          c >>= 1;
          temp2 = b.Digits[i];
          if (c2 != 0) {
            if (temp > temp2) c2 = (0);
            result.Digits[i] = (temp - temp2 - 1);
          }
          else {
            if (temp < temp2) c2 = ~c2;
            result.Digits[i] = (temp - temp2);
          }
        }
      }
      else {
        c = (0);
        for (i = 0; i < (modulus.Length); i++) {
          temp2 = b.Digits[i];
          if (c != 0) {
            if (a.Digits[i] > temp2) c = (0);
            result.Digits[i] = (a.Digits[i] - temp2 - 1);
          }
          else {
            if (a.Digits[i] < temp2) c = ~c;
            result.Digits[i] = (a.Digits[i] - temp2);
          }
        }
      }
      result.Length = (modulus.Length);
    }

    /// <summary> Division by two w=(u/2) mod p
    /// </summary>
    public static void HalveModulo(BigNumber value, BigNumber modulus, ref BigNumber result) {
      // For an odd value, adding the odd modulus makes the sum even, and half of it equals
      // value·2⁻¹ mod p. Example with p = 7: halving 3 gives (3 + 7)/2 = 5, and 2·5 = 10 ≡ 3. The
      // sum may carry past the top word, so result needs Digits room one word above
      // modulus.Length.
      int i;
      if ((value.Digits[0] & 1) == 1) { // u/2 := (u+p)/2
        uint c = (0);
        // add the modulus
        for (i = 0; i < (modulus.Length); i++) {
          uint temp = (value.Digits[i] & 0x7fffffff) + (modulus.Digits[i] & 0x7fffffff) + c;
          c = (value.Digits[i] >> 31) + (modulus.Digits[i] >> 31) + (temp >> 31);
          result.Digits[i] = (temp & 0x7fffffff) | (c << 31);
          c >>= 1;
        }
        // The final carry becomes that extra top word, and its low bit moves into the top word
        // during the shift below.
        result.Digits[(modulus.Length)] = (c);
        // Shift right by 1
        for (i = 0; i < (modulus.Length); i++)
          result.Digits[i] = (result.Digits[i] >> 1) | (result.Digits[i + 1] << 31);
      }
      else {
        // Even case: a plain right shift across words in ascending order, each word reading its
        // upper neighbour before that neighbour is rewritten, which is what lets callers pass the
        // same object as value and result.
        for (i = 0; i < (modulus.Length) - 1; i++)
          result.Digits[i] = (value.Digits[i] >> 1) | ((value.Digits[i + 1]) << 31);
        result.Digits[(modulus.Length) - 1] = (value.Digits[(modulus.Length) - 1] >> 1);
      }
      result.Length = (modulus.Length);
    }

    /// <summary> Computes numerator / denominator mod p with the binary extended Euclidean algorithm.
    /// </summary>
    public static void InvertBinaryGcd(BigNumber numerator, BigNumber denominator, BigNumber modulus, ref BigNumber result) {
      // Keeps the invariants denominator·g1 ≡ numerator·u and denominator·g2 ≡ numerator·v (mod
      // p), starting from u = denominator, v = p, g1 = numerator and g2 = 0. Halving u also halves
      // g1, and subtracting v from u subtracts g2 from g1, so when u or v reaches 1 its partner
      // holds numerator/denominator. The modulus must be odd and the denominator nonzero mod p.
      BigNumber u = new BigNumber();
      BigNumber v = new BigNumber();
      BigNumber g1 = new BigNumber();
      BigNumber g2 = new BigNumber();
      BigNumber.CopyFrom( ref u, denominator);
      BigNumber.CopyFrom( ref v, modulus);
      BigNumber.CopyFrom( ref g1, numerator);
      SetZero( ref g2, modulus);

      // Trace with p = 7, numerator 1, denominator 3: u = 3 is below v = 7, so v becomes 4 and g2
      // becomes 0 − 1 = 6; halving gives v = 2, g2 = 3, then v = 1, g2 = (3 + 7)/2 = 5; the loop
      // stops and 3·5 = 15 ≡ 1.
      while (!IsOne(u, modulus) && !IsOne(v, modulus)) {
        while ((u.Digits[0] & 1) == 0) {
          HalveModulo(u, modulus, ref u);
          HalveModulo(g1, modulus, ref g1);
        }

        while ((v.Digits[0] & 1) == 0) {
          HalveModulo(v, modulus, ref v);
          HalveModulo(g2, modulus, ref g2);
        }

        if ((CompareValues(u, v, modulus)) >= 0) {
          SubtractModulo(u, v, modulus, ref u);
          SubtractModulo(g1, g2, modulus, ref g1);
        }
        else {
          SubtractModulo(v, u, modulus, ref v);
          SubtractModulo(g2, g1, modulus, ref g2);
        }
      }

      if (IsOne(u, modulus))
        BigNumber.CopyFrom( ref result, g1);
      else
        BigNumber.CopyFrom( ref result, g2);

      result.Length = (modulus.Length);
    }

    ///<summary>
    /// Modular square root, chosen by the residue of p modulo 4 or 8.
    ///</summary>
    public static bool TryInvertPower(BigNumber value, BigNumber modulus, int field, ref BigNumber result) {

      // found stays false when no branch applies, as with an even modulus; the p ≡ 1 mod 4 branch
      // returns on its own and never touches found.
      bool found = false;
      // (p >> 2) + 1 equals (p + 1)/4 when p ≡ 3 mod 4; for p = 7 it is 1 + 1 = 2. value^((p +
      // 1)/4) squares back to value only when value is a square, so the candidate is kept only
      // after that check.
      if ((modulus.Digits[0] & 3) == 3) { // p = 3 mod 4
        BigNumber candidate, exponent, scratchA, scratchB, check;
        candidate = new BigNumber ();
        exponent = new BigNumber ();
        scratchA = new BigNumber ();
        scratchB = new BigNumber ();
        check = new BigNumber ();
        BigNumber.CopyFrom( ref exponent, modulus);
        BigNumber.ShiftRight( exponent, 0x2);
        BigNumber.Increment( exponent);
        ComputeRemainder(value, exponent, modulus, ref candidate);
        SquareModulo(candidate, modulus, scratchA, scratchB, field, ref check);
        found = (CompareValues(value, check, modulus) == 0);
        if (found) {
          BigNumber.CopyFrom( ref result, candidate);
        }
      }

      else if ((modulus.Digits[0] & 7) == 5) { // p = 5 mod 8
        // Atkin's method: p >> 3 is (p − 5)/8, so p = 13 gives 1. With v = (2·value)^exponent and
        // i = 2·value·v², the candidate root is value·v·(i − 1); it is computed below in that
        // order, with exponent reused as a temporary, and kept only if its square equals value.
        BigNumber exponent, scratchA, scratchB, power, doubled, temp;
        exponent = new BigNumber ();
        scratchA = new BigNumber ();
        scratchB = new BigNumber ();
        power = new BigNumber ();
        doubled = new BigNumber ();
        temp = new BigNumber ();
        BigNumber.CopyFrom( ref exponent, modulus);
        BigNumber.ShiftRight( exponent, 0x3);
        AddModulo(value, value, modulus, ref doubled);
        ComputeRemainder(doubled, exponent, modulus, ref power);
        SquareModulo(power, modulus, scratchA, scratchB, field, ref exponent);
        MultiplyModulo(doubled, exponent, modulus, scratchA, scratchB, field, ref temp);
        // scratchA is borrowed to hold the constant 1 for the i − 1 step; the next MultiplyModulo
        // then uses it again as scratch.
        SetOne( ref scratchA, modulus);
        SubtractModulo(temp, scratchA, modulus, ref temp);
        MultiplyModulo(temp, power, modulus, scratchA, scratchB, field, ref exponent);
        MultiplyModulo(exponent, value, modulus, scratchA, scratchB, field, ref power);
        SquareModulo(power, modulus, scratchA, scratchB, field, ref exponent);
        found = (CompareValues(exponent, value, modulus) == 0);
        if (found) {
          BigNumber.CopyFrom( ref result, power);
        }
      }

      else if ((modulus.Digits[0] & 3) == 1) { // p = 1 mod 4, Lucas sequences
        // Lucas-sequence method: draws a random P below the modulus and runs TryInvertChain with Q
        // = value and k = (p + 1)/2, formed as p >> 1 plus 1 for odd p. If V_k² ≡ 4Q it returns
        // V_k/2. If U_k is neither 1 nor p − 1 the loop stops and reports no root; otherwise,
        // including when the chain rejects P because P² − 4Q ≡ 0, a new P is drawn.
        BigNumber square, scratchA, scratchB, temp, first, random, target, second, exponent;
        square = new BigNumber ();
        scratchA = new BigNumber ();
        scratchB = new BigNumber ();
        temp = new BigNumber ();
        first = new BigNumber ();
        random = new BigNumber ();
        target = new BigNumber ();
        second = new BigNumber ();
        exponent = new BigNumber ();
        while (true) {
          BigNumber.FillRandom(random, modulus.Length);
          // FillRandom gives modulus.Length random words, which may exceed p; DispatchMultiply
          // brings them below p and pads them.
          DispatchMultiply(ref random, modulus, scratchA, scratchB, field);
          BigNumber.CopyFrom( ref target, value);
          BigNumber.CopyFrom( ref exponent, modulus);
          BigNumber.ShiftRightOne(exponent);
          BigNumber.Increment(exponent);
          if (TryInvertChain(exponent, random, target, modulus, field, ref first, ref second)) {
            SquareModulo(second, modulus, scratchA, scratchB, field, ref square);
            // temp = 4·value, built by doubling twice, for the V² = 4Q test.
            AddModulo(target, target, modulus, ref temp);
            AddModulo(temp, temp, modulus, ref temp);
            if (CompareValues(square, temp, modulus) == 0) {
              HalveModulo(second, modulus, ref result);
              return (true);
            }
            else if (!(IsOne(first, modulus))) {
              SetOne( ref scratchA, modulus);
              AddModulo(first, scratchA, modulus, ref temp);
              if (!(IsZeroUpTo(temp, modulus))) break;
            }
          }
        }
        return (false);
      }
      return (found);
    }

    /// <summary>
    /// Runs the same binary Euclid loop as InvertBinaryGcd with g1 starting at 1, which gives
    /// value⁻¹ mod p; value must be nonzero mod p.
    /// </summary>
    public static void InvertByGcd(BigNumber value, BigNumber modulus, ref BigNumber result) {
      BigNumber u = new BigNumber ();
      BigNumber v = new BigNumber ();
      BigNumber g1 = new BigNumber ();
      BigNumber g2 = new BigNumber ();

      BigNumber.CopyFrom( ref u, value);
      BigNumber.CopyFrom( ref v, modulus);
      SetOne( ref g1, modulus);
      SetZero( ref g2, modulus);

      while (!IsOne(u, modulus) && !IsOne(v, modulus)) {
        while ((u.Digits[0] & 1) == 0) {
          HalveModulo(u, modulus, ref u);
          HalveModulo(g1, modulus, ref g1);
        }

        while ((v.Digits[0] & 1) == 0) {
          HalveModulo(v, modulus, ref v);
          HalveModulo(g2, modulus, ref g2);
        }

        if ((CompareValues(u, v, modulus)) >= 0) {
          SubtractModulo(u, v, modulus, ref u);
          SubtractModulo(g1, g2, modulus, ref g1);
        }
        else {
          SubtractModulo(v, u, modulus, ref v);
          SubtractModulo(g2, g1, modulus, ref g2);
        }
      }

      if (IsOne(u, modulus))
        BigNumber.CopyFrom( ref result, g1);
      else
        BigNumber.CopyFrom( ref result, g2);

      result.Length = (modulus.Length);
    }

    /// <summary> Evaluates the Lucas sequence for the given exponent.
    /// </summary>
    public static bool TryInvertChain(BigNumber exponent, BigNumber seed, BigNumber value, BigNumber modulus, int field, ref BigNumber first, ref BigNumber second) {

      // first holds U and second holds V of the Lucas pair for P = seed and Q = value, starting
      // from U_1 = 1 and V_1 = P. Each bit doubles the index with U_2k = U_k·V_k and V_2k = (V_k²
      // + D·U_k²)/2, where D = P² − 4Q. A set bit then steps to k + 1 with U = (P·U + V)/2 and V =
      // (P·V + D·U)/2.
      BigNumber temp = new BigNumber ();
      BigNumber scratchA = new BigNumber ();
      BigNumber scratchB = new BigNumber ();
      BigNumber product = new BigNumber ();
      BigNumber delta = new BigNumber ();

      SetOne( ref first, modulus);
      BigNumber.CopyFrom(ref second, seed);
      SquareModulo(seed, modulus, scratchA, scratchB, field, ref delta);
      AddModulo(value, value, modulus, ref scratchA);
      AddModulo(scratchA, scratchA, modulus, ref scratchA);
      SubtractModulo(delta, scratchA, modulus, ref delta);
      // With D ≡ 0 the method gives nothing, so false is returned before any bit is processed and
      // the caller draws another seed.
      if (IsZeroUpTo(delta, modulus)) return (false);

      // Starts one below the top bit because (U_1, V_1) already stands for the exponent's leading
      // 1. For exponent 5 (binary 101), bit 1 doubles the index to 2, and bit 0 doubles it to 4
      // and then steps to 5.
      for (int bit = (BigNumber.GetBitLength(exponent) - 2); bit >= 0; bit--) {
        SquareModulo(first, modulus, scratchA, scratchB, field, ref temp);
        MultiplyModulo(temp, delta, modulus, scratchA, scratchB, field, ref product);
        SquareModulo(second, modulus, scratchA, scratchB, field, ref temp);
        AddModulo(temp, product, modulus, ref scratchA);
        HalveModulo(scratchA, modulus, ref temp);
        MultiplyModulo(first, second, modulus, scratchA, scratchB, field, ref product);
        // Both new values are computed into temp and product before first and second are replaced,
        // because each formula reads the old U and V.
        BigNumber.CopyFrom( ref first, product);
        BigNumber.CopyFrom( ref second, temp);
        if (BigNumber.TestBit(exponent, bit)) {
          MultiplyModulo(delta, first, modulus, scratchA, scratchB, field, ref temp);
          MultiplyModulo(seed, second, modulus, scratchA, scratchB, field, ref product);
          AddModulo(product, temp, modulus, ref scratchA);
          HalveModulo(scratchA, modulus, ref product);
          MultiplyModulo(seed, first, modulus, scratchA, scratchB, field, ref temp);
          AddModulo(temp, second, modulus, ref scratchA);
          HalveModulo(scratchA, modulus, ref temp);
          BigNumber.CopyFrom( ref first, temp);
          BigNumber.CopyFrom( ref second, product);
        }
      }

      return (true);
    }
    #endregion

    #region Prime curve point operations

    /// <summary> Point doubling in Jacobian coordinates for a general curve parameter a.
    /// </summary>
    public static void ReduceStepA(BigNumber x, BigNumber y, BigNumber z, BigNumber modulus, BigNumber a, int field, BigNumber[] work, ref BigNumber outX, ref BigNumber outY, ref BigNumber outZ) {

      // Computes the Jacobian double with M = 3X² + aZ⁴, S = 4XY², X' = M² − 2S, Y' = M(S − X') −
      // 8Y⁴ and Z' = 2YZ. An input with x.Length 0 is infinity and doubles to infinity. work must
      // supply at least six numbers, and the outputs must be objects apart from x, y and z, since
      // outY is written before x is last read.
      if (x.Length == 0) {
        outX.Length = (0);
        return;
      }

      BigNumber t0, t1, t2, t3, scratchA, scratchB;
      t0 = work[0];
      t1 = work[1];
      t2 = work[2];
      t3 = work[3];
      scratchA = work[4];
      scratchB = work[5];

      // aZ⁴ is skipped when a is zero, saving two squarings and a multiply.
      if (!IsZeroUpTo(a, modulus)) {
        SquareModulo(z, modulus, scratchA, scratchB, field, ref t0);
        SquareModulo(t0, modulus, scratchA, scratchB, field, ref t2);
        MultiplyModulo(a, t2, modulus, scratchA, scratchB, field, ref t0);
      }
      else {
        SetZero( ref t0, modulus);
      }

      SquareModulo(x, modulus, scratchA, scratchB, field, ref t1);
      AddModulo(t1, t1, modulus, ref t2);
      AddModulo(t2, t1, modulus, ref t1);
      AddModulo(t0, t1, modulus, ref t2);

      // t0 = 2Y feeds both Z' = 2YZ and (2Y)² = 4Y², from which S = 4XY² and 8Y⁴ = (4Y²)²/2 both
      // follow.
      AddModulo(y, y, modulus, ref t0);
      MultiplyModulo(t0, z, modulus, scratchA, scratchB, field, ref outZ);
      SquareModulo(t0, modulus, scratchA, scratchB, field, ref outY);
      MultiplyModulo(outY, x, modulus, scratchA, scratchB, field, ref t3);
      SquareModulo(outY, modulus, scratchA, scratchB, field, ref t0);
      // Halving 16Y⁴ gives 8Y⁴, which outY holds until the final subtraction.
      HalveModulo(t0, modulus, ref outY);
      SquareModulo(t2, modulus, scratchA, scratchB, field, ref t0);
      AddModulo(t3, t3, modulus, ref t1);
      SubtractModulo(t0, t1, modulus, ref outX);
      SubtractModulo(t3, outX, modulus, ref t0);
      MultiplyModulo(t0, t2, modulus, scratchA, scratchB, field, ref t1);
      SubtractModulo(t1, outY, modulus, ref t0);
      BigNumber.CopyFrom( ref outY, t0);
    }

    /// <summary> Point doubling in Jacobian coordinates for curves with a = -3.
    /// </summary>
    public static void ReduceStepB(BigNumber x, BigNumber y, BigNumber z, BigNumber modulus, int field, BigNumber[] work, ref BigNumber outX, ref BigNumber outY, ref BigNumber outZ) {

      // Same doubling as ReduceStepA with a = −3, where M = 3X² − 3Z⁴ factors as 3(X − Z²)(X +
      // Z²), so one squaring and one multiply replace two squarings and a multiply by a.
      if (x.Length == 0) {
        outX.Length = (0);
        return;
      }

      BigNumber t0, t1, t2, t3, scratchA, scratchB;
      t0 = work[0];
      t1 = work[1];
      t2 = work[2];
      t3 = work[3];
      scratchA = work[4];
      scratchB = work[5];

      SquareModulo(z, modulus, scratchA, scratchB, field, ref t0);
      SubtractModulo(x, t0, modulus, ref t2);
      AddModulo(x, t0, modulus, ref t1);
      MultiplyModulo(t1, t2, modulus, scratchA, scratchB, field, ref t0);
      // scratchA holds twice the product only until the next line; later multiplies overwrite it
      // as scratch.
      AddModulo(t0, t0, modulus, ref scratchA);
      AddModulo(scratchA, t0, modulus, ref t2);

      AddModulo(y, y, modulus, ref t0);
      MultiplyModulo(t0, z, modulus, scratchA, scratchB, field, ref outZ);
      SquareModulo(t0, modulus, scratchA, scratchB, field, ref outY);
      MultiplyModulo(outY, x, modulus, scratchA, scratchB, field, ref t3);
      SquareModulo(outY, modulus, scratchA, scratchB, field, ref t0);
      HalveModulo(t0, modulus, ref outY);
      SquareModulo(t2, modulus, scratchA, scratchB, field, ref t0);
      AddModulo(t3, t3, modulus, ref t1);
      SubtractModulo(t0, t1, modulus, ref outX);
      SubtractModulo(t3, outX, modulus, ref t0);
      MultiplyModulo(t0, t2, modulus, scratchA, scratchB, field, ref t1);
      SubtractModulo(t1, outY, modulus, ref t0);
      BigNumber.CopyFrom( ref outY, t0);
    }

    /// <summary> Adds an affine point (x2, y2) to a Jacobian point (x1, y1, z1).
    /// </summary>
    public static void GcdStep(BigNumber x1, BigNumber y1, BigNumber z1, BigNumber x2, BigNumber y2, BigNumber modulus, int field, BigNumber[] work, ref BigNumber outX, ref BigNumber outY, ref BigNumber outZ) {

      // Mixed Jacobian–affine addition with H = x2·Z1² − X1, R = y2·Z1³ − Y1, X3 = R² − H³ −
      // 2X1H², Y3 = R(X1H² − X3) − Y1H³ and Z3 = Z1H. When either operand has x Length 0 the other
      // is returned, the affine one with Z = 1. work needs at least seven entries.
      if (x2.Length == 0) {
        BigNumber.CopyFrom( ref outX, x1);
        BigNumber.CopyFrom( ref outY, y1);
        BigNumber.CopyFrom( ref outZ, z1);
        return;
      }

      if (x1.Length == 0) {
        BigNumber.CopyFrom( ref outX, x2);
        BigNumber.CopyFrom( ref outY, y2);
        SetOne( ref outZ, modulus);
        return;
      }

      BigNumber t0, t1, t2, t3, t4, scratchA, scratchB;
      t0 = work[0];
      t1 = work[1];
      t2 = work[2];
      t3 = work[3];
      t4 = work[4];
      scratchA = work[5];
      scratchB = work[6];

      SquareModulo(z1, modulus, scratchA, scratchB, field, ref t1);
      MultiplyModulo(t1, z1, modulus, scratchA, scratchB, field, ref t2);
      MultiplyModulo(t1, x2, modulus, scratchA, scratchB, field, ref t0);
      SubtractModulo(t0, x1, modulus, ref t1);

      MultiplyModulo(t2, y2, modulus, scratchA, scratchB, field, ref t0);
      SubtractModulo(t0, y1, modulus, ref t2);

      // H = 0 means equal x. With R = 0 as well, the points are equal and (x2, y2) is doubled with
      // Z = 1 through ReduceStepB; otherwise they are negatives and the sum is infinity.
      if (IsZeroUpTo(t1, modulus)) {
        if (IsZeroUpTo(t2, modulus)) {
          BigNumber one = new BigNumber ();
          SetOne( ref one, modulus);
          ReduceStepB(x2, y2, one, modulus, field, work, ref outX, ref outY, ref outZ);
          return;
        }
        else {
          outX.Length = (0);
          return;
        }
      }

      MultiplyModulo(z1, t1, modulus, scratchA, scratchB, field, ref outZ);
      SquareModulo(t1, modulus, scratchA, scratchB, field, ref t3);
      MultiplyModulo(t3, t1, modulus, scratchA, scratchB, field, ref t4);
      MultiplyModulo(t3, x1, modulus, scratchA, scratchB, field, ref t0);
      // t3 now holds X1H², which serves both the 2X1H² term of X3 and the Y3 formula.
      BigNumber.CopyFrom( ref t3, t0);
      AddModulo(t3, t3, modulus, ref t1);

      SquareModulo(t2, modulus, scratchA, scratchB, field, ref outX);
      SubtractModulo(outX, t1, modulus, ref t0);
      SubtractModulo(t0, t4, modulus, ref outX);

      SubtractModulo(t3, outX, modulus, ref t0);

      MultiplyModulo(t0, t2, modulus, scratchA, scratchB, field, ref t3);
      MultiplyModulo(t4, y1, modulus, scratchA, scratchB, field, ref t0);

      SubtractModulo( t3, t0, modulus, ref outY);
    }

    /// <summary> Affine point doubling.
    /// </summary>
    public static void InverseStep(BigNumber x, BigNumber y, BigNumber modulus, BigNumber a, int field, ref BigNumber outX, ref BigNumber outY) {

      // Computes λ = (3x² + a)/(2y), x3 = λ² − 2x and y3 = λ(x − x3) − y, with the division done
      // by InvertBinaryGcd. A zero y means a vertical tangent, so the double is infinity. outX
      // must be an object apart from x, which is read again after outX is written.
      if (x.Length == 0 || IsZeroUpTo(y, modulus)) {
        outX.Length = (0);
        return;
      }

      BigNumber t0, t1, t2, scratchA, scratchB;
      t0 = new BigNumber ();
      t1 = new BigNumber ();
      t2 = new BigNumber ();
      scratchA = new BigNumber ();
      scratchB = new BigNumber ();

      SquareModulo(x, modulus, scratchA, scratchB, field, ref t0);
      AddModulo(t0, t0, modulus, ref t1);
      AddModulo(t1, t0, modulus, ref t2);
      AddModulo(t2, a, modulus, ref t1);

      AddModulo(y, y, modulus, ref t0);
      InvertBinaryGcd(t1, t0, modulus, ref t2);
      SquareModulo(t2, modulus, scratchA, scratchB, field, ref t0);
      AddModulo(x, x, modulus, ref t1);
      SubtractModulo(t0, t1, modulus, ref outX);
      SubtractModulo(x, outX, modulus, ref t0);
      MultiplyModulo(t2, t0, modulus, scratchA, scratchB, field, ref t1);
      SubtractModulo(t1, y, modulus, ref outY);
    }

    /// <summary> Affine point addition (x1, y1) + (x2, y2).
    /// </summary>
    public static void ExtendedGcdStep(BigNumber x1, BigNumber y1, BigNumber x2, BigNumber y2, BigNumber modulus, BigNumber a, int field, ref BigNumber outX, ref BigNumber outY) {
      // Computes λ = (y2 − y1)/(x2 − x1), x3 = λ² − x1 − x2 and y3 = λ(x1 − x3) − y1. Equal x with
      // equal y goes to InverseStep; equal x with different y means the points are negatives, so
      // the sum is infinity.
      if (x1.Length == 0) {
        BigNumber.CopyFrom( ref outX, x2);
        BigNumber.CopyFrom( ref outY, y2);
        return;
      }

      if (x2.Length == 0) {
        BigNumber.CopyFrom( ref outX, x1);
        BigNumber.CopyFrom( ref outY, y1);
        return;
      }

      BigNumber t0, dx, dy, slope, scratchA, scratchB;
      t0 = new BigNumber ();
      dx = new BigNumber ();
      dy = new BigNumber ();
      slope = new BigNumber ();
      scratchA = new BigNumber ();
      scratchB = new BigNumber ();

      SubtractModulo(x2, x1, modulus, ref dx);
      SubtractModulo(y2, y1, modulus, ref dy);
      if (IsZeroUpTo(dx, modulus)) {
        if (IsZeroUpTo(dy, modulus)) {
          InverseStep(x1, y1, modulus, a, field, ref outX, ref outY);
          return;
        }
        else {
          outX.Length = (0);
          return;
        }
      }

      InvertBinaryGcd(dy, dx, modulus, ref slope);
      SquareModulo(slope, modulus, scratchA, scratchB, field, ref dx);
      SubtractModulo(dx, x1, modulus, ref t0);
      SubtractModulo(t0, x2, modulus, ref outX);
      // dx is reused for x1 − x3 once the slope is known.
      SubtractModulo(x1, outX, modulus, ref dx);
      MultiplyModulo(slope, dx, modulus, scratchA, scratchB, field, ref t0);

      SubtractModulo(t0, y1, modulus, ref outY);
    }

    /// <summary> Converts a Jacobian point to affine coordinates.
    /// </summary>
    public static void FinalizeInverse(BigNumber x, BigNumber y, BigNumber z, BigNumber modulus, int field, ref BigNumber outX, ref BigNumber outY) {
      // Maps (X, Y, Z) to (X/Z², Y/Z³) with one inversion, so Z must be nonzero. outX first holds
      // Z⁻³ to form outY and is then overwritten with X·Z⁻², so outX must be an object apart from
      // x and y.
      BigNumber inverse, inverseSquared, scratchA, scratchB;
      inverse = new BigNumber ();
      inverseSquared = new BigNumber ();
      scratchA = new BigNumber ();
      scratchB = new BigNumber ();

      InvertByGcd(z, modulus, ref inverse);
      SquareModulo(inverse, modulus, scratchA, scratchB, field, ref inverseSquared);
      MultiplyModulo(inverse, inverseSquared, modulus, scratchA, scratchB, field, ref outX);
      MultiplyModulo(y, outX, modulus, scratchA, scratchB, field, ref outY);
      MultiplyModulo(x, inverseSquared, modulus, scratchA, scratchB, field, ref outX);
    }

    /// <summary> Scalar multiplication in Jacobian coordinates.
    /// </summary>
    public static void BitSerialMultiply(BigNumber x, BigNumber y, BigNumber modulus, BigNumber a, BigNumber scalar, int field, ref BigNumber outX, ref BigNumber outY) {
      // Computes scalar·(x, y) by scanning the scalar from its top bit: each step adds the affine
      // base point when the bit is set and then doubles, and bit 0 gets an add with no double. For
      // scalar 5 (binary 101), bit 2 gives P and then 2P, bit 1 gives 4P, and bit 0 adds to reach
      // 5P. The result is made affine once at the end.
      BigNumber accX, accY, accZ, sumX, sumY, sumZ;
      accX = new BigNumber ();
      accY = new BigNumber ();
      accZ = new BigNumber ();
      sumX = new BigNumber ();
      sumY = new BigNumber ();
      sumZ = new BigNumber ();

      BigNumber[] work = new BigNumber[7];
      for (int i = 0; i < work.Length; i++)
        work[i] = new BigNumber ();

      // Tests a ≡ −3 mod p by checking whether a + 3 is zero, using accX as the temporary.
      SetShiftedWord( ref accX, modulus, 3);
      AddModulo(a, accX, modulus, ref accX);
      bool aIsMinusThree = IsZeroUpTo(accX, modulus);
      // Length 0 marks the accumulator as infinity; GcdStep and the doubling routines return
      // before reading accY or accZ while it stays so.
      accX.Length = (0);

      for (int bit = BigNumber.GetBitLength(scalar) - 1; bit >= 1; bit--) {
        if (BigNumber.TestBit(scalar, bit)) {
          GcdStep(accX, accY, accZ, x, y, modulus, field, work, ref sumX, ref sumY, ref sumZ);
        }
        else {
          BigNumber.CopyFrom( ref sumX, accX);
          BigNumber.CopyFrom( ref sumY, accY);
          BigNumber.CopyFrom( ref sumZ, accZ);
        }

        if (aIsMinusThree) {
          ReduceStepB(sumX, sumY, sumZ, modulus, field, work, ref accX, ref accY, ref accZ);
        }
        else {
          ReduceStepA(sumX, sumY, sumZ, modulus, a, field, work, ref accX, ref accY, ref accZ);
        }
      }

      // Bit 0 gets only the add, so the scan does exactly one doubling per bit above bit 0.
      if (BigNumber.TestBit(scalar, 0)) {
        GcdStep(accX, accY, accZ, x, y, modulus, field, work, ref sumX, ref sumY, ref sumZ);
        BigNumber.CopyFrom( ref accX, sumX);
        BigNumber.CopyFrom( ref accY, sumY);
        BigNumber.CopyFrom( ref accZ, sumZ);
      }

      // An infinite result is returned as outX.Length 0 with outY zeroed, the same infinity marker
      // used throughout.
      if (accX.Length == 0 || IsZeroUpTo(accZ, modulus)) {
        outX.Length = (0);
        SetZero( ref outY, modulus);
        return;
      }

      FinalizeInverse(accX, accY, accZ, modulus, field, ref outX, ref outY);
    }

    /// <summary> Scalar multiplication in affine coordinates.
    /// </summary>
    public static void BitSerialSquare(BigNumber x, BigNumber y, BigNumber modulus, BigNumber a, BigNumber scalar, int field, ref BigNumber outX, ref BigNumber outY) {
      // Same top-down add-then-double scan as BitSerialMultiply, but fully affine, so every add
      // and every double pays one InvertBinaryGcd division; a set bit adds through
      // ExtendedGcdStep, each bit above 0 doubles through InverseStep, and no final conversion is
      // needed.
      BigNumber accX, accY, sumX, sumY;
      accX = new BigNumber ();
      accY = new BigNumber ();
      sumX = new BigNumber ();
      sumY = new BigNumber ();

      accX.Length = (0);
      for (int bit = BigNumber.GetBitLength(scalar) - 1; bit >= 1; bit--) {
        if (BigNumber.TestBit(scalar, bit)) {
          ExtendedGcdStep(accX, accY, x, y, modulus, a, field, ref sumX, ref sumY);
        }
        else {
          BigNumber.CopyFrom( ref sumX, accX);
          BigNumber.CopyFrom( ref sumY, accY);
        }

        InverseStep(sumX, sumY, modulus, a, field, ref accX, ref accY);
      }

      if (BigNumber.TestBit(scalar, 0)) {
        ExtendedGcdStep(accX, accY, x, y, modulus, a, field, ref sumX, ref sumY);
        BigNumber.CopyFrom( ref accX, sumX);
        BigNumber.CopyFrom( ref accY, sumY);
      }

      BigNumber.CopyFrom( ref outX, accX);
      BigNumber.CopyFrom( ref outY, accY);
    }

    /// <summary> Recovers y from x on y^2 = x^3 + ax + b, choosing the root whose low bit matches the parity.
    /// </summary>
    public static bool TryComputeInverse(int parity, BigNumber x, BigNumber a, BigNumber b, BigNumber modulus, int field, ref BigNumber result) {

      // Forms x³ + ax + b, takes a square root with TryInvertPower and, of the two roots r and p −
      // r, returns the one whose low bit equals parity. When no root exists, result is left
      // untouched and false is returned.
      BigNumber t0, scratchA, scratchB, rhs;
      t0 = new BigNumber ();
      scratchA = new BigNumber ();
      scratchB = new BigNumber ();
      rhs = new BigNumber ();

      MultiplyModulo(x, x, modulus, scratchA, scratchB, field, ref t0);
      MultiplyModulo(t0, x, modulus, scratchA, scratchB, field, ref rhs);
      MultiplyModulo(a, x, modulus, scratchA, scratchB, field, ref t0);
      AddModulo(rhs, t0, modulus, ref rhs);
      AddModulo(rhs, b, modulus, ref rhs);

      bool found = TryInvertPower(rhs, modulus, field, ref t0);
      if (found) {
        // Because p is odd, r and p − r differ in their low bit for nonzero r, so one subtraction
        // from the modulus switches to the other root.
        if ((t0.Digits[0] & 1u) != parity) {
          SubtractModulo(modulus, t0, modulus, ref result);
          return (found);
        }
        else {
          BigNumber.CopyFrom( ref result, t0);
        }
      }

      return (found);
    }

    /// <summary> Checks that y^2 = x^3 + ax + b holds
    /// </summary>
    public static bool CheckEquation(BigNumber x, BigNumber y, BigNumber a, BigNumber b, BigNumber modulus, int field) {
      // Evaluates x³ + ax + b and y², both reduced and padded to the modulus width, and compares
      // them word by word.
      BigNumber rhs, scratchA, scratchB, t;
      rhs = new BigNumber ();
      scratchA = new BigNumber ();
      scratchB = new BigNumber ();
      t = new BigNumber ();

      SquareModulo(x, modulus, scratchA, scratchB, field, ref rhs);
      MultiplyModulo(rhs, x, modulus, scratchA, scratchB, field, ref t);
      MultiplyModulo(x, a, modulus, scratchA, scratchB, field, ref rhs);
      AddModulo(rhs, t, modulus, ref rhs);
      AddModulo(rhs, b, modulus, ref rhs);
      SquareModulo(y, modulus, scratchA, scratchB, field, ref t);
      return (CompareValues(rhs, t, modulus) == 0);
    }

    #endregion

    #region Binary field arithmetic

    /// <summary>
    /// Zeroes value across the modulus word count through SetZero; the binary-field code calls it
    /// wherever it needs a zero element.
    /// </summary>
    public static void CopyValue(ref BigNumber value, BigNumber modulus) {
      SetZero( ref value, modulus);
    }

    /// <summary>
    /// SetToOne, IsZero, IsOneValue and CompareTo forward unchanged to SetOne, IsZeroUpTo, IsOne
    /// and CompareValues, since both kinds of field use the same word layout.
    /// </summary>
    public static void SetToOne(ref BigNumber value, BigNumber modulus) {
      SetOne( ref value, modulus);
    }

    public static bool IsZero(BigNumber value, BigNumber modulus) {
      return IsZeroUpTo(value, modulus);
    }

    public static bool IsOneValue(BigNumber value, BigNumber modulus) {
      return IsOne(value, modulus);
    }

    public static int CompareTo(BigNumber a, BigNumber b, BigNumber modulus) {
      return CompareValues(a, b, modulus);
    }

    /// <summary> Addition in GF(2^m)
    /// </summary>
    public static void XorValues(BigNumber a, BigNumber b, BigNumber modulus, ref BigNumber result)
    {
      // Adds in GF(2^m) by XOR over modulus.Length words; result may be a or b, since each word is
      // read before it is written.
      result.Length = (modulus.Length);
      for (int i = 0; i < (result.Length); i++)
        result.Digits[i] = (a.Digits[i] ^ b.Digits[i]);
    }

    /// <summary> Reduction modulo the reduction polynomial
    /// </summary>
    public static void ReduceByWords(ref BigNumber value, BigNumber modulus, int field)
    {
      // Sends the five binary field codes to their folding reducers and any other code to
      // ReduceGeneral. The fixed reducers start reading at word 10, 15, 17, 25 or 35, which lies
      // inside the 2n or 2n + 1 words that SquareSpread and MultiplyFieldElements fill for an
      // n-word modulus.
      switch (field)
      {
        case FieldB163: ReduceModulo192(value); return;
        case FieldB233: ReduceModulo233(value); return;
        case FieldB283: ReduceModulo283(value); return;
        case FieldB409: ReduceModulo409(value); return;
        case FieldB571: ReduceModulo571(value); return;
        default: ReduceGeneral(value, modulus); return;
      }
    }

    public static void ReduceGeneral(BigNumber value, BigNumber modulus) {
      BigNumber shifted = new BigNumber ();
      int bit, i, shift;
      // Long division by the modulus polynomial: shifted starts as the modulus moved up by the
      // difference in bit lengths and moves right one bit per step, and whenever the value's bit
      // level with the modulus's top bit is set, shifted is XORed in to clear it. Example with
      // modulus 1011 (x³ + x + 1) and value 110000: shift 2, XOR 101100 gives 011100, XOR 010110
      // gives 001010, XOR 001011 gives 000001, so the remainder is 1.
      int degree = BigNumber.GetBitLength(modulus);
      shift = BigNumber.GetBitLength(value) - degree;
      // A value with fewer bits than the modulus is already reduced; only its Length is set.
      if (shift < 0) {
        value.Length = (modulus.Length);
        return;
      }

      BigNumber.ShiftLeftTo(modulus, shift, shifted);
      for (bit = shift; bit >= 1; bit--) {
        if (BigNumber.TestBit(value, bit + degree - 1)) {
          for (i = 0; i < shifted.Length; i++)
            value.Digits[i] = value.Digits[i] ^ shifted.Digits[i];
        }

        BigNumber.ShiftRight(shifted, 0x1);
      }

      // Final step at shift 0, where shifted has come back down to the modulus itself.
      if (BigNumber.TestBit(value, degree - 1)) {
        for (i = 0; i < shifted.Length; i++)
          value.Digits[i] = value.Digits[i] ^ shifted.Digits[i];
      }

      value.Length = (modulus.Length);
    }

    /// <summary> Modular multiplication in GF(2^m)
    /// </summary>
    public static void MultiplyFieldElements(BigNumber a, BigNumber b, BigNumber modulus, int field, ref BigNumber shifted, ref BigNumber result) {
      // Carry-less shift-and-XOR product: for each bit position 0..31, every word of b with that
      // bit set XORs the current shifted copy of a into result at that word's offset, and then a
      // is shifted left one bit. Example: a = 11 (x + 1) and b = 101 (x² + 1) give 11 at bit 0 and
      // 1100 at bit 2, so 1111, which is x³ + x² + x + 1. Result gets 2·a.Length + 1 zeroed words
      // before ReduceByWords.
      CopyValue( ref result, modulus);
      result.Length = ((a.Length << 0x1) + 0x1);

      int i = 0;
      for (; i < result.Length; i++)
        result.Digits[i] = 0;

      // shifted is the caller's buffer, holds a moved up by up to 31 bits during the loop, and
      // must not be the result object.
      BigNumber.CopyFrom( ref shifted, a);

      int word, j;
      uint mask = 0x1;

      i = 0;
      for (; i < 32; i++) {
        for (word = 0; word < b.Length; word++) {
          if ((b.Digits[word] & mask) != 0) {
            for (j = 0; j < shifted.Length; j++)
              result.Digits[j + word] = result.Digits[j + word] ^ shifted.Digits[j];
          }
        }
        BigNumber.ShiftLeftOne(shifted);
        mask <<= 0x1;
      }
      ReduceByWords(ref result, modulus, field);
    }

    /// <summary> Squaring in GF(2^m)
    /// </summary>
    public static void SquareSpread(BigNumber value, BigNumber modulus, int field, ref BigNumber result)
    {
      // Squaring in GF(2)[x] only moves coefficient i to 2i, with no cross terms, so the low 16
      // bits of input word i fill output word 2i and the high 16 bits fill word 2i + 1. Each
      // output word is built from two byte lookups in SpreadTable, the upper one shifted by 16.
      // result must be an object apart from value, because writing words 2i and 2i + 1 would
      // overwrite input words not yet read.
      result.Length = (value.Length << 0x1);
      for (int i = 0; i < (value.Length); i++)
      {
        result.Digits[i << 0x1] = (SpreadTable[value.Digits[i] & 0xff] | (SpreadTable[(value.Digits[i] >> 8) & 0xff] << 16));
        result.Digits[(i << 0x1) + 0x1] = (SpreadTable[(value.Digits[i] >> 16) & 0xff] | (SpreadTable[(value.Digits[i] >> 24) & 0xff] << 16));
      }
      ReduceByWords(ref result, modulus, field);
    }

    /// <summary> Division by x in GF(2^m)
    /// </summary>
    public static void HalveWithXor(BigNumber value, BigNumber modulus, ref BigNumber result)
    {
      // Division by x: the reduction polynomial has bit 0 set (SetReductionPolynomial always sets
      // it), so XORing it into an odd value clears bit 0 and the right shift becomes exact. Words
      // are handled in ascending order, each reading its upper neighbour before that neighbour is
      // rewritten, so result may be value.
      int i;
      if ((value.Digits[0] & 0x1) == 0)
      {
        for (i = 0; i < (modulus.Length) - 1; i++)
          result.Digits[i] = ((value.Digits[i] >> 0x1) | (value.Digits[i + 1] << 31));

        result.Digits[(modulus.Length) - 1] = (value.Digits[(modulus.Length) - 1] >> 0x1);
      }
      else
      {
        for (i = 0; i < (modulus.Length) - 1; i++)
          result.Digits[i] = ((value.Digits[i] ^ modulus.Digits[i]) >> 0x1) | ((value.Digits[i + 1] ^ modulus.Digits[i + 1]) << 31);

        result.Digits[(modulus.Length) - 1] = ((value.Digits[(modulus.Length) - 1] ^ modulus.Digits[(modulus.Length) - 1]) >> 0x1);
      }
    }

    /// <summary> Computes numerator / denominator in GF(2^m)
    /// </summary>
    public static void InvertExtended(BigNumber numerator, BigNumber denominator, BigNumber modulus, ref BigNumber result)
    {
      // Binary inversion in GF(2)[x] with the same invariants as the prime version, denominator·g1
      // ≡ numerator·u and denominator·g2 ≡ numerator·v modulo the polynomial, using XOR to
      // subtract and HalveWithXor to halve. CompareTo on raw words stands in for a degree test: u
      // > v as integers implies deg u ≥ deg v, so XORing v into u never raises its degree. The
      // denominator must be nonzero.
      BigNumber u, v, g1, g2;
      u = new BigNumber ();
      v = new BigNumber ();
      g1 = new BigNumber ();
      g2 = new BigNumber ();

      BigNumber.CopyFrom( ref u, denominator);
      BigNumber.CopyFrom( ref v, modulus);
      BigNumber.CopyFrom( ref g1, numerator);
      g1.Length = (modulus.Length);
      CopyValue( ref g2, modulus);

      while (!IsOneValue(u, modulus) && !IsOneValue(v, modulus))
      {
        while ((u.Digits[0] & 0x1) == 0)
        {
          HalveWithXor(u, modulus, ref u);
          HalveWithXor(g1, modulus, ref g1);
        }

        while ((v.Digits[0] & 0x1) == 0)
        {
          HalveWithXor(v, modulus, ref v);
          HalveWithXor(g2, modulus, ref g2);
        }

        if (CompareTo(u, v, modulus) == 1)
        {
          XorValues(u, v, modulus, ref u);
          XorValues(g1, g2, modulus, ref g1);
        }
        else
        {
          XorValues(v, u, modulus, ref v);
          XorValues(g2, g1, modulus, ref g2);
        }
      }

      if (IsOneValue(u, modulus))
        BigNumber.CopyFrom( ref result, g1);
      else
        BigNumber.CopyFrom( ref result, g2);
    }

    /// <summary> Modular inversion in GF(2^m)
    /// </summary>
    public static void InvertPolynomial(BigNumber value, BigNumber modulus, ref BigNumber result)
    {
      // Same loop as InvertExtended with g1 starting at 1, which gives value⁻¹ modulo the
      // reduction polynomial.
      BigNumber u, v, g1, g2;
      u = new BigNumber ();
      v = new BigNumber ();
      g1 = new BigNumber ();
      g2 = new BigNumber ();

      BigNumber.CopyFrom( ref u, value);
      BigNumber.CopyFrom( ref v, modulus);
      SetToOne( ref g1, modulus);
      CopyValue( ref g2, modulus);

      while (!IsOneValue(u, modulus) && !IsOneValue(v, modulus))
      {
        while ((u.Digits[0] & 0x1) == 0)
        {
          HalveWithXor(u, modulus, ref u);
          HalveWithXor(g1, modulus, ref g1);
        }

        while ((v.Digits[0] & 0x1) == 0)
        {
          HalveWithXor(v, modulus, ref v);
          HalveWithXor(g2, modulus, ref g2);
        }

        if (CompareTo(u, v, modulus) == 1)
        {
          XorValues(u, v, modulus, ref u);
          XorValues(g1, g2, modulus, ref g1);
        }
        else
        {
          XorValues(v, u, modulus, ref v);
          XorValues(g2, g1, modulus, ref g2);
        }
      }

      if (IsOneValue(u, modulus))
        BigNumber.CopyFrom( ref result, g1);
      else
        BigNumber.CopyFrom( ref result, g2);
    }

    /// <summary> Half trace in GF(2^m) for odd m
    /// </summary>
    public static void SquareRepeated(BigNumber value, BigNumber modulus, int field, ref BigNumber result)
    {
      // Computes the half-trace, the sum of value^(4^i) for i = 0..(m − 1)/2, by repeating result
      // = result⁴ + value with two SquareSpread calls per step. count is (bits(modulus) − 1) >> 1,
      // so for m = 163 the modulus has 164 bits and the loop runs 81 times. result and temp
      // alternate so SquareSpread never writes its own input, and value must be an object apart
      // from result.
      int i, count;
      BigNumber temp = new BigNumber ();

      count = BigNumber.GetBitLength(modulus);
      count = (count - 1) >> 0x1;
      BigNumber.CopyFrom( ref result, value);

      for (i = 0; i < count; i++)
      {
        SquareSpread(result, modulus, field, ref temp);
        SquareSpread(temp, modulus, field, ref result);
        XorValues(result, value, modulus, ref result);
      }
    }

    /// <summary> Exponentiation in GF(2^m) by square and multiply
    /// </summary>
    public static void PowerByBits(BigNumber value, BigNumber exponent, BigNumber modulus, int field, ref BigNumber result)
    {
      // Left-to-right square-and-multiply: result starts at value for the exponent's top bit, and
      // each lower bit squares and, when set, also multiplies by value. Example, exponent 6
      // (binary 110): start at value, bit 1 gives value²·value = value³, and bit 0 gives (value³)²
      // = value⁶.
      BigNumber square, scratch;
      square = new BigNumber ();
      scratch = new BigNumber ();
      BigNumber.CopyFrom( ref result, value);

      for (int bit = BigNumber.GetBitLength(exponent) - 2; bit >= 0; bit--)
      {
        SquareSpread(result, modulus, field, ref square);
        if (BigNumber.TestBit(exponent, bit))
        {
          MultiplyFieldElements(square, value, modulus, field, ref scratch, ref result);
        }
        else
        {
          BigNumber.CopyFrom( ref result, square);
        }
      }
    }

    /// <summary> Solves z^2 + z = beta in GF(2^m)
    /// </summary>
    public static bool TrySolveQuadratic(BigNumber beta, BigNumber modulus, int field, ref BigNumber result)
    {
      // degree is the field degree m. For odd m, the half-trace of beta solves z² + z = beta
      // whenever a solution exists, so it is checked and false is returned on mismatch; even m
      // uses the randomized loop below.
      int degree = BigNumber.GetBitLength(modulus) - 1;
      BigNumber solution = new BigNumber ();
      BigNumber check = new BigNumber ();

      if ((degree & 0x1) == 0x1) {
        SquareRepeated(beta, modulus, field, ref solution);
        SquareSpread(solution, modulus, field, ref check);
        XorValues(check, solution, modulus, ref check);

        if (CompareTo(beta, check, modulus) == 0)
        {
          BigNumber.CopyFrom( ref result, solution);
          return (true);
        }
      }
      else
      {
        BigNumber t0 = new BigNumber ();
        BigNumber t1 = new BigNumber ();
        BigNumber t2 = new BigNumber ();
        BigNumber w = new BigNumber ();

        // With a random τ held in check, m − 1 rounds update z ← z² + τ·w² and w ← w² + beta,
        // starting from z = 0 and w = beta. A nonzero final w leads to false. A z with z² + z = 0,
        // that is z = 0 or 1, is useless, so a new τ is drawn.
        do {
          BigNumber.FillRandom(check, modulus.Length);
          ReduceByWords( ref check, modulus, field);
          CopyValue( ref solution, modulus);
          BigNumber.CopyFrom( ref w, beta);
          for (int i = 1; i <= (degree - 1); i++) {
            SquareSpread(w, modulus, field, ref t1);
            MultiplyFieldElements(check, t1, modulus, field, ref t0, ref t2);
            SquareSpread(solution, modulus, field, ref t0);
            XorValues(t2, t0, modulus, ref solution);
            XorValues(t1, beta, modulus, ref w);
          }
          // Returning here skips the retry, since w does not depend on the random τ.
          if (!IsZero(w, modulus)) return (false);
          SquareSpread(solution, modulus, field, ref t0);
          XorValues(t0, solution, modulus, ref t0);
        } while (IsZero(t0, modulus));

        BigNumber.CopyFrom( ref result, solution);
        return (true);
      }
      return (false);
    }

    #endregion

    #region Binary curve point operations

    /// <summary> Affine point addition on y^2 + xy = x^3 + ax^2 + b
    /// </summary>
    public static void MultiplyStepC(BigNumber x1, BigNumber y1, BigNumber x2, BigNumber y2, BigNumber a, BigNumber modulus, int field, ref BigNumber outX, ref BigNumber outY)
    {
      // Uses λ = (y1 + y2)/(x1 + x2), x3 = λ² + λ + x1 + x2 + a and y3 = λ(x1 + x3) + x3 + y1,
      // with addition as XOR. Equal x with equal y doubles through DivideStep; equal x with
      // different y is treated as the negative pair, so the sum is infinity.
      if (x2.Length == 0)
      {
        BigNumber.CopyFrom( ref outX, x1);
        BigNumber.CopyFrom( ref outY, y1);
        return;
      }

      if (x1.Length == 0)
      {
        BigNumber.CopyFrom( ref outX, x2);
        BigNumber.CopyFrom( ref outY, y2);
        return;
      }
      BigNumber dx, dy, slope, scratch;
      dx = new BigNumber ();
      dy = new BigNumber ();
      slope = new BigNumber ();
      scratch = new BigNumber ();

      if (CompareTo(x1, x2, modulus) == 0)
      {
        if (CompareTo(y1, y2, modulus) == 0)
        {
          DivideStep(x1, y1, a, modulus, field, ref outX, ref outY);
          return;
        }
        else
        {
          outX.Length = (0);
          return;
        }
      }

      XorValues(x1, x2, modulus, ref dx);
      XorValues(y1, y2, modulus, ref dy);
      InvertExtended(dy, dx, modulus, ref slope);

      SquareSpread(slope, modulus, field, ref outX);
      XorValues(outX, slope, modulus, ref outX);
      XorValues(outX, dx, modulus, ref outX);
      XorValues(outX, a, modulus, ref outX);

      // dx is reused for x1 + x3 once the slope is fixed.
      XorValues(x1, outX, modulus, ref dx);
      MultiplyFieldElements(slope, dx, modulus, field, ref scratch, ref outY);

      XorValues(outY, outX, modulus, ref outY);
      XorValues(outY, y1, modulus, ref outY);
    }

    /// <summary> Affine point doubling on y^2 + xy = x^3 + ax^2 + b
    /// </summary>
    public static void DivideStep(BigNumber x, BigNumber y, BigNumber a, BigNumber modulus, int field, ref BigNumber outX, ref BigNumber outY)
    {
      // Uses λ = x + y/x, x3 = λ² + λ + a and y3 = x² + λ·x3 + x3. A zero x gives infinity. outX
      // must be an object apart from x, which is read again after outX is written.
      if (x.Length == 0 || IsZero(x, modulus))
      {
        outX.Length = (0);
        return;
      }
      BigNumber slope, temp, scratch;
      slope = new BigNumber ();
      temp = new BigNumber ();
      scratch = new BigNumber ();
      InvertExtended(y, x, modulus, ref slope);
      XorValues(x, slope, modulus, ref slope);
      SquareSpread(slope, modulus, field, ref temp);
      XorValues(slope, temp, modulus, ref outX);
      XorValues(outX, a, modulus, ref outX);

      SquareSpread(x, modulus, field, ref outY);
      MultiplyFieldElements(slope, outX, modulus, field, ref scratch, ref temp);
      XorValues(outY, temp, modulus, ref outY);
      XorValues(outY, outX, modulus, ref outY);
    }

    /// <summary> Scalar multiplication in affine coordinates on a binary curve.
    /// </summary>
    public static void MultiplyStepD(BigNumber x, BigNumber y, BigNumber a, BigNumber modulus, BigNumber scalar, int field, ref BigNumber outX, ref BigNumber outY)
    {
      // Same top-down add-then-double scan as BitSerialMultiply, in affine coordinates on a binary
      // curve: MultiplyStepC adds the base point for set bits and DivideStep doubles, each step
      // costing one InvertExtended.
      BigNumber accX, accY, sumX, sumY;
      accX = new BigNumber ();
      accY = new BigNumber ();
      sumX = new BigNumber ();
      sumY = new BigNumber ();

      accX.Length = (0);
      for (int bit = BigNumber.GetBitLength(scalar) - 1; bit >= 1; bit--) {
        if (BigNumber.TestBit(scalar, bit)) {
          MultiplyStepC(accX, accY, x, y, a, modulus, field, ref sumX, ref sumY);
        }
        else {
          BigNumber.CopyFrom( ref sumX, accX);
          BigNumber.CopyFrom( ref sumY, accY);
        }

        DivideStep(sumX, sumY, a, modulus, field, ref accX, ref accY);
      }

      if (BigNumber.TestBit(scalar, 0)) {
        MultiplyStepC(accX, accY, x, y, a, modulus, field, ref sumX, ref sumY);
        BigNumber.CopyFrom( ref accX, sumX);
        BigNumber.CopyFrom( ref accY, sumY);
      }

      BigNumber.CopyFrom( ref outX, accX);
      BigNumber.CopyFrom( ref outY, accY);
    }

    /// <summary> Checks that y^2 + xy = x^3 + ax^2 + b holds
    /// </summary>
    public static bool VerifyTrace(BigNumber x, BigNumber y, BigNumber a, BigNumber b, BigNumber modulus, int field)
    {
      // Builds x³ + ax² + b from x² and compares it with y² + xy, both sides reduced to the field
      // width by the multiply and square routines.
      BigNumber t0, scratch, t1, t2;
      t0 = new BigNumber ();
      scratch = new BigNumber ();
      t1 = new BigNumber ();
      t2 = new BigNumber ();

      SquareSpread(x, modulus, field, ref t0);
      MultiplyFieldElements(t0, a, modulus, field, ref scratch, ref t1);
      MultiplyFieldElements(t0, x, modulus, field, ref scratch, ref t2);
      XorValues(t1, t2, modulus, ref t0);
      XorValues(t0, b, modulus, ref t0);

      SquareSpread(y, modulus, field, ref t2);
      MultiplyFieldElements(y, x, modulus, field, ref scratch, ref t1);
      XorValues(t1, t2, modulus, ref t2);
      return (CompareTo(t0, t2, modulus) == 0);
    }

    /// <summary> Returns the low bit of y / x, or 0 when x is zero.
    /// </summary>
    public static int ComputeTraceBit(BigNumber x, BigNumber y, BigNumber modulus, int field)
    {
      // For a y produced by TrySolveLinear with a given parity, y/x is the chosen z, so the bit
      // returned here equals that parity.
      BigNumber inverse = new BigNumber ();
      BigNumber scratch = new BigNumber ();
      BigNumber product = new BigNumber ();

      if (IsZero(x, modulus)) return (0);

      InvertPolynomial(x, modulus, ref inverse);
      MultiplyFieldElements(y, inverse, modulus, field, ref scratch, ref product);
      return (int)(product.Digits[0] & 1u);
    }

    /// <summary> Recovers y from x on y^2 + xy = x^3 + ax^2 + b, choosing the root by the parity bit.
    /// </summary>
    public static bool TrySolveLinear(int parity, BigNumber x, BigNumber a, BigNumber b, BigNumber modulus, int field, ref BigNumber result)
    {
      // Substituting y = z·x into y² + xy = x³ + ax² + b and dividing by x² gives z² + z = x + a +
      // b/x², which is the beta built below. If z solves it, so does z + 1, and the two differ in
      // bit 0, so parity picks one; the answer is y = z·x.
      BigNumber t0 = new BigNumber ();

      // With x zero the equation becomes y² = b, and y is taken as b raised to the exponent built
      // in t0, through PowerByBits.
      if (IsZero(x, modulus))
      {
        BigNumber.ShiftLeft(t0, BigNumber.GetBitLength(modulus) - 1);
        PowerByBits(b, t0, modulus, field, ref result);
        return (true);
      }

      BigNumber t1 = new BigNumber ();
      BigNumber scratch = new BigNumber ();

      InvertPolynomial(x, modulus, ref t0);
      SquareSpread(t0, modulus, field, ref t1);
      MultiplyFieldElements(t1, b, modulus, field, ref scratch, ref t0);
      XorValues(t0, a, modulus, ref t0);
      XorValues(t0, x, modulus, ref t0);

      if (TrySolveQuadratic(t0, modulus, field, ref t1))
      {
        if ((t1.Digits[0] & 1u) == parity)
        {
          MultiplyFieldElements(t1, x, modulus, field, ref scratch, ref result);
        }
        else
        {
          SetToOne( ref t0, modulus);
          XorValues(t1, t0, modulus, ref t1);
          MultiplyFieldElements(t1, x, modulus, field, ref scratch, ref result);
        }
        return (true);
      }

      return (false);
    }

    /// <summary> Point doubling in Lopez-Dahab projective coordinates.
    /// </summary>
    public static void AccumulateStep(BigNumber x, BigNumber y, BigNumber z, BigNumber a, BigNumber b, BigNumber modulus, int field, ref BigNumber outX, ref BigNumber outY, ref BigNumber outZ) {
      // Computes Z3 = X²Z², X3 = X⁴ + bZ⁴ and Y3 = bZ⁴·Z3 + X3(aZ3 + Y² + bZ⁴), where the affine
      // point is x = X/Z and y = Y/Z². The a term becomes a plain XOR when a is 1 and is skipped
      // when a is 0, avoiding a multiply in both cases.
      if (x.Length == 0) {
        outX.Length = (0);
        return;
      }
      BigNumber t0, t1, t2, scratch;
      t0 = new BigNumber ();
      t1 = new BigNumber ();
      t2 = new BigNumber ();
      scratch = new BigNumber ();

      SquareSpread(z, modulus, field, ref t1);
      SquareSpread(x, modulus, field, ref t2);
      MultiplyFieldElements(t1, t2, modulus, field, ref scratch, ref outZ);

      SquareSpread(t2, modulus, field, ref outX);
      SquareSpread(t1, modulus, field, ref t0);
      MultiplyFieldElements(b, t0, modulus, field, ref scratch, ref t2);
      XorValues(outX, t2, modulus, ref outX);

      SquareSpread(y, modulus, field, ref t1);
      if (IsOneValue(a, modulus))
      {
        XorValues(t1, outZ, modulus, ref t1);
      }
      else if (!IsZero( a, modulus))
      {
        MultiplyFieldElements(a, outZ, modulus, field, ref scratch, ref t0);
        XorValues(t1, t0, modulus, ref t1);
      }
      XorValues(t1, t2, modulus, ref t1);
      MultiplyFieldElements(outX, t1, modulus, field, ref scratch, ref outY);
      MultiplyFieldElements(t2, outZ, modulus, field, ref scratch, ref t1);
      XorValues(outY, t1, modulus, ref outY);
    }

    /// <summary> Adds an affine point (x2, y2) to a Lopez-Dahab point (x1, y1, z1).
    /// </summary>
    public static void FinalizeStep(BigNumber x1, BigNumber y1, BigNumber z1, BigNumber x2, BigNumber y2, BigNumber a, BigNumber b, BigNumber modulus, int field, ref BigNumber outX, ref BigNumber outY, ref BigNumber outZ)
    {
      // Mixed addition with A = y2·Z1² + Y1, B = x2·Z1 + X1, C = Z1·B, D = B²(C + aZ1²), Z3 = C²,
      // E = A·C, X3 = A² + D + E, F = X3 + x2·Z3, G = (x2 + y2)·Z3² and Y3 = (E + Z3)·F + G. B = 0
      // means equal x: with A = 0 the affine point is doubled with Z = 1, and otherwise the sum is
      // infinity.
      if (x2.Length == 0)
      {
        BigNumber.CopyFrom( ref outX, x1);
        BigNumber.CopyFrom( ref outY, y1);
        BigNumber.CopyFrom( ref outZ, z1);
        return;
      }
      if (x1.Length == 0)
      {
        BigNumber.CopyFrom( ref outX, x2);
        BigNumber.CopyFrom( ref outY, y2);
        SetToOne( ref outZ, modulus);
        return;
      }

      BigNumber t0, t1, t2, t3, scratch;
      t0 = new BigNumber ();
      t1 = new BigNumber ();
      t2 = new BigNumber ();
      t3 = new BigNumber ();
      scratch = new BigNumber ();

      MultiplyFieldElements(x2, z1, modulus, field, ref scratch, ref t0);
      SquareSpread(z1, modulus, field, ref t1);

      XorValues(t0, x1, modulus, ref outX);
      MultiplyFieldElements(z1, outX, modulus, field, ref scratch, ref t0);

      MultiplyFieldElements(t1, y2, modulus, field, ref scratch, ref t2);
      XorValues(y1, t2, modulus, ref outY);

      if (IsZero(outX, modulus))
      {
        if (IsZero(outY, modulus))
        {
          SetToOne( ref t0, modulus);
          AccumulateStep(x2, y2, t0, a, b, modulus, field, ref outX, ref outY, ref outZ);
          return;
        }
        else
        {
          outX.Length = (0);
          return;
        }
      }

      // outX still holds B and outY holds A; both are read below before being replaced by X3 and
      // Y3.
      SquareSpread(t0, modulus, field, ref outZ);
      MultiplyFieldElements(t0, outY, modulus, field, ref scratch, ref t2);

      if (IsOneValue(a, modulus))
      {
        XorValues(t0, t1, modulus, ref t0);
      }
      else if (!IsZero( a, modulus))
      {
        MultiplyFieldElements(t1, a, modulus, field, ref scratch, ref t3);
        XorValues(t0, t3, modulus, ref t0);
      }
      SquareSpread(outX, modulus, field, ref t1);
      MultiplyFieldElements(t0, t1, modulus, field, ref scratch, ref outX);
      SquareSpread(outY, modulus, field, ref t1);
      XorValues(outX, t1, modulus, ref outX);
      XorValues(outX, t2, modulus, ref outX);
      MultiplyFieldElements(x2, outZ, modulus, field, ref scratch, ref t1);
      XorValues(t1, outX, modulus, ref t1);
      SquareSpread(outZ, modulus, field, ref t0);
      XorValues(t2, outZ, modulus, ref t2);
      MultiplyFieldElements(t1, t2, modulus, field, ref scratch, ref outY);

      XorValues(x2, y2, modulus, ref t1);
      MultiplyFieldElements(t0, t1, modulus, field, ref scratch, ref t2);
      XorValues(outY, t2, modulus, ref outY);
    }

    /// <summary>
    /// Performs the same affine doubling as DivideStep, formula for formula.
    /// </summary>
    public static void DivideSteps(BigNumber x, BigNumber y, BigNumber a, BigNumber modulus, int field, ref BigNumber outX, ref BigNumber outY) {
      if (x.Length == 0 || IsZero(x, modulus)) {
        outX.Length = (0);
        return;
      }

      BigNumber slope, temp, scratch;
      slope = new BigNumber ();
      temp = new BigNumber ();
      scratch = new BigNumber ();

      InvertExtended(y, x, modulus, ref slope);
      XorValues(x, slope, modulus, ref slope);
      SquareSpread(slope, modulus, field, ref temp);
      XorValues(slope, temp, modulus, ref outX);
      XorValues(outX, a, modulus, ref outX);

      SquareSpread(x, modulus, field, ref outY);
      MultiplyFieldElements(slope, outX, modulus, field, ref scratch, ref temp);
      XorValues(outY, temp, modulus, ref outY);
      XorValues(outY, outX, modulus, ref outY);
    }

    /// <summary> Converts a Lopez-Dahab point to affine coordinates.
    /// </summary>
    public static void ComputeProducts(BigNumber x, BigNumber y, BigNumber z, BigNumber modulus, int field, ref BigNumber outX, ref BigNumber outY) {
      // Converts with x = X/Z and y = Y/Z², using one inversion and one squaring; Z must be
      // nonzero.
      BigNumber inverse, inverseSquared, scratch;
      inverse = new BigNumber ();
      inverseSquared = new BigNumber ();
      scratch = new BigNumber ();

      InvertPolynomial(z, modulus, ref inverse);
      SquareSpread(inverse, modulus, field, ref inverseSquared);
      MultiplyFieldElements(x, inverse, modulus, field, ref scratch, ref outX);
      MultiplyFieldElements(y, inverseSquared, modulus, field, ref scratch, ref outY);
    }

    /// <summary> Scalar multiplication in Lopez-Dahab coordinates on a binary curve.
    /// </summary>
    public static void MultiplyWithWindows(BigNumber x, BigNumber y, BigNumber a, BigNumber b, BigNumber modulus, BigNumber scalar, int field, ref BigNumber outX, ref BigNumber outY) {
      // Same top-down add-then-double scan as BitSerialMultiply, in Lopez-Dahab coordinates:
      // FinalizeStep adds the affine base point, AccumulateStep doubles, and ComputeProducts makes
      // the result affine once at the end. An infinite result comes back as outX.Length 0 with
      // outY zeroed.
      BigNumber accX, accY, accZ, sumX, sumY, sumZ;
      accX = new BigNumber ();
      accY = new BigNumber ();
      accZ = new BigNumber ();
      sumX = new BigNumber ();
      sumY = new BigNumber ();
      sumZ = new BigNumber ();

      accX.Length = (0);
      for (int bit = BigNumber.GetBitLength(scalar) - 1; bit > 0; bit--) {
        if (BigNumber.TestBit(scalar, bit)) {
          FinalizeStep(accX, accY, accZ, x, y, a, b, modulus, field, ref sumX, ref sumY, ref sumZ);
        }
        else {
          BigNumber.CopyFrom( ref sumX, accX);
          BigNumber.CopyFrom( ref sumY, accY);
          BigNumber.CopyFrom( ref sumZ, accZ);
        }

        AccumulateStep(sumX, sumY, sumZ, a, b, modulus, field, ref accX, ref accY, ref accZ);
      }

      if (BigNumber.TestBit(scalar, 0)) {
        FinalizeStep(accX, accY, accZ, x, y, a, b, modulus, field, ref sumX, ref sumY, ref sumZ);
        BigNumber.CopyFrom( ref accX, sumX);
        BigNumber.CopyFrom( ref accY, sumY);
        BigNumber.CopyFrom( ref accZ, sumZ);
      }

      if (accX.Length == 0 || IsZeroUpTo(accZ, modulus)) {
        outX.Length = (0);
        CopyValue( ref outY, modulus);
        return;
      }

      ComputeProducts(accX, accY, accZ, modulus, field, ref outX, ref outY);
    }

    #endregion

    #region Encoding

    /// <summary> Writes the 32-bit words, most significant first, as a big-endian byte array
    /// </summary>
    public static byte[] ToBigEndianBytes(BigNumber value) {
      // Emits 4 bytes per word, top word first. For two words with Digits[1] = 0x0A0B0C0D and
      // Digits[0] = 0x01020304 the output is 0A 0B 0C 0D 01 02 03 04; leading zero words are kept.
      byte[] bytes = new byte[value.Length << 2];
      int offset = 0;
      for (int word = value.Length - 1; word >= 0; word--) {
        bytes[offset] = (byte) ((value.Digits[word] >> 24) & 0xff);
        bytes[offset + 1] = (byte) ((value.Digits[word] >> 16) & 0xff);
        bytes[offset + 2] = (byte) ((value.Digits[word] >> 8) & 0xff);
        bytes[offset + 3] = (byte) ((value.Digits[word]) & 0xff);
        offset += 0x4;
      }
      return (bytes);
    }

    /// <summary> Big-endian bytes without leading zeros, left-padded to the requested size
    /// </summary>
    public static byte[] ToBytesPadded(BigNumber value, int size) {
      // Strips leading zero bytes, then right-aligns what remains in a new array of size bytes,
      // throwing CryptographicException if it does not fit. For 0x1234 in one word, size 4 gives
      // 00 00 12 34 and size 1 throws; a zero value gives size zero bytes.
      byte[] raw = ToBigEndianBytes(value), padded;
      int total = raw.Length;
      int count, start = 0;
      for (; start < total && raw[start] == 0; start++) {}
      if (start <= total) {
        count = total - start;
        if (size < count) {
          throw (new CryptographicException("Size too small"));
        }
        padded = new byte[size];
        Array.Copy(raw, start, padded, size - count, count);
      }
      else {
        padded = (new byte[0]);
      }
      return (padded);
    }

    /// <summary> Builds the reduction polynomial x^degree + x^a + x^b + x^c + 1; zero exponents are skipped.
    /// </summary>
    public static void SetReductionPolynomial(BigNumber value, int degree, int a, int b, int c) {
      // (degree + 32) >> 5 words always leave room for bit degree: degree 163 takes 6 words (bits
      // 0..191) and degree 571 takes 18. Passing 0 for b and c gives a trinomial such as x^233 +
      // x^74 + 1.
      value.Length = (degree + 32) >> 0x5;
      for (int i = 0; i < value.Length; i++)
        value.Digits[i] = 0;
      BigNumber.SetBit(value, degree, true);
      BigNumber.SetBit(value, 0, true);
      if (a > 0) {
        BigNumber.SetBit(value, a, true);
      }
      if (b > 0) {
        BigNumber.SetBit(value, b, true);
      }
      if (c > 0) {
        BigNumber.SetBit(value, c, true);
      }
    }

    /// <summary> Extracts the degree and the next three set exponents of a reduction polynomial.
    /// </summary>
    public static void ExtractExponents(BigNumber polynomial, int[] degreeOut, int[] firstOut, int[] secondOut, int[] thirdOut) {

      // Scans upward from bit 1, so firstOut, secondOut and thirdOut get the middle exponents in
      // ascending order; for x^163 + x^7 + x^6 + x^3 + 1 they are 3, 6 and 7, with degree 163.
      // Missing exponents come out as 0, matching the zero-skipping in SetReductionPolynomial, and
      // each output array carries its value in element 0.
      int first = 0, second = 0, third = 0, degree = (BigNumber.GetBitLength(polynomial) - 1), i;
      int next = 0;
      i = 1;
      for (; i < degree; i++) {
        if (BigNumber.TestBit(polynomial, i)) {
          first = (i);
          next = i + 1;
          break;
        }
      }
      // Each later scan resumes just past the previous hit. If an earlier scan found nothing, next
      // stays 0, and the scan can then find only bit 0, so that output is 0 as well.
      i = next;
      for (; i < degree; i++) {
        if (BigNumber.TestBit(polynomial, i)) {
          second = (i);
          next = i + 1;
          break;
        }
      }
      i = next;
      for (; i < degree; i++) {
        if (BigNumber.TestBit(polynomial, i)) {
          third = (i);
          break;
        }
      }

      degreeOut[0] = degree;
      firstOut[0] = (first);
      secondOut[0] = (second);
      thirdOut[0] = (third);
    }

    #endregion
  }
}

#pragma warning restore 1591
