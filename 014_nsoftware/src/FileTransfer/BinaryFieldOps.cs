/*
 * Implements multi-word arithmetic for elliptic-curve work over two kinds of field. In odd prime
 * fields, values are added, subtracted, halved and divided modulo the modulus, and products are
 * reduced by a routine chosen by a numeric reduction id. In binary polynomial fields, addition is
 * XOR and products are folded back by fixed or generic polynomial reduction. On top of these sit
 * point addition and doubling in affine and projective forms, double-and-add ladders for scalar
 * multiplication, conversion back to affine coordinates, and solving each curve equation for y
 * given x and a parity bit. The point at infinity is marked by a DigitCount of zero in its x
 * value, and most routines read and write exactly modulus.DigitCount words, so operands must be
 * kept padded to that width.
 */
namespace FileTransfer
{
    /// <summary>
    /// Has only static members and one static lookup table, so there is no instance state. Every
    /// intermediate lives in LargeInteger objects that the caller passes in as scratch or that a
    /// method allocates for its own use.
    /// </summary>
    internal class BinaryFieldOps
    {
        /// <summary>
        /// Reduces x modulo the P-192 prime 2^192-2^64-1 using the Solinas method.
        /// </summary>
        public static void Multiply6Words(LargeInteger x, LargeInteger modulus, LargeInteger sum, LargeInteger term) {
            // Clears the words from DigitCount up to index 11, so a product shorter than twelve
            // words reads as zero in its upper words. x.Digits must hold at least twelve entries,
            // and sum and term are caller-owned scratch that this method overwrites.
            int i = x.DigitCount;
            for (; i < 12; i++) {
                x.Digits[i] = 0u;
            }

            // sum starts as the low 192 bits. Each later term adds one 64-bit chunk of the upper
            // half back in at the word positions given by 2^192 ≡ 2^64 + 1 modulo this prime.
            sum.Digits[0] = x.Digits[0];
            sum.Digits[1] = x.Digits[1];
            sum.Digits[2] = x.Digits[2];
            sum.Digits[3] = x.Digits[3];
            sum.Digits[4] = x.Digits[4];
            sum.Digits[5] = x.Digits[5];
            sum.DigitCount = 6;
            // Words 6 and 7 form a chunk c worth c·2^192, which is congruent to c·2^64 + c. The
            // chunk therefore appears at words 0-1 and again at words 2-3.
            term.Digits[0] = x.Digits[6];
            term.Digits[1] = x.Digits[7];
            term.Digits[2] = x.Digits[6];
            term.Digits[3] = x.Digits[7];
            term.DigitCount = 4;
            LargeInteger.Add(sum, term, sum);
            // Words 8 and 9 are worth c·2^256 ≡ c·2^128 + c·2^64, so they go to words 2-3 and 4-5.
            // Words 0 and 1 must be cleared because term still holds the previous chunk there.
            term.Digits[0] = 0u;
            term.Digits[1] = 0u;
            term.Digits[2] = x.Digits[8];
            term.Digits[3] = x.Digits[9];
            term.Digits[4] = x.Digits[8];
            term.Digits[5] = x.Digits[9];
            term.DigitCount = 6;
            LargeInteger.Add(sum, term, sum);
            // Words 10 and 11 are worth c·2^320 ≡ c·2^128 + c·2^64 + c, giving three copies at
            // words 0-1, 2-3 and 4-5. All six words are rewritten, so nothing depends on earlier
            // contents.
            term.Digits[0] = x.Digits[10];
            term.Digits[1] = x.Digits[11];
            term.Digits[2] = x.Digits[10];
            term.Digits[3] = x.Digits[11];
            term.Digits[4] = x.Digits[10];
            term.Digits[5] = x.Digits[11];
            term.DigitCount = 6;
            LargeInteger.Add(sum, term, sum);
            // Trims leading zero words so DigitCount matches the sum's real length before the size
            // comparison with the modulus.
            i = sum.DigitCount - 1;
            for (; i > 0 && sum.Digits[i] == 0u; i--) {
            }

            sum.DigitCount = i + 1;
            // The four terms each stay below 2^192, so their sum is a small multiple of the
            // modulus at most. A few subtractions bring it back into range.
            while (LargeInteger.IsGreater(sum, modulus)) {
                LargeInteger.Subtract(sum, modulus, sum);
            }

            LargeInteger.Assign(ref x, sum);
        }

        /// <summary>
        /// Reduces x modulo the P-224 prime 2^224-2^96+1 using the Solinas method.
        /// </summary>
        public static void Multiply7Words(LargeInteger x, LargeInteger modulus, LargeInteger sum, LargeInteger term) {
            // Clears the words from DigitCount up to index 13, so a short product reads zero above
            // its top. x.Digits must hold at least fourteen entries.
            int i = x.DigitCount;
            for (; i < 14; i++) {
                x.Digits[i] = 0u;
            }

            // Both scratch values are fixed at seven words. term keeps that count through the two
            // additions, and the second addition relies on its words 0 to 2 still being zero from
            // the first.
            sum.DigitCount = 7;
            term.DigitCount = 7;
            // With p = 2^224 - 2^96 + 1, a chunk c at 2^224 becomes c·2^96 - c. High words are
            // therefore added at word offset 3 and subtracted at offset 0.
            sum.Digits[0] = x.Digits[0];
            sum.Digits[1] = x.Digits[1];
            sum.Digits[2] = x.Digits[2];
            sum.Digits[3] = x.Digits[3];
            sum.Digits[4] = x.Digits[4];
            sum.Digits[5] = x.Digits[5];
            sum.Digits[6] = x.Digits[6];
            // Adds words 7 to 10 shifted down to start at word 3; this is the positive half of
            // folding them.
            term.Digits[0] = 0u;
            term.Digits[1] = 0u;
            term.Digits[2] = 0u;
            term.Digits[3] = x.Digits[7];
            term.Digits[4] = x.Digits[8];
            term.Digits[5] = x.Digits[9];
            term.Digits[6] = x.Digits[10];
            LargeInteger.Add(sum, term, sum);
            // Words 0 to 2 are still zero from the previous term, so only words 3 to 6 change.
            // This adds words 11 to 13 at offset 3 and clears word 6.
            term.Digits[3] = x.Digits[11];
            term.Digits[4] = x.Digits[12];
            term.Digits[5] = x.Digits[13];
            term.Digits[6] = 0u;
            LargeInteger.Add(sum, term, sum);
            // Starts the negative part: words 7 to 13 are subtracted at offset 0, which covers the
            // minus-c half of every fold from the words above 2^224.
            term.Digits[0] = x.Digits[7];
            term.Digits[1] = x.Digits[8];
            term.Digits[2] = x.Digits[9];
            term.Digits[3] = x.Digits[10];
            term.Digits[4] = x.Digits[11];
            term.Digits[5] = x.Digits[12];
            term.Digits[6] = x.Digits[13];
            // Trims term before the comparison so its DigitCount matches its real length.
            i = term.DigitCount - 1;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            // If the subtrahend exceeds the running sum, one modulus is added first so the
            // word-wise subtraction does not go below zero. Adding p leaves the residue unchanged.
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            // Words 11 to 13 sit at 2^352 and above, so they fold twice. This second negative term
            // subtracts them again at offset 0.
            term.Digits[0] = x.Digits[11];
            term.Digits[1] = x.Digits[12];
            term.Digits[2] = x.Digits[13];
            term.Digits[3] = 0u;
            term.Digits[4] = 0u;
            term.Digits[5] = 0u;
            term.Digits[6] = 0u;
            // Only words 0 to 2 can be nonzero in this term, so trimming starts at index 2 instead
            // of 6.
            i = 2;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            i = sum.DigitCount - 1;
            for (; i > 0 && sum.Digits[i] == 0u; i--) {
            }

            sum.DigitCount = i + 1;
            // The add-before-subtract guards keep the sum non-negative, so only downward
            // correction by repeated subtraction is needed here.
            while (LargeInteger.IsGreater(sum, modulus)) {
                LargeInteger.Subtract(sum, modulus, sum);
            }

            LargeInteger.Assign(ref x, sum);
        }

        /// <summary>
        /// Reduces x modulo the P-256 prime 2^256-2^224+2^192+2^96-1 using the Solinas method.
        /// </summary>
        public static void Multiply8Words(LargeInteger x, LargeInteger modulus, LargeInteger sum, LargeInteger term) {
            // Clears the words from DigitCount up to index 15. x.Digits must hold at least sixteen
            // entries for a 512-bit product.
            int i = x.DigitCount;
            for (; i < 16; i++) {
                x.Digits[i] = 0u;
            }

            sum.DigitCount = 8;
            term.DigitCount = 8;
            // sum starts at the low eight words. The patterns that follow fold words 8 to 15 back
            // into 256 bits: two are added twice, three are added once, and four are subtracted.
            sum.Digits[0] = x.Digits[0];
            sum.Digits[1] = x.Digits[1];
            sum.Digits[2] = x.Digits[2];
            sum.Digits[3] = x.Digits[3];
            sum.Digits[4] = x.Digits[4];
            sum.Digits[5] = x.Digits[5];
            sum.Digits[6] = x.Digits[6];
            sum.Digits[7] = x.Digits[7];
            // Words 11 to 15 are placed at offset 3. Calling Add twice on the same term multiplies
            // its contribution by two without a separate shift.
            term.Digits[0] = 0u;
            term.Digits[1] = 0u;
            term.Digits[2] = 0u;
            term.Digits[3] = x.Digits[11];
            term.Digits[4] = x.Digits[12];
            term.Digits[5] = x.Digits[13];
            term.Digits[6] = x.Digits[14];
            term.Digits[7] = x.Digits[15];
            LargeInteger.Add(sum, term, sum);
            LargeInteger.Add(sum, term, sum);
            // Words 12 to 15 are placed at offset 3 and word 7 is cleared; this pattern is also
            // counted twice.
            term.Digits[0] = 0u;
            term.Digits[1] = 0u;
            term.Digits[2] = 0u;
            term.Digits[3] = x.Digits[12];
            term.Digits[4] = x.Digits[13];
            term.Digits[5] = x.Digits[14];
            term.Digits[6] = x.Digits[15];
            term.Digits[7] = 0u;
            LargeInteger.Add(sum, term, sum);
            LargeInteger.Add(sum, term, sum);
            // The single-weight positive patterns each assign all eight words, so they do not
            // depend on what term held before.
            term.Digits[0] = x.Digits[8];
            term.Digits[1] = x.Digits[9];
            term.Digits[2] = x.Digits[10];
            term.Digits[3] = 0u;
            term.Digits[4] = 0u;
            term.Digits[5] = 0u;
            term.Digits[6] = x.Digits[14];
            term.Digits[7] = x.Digits[15];
            LargeInteger.Add(sum, term, sum);
            term.Digits[0] = x.Digits[9];
            term.Digits[1] = x.Digits[10];
            term.Digits[2] = x.Digits[11];
            term.Digits[3] = x.Digits[13];
            term.Digits[4] = x.Digits[14];
            term.Digits[5] = x.Digits[15];
            term.Digits[6] = x.Digits[13];
            term.Digits[7] = x.Digits[8];
            LargeInteger.Add(sum, term, sum);
            term.Digits[0] = x.Digits[11];
            term.Digits[1] = x.Digits[12];
            term.Digits[2] = x.Digits[13];
            term.Digits[3] = 0u;
            term.Digits[4] = 0u;
            term.Digits[5] = 0u;
            term.Digits[6] = x.Digits[8];
            term.Digits[7] = x.Digits[10];
            // From here each pattern is subtracted. All eight words may be set, so trimming starts
            // at word 7, and each subtraction is preceded by adding the modulus when the pattern
            // exceeds the running sum.
            i = 7;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            // Second subtracted pattern: words 12 to 15 at offset 0 with words 9 and 11 in the top
            // two words.
            term.Digits[0] = x.Digits[12];
            term.Digits[1] = x.Digits[13];
            term.Digits[2] = x.Digits[14];
            term.Digits[3] = x.Digits[15];
            term.Digits[4] = 0u;
            term.Digits[5] = 0u;
            term.Digits[6] = x.Digits[9];
            term.Digits[7] = x.Digits[11];
            i = 7;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            // Third subtracted pattern; word 6 is zero and word 12 fills the top word.
            term.Digits[0] = x.Digits[13];
            term.Digits[1] = x.Digits[14];
            term.Digits[2] = x.Digits[15];
            term.Digits[3] = x.Digits[8];
            term.Digits[4] = x.Digits[9];
            term.Digits[5] = x.Digits[10];
            term.Digits[6] = 0u;
            term.Digits[7] = x.Digits[12];
            i = 7;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            // Fourth and last subtracted pattern; words 2 and 6 are zero.
            term.Digits[0] = x.Digits[14];
            term.Digits[1] = x.Digits[15];
            term.Digits[2] = 0u;
            term.Digits[3] = x.Digits[9];
            term.Digits[4] = x.Digits[10];
            term.Digits[5] = x.Digits[11];
            term.Digits[6] = 0u;
            term.Digits[7] = x.Digits[13];
            i = 7;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            i = sum.DigitCount - 1;
            for (; i > 0 && sum.Digits[i] == 0u; i--) {
            }

            sum.DigitCount = i + 1;
            // After four additions-with-doubling and four guarded subtractions, repeated
            // subtraction brings the sum under the modulus.
            while (LargeInteger.IsGreater(sum, modulus)) {
                LargeInteger.Subtract(sum, modulus, sum);
            }

            LargeInteger.Assign(ref x, sum);
        }

        /// <summary>
        /// Reduces x modulo the P-384 prime 2^384-2^128-2^96+2^32-1 using the Solinas method.
        /// </summary>
        public static void Multiply12Words(LargeInteger x, LargeInteger modulus, LargeInteger sum, LargeInteger term) {
            // Clears the words from DigitCount up to index 23. x.Digits must hold at least
            // twenty-four entries.
            int i = x.DigitCount;
            for (; i < 24; i++) {
                x.Digits[i] = 0u;
            }

            sum.DigitCount = 12;
            term.DigitCount = 12;
            // sum starts as the low twelve words. Seven patterns built from words 12 to 23 are
            // then added (the first one twice) and three are subtracted.
            sum.Digits[0] = x.Digits[0];
            sum.Digits[1] = x.Digits[1];
            sum.Digits[2] = x.Digits[2];
            sum.Digits[3] = x.Digits[3];
            sum.Digits[4] = x.Digits[4];
            sum.Digits[5] = x.Digits[5];
            sum.Digits[6] = x.Digits[6];
            sum.Digits[7] = x.Digits[7];
            sum.Digits[8] = x.Digits[8];
            sum.Digits[9] = x.Digits[9];
            sum.Digits[10] = x.Digits[10];
            sum.Digits[11] = x.Digits[11];
            // Words 21 to 23 go to offset 4 with every other word zero. Two Add calls give this
            // pattern weight two.
            term.Digits[0] = 0u;
            term.Digits[1] = 0u;
            term.Digits[2] = 0u;
            term.Digits[3] = 0u;
            term.Digits[4] = x.Digits[21];
            term.Digits[5] = x.Digits[22];
            term.Digits[6] = x.Digits[23];
            term.Digits[7] = 0u;
            term.Digits[8] = 0u;
            term.Digits[9] = 0u;
            term.Digits[10] = 0u;
            term.Digits[11] = 0u;
            LargeInteger.Add(sum, term, sum);
            LargeInteger.Add(sum, term, sum);
            // Adds words 12 to 23 back unchanged at offset 0.
            term.Digits[0] = x.Digits[12];
            term.Digits[1] = x.Digits[13];
            term.Digits[2] = x.Digits[14];
            term.Digits[3] = x.Digits[15];
            term.Digits[4] = x.Digits[16];
            term.Digits[5] = x.Digits[17];
            term.Digits[6] = x.Digits[18];
            term.Digits[7] = x.Digits[19];
            term.Digits[8] = x.Digits[20];
            term.Digits[9] = x.Digits[21];
            term.Digits[10] = x.Digits[22];
            term.Digits[11] = x.Digits[23];
            LargeInteger.Add(sum, term, sum);
            // A rotated copy of the upper half: words 21 to 23 first, then words 12 to 20.
            term.Digits[0] = x.Digits[21];
            term.Digits[1] = x.Digits[22];
            term.Digits[2] = x.Digits[23];
            term.Digits[3] = x.Digits[12];
            term.Digits[4] = x.Digits[13];
            term.Digits[5] = x.Digits[14];
            term.Digits[6] = x.Digits[15];
            term.Digits[7] = x.Digits[16];
            term.Digits[8] = x.Digits[17];
            term.Digits[9] = x.Digits[18];
            term.Digits[10] = x.Digits[19];
            term.Digits[11] = x.Digits[20];
            LargeInteger.Add(sum, term, sum);
            // Word 23 goes to word 1, word 20 to word 3, and words 12 to 19 fill words 4 to 11.
            term.Digits[0] = 0u;
            term.Digits[1] = x.Digits[23];
            term.Digits[2] = 0u;
            term.Digits[3] = x.Digits[20];
            term.Digits[4] = x.Digits[12];
            term.Digits[5] = x.Digits[13];
            term.Digits[6] = x.Digits[14];
            term.Digits[7] = x.Digits[15];
            term.Digits[8] = x.Digits[16];
            term.Digits[9] = x.Digits[17];
            term.Digits[10] = x.Digits[18];
            term.Digits[11] = x.Digits[19];
            LargeInteger.Add(sum, term, sum);
            // Words 0 and 2 are still zero from the previous pattern and are not rewritten. Only
            // word 1 and words 3 to 11 change, placing words 20 to 23 at offset 4.
            term.Digits[1] = 0u;
            term.Digits[3] = 0u;
            term.Digits[4] = x.Digits[20];
            term.Digits[5] = x.Digits[21];
            term.Digits[6] = x.Digits[22];
            term.Digits[7] = x.Digits[23];
            term.Digits[8] = 0u;
            term.Digits[9] = 0u;
            term.Digits[10] = 0u;
            term.Digits[11] = 0u;
            LargeInteger.Add(sum, term, sum);
            // Words 1 and 2 are still zero, so only word 0 and words 3 to 11 are set. This places
            // word 20 at word 0 and words 21 to 23 at words 3 to 5.
            term.Digits[0] = x.Digits[20];
            term.Digits[3] = x.Digits[21];
            term.Digits[4] = x.Digits[22];
            term.Digits[5] = x.Digits[23];
            term.Digits[6] = 0u;
            term.Digits[7] = 0u;
            term.Digits[8] = 0u;
            term.Digits[9] = 0u;
            term.Digits[10] = 0u;
            term.Digits[11] = 0u;
            LargeInteger.Add(sum, term, sum);
            // First subtracted pattern: word 23 followed by words 12 to 22. Trimming from word 11
            // lets the add-modulus guard compare real lengths.
            term.Digits[0] = x.Digits[23];
            term.Digits[1] = x.Digits[12];
            term.Digits[2] = x.Digits[13];
            term.Digits[3] = x.Digits[14];
            term.Digits[4] = x.Digits[15];
            term.Digits[5] = x.Digits[16];
            term.Digits[6] = x.Digits[17];
            term.Digits[7] = x.Digits[18];
            term.Digits[8] = x.Digits[19];
            term.Digits[9] = x.Digits[20];
            term.Digits[10] = x.Digits[21];
            term.Digits[11] = x.Digits[22];
            i = 11;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            // Second subtracted pattern: words 20 to 23 at offset 1.
            term.Digits[0] = 0u;
            term.Digits[1] = x.Digits[20];
            term.Digits[2] = x.Digits[21];
            term.Digits[3] = x.Digits[22];
            term.Digits[4] = x.Digits[23];
            term.Digits[5] = 0u;
            term.Digits[6] = 0u;
            term.Digits[7] = 0u;
            term.Digits[8] = 0u;
            term.Digits[9] = 0u;
            term.Digits[10] = 0u;
            term.Digits[11] = 0u;
            i = 11;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            // Word 0 is still zero from the previous pattern. Word 23 appears at both word 3 and
            // word 4, and all higher words are cleared.
            term.Digits[1] = 0u;
            term.Digits[2] = 0u;
            term.Digits[3] = x.Digits[23];
            term.Digits[4] = x.Digits[23];
            term.Digits[5] = 0u;
            term.Digits[6] = 0u;
            term.Digits[7] = 0u;
            term.Digits[8] = 0u;
            term.Digits[9] = 0u;
            term.Digits[10] = 0u;
            term.Digits[11] = 0u;
            i = 11;
            for (; i > 0 && term.Digits[i] == 0u; i--) {
            }

            term.DigitCount = i + 1;
            if (LargeInteger.IsGreater(term, sum)) {
                LargeInteger.Add(sum, modulus, sum);
            }

            LargeInteger.Subtract(sum, term, sum);
            i = sum.DigitCount - 1;
            for (; i > 0 && sum.Digits[i] == 0u; i--) {
            }

            sum.DigitCount = i + 1;
            // Final correction by repeated subtraction after the three guarded subtractions.
            while (LargeInteger.IsGreater(sum, modulus)) {
                LargeInteger.Subtract(sum, modulus, sum);
            }

            LargeInteger.Assign(ref x, sum);
        }

        /// <summary>
        /// Splits x at bit 521 and adds the upper part onto the lower part. This gives the right
        /// residue when 2^521 is congruent to 1 modulo the modulus, as for 2^521 - 1. high is
        /// caller scratch that receives the upper part.
        /// </summary>
        public static void Reduce17Words(LargeInteger x, LargeInteger modulus, LargeInteger high) {
            // Clears the words from DigitCount up to index 34. The shifted reads below touch word
            // i + 17 for i up to 16, and words beyond the product must read as zero.
            int i = x.DigitCount;
            for (; i < 35; i++) {
                x.Digits[i] = 0u;
            }

            high.DigitCount = 17;
            i = 0;
            for (; i < 17; i++) {
                // Each word of high takes bits 9 to 31 of word i + 16 and bits 0 to 8 of word i +
                // 17. Together they form x shifted right by 16·32 + 9 = 521 bits.
                high.Digits[i] = (x.Digits[i + 16] >> 9) | (x.Digits[i + 17] << 23);
            }

            // Masking word 16 to its low 9 bits leaves x mod 2^521 in words 0 to 16. Words 17 to
            // 33 are then cleared because their bits now live in high.
            x.Digits[16] &= 511u;
            i = 17;
            for (; i < 34; i++) {
                x.Digits[i] = 0u;
            }

            x.DigitCount = 17;
            // Both halves are below 2^521, so their sum is below 2^522. A subtraction or two
            // finishes the reduction.
            LargeInteger.Add(x, high, x);
            i = x.DigitCount - 1;
            for (; i > 0 && x.Digits[i] == 0u; i--) {
            }

            x.DigitCount = i + 1;
            while (LargeInteger.IsGreater(x, modulus)) {
                LargeInteger.Subtract(x, modulus, x);
            }
        }

        /// <summary>
        /// Reduces a binary polynomial in place to six words holding bits 0 to 162. Word 5 keeps
        /// only three bits, since 5·32 + 3 = 163.
        /// </summary>
        public static void ReduceField6(LargeInteger x) {
            int i = 10;
            uint word;
            // Walks words 10 down to 6. Each word w, at bit 32i, is XORed into words i-6 to i-4 at
            // distances 163, 160, 157 and 156 below it. Going top-down lets words 6 to 9 receive
            // folded bits before they are folded themselves.
            for (; i >= 6; i--) {
                word = x.Digits[i];
                x.Digits[i - 6] ^= word << 29;
                x.Digits[i - 5] ^= word << 4 ^ word << 3 ^ word ^ (word >> 3);
                x.Digits[i - 4] ^= (word >> 28) ^ (word >> 29);
            }

            // Bits 163 and up that remain in word 5 are folded into words 0 and 1 at bit offsets
            // 0, 3, 6 and 7, so x^163 is replaced by x^7 + x^6 + x^3 + 1.
            word = x.Digits[5] >> 3;
            x.Digits[0] ^= word << 7 ^ word << 6 ^ word << 3 ^ word;
            x.Digits[1] ^= (word >> 25) ^ (word >> 26);
            x.Digits[5] &= 7u;
            i = 6;
            // Clears everything above word 5 and fixes the length at six words, the width that the
            // XOR and comparison helpers read.
            for (; i < x.DigitCount; i++) {
                x.Digits[i] = 0u;
            }

            x.DigitCount = 6;
        }

        /// <summary>
        /// Reduces in place to eight words holding bits 0 to 232. Word 7 is masked to nine bits
        /// (7·32 + 9 = 233), and x^233 is replaced by x^74 + 1.
        /// </summary>
        public static void ReduceField8(LargeInteger x) {
            int i = 15;
            uint word;
            // Each word at bit 32i is moved down 233 bits into words i-8 and i-7. A second copy
            // lands 74 bits higher, in words i-5 and i-4.
            for (; i >= 8; i--) {
                word = x.Digits[i];
                x.Digits[i - 8] ^= word << 23;
                x.Digits[i - 7] ^= word >> 9;
                x.Digits[i - 5] ^= word << 1;
                x.Digits[i - 4] ^= word >> 31;
            }

            // Bits 233 and up left in word 7 are XORed into bit 0 and, 74 bits higher (64 + 10),
            // into words 2 and 3.
            word = x.Digits[7] >> 9;
            x.Digits[0] ^= word;
            x.Digits[2] ^= word << 10;
            x.Digits[3] ^= word >> 22;
            x.Digits[7] &= 511u;
            i = 8;
            for (; i < x.DigitCount; i++) {
                x.Digits[i] = 0u;
            }

            x.DigitCount = 8;
        }

        /// <summary>
        /// Reduces in place to nine words holding bits 0 to 282. Word 8 keeps 27 bits (8·32 + 27 =
        /// 283), and x^283 is replaced by x^12 + x^7 + x^5 + 1.
        /// </summary>
        public static void ReduceField9(LargeInteger x) {
            int i = 17;
            uint word;
            for (; i >= 9; i--) {
                word = x.Digits[i];
                // A word at bit 32i is moved down by 283 bits. Its four copies sit at offsets 0,
                // 5, 7 and 12 above that point, split across words i-9 and i-8.
                x.Digits[i - 9] ^= word << 5 ^ word << 10 ^ word << 12 ^ word << 17;
                x.Digits[i - 8] ^= (word >> 27) ^ (word >> 22) ^ (word >> 20) ^ (word >> 15);
            }

            // The bits at 283 and above in word 8 fit in five bits, so all four shifted copies
            // stay inside word 0. The mask then keeps the low 27 bits (2^27 - 1).
            word = x.Digits[8] >> 27;
            x.Digits[0] ^= word ^ word << 5 ^ word << 7 ^ word << 12;
            x.Digits[8] &= 134217727u;
            i = 9;
            for (; i < x.DigitCount; i++) {
                x.Digits[i] = 0u;
            }

            x.DigitCount = 9;
        }

        /// <summary>
        /// Reduces in place to thirteen words holding bits 0 to 408. Word 12 keeps 25 bits (12·32 +
        /// 25 = 409), and x^409 is replaced by x^87 + 1.
        /// </summary>
        public static void ReduceField13(LargeInteger x) {
            int i = 25;
            uint word;
            for (; i >= 13; i--) {
                word = x.Digits[i];
                // Each word at bit 32i moves down 409 bits into words i-13 and i-12. A second copy
                // lands 87 bits higher, in words i-11 and i-10.
                x.Digits[i - 13] ^= word << 7;
                x.Digits[i - 12] ^= word >> 25;
                x.Digits[i - 11] ^= word << 30;
                x.Digits[i - 10] ^= word >> 2;
            }

            // Bits 409 and up in word 12 go to bit 0 and to bit 87, which is word 2 shifted by 23.
            // The mask then keeps 25 bits (2^25 - 1).
            word = x.Digits[12] >> 25;
            x.Digits[0] ^= word;
            x.Digits[2] ^= word << 23;
            x.Digits[12] &= 33554431u;
            i = 13;
            for (; i < x.DigitCount; i++) {
                x.Digits[i] = 0u;
            }

            x.DigitCount = 13;
        }

        /// <summary>
        /// Reduces in place to eighteen words holding bits 0 to 570. Word 17 keeps 27 bits (17·32 +
        /// 27 = 571), and x^571 is replaced by x^10 + x^5 + x^2 + 1.
        /// </summary>
        public static void ReduceField18(LargeInteger x) {
            int i = 35;
            uint word;
            for (; i >= 18; i--) {
                word = x.Digits[i];
                // A word at bit 32i is moved down by 571 bits, with copies at offsets 0, 2, 5 and
                // 10 split across words i-18 and i-17.
                x.Digits[i - 18] ^= word << 5 ^ word << 7 ^ word << 10 ^ word << 15;
                x.Digits[i - 17] ^= (word >> 27) ^ (word >> 25) ^ (word >> 22) ^ (word >> 17);
            }

            // The at most five bits above 570 in word 17 fold entirely into word 0 at offsets 0,
            // 2, 5 and 10.
            word = x.Digits[17] >> 27;
            x.Digits[0] ^= word ^ word << 2 ^ word << 5 ^ word << 10;
            x.Digits[17] &= 134217727u;
            i = 18;
            for (; i < x.DigitCount; i++) {
                x.Digits[i] = 0u;
            }

            x.DigitCount = 18;
        }

        /// <summary>
        /// sets to the zero element
        /// </summary>
        public static void SetZeroSized(ref LargeInteger z, LargeInteger size) {
            // The width comes from size.DigitCount, not from z, so the zero carries the modulus's
            // word count.
            z.DigitCount = size.DigitCount;
            for (int i = 0; i < z.DigitCount; i++) {
                z.Digits[i] = 0u;
            }
        }

        /// <summary>
        /// sets to the unity element
        /// </summary>
        public static void SetOneSized(ref LargeInteger z, LargeInteger size) {
            // As with the zero value, the width is taken from size; word 0 gets 1 and the rest are
            // cleared.
            z.DigitCount = size.DigitCount;
            z.Digits[0] = 1u;
            for (int i = 1; i < z.DigitCount; i++) {
                z.Digits[i] = 0u;
            }
        }

        /// <summary>
        /// sets to the specified value
        /// </summary>
        public static void SetFromWord(ref LargeInteger z, LargeInteger size, uint value) {
            z.DigitCount = size.DigitCount;
            // Words 1 to width-1 are cleared by copying from LargeInteger.Zero's digit array, then
            // word 0 receives value. Only single-word values can be set this way.
            System.Array.Copy((System.Array)LargeInteger.Zero.Digits, 0, (System.Array)z.Digits, 1, z.DigitCount - 1);
            z.Digits[0] = value;
        }

        /// <summary>
        /// Checks if the specified element is equal to 1
        /// </summary>
        public static bool IsOneValue(LargeInteger x, LargeInteger modulus) {
            // Only the low modulus.DigitCount words are read, whatever x.DigitCount says, so x
            // must be padded to that width. Words above it are ignored.
            if (x.Digits[0] != 1u) {
                return false;
            }

            for (int i = 1; i < modulus.DigitCount; i++) {
                if (x.Digits[i] != 0u) {
                    return false;
                }
            }

            return true;
        }

        public static bool IsZeroValue(LargeInteger x, LargeInteger modulus) {
            // Reads exactly modulus.DigitCount words, like IsOneValue. A value with DigitCount
            // zero therefore still has its stale words examined.
            for (int i = 0; i < modulus.DigitCount; i++) {
                if (x.Digits[i] != 0u) {
                    return false;
                }
            }

            return true;
        }

        public static void MultiplyModulo(LargeInteger x, LargeInteger modulus, LargeInteger scratch, LargeInteger temp, int reductionId, ref LargeInteger result) {
            // Computes x·x reduced by the routine that reductionId selects. scratch and temp are
            // work space for that routine, and result receives the padded value.
            MultiplyModuloReduced(x, x, modulus, scratch, temp, reductionId, ref result);
        }

        public static void MultiplyModuloReduced(LargeInteger a, LargeInteger b, LargeInteger modulus, LargeInteger scratch, LargeInteger temp, int reductionId, ref LargeInteger result) {
            // The full product is formed in result and then reduced in place, so result must have
            // room for twice the modulus's words.
            LargeInteger.Multiply(a, b, ref result);
            ReduceBySize(ref result, modulus, scratch, temp, reductionId);
        }

        public static void ReduceBySize(ref LargeInteger x, LargeInteger modulus, LargeInteger scratch, LargeInteger temp, int reductionId) {
            // Ids 24833 to 24837 select the fixed-prime reducers for six, seven, eight, twelve and
            // seventeen words. Any other id uses a general remainder. Each fixed reducer is
            // correct only for the prime its fold pattern is written for.
            switch (reductionId) {
                case 24833:
                    Multiply6Words(x, modulus, scratch, temp);
                    break;
                case 24834:
                    Multiply7Words(x, modulus, scratch, temp);
                    break;
                case 24835:
                    Multiply8Words(x, modulus, scratch, temp);
                    break;
                case 24836:
                    Multiply12Words(x, modulus, scratch, temp);
                    break;
                case 24837:
                    Reduce17Words(x, modulus, scratch);
                    break;
                default:
                    // General path: LargeInteger.Remainder writes x mod modulus into scratch,
                    // which is then copied back into x.
                    LargeInteger.Remainder(x, modulus, ref scratch);
                    LargeInteger.Assign(ref x, scratch);
                    break;
            }

            // Pads the reduced value with zero words up to the modulus width. AddModular,
            // CompareWords and the zero and one tests read exactly that many words.
            for (int i = x.DigitCount; i < modulus.DigitCount; i++) {
                x.Digits[i] = 0u;
            }

            x.DigitCount = modulus.DigitCount;
        }

        public static int CompareWords(LargeInteger x, LargeInteger y, LargeInteger size) {
            // Scans size.DigitCount words from the most significant down and returns at the first
            // difference; DigitCount of x and y is never consulted. With low word first, x = {5,
            // 2} against y = {9, 1} returns 1 because word 1 holds 2 against 1.
            for (int i = size.DigitCount - 1; i >= 0; i--) {
                if (x.Digits[i] != y.Digits[i]) {
                    if (x.Digits[i] > y.Digits[i]) {
                        return 1;
                    }

                    return -1;
                }
            }

            return 0;
        }

        public static void AddModuloTrimmed(LargeInteger x, LargeInteger exponent, LargeInteger modulus, ref LargeInteger result) {
            // Raises x to exponent modulo modulus with LargeInteger.ModPow, then pads the result
            // to the modulus width so the fixed-width helpers can read it.
            LargeInteger.ModPow(x, exponent, modulus, ref result);
            for (int i = result.DigitCount; i < modulus.DigitCount; i++) {
                result.Digits[i] = 0u;
            }

            result.DigitCount = modulus.DigitCount;
        }

        public static void AddModular(LargeInteger x, LargeInteger y, LargeInteger modulus, ref LargeInteger result) {
            uint carry = 0u;
            uint word;
            int i = 0;
            for (; i < modulus.DigitCount; i++) {
                // Each word sum is built without overflow: the low 31 bits of both words plus the
                // incoming carry fit in 32 bits, and the two top bits are counted separately. For
                // x = 0xFFFFFFFF, y = 1 and no carry, word is 0x80000000 and carry becomes 1 + 0 +
                // 1 = 2. The stored word is 0 because 2 << 31 wraps, and carry >>= 1 passes 1 on.
                word = (x.Digits[i] & 0x7FFFFFFFu) + (y.Digits[i] & 0x7FFFFFFFu) + carry;
                carry = (x.Digits[i] >> 31) + (y.Digits[i] >> 31) + (word >> 31);
                result.Digits[i] = (word & 0x7FFFFFFFu) | (carry << 31);
                carry >>= 1;
            }

            // Inputs below the modulus give a sum below twice the modulus, so one subtraction
            // suffices. It is needed when the sum overflowed the fixed width or is at least the
            // modulus.
            if (carry != 0u || CompareWords(result, modulus, modulus) >= 0) {
                carry = 0u;
                i = 0;
                for (; i < modulus.DigitCount; i++) {
                    word = modulus.Digits[i];
                    // borrow is held as 0 or all ones. When a borrow is pending the word drops by
                    // one more, and the borrow clears only if the word was strictly greater, so
                    // equal words pass it on.
                    if (carry != 0u) {
                        if (result.Digits[i] > word) {
                            carry = 0u;
                        }

                        result.Digits[i] = result.Digits[i] - word - 1u;
                    } else {
                        if (result.Digits[i] < word) {
                            carry = ~carry;
                        }

                        result.Digits[i] = result.Digits[i] - word;
                    }
                }
            }

            result.DigitCount = modulus.DigitCount;
        }

        public static void SubtractModular(LargeInteger x, LargeInteger y, LargeInteger modulus, ref LargeInteger result) {
            uint carry, borrow, sum, word;
            int i;
            // When x < y the result is x + modulus - y, computed in one pass. Each word of x +
            // modulus is formed with the same 31-bit carry split as AddModular, and y is
            // subtracted from it with a borrow. Because x + modulus exceeds y, the final carry and
            // borrow cancel.
            if (CompareWords(x, y, modulus) < 0) {
                carry = 0u;
                borrow = 0u;
                i = 0;
                for (; i < modulus.DigitCount; i++) {
                    sum = (x.Digits[i] & 0x7FFFFFFFu) + (modulus.Digits[i] & 0x7FFFFFFFu) + carry;
                    carry = (x.Digits[i] >> 31) + (modulus.Digits[i] >> 31) + (sum >> 31);
                    sum = (sum & 0x7FFFFFFFu) | (carry << 31);
                    carry >>= 1;
                    word = y.Digits[i];
                    if (borrow != 0u) {
                        if (sum > word) {
                            borrow = 0u;
                        }

                        result.Digits[i] = sum - word - 1u;
                    } else {
                        if (sum < word) {
                            borrow = ~borrow;
                        }

                        result.Digits[i] = sum - word;
                    }
                }
            } else {
                // Otherwise a plain word-by-word subtraction with borrow gives x - y, which
                // already lies in range.
                borrow = 0u;
                i = 0;
                for (; i < modulus.DigitCount; i++) {
                    word = y.Digits[i];
                    if (borrow != 0u) {
                        if (x.Digits[i] > word) {
                            borrow = 0u;
                        }

                        result.Digits[i] = x.Digits[i] - word - 1u;
                    } else {
                        if (x.Digits[i] < word) {
                            borrow = ~borrow;
                        }

                        result.Digits[i] = x.Digits[i] - word;
                    }
                }
            }

            result.DigitCount = modulus.DigitCount;
        }

        public static void HalveModular(LargeInteger x, LargeInteger modulus, ref LargeInteger result) {
            int i;
            // An odd value is made even by adding the odd modulus, which leaves the residue
            // unchanged. The sum may need one more bit, so the carry goes into word
            // modulus.DigitCount, and result.Digits must have room for it. Example with modulus 7:
            // x = 3 becomes 10, halved to 5, and 2·5 ≡ 3.
            if ((x.Digits[0] & 1u) != 0u) {
                uint carry = 0u;
                i = 0;
                for (; i < modulus.DigitCount; i++) {
                    uint word = (x.Digits[i] & 0x7FFFFFFFu) + (modulus.Digits[i] & 0x7FFFFFFFu) + carry;
                    carry = (x.Digits[i] >> 31) + (modulus.Digits[i] >> 31) + (word >> 31);
                    result.Digits[i] = (word & 0x7FFFFFFFu) | (carry << 31);
                    carry >>= 1;
                }

                result.Digits[modulus.DigitCount] = carry;
                // Shifts the widened sum right by one bit. Word i is written only after words i
                // and i + 1 are read, so result may be the same object as x, as in the inversion
                // loops.
                i = 0;
                for (; i < modulus.DigitCount; i++) {
                    result.Digits[i] = (result.Digits[i] >> 1) | (result.Digits[i + 1] << 31);
                }
            } else {
                // An even value simply shifts right across the modulus width, with the top word
                // taking no bit from above.
                i = 0;
                for (; i < modulus.DigitCount - 1; i++) {
                    result.Digits[i] = (x.Digits[i] >> 1) | (x.Digits[i + 1] << 31);
                }

                result.Digits[modulus.DigitCount - 1] = x.Digits[modulus.DigitCount - 1] >> 1;
            }

            result.DigitCount = modulus.DigitCount;
        }

        public static void InvertBinaryGcd(LargeInteger numerator, LargeInteger denominator, LargeInteger modulus, ref LargeInteger result) {
            // Computes numerator / denominator modulo an odd modulus by a binary extended gcd. The
            // loop keeps first·denominator ≡ numerator·u and second·denominator ≡ numerator·v.
            // Both hold at the start, where u = denominator, first = numerator, v = modulus and
            // second = 0.
            LargeInteger u = new LargeInteger();
            LargeInteger v = new LargeInteger();
            LargeInteger first = new LargeInteger();
            LargeInteger second = new LargeInteger();
            LargeInteger.Assign(ref u, denominator);
            LargeInteger.Assign(ref v, modulus);
            LargeInteger.Assign(ref first, numerator);
            SetZeroSized(ref second, modulus);
            // Each pass strips factors of two from u and v, halving the matching coefficient to
            // keep the invariants. It then subtracts the smaller of u and v from the larger, which
            // makes that one even again. ReciprocalModular and ModularPairCombine call this only
            // after ruling out a zero denominator.
            while (!IsOneValue(u, modulus) && !IsOneValue(v, modulus)) {
                while ((u.Digits[0] & 1u) == 0u) {
                    HalveModular(u, modulus, ref u);
                    HalveModular(first, modulus, ref first);
                }

                while ((v.Digits[0] & 1u) == 0u) {
                    HalveModular(v, modulus, ref v);
                    HalveModular(second, modulus, ref second);
                }

                if (CompareWords(u, v, modulus) >= 0) {
                    SubtractModular(u, v, modulus, ref u);
                    SubtractModular(first, second, modulus, ref first);
                } else {
                    SubtractModular(v, u, modulus, ref v);
                    SubtractModular(second, first, modulus, ref second);
                }
            }

            // When u reaches 1, first equals numerator/denominator, and likewise second when v
            // reaches 1. Example for 1/3 mod 7: v = 7 - 3 = 4 and second = 0 - 1 = 6; halving
            // gives v = 2, second = 3, then v = 1, second = (3 + 7)/2 = 5, and 3·5 = 15 ≡ 1.
            if (IsOneValue(u, modulus)) {
                LargeInteger.Assign(ref result, first);
            } else {
                LargeInteger.Assign(ref result, second);
            }

            // Forces the result to the modulus width, whatever width the copied coefficient had.
            result.DigitCount = modulus.DigitCount;
        }

        public static bool TrySolveQuadratic(LargeInteger x, LargeInteger modulus, int reductionId, ref LargeInteger result) {
            bool found = false;
            LargeInteger root, exponent, scratch, temp, check;
            // For a modulus p ≡ 3 mod 4, (p >> 2) + 1 equals (p + 1)/4. root = x^((p+1)/4) squares
            // to x exactly when x is a square, which the comparison checks. With p = 7 and x = 2,
            // the exponent is 2, root = 4 and 16 ≡ 2.
            if ((modulus.Digits[0] & 3u) == 3u) {
                root = new LargeInteger();
                exponent = new LargeInteger();
                scratch = new LargeInteger();
                temp = new LargeInteger();
                check = new LargeInteger();
                LargeInteger.Assign(ref exponent, modulus);
                LargeInteger.ShiftRight(exponent, 2);
                LargeInteger.Increment(exponent);
                AddModuloTrimmed(x, exponent, modulus, ref root);
                MultiplyModulo(root, modulus, scratch, temp, reductionId, ref check);
                found = CompareWords(x, check, modulus) == 0;
                if (found) {
                    LargeInteger.Assign(ref result, root);
                }
            } else if ((modulus.Digits[0] & 7u) == 5u) {
                exponent = new LargeInteger();
                scratch = new LargeInteger();
                temp = new LargeInteger();
                check = new LargeInteger();
                LargeInteger doubled = new LargeInteger();
                LargeInteger product = new LargeInteger();
                LargeInteger.Assign(ref exponent, modulus);
                LargeInteger.ShiftRight(exponent, 3);
                AddModular(x, x, modulus, ref doubled);
                AddModuloTrimmed(doubled, exponent, modulus, ref check);
                MultiplyModulo(check, modulus, scratch, temp, reductionId, ref exponent);
                MultiplyModuloReduced(doubled, exponent, modulus, scratch, temp, reductionId, ref product);
                SetOneSized(ref scratch, modulus);
                // product becomes i - 1, using a one built at the modulus width in scratch;
                // scratch is freed again before the next multiply uses it as work space.
                SubtractModular(product, scratch, modulus, ref product);
                MultiplyModuloReduced(product, check, modulus, scratch, temp, reductionId, ref exponent);
                MultiplyModuloReduced(exponent, x, modulus, scratch, temp, reductionId, ref check);
                MultiplyModulo(check, modulus, scratch, temp, reductionId, ref exponent);
                found = CompareWords(exponent, x, modulus) == 0;
                if (found) {
                    LargeInteger.Assign(ref result, check);
                }
            } else if ((modulus.Digits[0] & 3u) == 1u) {
                exponent = new LargeInteger();
                scratch = new LargeInteger();
                temp = new LargeInteger();
                check = new LargeInteger();
                LargeInteger lucasU = new LargeInteger();
                LargeInteger seed = new LargeInteger();
                LargeInteger value = new LargeInteger();
                LargeInteger lucasV = new LargeInteger();
                LargeInteger order = new LargeInteger();
                while (true) {
                    // The random seed is brought into range with the same reducer that the
                    // products use, so its width matches the modulus.
                    LargeInteger.FillRandom(seed, modulus.DigitCount);
                    ReduceBySize(ref seed, modulus, scratch, temp, reductionId);
                    LargeInteger.Assign(ref value, x);
                    LargeInteger.Assign(ref order, modulus);
                    // (p >> 1) + 1 equals (p + 1)/2 for an odd p; this is the index at which the
                    // sequences are evaluated.
                    LargeInteger.ShiftRightBit(order);
                    LargeInteger.Increment(order);
                    if (SolveTraceEquation(order, seed, value, modulus, reductionId, ref lucasU, ref lucasV)) {
                        MultiplyModulo(lucasV, modulus, scratch, temp, reductionId, ref exponent);
                        // Doubling value twice forms 4x for the comparison with V².
                        AddModular(value, value, modulus, ref check);
                        AddModular(check, check, modulus, ref check);
                        if (CompareWords(exponent, check, modulus) == 0) {
                            HalveModular(lucasV, modulus, ref result);
                            return true;
                        }

                        // The loop is left only when U differs from both 1 and -1, which is tested
                        // as U + 1 being nonzero. That outcome means x has no square root.
                        if (!IsOneValue(lucasU, modulus)) {
                            SetOneSized(ref scratch, modulus);
                            AddModular(lucasU, scratch, modulus, ref check);
                            if (!IsZeroValue(check, modulus)) {
                                break;
                            }
                        }
                    }
                }

                return false;
            }

            // The 3-mod-4 and 5-mod-8 branches report their check here. A modulus that matches
            // none of the three tests, such as an even one, returns false.
            return found;
        }

        public static void InvertByEuclid(LargeInteger x, LargeInteger modulus, ref LargeInteger result) {
            // Runs the same binary gcd loop as InvertBinaryGcd with the numerator fixed at 1, so
            // the result is the inverse of x. FinalizeModularSolve reaches it only after the
            // ladder has ruled out a zero z.
            LargeInteger u = new LargeInteger();
            LargeInteger v = new LargeInteger();
            LargeInteger first = new LargeInteger();
            LargeInteger second = new LargeInteger();
            LargeInteger.Assign(ref u, x);
            LargeInteger.Assign(ref v, modulus);
            SetOneSized(ref first, modulus);
            SetZeroSized(ref second, modulus);
            while (!IsOneValue(u, modulus) && !IsOneValue(v, modulus)) {
                while ((u.Digits[0] & 1u) == 0u) {
                    HalveModular(u, modulus, ref u);
                    HalveModular(first, modulus, ref first);
                }

                while ((v.Digits[0] & 1u) == 0u) {
                    HalveModular(v, modulus, ref v);
                    HalveModular(second, modulus, ref second);
                }

                if (CompareWords(u, v, modulus) >= 0) {
                    SubtractModular(u, v, modulus, ref u);
                    SubtractModular(first, second, modulus, ref first);
                } else {
                    SubtractModular(v, u, modulus, ref v);
                    SubtractModular(second, first, modulus, ref second);
                }
            }

            if (IsOneValue(u, modulus)) {
                LargeInteger.Assign(ref result, first);
            } else {
                LargeInteger.Assign(ref result, second);
            }

            result.DigitCount = modulus.DigitCount;
        }

        public static bool SolveTraceEquation(LargeInteger order, LargeInteger p, LargeInteger q, LargeInteger modulus, int reductionId, ref LargeInteger lucasU, ref LargeInteger lucasV) {
            LargeInteger first = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger temp = new LargeInteger();
            LargeInteger second = new LargeInteger();
            LargeInteger discriminant = new LargeInteger();
            // Starts at index k = 1 with U = 1 and V = P, and sets the discriminant D = P² - 4Q. A
            // zero D returns false so the caller draws another P.
            SetOneSized(ref lucasU, modulus);
            LargeInteger.Assign(ref lucasV, p);
            MultiplyModulo(p, modulus, scratch, temp, reductionId, ref discriminant);
            AddModular(q, q, modulus, ref scratch);
            AddModular(scratch, scratch, modulus, ref scratch);
            SubtractModular(discriminant, scratch, modulus, ref discriminant);
            if (IsZeroValue(discriminant, modulus)) {
                return false;
            }

            // Runs left to right over the bits of order below its top bit. Each step doubles k
            // with U(2k) = U(k)·V(k) and V(2k) = (V(k)² + D·U(k)²)/2. A set bit then advances k by
            // one with U(k+1) = (P·U(k) + V(k))/2 and V(k+1) = (P·V(k) + D·U(k))/2. For order 3
            // (binary 11), k goes from 1 to 2 to 3.
            for (int bit = LargeInteger.BitLength(order) - 2; bit >= 0; bit--) {
                MultiplyModulo(lucasU, modulus, scratch, temp, reductionId, ref first);
                MultiplyModuloReduced(first, discriminant, modulus, scratch, temp, reductionId, ref second);
                MultiplyModulo(lucasV, modulus, scratch, temp, reductionId, ref first);
                AddModular(first, second, modulus, ref scratch);
                HalveModular(scratch, modulus, ref first);
                MultiplyModuloReduced(lucasU, lucasV, modulus, scratch, temp, reductionId, ref second);
                // Both new values are held in temporaries before U and V are overwritten, because
                // each formula needs the old pair.
                LargeInteger.Assign(ref lucasU, second);
                LargeInteger.Assign(ref lucasV, first);
                if (LargeInteger.TestBit(order, bit)) {
                    MultiplyModuloReduced(discriminant, lucasU, modulus, scratch, temp, reductionId, ref first);
                    MultiplyModuloReduced(p, lucasV, modulus, scratch, temp, reductionId, ref second);
                    AddModular(second, first, modulus, ref scratch);
                    HalveModular(scratch, modulus, ref second);
                    MultiplyModuloReduced(p, lucasU, modulus, scratch, temp, reductionId, ref first);
                    AddModular(first, lucasV, modulus, ref scratch);
                    HalveModular(scratch, modulus, ref first);
                    LargeInteger.Assign(ref lucasU, first);
                    LargeInteger.Assign(ref lucasV, second);
                }
            }

            return true;
        }

        public static void ModularStepSmall(LargeInteger x, LargeInteger y, LargeInteger z, LargeInteger modulus, LargeInteger a, int reductionId, LargeInteger[] temps, ref LargeInteger outX, ref LargeInteger outY, ref LargeInteger outZ) {
            // Doubles a point in Jacobian coordinates, where the affine point is (x/z², y/z³), on
            // y² = x³ + a·x + b for any a. A zero x.DigitCount marks infinity, which doubles to
            // infinity.
            if (x.DigitCount == 0) {
                outX.DigitCount = 0;
                return;
            }

            // temps must hold at least six entries. They are shared with the caller's other steps
            // and overwritten here, and entries 4 and 5 serve only as reducer work space.
            LargeInteger t0 = temps[0];
            LargeInteger t1 = temps[1];
            LargeInteger t2 = temps[2];
            LargeInteger t3 = temps[3];
            LargeInteger scratch = temps[4];
            LargeInteger temp = temps[5];
            // t0 becomes a·z⁴, the term that makes M = 3x² + a·z⁴; the two squarings are skipped
            // when a is zero.
            if (!IsZeroValue(a, modulus)) {
                MultiplyModulo(z, modulus, scratch, temp, reductionId, ref t0);
                MultiplyModulo(t0, modulus, scratch, temp, reductionId, ref t2);
                MultiplyModuloReduced(a, t2, modulus, scratch, temp, reductionId, ref t0);
            } else {
                SetZeroSized(ref t0, modulus);
            }

            MultiplyModulo(x, modulus, scratch, temp, reductionId, ref t1);
            AddModular(t1, t1, modulus, ref t2);
            AddModular(t2, t1, modulus, ref t1);
            AddModular(t0, t1, modulus, ref t2);
            // 2y feeds both z' = 2y·z and S = 4y²·x. outY first holds 4y² and then 8y⁴ after
            // squaring and halving.
            AddModular(y, y, modulus, ref t0);
            MultiplyModuloReduced(t0, z, modulus, scratch, temp, reductionId, ref outZ);
            MultiplyModulo(t0, modulus, scratch, temp, reductionId, ref outY);
            MultiplyModuloReduced(outY, x, modulus, scratch, temp, reductionId, ref t3);
            MultiplyModulo(outY, modulus, scratch, temp, reductionId, ref t0);
            HalveModular(t0, modulus, ref outY);
            // x' = M² - 2S and y' = M(S - x') - 8y⁴. outY is written last because it holds 8y⁴
            // until the final subtraction.
            MultiplyModulo(t2, modulus, scratch, temp, reductionId, ref t0);
            AddModular(t3, t3, modulus, ref t1);
            SubtractModular(t0, t1, modulus, ref outX);
            SubtractModular(t3, outX, modulus, ref t0);
            MultiplyModuloReduced(t0, t2, modulus, scratch, temp, reductionId, ref t1);
            SubtractModular(t1, outY, modulus, ref t0);
            LargeInteger.Assign(ref outY, t0);
        }

        public static void ModularStepLarge(LargeInteger x, LargeInteger y, LargeInteger z, LargeInteger modulus, int reductionId, LargeInteger[] temps, ref LargeInteger outX, ref LargeInteger outY, ref LargeInteger outZ) {
            // Doubling for curves with a = -3, where M = 3(x - z²)(x + z²) = 3x² - 3z⁴ saves the
            // a·z⁴ products. The remaining steps match ModularStepSmall.
            if (x.DigitCount == 0) {
                outX.DigitCount = 0;
                return;
            }

            LargeInteger t0 = temps[0];
            LargeInteger t1 = temps[1];
            LargeInteger t2 = temps[2];
            LargeInteger t3 = temps[3];
            LargeInteger scratch = temps[4];
            LargeInteger temp = temps[5];
            MultiplyModulo(z, modulus, scratch, temp, reductionId, ref t0);
            SubtractModular(x, t0, modulus, ref t2);
            AddModular(x, t0, modulus, ref t1);
            MultiplyModuloReduced(t1, t2, modulus, scratch, temp, reductionId, ref t0);
            // scratch (temps[4]) briefly holds 2·t0. This works because t2 is formed before the
            // next multiply uses scratch as reducer work space again.
            AddModular(t0, t0, modulus, ref scratch);
            AddModular(scratch, t0, modulus, ref t2);
            AddModular(y, y, modulus, ref t0);
            MultiplyModuloReduced(t0, z, modulus, scratch, temp, reductionId, ref outZ);
            MultiplyModulo(t0, modulus, scratch, temp, reductionId, ref outY);
            MultiplyModuloReduced(outY, x, modulus, scratch, temp, reductionId, ref t3);
            MultiplyModulo(outY, modulus, scratch, temp, reductionId, ref t0);
            HalveModular(t0, modulus, ref outY);
            MultiplyModulo(t2, modulus, scratch, temp, reductionId, ref t0);
            AddModular(t3, t3, modulus, ref t1);
            SubtractModular(t0, t1, modulus, ref outX);
            SubtractModular(t3, outX, modulus, ref t0);
            MultiplyModuloReduced(t0, t2, modulus, scratch, temp, reductionId, ref t1);
            SubtractModular(t1, outY, modulus, ref t0);
            LargeInteger.Assign(ref outY, t0);
        }

        /// <summary>
        /// Adds a Jacobian point (x1, y1, z1) and an affine point (x2, y2). If either has
        /// DigitCount zero it is infinity and the other is returned, with z set to 1 for the affine
        /// one.
        /// </summary>
        public static void PrepareStepVectors(LargeInteger x1, LargeInteger y1, LargeInteger z1, LargeInteger x2, LargeInteger y2, LargeInteger modulus, int reductionId, LargeInteger[] temps, ref LargeInteger outX, ref LargeInteger outY, ref LargeInteger outZ) {
            if (x2.DigitCount == 0) {
                LargeInteger.Assign(ref outX, x1);
                LargeInteger.Assign(ref outY, y1);
                LargeInteger.Assign(ref outZ, z1);
                return;
            }

            if (x1.DigitCount == 0) {
                LargeInteger.Assign(ref outX, x2);
                LargeInteger.Assign(ref outY, y2);
                SetOneSized(ref outZ, modulus);
                return;
            }

            // Needs seven temps: five for intermediates and two as reducer work space.
            LargeInteger t0 = temps[0];
            LargeInteger t1 = temps[1];
            LargeInteger t2 = temps[2];
            LargeInteger t3 = temps[3];
            LargeInteger t4 = temps[4];
            LargeInteger scratch = temps[5];
            LargeInteger temp = temps[6];
            // U2 = x2·z1² and S2 = y2·z1³ bring the affine point to z1's scale. H = U2 - x1 goes
            // into t1 and R = S2 - y1 into t2.
            MultiplyModulo(z1, modulus, scratch, temp, reductionId, ref t1);
            MultiplyModuloReduced(t1, z1, modulus, scratch, temp, reductionId, ref t2);
            MultiplyModuloReduced(t1, x2, modulus, scratch, temp, reductionId, ref t0);
            SubtractModular(t0, x1, modulus, ref t1);
            MultiplyModuloReduced(t2, y2, modulus, scratch, temp, reductionId, ref t0);
            SubtractModular(t0, y1, modulus, ref t2);
            // H = 0 means the x values match. If R is also 0 the points coincide and (x2, y2, 1)
            // is doubled with ModularStepLarge; otherwise they are opposite and the sum is
            // infinity.
            if (IsZeroValue(t1, modulus)) {
                if (IsZeroValue(t2, modulus)) {
                    LargeInteger one = new LargeInteger();
                    SetOneSized(ref one, modulus);
                    ModularStepLarge(x2, y2, one, modulus, reductionId, temps, ref outX, ref outY, ref outZ);
                    return;
                }

                outX.DigitCount = 0;
                return;
            }

            // z3 = z1·H. With t3 holding H²·x1 and t4 holding H³, x3 = R² - 2H²·x1 - H³ and y3 =
            // R(H²·x1 - x3) - H³·y1.
            MultiplyModuloReduced(z1, t1, modulus, scratch, temp, reductionId, ref outZ);
            MultiplyModulo(t1, modulus, scratch, temp, reductionId, ref t3);
            MultiplyModuloReduced(t3, t1, modulus, scratch, temp, reductionId, ref t4);
            MultiplyModuloReduced(t3, x1, modulus, scratch, temp, reductionId, ref t0);
            LargeInteger.Assign(ref t3, t0);
            AddModular(t3, t3, modulus, ref t1);
            MultiplyModulo(t2, modulus, scratch, temp, reductionId, ref outX);
            SubtractModular(outX, t1, modulus, ref t0);
            SubtractModular(t0, t4, modulus, ref outX);
            SubtractModular(t3, outX, modulus, ref t0);
            MultiplyModuloReduced(t0, t2, modulus, scratch, temp, reductionId, ref t3);
            MultiplyModuloReduced(t4, y1, modulus, scratch, temp, reductionId, ref t0);
            SubtractModular(t3, t0, modulus, ref outY);
        }

        public static void ReciprocalModular(LargeInteger x, LargeInteger y, LargeInteger modulus, LargeInteger a, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Affine doubling. Infinity, or y = 0 (where the tangent is vertical), gives infinity.
            if (x.DigitCount == 0 || IsZeroValue(y, modulus)) {
                outX.DigitCount = 0;
                return;
            }

            LargeInteger t0 = new LargeInteger();
            LargeInteger t1 = new LargeInteger();
            LargeInteger slope = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger temp = new LargeInteger();
            // slope = (3x² + a)/(2y), computed by InvertBinaryGcd as one quotient instead of an
            // inverse followed by a product.
            MultiplyModulo(x, modulus, scratch, temp, reductionId, ref t0);
            AddModular(t0, t0, modulus, ref t1);
            AddModular(t1, t0, modulus, ref slope);
            AddModular(slope, a, modulus, ref t1);
            AddModular(y, y, modulus, ref t0);
            InvertBinaryGcd(t1, t0, modulus, ref slope);
            // x' = slope² - 2x and y' = slope·(x - x') - y.
            MultiplyModulo(slope, modulus, scratch, temp, reductionId, ref t0);
            AddModular(x, x, modulus, ref t1);
            SubtractModular(t0, t1, modulus, ref outX);
            SubtractModular(x, outX, modulus, ref t0);
            MultiplyModuloReduced(slope, t0, modulus, scratch, temp, reductionId, ref t1);
            SubtractModular(t1, y, modulus, ref outY);
        }

        public static void ModularPairCombine(LargeInteger x1, LargeInteger y1, LargeInteger x2, LargeInteger y2, LargeInteger modulus, LargeInteger a, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Affine addition of two points. A DigitCount of zero marks infinity, which is the
            // identity, so the other point is returned.
            if (x1.DigitCount == 0) {
                LargeInteger.Assign(ref outX, x2);
                LargeInteger.Assign(ref outY, y2);
                return;
            }

            if (x2.DigitCount == 0) {
                LargeInteger.Assign(ref outX, x1);
                LargeInteger.Assign(ref outY, y1);
                return;
            }

            LargeInteger t0 = new LargeInteger();
            LargeInteger dx = new LargeInteger();
            LargeInteger dy = new LargeInteger();
            LargeInteger slope = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger temp = new LargeInteger();
            SubtractModular(x2, x1, modulus, ref dx);
            SubtractModular(y2, y1, modulus, ref dy);
            // Equal x with equal y doubles the point. Equal x with different y means the points
            // are opposite, and their sum is infinity.
            if (IsZeroValue(dx, modulus)) {
                if (IsZeroValue(dy, modulus)) {
                    ReciprocalModular(x1, y1, modulus, a, reductionId, ref outX, ref outY);
                    return;
                }

                outX.DigitCount = 0;
                return;
            }

            // slope = (y2 - y1)/(x2 - x1). dx is reused first for slope² and then for x1 - x3,
            // giving x3 = slope² - x1 - x2 and y3 = slope·(x1 - x3) - y1.
            InvertBinaryGcd(dy, dx, modulus, ref slope);
            MultiplyModulo(slope, modulus, scratch, temp, reductionId, ref dx);
            SubtractModular(dx, x1, modulus, ref t0);
            SubtractModular(t0, x2, modulus, ref outX);
            SubtractModular(x1, outX, modulus, ref dx);
            MultiplyModuloReduced(slope, dx, modulus, scratch, temp, reductionId, ref t0);
            SubtractModular(t0, y1, modulus, ref outY);
        }

        public static void FinalizeModularSolve(LargeInteger x, LargeInteger y, LargeInteger z, LargeInteger modulus, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Converts Jacobian (X, Y, Z) to affine (X/Z², Y/Z³) with one inversion. outX holds
            // 1/Z³ just long enough to form Y/Z³ and is then overwritten with X/Z².
            LargeInteger inverse = new LargeInteger();
            LargeInteger inverseSquare = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger temp = new LargeInteger();
            InvertByEuclid(z, modulus, ref inverse);
            MultiplyModulo(inverse, modulus, scratch, temp, reductionId, ref inverseSquare);
            MultiplyModuloReduced(inverse, inverseSquare, modulus, scratch, temp, reductionId, ref outX);
            MultiplyModuloReduced(y, outX, modulus, scratch, temp, reductionId, ref outY);
            MultiplyModuloReduced(x, inverseSquare, modulus, scratch, temp, reductionId, ref outX);
        }

        /// <summary>
        /// Computes scalar·(x, y) on y² = x³ + a·x + b, using Jacobian intermediates so that only
        /// the final conversion needs an inversion.
        /// </summary>
        public static void ModularExponentLadder(LargeInteger x, LargeInteger y, LargeInteger modulus, LargeInteger a, LargeInteger scalar, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            LargeInteger pointX = new LargeInteger();
            LargeInteger pointY = new LargeInteger();
            LargeInteger pointZ = new LargeInteger();
            LargeInteger nextX = new LargeInteger();
            LargeInteger nextY = new LargeInteger();
            LargeInteger nextZ = new LargeInteger();
            LargeInteger[] temps = new LargeInteger[7];
            bool aIsMinusThree;
            for (int i = 0; i < temps.Length; i++) {
                temps[i] = new LargeInteger();
            }

            // pointX briefly holds a + 3 to test whether a ≡ -3, which selects the cheaper
            // doubling. It is then emptied, so the accumulator starts at infinity.
            SetFromWord(ref pointX, modulus, 3u);
            AddModular(a, pointX, modulus, ref pointX);
            aIsMinusThree = IsZeroValue(pointX, modulus);
            pointX.DigitCount = 0;
            // Each step adds the base point when the bit is set and then doubles. For 5 (binary
            // 101): bit 2 gives P then 2P, bit 1 gives 4P, and bit 0 adds P for 5P. Bit 0 is
            // handled after the loop because it needs an addition with no doubling after it.
            for (int bit = LargeInteger.BitLength(scalar) - 1; bit >= 1; bit--) {
                if (LargeInteger.TestBit(scalar, bit)) {
                    PrepareStepVectors(pointX, pointY, pointZ, x, y, modulus, reductionId, temps, ref nextX, ref nextY, ref nextZ);
                } else {
                    LargeInteger.Assign(ref nextX, pointX);
                    LargeInteger.Assign(ref nextY, pointY);
                    LargeInteger.Assign(ref nextZ, pointZ);
                }

                if (aIsMinusThree) {
                    ModularStepLarge(nextX, nextY, nextZ, modulus, reductionId, temps, ref pointX, ref pointY, ref pointZ);
                } else {
                    ModularStepSmall(nextX, nextY, nextZ, modulus, a, reductionId, temps, ref pointX, ref pointY, ref pointZ);
                }
            }

            if (LargeInteger.TestBit(scalar, 0)) {
                PrepareStepVectors(pointX, pointY, pointZ, x, y, modulus, reductionId, temps, ref nextX, ref nextY, ref nextZ);
                LargeInteger.Assign(ref pointX, nextX);
                LargeInteger.Assign(ref pointY, nextY);
                LargeInteger.Assign(ref pointZ, nextZ);
            }

            // Infinity, or a zero z, is reported as outX.DigitCount = 0 with outY cleared to the
            // modulus width.
            if (pointX.DigitCount == 0 || IsZeroValue(pointZ, modulus)) {
                outX.DigitCount = 0;
                SetZeroSized(ref outY, modulus);
                return;
            }

            FinalizeModularSolve(pointX, pointY, pointZ, modulus, reductionId, ref outX, ref outY);
        }

        public static void ModularPowerSequence(LargeInteger x, LargeInteger y, LargeInteger modulus, LargeInteger a, LargeInteger scalar, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Uses the same add-then-double schedule as ModularExponentLadder but stays affine,
            // paying one inversion per step inside ModularPairCombine or ReciprocalModular.
            LargeInteger pointX = new LargeInteger();
            LargeInteger pointY = new LargeInteger();
            LargeInteger nextX = new LargeInteger();
            LargeInteger nextY = new LargeInteger();
            // Starts at infinity. pointY is not read until pointX is set, because both combining
            // routines return before touching y when x is empty.
            pointX.DigitCount = 0;
            for (int bit = LargeInteger.BitLength(scalar) - 1; bit >= 1; bit--) {
                if (LargeInteger.TestBit(scalar, bit)) {
                    ModularPairCombine(pointX, pointY, x, y, modulus, a, reductionId, ref nextX, ref nextY);
                } else {
                    LargeInteger.Assign(ref nextX, pointX);
                    LargeInteger.Assign(ref nextY, pointY);
                }

                ReciprocalModular(nextX, nextY, modulus, a, reductionId, ref pointX, ref pointY);
            }

            if (LargeInteger.TestBit(scalar, 0)) {
                ModularPairCombine(pointX, pointY, x, y, modulus, a, reductionId, ref nextX, ref nextY);
                LargeInteger.Assign(ref pointX, nextX);
                LargeInteger.Assign(ref pointY, nextY);
            }

            LargeInteger.Assign(ref outX, pointX);
            LargeInteger.Assign(ref outY, pointY);
        }

        public static bool TryPowerTrace(int yBit, LargeInteger x, LargeInteger a, LargeInteger b, LargeInteger modulus, int reductionId, ref LargeInteger y) {
            // Recovers y from x. It forms x³ + a·x + b, takes a modular square root, and picks the
            // root whose low bit equals yBit. false means the right side is not a square, and y is
            // then left untouched.
            LargeInteger value = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger temp = new LargeInteger();
            LargeInteger rightSide = new LargeInteger();
            MultiplyModuloReduced(x, x, modulus, scratch, temp, reductionId, ref value);
            MultiplyModuloReduced(value, x, modulus, scratch, temp, reductionId, ref rightSide);
            MultiplyModuloReduced(a, x, modulus, scratch, temp, reductionId, ref value);
            AddModular(rightSide, value, modulus, ref rightSide);
            AddModular(rightSide, b, modulus, ref rightSide);
            bool found = TrySolveQuadratic(rightSide, modulus, reductionId, ref value);
            if (found) {
                // Roots come in pairs r and p - r, which differ in parity for an odd p, so
                // switching to modulus - r gives the requested low bit.
                if ((int)(value.Digits[0] & 1u) != yBit) {
                    SubtractModular(modulus, value, modulus, ref y);
                    return found;
                }

                LargeInteger.Assign(ref y, value);
            }

            return found;
        }

        public static bool CheckQuadraticResidue(LargeInteger x, LargeInteger y, LargeInteger a, LargeInteger b, LargeInteger modulus, int reductionId) {
            // Returns whether (x, y) satisfies y² = x³ + a·x + b modulo the modulus, comparing
            // both sides word by word over the modulus width.
            LargeInteger rightSide = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger temp = new LargeInteger();
            LargeInteger leftSide = new LargeInteger();
            MultiplyModulo(x, modulus, scratch, temp, reductionId, ref rightSide);
            MultiplyModuloReduced(rightSide, x, modulus, scratch, temp, reductionId, ref leftSide);
            MultiplyModuloReduced(x, a, modulus, scratch, temp, reductionId, ref rightSide);
            AddModular(rightSide, leftSide, modulus, ref rightSide);
            AddModular(rightSide, b, modulus, ref rightSide);
            MultiplyModulo(y, modulus, scratch, temp, reductionId, ref leftSide);
            return CompareWords(rightSide, leftSide, modulus) == 0;
        }

        public static void ResetFrom(ref LargeInteger z, LargeInteger size) {
            // Alias of SetZeroSized that the binary-field routines call.
            SetZeroSized(ref z, size);
        }

        public static void SetOneFrom(ref LargeInteger z, LargeInteger size) {
            SetOneSized(ref z, size);
        }

        public static bool IsZeroSized(LargeInteger x, LargeInteger modulus) {
            // Aliases of the zero and one tests and the word comparison, used by the binary-field
            // routines.
            return IsZeroValue(x, modulus);
        }

        public static bool IsOneSized(LargeInteger x, LargeInteger modulus) {
            return IsOneValue(x, modulus);
        }

        public static int CompareToModulus(LargeInteger x, LargeInteger y, LargeInteger size) {
            return CompareWords(x, y, size);
        }

        public static void XorModular(LargeInteger x, LargeInteger y, LargeInteger modulus, ref LargeInteger result) {
            // Addition and subtraction in a binary field are both XOR, applied word by word over
            // the modulus width. No reduction is needed because XOR never raises the degree.
            result.DigitCount = modulus.DigitCount;
            for (int i = 0; i < result.DigitCount; i++) {
                result.Digits[i] = x.Digits[i] ^ y.Digits[i];
            }
        }

        public static void ReduceByDegree(ref LargeInteger x, LargeInteger modulus, int reductionId) {
            // Ids 24838 to 24842 select the fixed reducers for six, eight, nine, thirteen and
            // eighteen words. Any other id uses ReduceGeneric with the modulus polynomial.
            switch (reductionId) {
                case 24838:
                    ReduceField6(x);
                    return;
                case 24839:
                    ReduceField8(x);
                    return;
                case 24840:
                    ReduceField9(x);
                    return;
                case 24841:
                    ReduceField13(x);
                    return;
                case 24842:
                    ReduceField18(x);
                    return;
                default:
                    ReduceGeneric(x, modulus);
                    return;
            }
        }

        public static void ReduceGeneric(LargeInteger x, LargeInteger modulus) {
            // Performs polynomial long division over GF(2). Every set bit at or above the
            // modulus's top bit has a copy of the modulus aligned under it XORed in, which clears
            // that bit.
            LargeInteger shifted = new LargeInteger();
            int bit, i, shift;
            // degree is the modulus's bit length, one more than its polynomial degree. If x is
            // already shorter, only its width is set.
            int degree = LargeInteger.BitLength(modulus);
            shift = LargeInteger.BitLength(x) - degree;
            if (shift < 0) {
                x.DigitCount = modulus.DigitCount;
                return;
            }

            // shifted starts as the modulus moved up by shift bits, aligning its top bit with bit
            // shift + degree - 1 of x, and then slides down one bit per round. Example: modulus
            // 1011 and x = 110000 give shift 2; XORs at bits 5, 4 and 3 leave 0001, and x⁵ + x⁴ ≡
            // 1 mod x³ + x + 1.
            LargeInteger.CopyBitsShifted(modulus, shift, shifted);
            for (bit = shift; bit >= 1; bit--) {
                if (LargeInteger.TestBit(x, bit + degree - 1)) {
                    i = 0;
                    for (; i < shifted.DigitCount; i++) {
                        x.Digits[i] ^= shifted.Digits[i];
                    }
                }

                LargeInteger.ShiftRight(shifted, 1);
            }

            // The final alignment, shift zero, is handled after the loop because the loop shifts
            // after each test.
            if (LargeInteger.TestBit(x, degree - 1)) {
                i = 0;
                for (; i < shifted.DigitCount; i++) {
                    x.Digits[i] ^= shifted.Digits[i];
                }
            }

            x.DigitCount = modulus.DigitCount;
        }

        public static void MultiplyPolyModulo(LargeInteger x, LargeInteger y, LargeInteger modulus, int reductionId, ref LargeInteger shifted, ref LargeInteger result) {
            // Forms a carry-less product. For each bit position 0 to 31, every word j of y with
            // that bit set XORs x, shifted by that bit, into result at word offset j, so bit b of
            // word j adds x·2^(32j + b). shifted is caller scratch.
            ResetFrom(ref result, modulus);
            // Width 2·x.DigitCount + 1 leaves room for shifted, which can run one word past x
            // after up to 31 single-bit shifts.
            result.DigitCount = (x.DigitCount << 1) + 1;
            int i = 0;
            for (; i < result.DigitCount; i++) {
                result.Digits[i] = 0u;
            }

            LargeInteger.Assign(ref shifted, x);
            int j, k;
            uint mask = 1u;
            i = 0;
            for (; i < 32; i++) {
                for (j = 0; j < y.DigitCount; j++) {
                    if ((y.Digits[j] & mask) != 0u) {
                        for (k = 0; k < shifted.DigitCount; k++) {
                            result.Digits[k + j] ^= shifted.Digits[k];
                        }
                    }
                }

                LargeInteger.ShiftLeftBit(shifted);
                mask <<= 1;
            }

            // Folds the double-width product back to the field width with the reducer that
            // reductionId selects.
            ReduceByDegree(ref result, modulus, reductionId);
        }

        /// <summary>
        /// A 256-entry table indexed by one byte. SquareModulo places each entry in one 16-bit half
        /// of an output word.
        /// </summary>
        private static uint[] SquareSpreadTable = new uint[256] {
      0x00000000,
      0x00000001,
      0x00000004,
      0x00000005,
      0x00000010,
      0x00000011,
      0x00000014,
      0x00000015,
      0x00000040,
      0x00000041,
      0x00000044,
      0x00000045,
      0x00000050,
      0x00000051,
      0x00000054,
      0x00000055,
      0x00000100,
      0x00000101,
      0x00000104,
      0x00000105,
      0x00000110,
      0x00000111,
      0x00000114,
      0x00000115,
      0x00000140,
      0x00000141,
      0x00000144,
      0x00000145,
      0x00000150,
      0x00000151,
      0x00000154,
      0x00000155,
      0x00000400,
      0x00000401,
      0x00000404,
      0x00000405,
      0x00000410,
      0x00000411,
      0x00000414,
      0x00000415,
      0x00000440,
      0x00000441,
      0x00000444,
      0x00000445,
      0x00000450,
      0x00000451,
      0x00000454,
      0x00000455,
      0x00000500,
      0x00000501,
      0x00000504,
      0x00000505,
      0x00000510,
      0x00000511,
      0x00000514,
      0x00000515,
      0x00000540,
      0x00000541,
      0x00000544,
      0x00000545,
      0x00000550,
      0x00000551,
      0x00000554,
      0x00000555,
      0x00001000,
      0x00001001,
      0x00001004,
      0x00001005,
      0x00001010,
      0x00001011,
      0x00001014,
      0x00001015,
      0x00001040,
      0x00001041,
      0x00001044,
      0x00001045,
      0x00001050,
      0x00001051,
      0x00001054,
      0x00001055,
      0x00001100,
      0x00001101,
      0x00001104,
      0x00001105,
      0x00001110,
      0x00001111,
      0x00001114,
      0x00001115,
      0x00001140,
      0x00001141,
      0x00001144,
      0x00001145,
      0x00001150,
      0x00001151,
      0x00001154,
      0x00001155,
      0x00001400,
      0x00001401,
      0x00001404,
      0x00001405,
      0x00001410,
      0x00001411,
      0x00001414,
      0x00001415,
      0x00001440,
      0x00001441,
      0x00001444,
      0x00001445,
      0x00001450,
      0x00001451,
      0x00001454,
      0x00001455,
      0x00001500,
      0x00001501,
      0x00001504,
      0x00001505,
      0x00001510,
      0x00001511,
      0x00001514,
      0x00001515,
      0x00001540,
      0x00001541,
      0x00001544,
      0x00001545,
      0x00001550,
      0x00001551,
      0x00001554,
      0x00001555,
      0x00004000,
      0x00004001,
      0x00004004,
      0x00004005,
      0x00004010,
      0x00004011,
      0x00004014,
      0x00004015,
      0x00004040,
      0x00004041,
      0x00004044,
      0x00004045,
      0x00004050,
      0x00004051,
      0x00004054,
      0x00004055,
      0x00004100,
      0x00004101,
      0x00004104,
      0x00004105,
      0x00004110,
      0x00004111,
      0x00004114,
      0x00004115,
      0x00004140,
      0x00004141,
      0x00004144,
      0x00004145,
      0x00004150,
      0x00004151,
      0x00004154,
      0x00004155,
      0x00004400,
      0x00004401,
      0x00004404,
      0x00004405,
      0x00004410,
      0x00004411,
      0x00004414,
      0x00004415,
      0x00004440,
      0x00004441,
      0x00004444,
      0x00004445,
      0x00004450,
      0x00004451,
      0x00004454,
      0x00004455,
      0x00004500,
      0x00004501,
      0x00004504,
      0x00004505,
      0x00004510,
      0x00004511,
      0x00004514,
      0x00004515,
      0x00004540,
      0x00004541,
      0x00004544,
      0x00004545,
      0x00004550,
      0x00004551,
      0x00004554,
      0x00004555,
      0x00005000,
      0x00005001,
      0x00005004,
      0x00005005,
      0x00005010,
      0x00005011,
      0x00005014,
      0x00005015,
      0x00005040,
      0x00005041,
      0x00005044,
      0x00005045,
      0x00005050,
      0x00005051,
      0x00005054,
      0x00005055,
      0x00005100,
      0x00005101,
      0x00005104,
      0x00005105,
      0x00005110,
      0x00005111,
      0x00005114,
      0x00005115,
      0x00005140,
      0x00005141,
      0x00005144,
      0x00005145,
      0x00005150,
      0x00005151,
      0x00005154,
      0x00005155,
      0x00005400,
      0x00005401,
      0x00005404,
      0x00005405,
      0x00005410,
      0x00005411,
      0x00005414,
      0x00005415,
      0x00005440,
      0x00005441,
      0x00005444,
      0x00005445,
      0x00005450,
      0x00005451,
      0x00005454,
      0x00005455,
      0x00005500,
      0x00005501,
      0x00005504,
      0x00005505,
      0x00005510,
      0x00005511,
      0x00005514,
      0x00005515,
      0x00005540,
      0x00005541,
      0x00005544,
      0x00005545,
      0x00005550,
      0x00005551,
      0x00005554,
      0x00005555,
    };

    /// <summary>
    /// Squares x in the binary field and stores the reduced result
    /// </summary>
    public static void SquareModulo(LargeInteger x, LargeInteger modulus, int reductionId, ref LargeInteger result) {
            // Squaring in a binary field produces no cross terms. Each byte of input word i is
            // looked up in SquareSpreadTable, and the four 16-bit results fill output words 2i and
            // 2i + 1 before reduction.
            result.DigitCount = x.DigitCount << 1;
            for (int i = 0; i < x.DigitCount; i++) {
                result.Digits[i << 1] = SquareSpreadTable[((int)x.Digits[i]) & 0xFF] | (SquareSpreadTable[(((int)x.Digits[i]) >> 8) & 0xFF] << 16);
                result.Digits[(i << 1) + 1] = SquareSpreadTable[(((int)x.Digits[i]) >> 16) & 0xFF] | (SquareSpreadTable[(((int)x.Digits[i]) >> 24) & 0xFF] << 16);
            }

            ReduceByDegree(ref result, modulus, reductionId);
        }

        public static void HalfModulo(LargeInteger x, LargeInteger modulus, ref LargeInteger result) {
            int i;
            // Divides by the polynomial variable modulo the field polynomial, which must have bit
            // 0 set. An even value just shifts right; an odd one is first XORed with the modulus
            // to clear bit 0. XOR adds no carry, so no extra word is needed, and result.DigitCount
            // is left as it was.
            if ((x.Digits[0] & 1u) == 0u) {
                i = 0;
                for (; i < modulus.DigitCount - 1; i++) {
                    result.Digits[i] = (x.Digits[i] >> 1) | (x.Digits[i + 1] << 31);
                }

                result.Digits[modulus.DigitCount - 1] = x.Digits[modulus.DigitCount - 1] >> 1;
            } else {
                i = 0;
                for (; i < modulus.DigitCount - 1; i++) {
                    result.Digits[i] = ((x.Digits[i] ^ modulus.Digits[i]) >> 1) | ((x.Digits[i + 1] ^ modulus.Digits[i + 1]) << 31);
                }

                result.Digits[modulus.DigitCount - 1] = (x.Digits[modulus.DigitCount - 1] ^ modulus.Digits[modulus.DigitCount - 1]) >> 1;
            }
        }

        public static void InvertExtended(LargeInteger numerator, LargeInteger denominator, LargeInteger modulus, ref LargeInteger result) {
            // Binary-field counterpart of InvertBinaryGcd. It computes numerator / denominator
            // modulo the field polynomial, using XOR instead of subtraction and HalfModulo instead
            // of halving. The invariants first·denominator = numerator·u and second·denominator =
            // numerator·v hold throughout.
            LargeInteger u = new LargeInteger();
            LargeInteger v = new LargeInteger();
            LargeInteger first = new LargeInteger();
            LargeInteger second = new LargeInteger();
            LargeInteger.Assign(ref u, denominator);
            LargeInteger.Assign(ref v, modulus);
            LargeInteger.Assign(ref first, numerator);
            // first is set to the modulus width so that HalfModulo and XorModular read all of its
            // words.
            first.DigitCount = modulus.DigitCount;
            ResetFrom(ref second, modulus);
            while (!IsOneSized(u, modulus) && !IsOneSized(v, modulus)) {
                while ((u.Digits[0] & 1u) == 0u) {
                    HalfModulo(u, modulus, ref u);
                    HalfModulo(first, modulus, ref first);
                }

                while ((v.Digits[0] & 1u) == 0u) {
                    HalfModulo(v, modulus, ref v);
                    HalfModulo(second, modulus, ref second);
                }

                // The operand that compares greater as an integer, whose degree is at least the
                // other's, is replaced by the XOR of the two. The other one keeps its value.
                if (CompareToModulus(u, v, modulus) == 1) {
                    XorModular(u, v, modulus, ref u);
                    XorModular(first, second, modulus, ref first);
                } else {
                    XorModular(v, u, modulus, ref v);
                    XorModular(second, first, modulus, ref second);
                }
            }

            if (IsOneSized(u, modulus)) {
                LargeInteger.Assign(ref result, first);
                return;
            }

            LargeInteger.Assign(ref result, second);
        }

        public static void InvertByEuclidField(LargeInteger x, LargeInteger modulus, ref LargeInteger result) {
            // InvertExtended with numerator 1, giving the field inverse of x. ComputeTraceBit,
            // TrySolveGeneral and ModularSequenceSolve rule out a zero x before calling it.
            LargeInteger u = new LargeInteger();
            LargeInteger v = new LargeInteger();
            LargeInteger first = new LargeInteger();
            LargeInteger second = new LargeInteger();
            LargeInteger.Assign(ref u, x);
            LargeInteger.Assign(ref v, modulus);
            SetOneFrom(ref first, modulus);
            ResetFrom(ref second, modulus);
            while (!IsOneSized(u, modulus) && !IsOneSized(v, modulus)) {
                while ((u.Digits[0] & 1u) == 0u) {
                    HalfModulo(u, modulus, ref u);
                    HalfModulo(first, modulus, ref first);
                }

                while ((v.Digits[0] & 1u) == 0u) {
                    HalfModulo(v, modulus, ref v);
                    HalfModulo(second, modulus, ref second);
                }

                if (CompareToModulus(u, v, modulus) == 1) {
                    XorModular(u, v, modulus, ref u);
                    XorModular(first, second, modulus, ref first);
                } else {
                    XorModular(v, u, modulus, ref v);
                    XorModular(second, first, modulus, ref second);
                }
            }

            if (IsOneSized(u, modulus)) {
                LargeInteger.Assign(ref result, first);
                return;
            }

            LargeInteger.Assign(ref result, second);
        }

        public static void RaiseToPowerOfTwo(LargeInteger x, LargeInteger modulus, int reductionId, ref LargeInteger result) {
            // Computes x + x⁴ + x¹⁶ + ... up to x^(4^count), the half-trace. count =
            // (BitLength(modulus) - 1) >> 1, which is 81 for degree 163. Each round squares twice
            // and XORs x back in.
            LargeInteger square = new LargeInteger();
            int count = (LargeInteger.BitLength(modulus) - 1) >> 1;
            LargeInteger.Assign(ref result, x);
            for (int i = 0; i < count; i++) {
                SquareModulo(result, modulus, reductionId, ref square);
                SquareModulo(square, modulus, reductionId, ref result);
                XorModular(result, x, modulus, ref result);
            }
        }

        public static void ExponentiateBits(LargeInteger x, LargeInteger exponent, LargeInteger modulus, int reductionId, ref LargeInteger result) {
            // Left-to-right square-and-multiply. result starts at x for the exponent's top bit;
            // for each lower bit it is squared and, when the bit is set, multiplied by x. Exponent
            // 6 (binary 110) gives x → x³ → x⁶.
            LargeInteger square = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger.Assign(ref result, x);
            for (int bit = LargeInteger.BitLength(exponent) - 2; bit >= 0; bit--) {
                SquareModulo(result, modulus, reductionId, ref square);
                if (LargeInteger.TestBit(exponent, bit)) {
                    MultiplyPolyModulo(square, x, modulus, reductionId, ref scratch, ref result);
                } else {
                    LargeInteger.Assign(ref result, square);
                }
            }
        }

        /// <summary>
        /// Solves z^2 + z = beta in the binary field.
        /// </summary>
        /// <returns>returns true if a solution exists, false otherwise</returns>
        public static bool TrySolveHalfTrace(LargeInteger beta, LargeInteger modulus, int reductionId, ref LargeInteger result) {
            // m, the field degree, is the modulus's bit length minus one.
            int degree = LargeInteger.BitLength(modulus) - 1;
            LargeInteger root = new LargeInteger();
            LargeInteger seed = new LargeInteger();
            // For odd m the half-trace of beta is a solution whenever one exists. It is checked by
            // forming root² + root and comparing it with beta.
            if ((degree & 1) == 1) {
                RaiseToPowerOfTwo(beta, modulus, reductionId, ref root);
                SquareModulo(root, modulus, reductionId, ref seed);
                XorModular(seed, root, modulus, ref seed);
                if (CompareToModulus(beta, seed, modulus) == 0) {
                    LargeInteger.Assign(ref result, root);
                    return true;
                }
            } else {
                // For even m a random seed drives the sum below. After m - 1 rounds, power holds
                // the trace of beta, and a nonzero trace means no solution exists. A zero root² +
                // root (root 0 or 1) carries no information, so a new seed is drawn.
                LargeInteger check = new LargeInteger();
                LargeInteger square = new LargeInteger();
                LargeInteger product = new LargeInteger();
                LargeInteger power = new LargeInteger();
                do {
                    LargeInteger.FillRandom(seed, modulus.DigitCount);
                    ReduceByDegree(ref seed, modulus, reductionId);
                    ResetFrom(ref root, modulus);
                    LargeInteger.Assign(ref power, beta);
                    // Each round sets root = root² + seed·power² and power = power² + beta, so
                    // power accumulates beta + beta² + ... + beta^(2^(m-1)).
                    for (int i = 1; i <= degree - 1; i++) {
                        SquareModulo(power, modulus, reductionId, ref square);
                        MultiplyPolyModulo(seed, square, modulus, reductionId, ref check, ref product);
                        SquareModulo(root, modulus, reductionId, ref check);
                        XorModular(product, check, modulus, ref root);
                        XorModular(square, beta, modulus, ref power);
                    }

                    if (!IsZeroSized(power, modulus)) {
                        return false;
                    }

                    SquareModulo(root, modulus, reductionId, ref check);
                    XorModular(check, root, modulus, ref check);
                } while (IsZeroSized(check, modulus));

                LargeInteger.Assign(ref result, root);
                return true;
            }

            return false;
        }

        public static void MixedInverseStep(LargeInteger x1, LargeInteger y1, LargeInteger x2, LargeInteger y2, LargeInteger a, LargeInteger modulus, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Affine addition on y² + x·y = x³ + a·x² + b over a binary field. A DigitCount of
            // zero marks infinity, and the other point is returned.
            if (x2.DigitCount == 0) {
                LargeInteger.Assign(ref outX, x1);
                LargeInteger.Assign(ref outY, y1);
                return;
            }

            if (x1.DigitCount == 0) {
                LargeInteger.Assign(ref outX, x2);
                LargeInteger.Assign(ref outY, y2);
                return;
            }

            LargeInteger dx = new LargeInteger();
            LargeInteger dy = new LargeInteger();
            LargeInteger slope = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            // Equal x with equal y doubles through MixedInverseFinish. Equal x with different y
            // means the points are opposite, and the sum is infinity.
            if (CompareToModulus(x1, x2, modulus) == 0) {
                if (CompareToModulus(y1, y2, modulus) == 0) {
                    MixedInverseFinish(x1, y1, a, modulus, reductionId, ref outX, ref outY);
                    return;
                }

                outX.DigitCount = 0;
                return;
            }

            // slope = (y1 + y2)/(x1 + x2). Then x3 = slope² + slope + x1 + x2 + a and y3 =
            // slope·(x1 + x3) + x3 + y1, where every sum is an XOR.
            XorModular(x1, x2, modulus, ref dx);
            XorModular(y1, y2, modulus, ref dy);
            InvertExtended(dy, dx, modulus, ref slope);
            SquareModulo(slope, modulus, reductionId, ref outX);
            XorModular(outX, slope, modulus, ref outX);
            XorModular(outX, dx, modulus, ref outX);
            XorModular(outX, a, modulus, ref outX);
            XorModular(x1, outX, modulus, ref dx);
            MultiplyPolyModulo(slope, dx, modulus, reductionId, ref scratch, ref outY);
            XorModular(outY, outX, modulus, ref outY);
            XorModular(outY, y1, modulus, ref outY);
        }

        public static void MixedInverseFinish(LargeInteger x, LargeInteger y, LargeInteger a, LargeInteger modulus, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Affine doubling on the binary curve. x = 0 gives infinity; otherwise slope = x +
            // y/x, x' = slope² + slope + a and y' = x² + slope·x' + x'.
            if (x.DigitCount == 0 || IsZeroSized(x, modulus)) {
                outX.DigitCount = 0;
                return;
            }

            LargeInteger slope = new LargeInteger();
            LargeInteger square = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            InvertExtended(y, x, modulus, ref slope);
            XorModular(x, slope, modulus, ref slope);
            SquareModulo(slope, modulus, reductionId, ref square);
            XorModular(slope, square, modulus, ref outX);
            XorModular(outX, a, modulus, ref outX);
            SquareModulo(x, modulus, reductionId, ref outY);
            MultiplyPolyModulo(slope, outX, modulus, reductionId, ref scratch, ref square);
            XorModular(outY, square, modulus, ref outY);
            XorModular(outY, outX, modulus, ref outY);
        }

        public static void MixedPowerLadder(LargeInteger x, LargeInteger y, LargeInteger a, LargeInteger modulus, LargeInteger scalar, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Affine double-and-add on the binary curve, with the same bit schedule as
            // ModularExponentLadder: add the base point on a set bit, then double, and add bit 0
            // last without doubling.
            LargeInteger pointX = new LargeInteger();
            LargeInteger pointY = new LargeInteger();
            LargeInteger nextX = new LargeInteger();
            LargeInteger nextY = new LargeInteger();
            pointX.DigitCount = 0;
            for (int bit = LargeInteger.BitLength(scalar) - 1; bit >= 1; bit--) {
                if (LargeInteger.TestBit(scalar, bit)) {
                    MixedInverseStep(pointX, pointY, x, y, a, modulus, reductionId, ref nextX, ref nextY);
                } else {
                    LargeInteger.Assign(ref nextX, pointX);
                    LargeInteger.Assign(ref nextY, pointY);
                }

                MixedInverseFinish(nextX, nextY, a, modulus, reductionId, ref pointX, ref pointY);
            }

            if (LargeInteger.TestBit(scalar, 0)) {
                MixedInverseStep(pointX, pointY, x, y, a, modulus, reductionId, ref nextX, ref nextY);
                LargeInteger.Assign(ref pointX, nextX);
                LargeInteger.Assign(ref pointY, nextY);
            }

            LargeInteger.Assign(ref outX, pointX);
            LargeInteger.Assign(ref outY, pointY);
        }

        public static bool CheckSquareRoot(LargeInteger x, LargeInteger y, LargeInteger a, LargeInteger b, LargeInteger modulus, int reductionId) {
            // Tests whether (x, y) lies on y² + x·y = x³ + a·x² + b. rightSide is built as a·x² +
            // x³ + b and leftSide as y² + x·y.
            LargeInteger rightSide = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger product = new LargeInteger();
            LargeInteger leftSide = new LargeInteger();
            SquareModulo(x, modulus, reductionId, ref rightSide);
            MultiplyPolyModulo(rightSide, a, modulus, reductionId, ref scratch, ref product);
            MultiplyPolyModulo(rightSide, x, modulus, reductionId, ref scratch, ref leftSide);
            XorModular(product, leftSide, modulus, ref rightSide);
            XorModular(rightSide, b, modulus, ref rightSide);
            SquareModulo(y, modulus, reductionId, ref leftSide);
            MultiplyPolyModulo(y, x, modulus, reductionId, ref scratch, ref product);
            XorModular(product, leftSide, modulus, ref leftSide);
            return CompareToModulus(rightSide, leftSide, modulus) == 0;
        }

        public static int ComputeTraceBit(LargeInteger x, LargeInteger y, LargeInteger modulus, int reductionId) {
            // Returns bit 0 of y/x, or 0 when x is zero. TrySolveGeneral matches this same bit of
            // z = y/x against yBit.
            LargeInteger inverse = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            LargeInteger product = new LargeInteger();
            if (IsZeroSized(x, modulus)) {
                return 0;
            }

            InvertByEuclidField(x, modulus, ref inverse);
            MultiplyPolyModulo(y, inverse, modulus, reductionId, ref scratch, ref product);
            return (int)product.Digits[0] & 1;
        }

        public static bool TrySolveGeneral(int yBit, LargeInteger x, LargeInteger a, LargeInteger b, LargeInteger modulus, int reductionId, ref LargeInteger y) {
            // Finds y on y² + x·y = x³ + a·x² + b for a given x, choosing the solution whose y/x
            // has bit 0 equal to yBit.
            LargeInteger value = new LargeInteger();
            // x = 0 turns the equation into y² = b. Squaring is one-to-one in a binary field, so y
            // is b raised to the exponent that ShiftLeft forms in value from BitLength(modulus) -
            // 1.
            if (IsZeroSized(x, modulus)) {
                LargeInteger.ShiftLeft(value, LargeInteger.BitLength(modulus) - 1);
                ExponentiateBits(b, value, modulus, reductionId, ref y);
                return true;
            }

            LargeInteger root = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            // Substituting y = z·x and dividing by x² gives z² + z = x + a + b/x². value is built
            // as b·(1/x)² + a + x.
            InvertByEuclidField(x, modulus, ref value);
            SquareModulo(value, modulus, reductionId, ref root);
            MultiplyPolyModulo(root, b, modulus, reductionId, ref scratch, ref value);
            XorModular(value, a, modulus, ref value);
            XorModular(value, x, modulus, ref value);
            if (TrySolveHalfTrace(value, modulus, reductionId, ref root)) {
                // The two solutions are z and z + 1, which differ only in bit 0. The one matching
                // yBit is multiplied by x to give y.
                if ((int)(root.Digits[0] & 1u) == yBit) {
                    MultiplyPolyModulo(root, x, modulus, reductionId, ref scratch, ref y);
                } else {
                    SetOneFrom(ref value, modulus);
                    XorModular(root, value, modulus, ref root);
                    MultiplyPolyModulo(root, x, modulus, reductionId, ref scratch, ref y);
                }

                return true;
            }

            return false;
        }

        public static void ModularRecurrenceStep(LargeInteger x, LargeInteger y, LargeInteger z, LargeInteger a, LargeInteger b, LargeInteger modulus, int reductionId, ref LargeInteger outX, ref LargeInteger outY, ref LargeInteger outZ) {
            // Doubles a point in projective coordinates whose affine point is (X/Z, Y/Z²), the
            // form PowerPairReduce converts back. Z' = X²·Z², X' = X⁴ + b·Z⁴, and Y' = b·Z⁴·Z' +
            // X'·(a·Z' + Y² + b·Z⁴).
            if (x.DigitCount == 0) {
                outX.DigitCount = 0;
                return;
            }

            LargeInteger t1 = new LargeInteger();
            LargeInteger t2 = new LargeInteger();
            LargeInteger t3 = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            SquareModulo(z, modulus, reductionId, ref t2);
            SquareModulo(x, modulus, reductionId, ref t3);
            MultiplyPolyModulo(t2, t3, modulus, reductionId, ref scratch, ref outZ);
            SquareModulo(t3, modulus, reductionId, ref outX);
            SquareModulo(t2, modulus, reductionId, ref t1);
            MultiplyPolyModulo(b, t1, modulus, reductionId, ref scratch, ref t3);
            XorModular(outX, t3, modulus, ref outX);
            SquareModulo(y, modulus, reductionId, ref t2);
            // For a = 1 the product a·Z' is just Z', and for a = 0 the term is dropped, so the
            // multiply is skipped in both cases.
            if (IsOneSized(a, modulus)) {
                XorModular(t2, outZ, modulus, ref t2);
            } else if (!IsZeroSized(a, modulus)) {
                MultiplyPolyModulo(a, outZ, modulus, reductionId, ref scratch, ref t1);
                XorModular(t2, t1, modulus, ref t2);
            }

            XorModular(t2, t3, modulus, ref t2);
            MultiplyPolyModulo(outX, t2, modulus, reductionId, ref scratch, ref outY);
            MultiplyPolyModulo(t3, outZ, modulus, reductionId, ref scratch, ref t2);
            XorModular(outY, t2, modulus, ref outY);
        }

        public static void ModularRecurrenceOuter(LargeInteger x1, LargeInteger y1, LargeInteger z1, LargeInteger x2, LargeInteger y2, LargeInteger a, LargeInteger b, LargeInteger modulus, int reductionId, ref LargeInteger outX, ref LargeInteger outY, ref LargeInteger outZ) {
            // Adds a projective point (x1, y1, z1) and an affine point (x2, y2), in the same
            // coordinates as ModularRecurrenceStep. If either x has DigitCount zero that point is
            // infinity and the other is returned.
            if (x2.DigitCount == 0) {
                LargeInteger.Assign(ref outX, x1);
                LargeInteger.Assign(ref outY, y1);
                LargeInteger.Assign(ref outZ, z1);
                return;
            }

            if (x1.DigitCount == 0) {
                LargeInteger.Assign(ref outX, x2);
                LargeInteger.Assign(ref outY, y2);
                SetOneFrom(ref outZ, modulus);
                return;
            }

            LargeInteger t1 = new LargeInteger();
            LargeInteger t2 = new LargeInteger();
            LargeInteger t3 = new LargeInteger();
            LargeInteger t4 = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            // A = y1 + y2·z1² goes into outY, B = x1 + x2·z1 into outX, and C = z1·B into t1. t2
            // keeps z1² for the a term later.
            MultiplyPolyModulo(x2, z1, modulus, reductionId, ref scratch, ref t1);
            SquareModulo(z1, modulus, reductionId, ref t2);
            XorModular(t1, x1, modulus, ref outX);
            MultiplyPolyModulo(z1, outX, modulus, reductionId, ref scratch, ref t1);
            MultiplyPolyModulo(t2, y2, modulus, reductionId, ref scratch, ref t3);
            XorModular(y1, t3, modulus, ref outY);
            // B = 0 means the affine x values match. A = 0 then doubles (x2, y2, 1); otherwise the
            // points are opposite and the sum is infinity.
            if (IsZeroSized(outX, modulus)) {
                if (IsZeroSized(outY, modulus)) {
                    SetOneFrom(ref t1, modulus);
                    ModularRecurrenceStep(x2, y2, t1, a, b, modulus, reductionId, ref outX, ref outY, ref outZ);
                    return;
                }

                outX.DigitCount = 0;
                return;
            }

            // Z3 = C², E = A·C and D = B²·(C + a·z1²), giving X3 = A² + D + E. Then Y3 = (E +
            // Z3)·(X3 + x2·Z3) + (x2 + y2)·Z3².
            SquareModulo(t1, modulus, reductionId, ref outZ);
            MultiplyPolyModulo(t1, outY, modulus, reductionId, ref scratch, ref t3);
            if (IsOneSized(a, modulus)) {
                XorModular(t1, t2, modulus, ref t1);
            } else if (!IsZeroSized(a, modulus)) {
                MultiplyPolyModulo(t2, a, modulus, reductionId, ref scratch, ref t4);
                XorModular(t1, t4, modulus, ref t1);
            }

            SquareModulo(outX, modulus, reductionId, ref t2);
            MultiplyPolyModulo(t1, t2, modulus, reductionId, ref scratch, ref outX);
            SquareModulo(outY, modulus, reductionId, ref t2);
            XorModular(outX, t2, modulus, ref outX);
            XorModular(outX, t3, modulus, ref outX);
            MultiplyPolyModulo(x2, outZ, modulus, reductionId, ref scratch, ref t2);
            XorModular(t2, outX, modulus, ref t2);
            SquareModulo(outZ, modulus, reductionId, ref t1);
            XorModular(t3, outZ, modulus, ref t3);
            MultiplyPolyModulo(t2, t3, modulus, reductionId, ref scratch, ref outY);
            XorModular(x2, y2, modulus, ref t2);
            MultiplyPolyModulo(t1, t2, modulus, reductionId, ref scratch, ref t3);
            XorModular(outY, t3, modulus, ref outY);
        }

        public static void MixedDivideStep(LargeInteger x, LargeInteger y, LargeInteger a, LargeInteger modulus, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Carries out the same affine doubling as MixedInverseFinish, step for step.
            if (x.DigitCount == 0 || IsZeroSized(x, modulus)) {
                outX.DigitCount = 0;
                return;
            }

            LargeInteger slope = new LargeInteger();
            LargeInteger square = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            InvertExtended(y, x, modulus, ref slope);
            XorModular(x, slope, modulus, ref slope);
            SquareModulo(slope, modulus, reductionId, ref square);
            XorModular(slope, square, modulus, ref outX);
            XorModular(outX, a, modulus, ref outX);
            SquareModulo(x, modulus, reductionId, ref outY);
            MultiplyPolyModulo(slope, outX, modulus, reductionId, ref scratch, ref square);
            XorModular(outY, square, modulus, ref outY);
            XorModular(outY, outX, modulus, ref outY);
        }

        public static void PowerPairReduce(LargeInteger x, LargeInteger y, LargeInteger z, LargeInteger modulus, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Converts projective (X, Y, Z) to affine (X/Z, Y/Z²) with one field inversion. Z must
            // be nonzero, which ModularSequenceSolve checks first.
            LargeInteger inverse = new LargeInteger();
            LargeInteger inverseSquare = new LargeInteger();
            LargeInteger scratch = new LargeInteger();
            InvertByEuclidField(z, modulus, ref inverse);
            SquareModulo(inverse, modulus, reductionId, ref inverseSquare);
            MultiplyPolyModulo(x, inverse, modulus, reductionId, ref scratch, ref outX);
            MultiplyPolyModulo(y, inverseSquare, modulus, reductionId, ref scratch, ref outY);
        }

        public static void ModularSequenceSolve(LargeInteger x, LargeInteger y, LargeInteger a, LargeInteger b, LargeInteger modulus, LargeInteger scalar, int reductionId, ref LargeInteger outX, ref LargeInteger outY) {
            // Scalar multiplication on the binary curve with projective intermediates. It follows
            // the same add-then-double bit schedule as the other ladders and converts to affine
            // once at the end.
            LargeInteger pointX = new LargeInteger();
            LargeInteger pointY = new LargeInteger();
            LargeInteger pointZ = new LargeInteger();
            LargeInteger nextX = new LargeInteger();
            LargeInteger nextY = new LargeInteger();
            LargeInteger nextZ = new LargeInteger();
            pointX.DigitCount = 0;
            for (int bit = LargeInteger.BitLength(scalar) - 1; bit > 0; bit--) {
                if (LargeInteger.TestBit(scalar, bit)) {
                    ModularRecurrenceOuter(pointX, pointY, pointZ, x, y, a, b, modulus, reductionId, ref nextX, ref nextY, ref nextZ);
                } else {
                    LargeInteger.Assign(ref nextX, pointX);
                    LargeInteger.Assign(ref nextY, pointY);
                    LargeInteger.Assign(ref nextZ, pointZ);
                }

                ModularRecurrenceStep(nextX, nextY, nextZ, a, b, modulus, reductionId, ref pointX, ref pointY, ref pointZ);
            }

            if (LargeInteger.TestBit(scalar, 0)) {
                ModularRecurrenceOuter(pointX, pointY, pointZ, x, y, a, b, modulus, reductionId, ref nextX, ref nextY, ref nextZ);
                LargeInteger.Assign(ref pointX, nextX);
                LargeInteger.Assign(ref pointY, nextY);
                LargeInteger.Assign(ref pointZ, nextZ);
            }

            // Infinity, or a zero Z, is reported as outX.DigitCount = 0 with outY cleared to the
            // modulus width.
            if (pointX.DigitCount == 0 || IsZeroValue(pointZ, modulus)) {
                outX.DigitCount = 0;
                ResetFrom(ref outY, modulus);
            } else {
                PowerPairReduce(pointX, pointY, pointZ, modulus, reductionId, ref outX, ref outY);
            }
        }

        public static byte[] ToBigEndianBytes(LargeInteger x) {
            // Emits 4·DigitCount bytes, most significant word first and high byte first within
            // each word. A single word 0x01020304 gives 01 02 03 04, and leading zero words are
            // kept.
            byte[] bytes = new byte[x.DigitCount << 2];
            int offset = 0;
            for (int i = x.DigitCount - 1; i >= 0; i--) {
                bytes[offset] = (byte)((x.Digits[i] >> 24) & 0xFF);
                bytes[offset + 1] = (byte)((x.Digits[i] >> 16) & 0xFF);
                bytes[offset + 2] = (byte)((x.Digits[i] >> 8) & 0xFF);
                bytes[offset + 3] = (byte)(x.Digits[i] & 0xFF);
                offset += 4;
            }

            return bytes;
        }

        public static byte[] ToFixedLengthBytes(LargeInteger x, int size) {
            // Strips leading zero bytes, throws a CryptographicException if the rest needs more
            // than size bytes, and right-aligns it in a zero-filled array. Words {0x1234, 0} (low
            // word first) give six leading zeros, used = 2, and size 4 yields 00 00 12 34. A zero
            // value yields size zero bytes.
            byte[] bytes = ToBigEndianBytes(x);
            int length = bytes.Length;
            int start = 0;
            while (start < length && bytes[start] == 0) {
                start++;
            }

            byte[] result;
            if (start <= length) {
                int used = length - start;
                if (size < used) {
                    throw new System.Security.Cryptography.CryptographicException("Size too small");
                }

                result = new byte[size];
                System.Array.Copy((System.Array)bytes, start, (System.Array)result, size - used, used);
            } else {
                result = new byte[0];
            }

            return result;
        }

        public static void SetTrinomialPolynomial(LargeInteger x, int degree, int first, int second, int third) {
            // (degree + 32) >> 5 words are enough to hold bit degree; degree 163 gives 195 >> 5 =
            // 6. Bits degree and 0 are always set, and each middle exponent only when it is
            // positive, so passing 0 for unused terms gives a trinomial.
            x.DigitCount = (degree + 32) >> 5;
            for (int i = 0; i < x.DigitCount; i++) {
                x.Digits[i] = 0u;
            }

            LargeInteger.SetBit(x, degree, true);
            LargeInteger.SetBit(x, 0, true);
            if (first > 0) {
                LargeInteger.SetBit(x, first, true);
            }

            if (second > 0) {
                LargeInteger.SetBit(x, second, true);
            }

            if (third > 0) {
                LargeInteger.SetBit(x, third, true);
            }
        }

        public static void ExtractExponents(LargeInteger x, int[] degree, int[] first, int[] second, int[] third) {
            // Reverses SetTrinomialPolynomial. degree is the top bit, and first, second and third
            // are the lowest three set bits strictly between 0 and the top, in ascending order,
            // each returned in element 0 of its array. Bits 233, 74 and 0 give 233, 74, 0, 0; bits
            // 163, 7, 6, 3 and 0 give 163, 3, 6, 7.
            int firstBit = 0;
            int secondBit = 0;
            int thirdBit = 0;
            int top = LargeInteger.BitLength(x) - 1;
            int bit;
            int next = 0;
            bit = 1;
            for (; bit < top; bit++) {
                if (LargeInteger.TestBit(x, bit)) {
                    firstBit = bit;
                    next = bit + 1;
                    break;
                }
            }

            bit = next;
            for (; bit < top; bit++) {
                if (LargeInteger.TestBit(x, bit)) {
                    secondBit = bit;
                    next = bit + 1;
                    break;
                }
            }

            bit = next;
            for (; bit < top; bit++) {
                if (LargeInteger.TestBit(x, bit)) {
                    thirdBit = bit;
                    break;
                }
            }

            degree[0] = top;
            first[0] = firstBit;
            second[0] = secondBit;
            third[0] = thirdBit;
        }
    }
}
