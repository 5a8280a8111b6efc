/*
 * Builds the lookup tables for Base64, Base32 and Base32-hex text encoding by writing constants
 * into static arrays. The arrays are shared static state: encoding maps a 6-bit or 5-bit value to
 * a character through an alphabet, and decoding maps a character code back to a value through a
 * reverse table. Until InitializeTables runs, every slot still holds its default zero, so lookups
 * return zero instead of real characters or values. Each call writes the same constants again, so
 * a second call leaves the tables unchanged.
 */
namespace FileTransfer
{
    internal partial class ArticleCodec : CodecBase
    {
        /// <summary>
        /// Fills four static tables in place: two encode alphabets and two reverse tables. The
        /// arrays must already be allocated at least as long as the writes below: 64 for Base64Alphabet and
        /// Base32Alphabet, 123 for Base64DecodeTable and 256 for Base32DecodeTable. Otherwise the running index throws
        /// IndexOutOfRangeException partway through, leaving the tables half filled. Each table is
        /// written in strict index order through i, so inserting or dropping one line shifts every
        /// later entry by one slot.
        /// </summary>
        internal static void InitializeTables()
        {
            // One cursor serves all four tables and is reset to 0 before each one. After each
            // block it equals the count just written: 64, then 123, then 64, then 256.
            int i = 0;
            // Base64Alphabet is the 64-character Base64 alphabet: 'A'..'Z' are 0..25, 'a'..'z' are 26..51,
            // '0'..'9' are 52..61, then '+' is 62 and '/' is 63. For example, the 6-bit value 27
            // encodes as 'b'.
            Base64Alphabet[i++] = 'A';
            Base64Alphabet[i++] = 'B';
            Base64Alphabet[i++] = 'C';
            Base64Alphabet[i++] = 'D';
            Base64Alphabet[i++] = 'E';
            Base64Alphabet[i++] = 'F';
            Base64Alphabet[i++] = 'G';
            Base64Alphabet[i++] = 'H';
            Base64Alphabet[i++] = 'I';
            Base64Alphabet[i++] = 'J';
            Base64Alphabet[i++] = 'K';
            Base64Alphabet[i++] = 'L';
            Base64Alphabet[i++] = 'M';
            Base64Alphabet[i++] = 'N';
            Base64Alphabet[i++] = 'O';
            Base64Alphabet[i++] = 'P';
            Base64Alphabet[i++] = 'Q';
            Base64Alphabet[i++] = 'R';
            Base64Alphabet[i++] = 'S';
            Base64Alphabet[i++] = 'T';
            Base64Alphabet[i++] = 'U';
            Base64Alphabet[i++] = 'V';
            Base64Alphabet[i++] = 'W';
            Base64Alphabet[i++] = 'X';
            Base64Alphabet[i++] = 'Y';
            Base64Alphabet[i++] = 'Z';
            // Lowercase letters begin at slot 26, so the alphabet is case-sensitive: 'B' is 1 and
            // 'b' is 27. The reverse table below keeps the two cases apart in the same way.
            Base64Alphabet[i++] = 'a';
            Base64Alphabet[i++] = 'b';
            Base64Alphabet[i++] = 'c';
            Base64Alphabet[i++] = 'd';
            Base64Alphabet[i++] = 'e';
            Base64Alphabet[i++] = 'f';
            Base64Alphabet[i++] = 'g';
            Base64Alphabet[i++] = 'h';
            Base64Alphabet[i++] = 'i';
            Base64Alphabet[i++] = 'j';
            Base64Alphabet[i++] = 'k';
            Base64Alphabet[i++] = 'l';
            Base64Alphabet[i++] = 'm';
            Base64Alphabet[i++] = 'n';
            Base64Alphabet[i++] = 'o';
            Base64Alphabet[i++] = 'p';
            Base64Alphabet[i++] = 'q';
            Base64Alphabet[i++] = 'r';
            Base64Alphabet[i++] = 's';
            Base64Alphabet[i++] = 't';
            Base64Alphabet[i++] = 'u';
            Base64Alphabet[i++] = 'v';
            Base64Alphabet[i++] = 'w';
            Base64Alphabet[i++] = 'x';
            Base64Alphabet[i++] = 'y';
            Base64Alphabet[i++] = 'z';
            // The digits take slots 52..61, so a digit d encodes the value 52 + d. For example,
            // the value 59 gives '7'.
            Base64Alphabet[i++] = '0';
            Base64Alphabet[i++] = '1';
            Base64Alphabet[i++] = '2';
            Base64Alphabet[i++] = '3';
            Base64Alphabet[i++] = '4';
            Base64Alphabet[i++] = '5';
            Base64Alphabet[i++] = '6';
            Base64Alphabet[i++] = '7';
            Base64Alphabet[i++] = '8';
            Base64Alphabet[i++] = '9';
            // Slot 63 is the last one, so any 6-bit value from 0 to 63 indexes this alphabet
            // without a bounds check.
            Base64Alphabet[i++] = '+';
            Base64Alphabet[i++] = '/';
            // Base64DecodeTable is the Base64 reverse table, indexed by character code. A valid character maps
            // to its 6-bit value, -1 marks an invalid character, and 99 marks '=' padding. Only
            // codes 0..122 (through 'z') are written, so a lookup for a higher code must be
            // range-checked before indexing.
            i = 0;
            // Codes 0..42 cover control characters, space and the punctuation before '+', and all
            // of them get -1. Tab (9), line feed (10), carriage return (13) and space (32) are
            // marked invalid like any other stray byte, so the table itself does not set
            // whitespace apart.
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            // Code 43 is '+', which decodes to 62. It must agree with Base64Alphabet[62].
            Base64DecodeTable[i++] = 62;
            // Codes 44..46 (',', '-' and '.') are not in this alphabet and get -1.
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            // Code 47 is '/', which decodes to 63. It must agree with Base64Alphabet[63].
            Base64DecodeTable[i++] = 63;
            // Codes 48..57 ('0'..'9') decode to code + 4, giving 52..61. For example, '7' (55)
            // decodes to 59, and Base64Alphabet[59] is '7', so the two tables round-trip.
            Base64DecodeTable[i++] = 52;
            Base64DecodeTable[i++] = 53;
            Base64DecodeTable[i++] = 54;
            Base64DecodeTable[i++] = 55;
            Base64DecodeTable[i++] = 56;
            Base64DecodeTable[i++] = 57;
            Base64DecodeTable[i++] = 58;
            Base64DecodeTable[i++] = 59;
            Base64DecodeTable[i++] = 60;
            Base64DecodeTable[i++] = 61;
            // Codes 58..60 (':', ';' and '<') are invalid.
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            // Code 61 is '='. Its marker 99 lies outside both 0..63 and -1, so padding can be told
            // apart from data and from invalid input by value alone.
            Base64DecodeTable[i++] = 99;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            // Codes 65..90 ('A'..'Z') decode to code - 65. For example, 'T' (84) decodes to 19.
            Base64DecodeTable[i++] = 0;
            Base64DecodeTable[i++] = 1;
            Base64DecodeTable[i++] = 2;
            Base64DecodeTable[i++] = 3;
            Base64DecodeTable[i++] = 4;
            Base64DecodeTable[i++] = 5;
            Base64DecodeTable[i++] = 6;
            Base64DecodeTable[i++] = 7;
            Base64DecodeTable[i++] = 8;
            Base64DecodeTable[i++] = 9;
            Base64DecodeTable[i++] = 10;
            Base64DecodeTable[i++] = 11;
            Base64DecodeTable[i++] = 12;
            Base64DecodeTable[i++] = 13;
            Base64DecodeTable[i++] = 14;
            Base64DecodeTable[i++] = 15;
            Base64DecodeTable[i++] = 16;
            Base64DecodeTable[i++] = 17;
            Base64DecodeTable[i++] = 18;
            Base64DecodeTable[i++] = 19;
            Base64DecodeTable[i++] = 20;
            Base64DecodeTable[i++] = 21;
            Base64DecodeTable[i++] = 22;
            Base64DecodeTable[i++] = 23;
            Base64DecodeTable[i++] = 24;
            Base64DecodeTable[i++] = 25;
            // Codes 91..96 ('[', '\', ']', '^', '_' and '`') separate the two letter runs and are
            // invalid.
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            Base64DecodeTable[i++] = -1;
            // Codes 97..122 ('a'..'z') decode to code - 71. For example, 'u' (117) decodes to 46,
            // which closes the "TWFu" round trip begun above.
            Base64DecodeTable[i++] = 26;
            Base64DecodeTable[i++] = 27;
            Base64DecodeTable[i++] = 28;
            Base64DecodeTable[i++] = 29;
            Base64DecodeTable[i++] = 30;
            Base64DecodeTable[i++] = 31;
            Base64DecodeTable[i++] = 32;
            Base64DecodeTable[i++] = 33;
            Base64DecodeTable[i++] = 34;
            Base64DecodeTable[i++] = 35;
            Base64DecodeTable[i++] = 36;
            Base64DecodeTable[i++] = 37;
            Base64DecodeTable[i++] = 38;
            Base64DecodeTable[i++] = 39;
            Base64DecodeTable[i++] = 40;
            Base64DecodeTable[i++] = 41;
            Base64DecodeTable[i++] = 42;
            Base64DecodeTable[i++] = 43;
            Base64DecodeTable[i++] = 44;
            Base64DecodeTable[i++] = 45;
            Base64DecodeTable[i++] = 46;
            Base64DecodeTable[i++] = 47;
            Base64DecodeTable[i++] = 48;
            Base64DecodeTable[i++] = 49;
            Base64DecodeTable[i++] = 50;
            // This is the last write, at index 122 ('z'), and it leaves the cursor at 123.
            Base64DecodeTable[i++] = 51;
            // Base32Alphabet holds two 32-character alphabets back to back. Slots 0..31 are Base32
            // ('A'..'Z', then '2'..'7'), and slots 32..63 are Base32-hex ('0'..'9', then
            // 'A'..'V'). A 5-bit value v encodes as Base32Alphabet[v] in Base32 or Base32Alphabet[32 + v] in
            // Base32-hex. For example, v = 27 gives '3' and 'R'.
            i = 0;
            // The standard Base32 half maps the values 0..25 to 'A'..'Z'. As a worked case, the
            // byte 0x66 splits into the 5-bit groups 12 and 24 (the second group padded with zero
            // bits), which encode as 'M' and 'Y'.
            Base32Alphabet[i++] = 'A';
            Base32Alphabet[i++] = 'B';
            Base32Alphabet[i++] = 'C';
            Base32Alphabet[i++] = 'D';
            Base32Alphabet[i++] = 'E';
            Base32Alphabet[i++] = 'F';
            Base32Alphabet[i++] = 'G';
            Base32Alphabet[i++] = 'H';
            Base32Alphabet[i++] = 'I';
            Base32Alphabet[i++] = 'J';
            Base32Alphabet[i++] = 'K';
            Base32Alphabet[i++] = 'L';
            Base32Alphabet[i++] = 'M';
            Base32Alphabet[i++] = 'N';
            Base32Alphabet[i++] = 'O';
            Base32Alphabet[i++] = 'P';
            Base32Alphabet[i++] = 'Q';
            Base32Alphabet[i++] = 'R';
            Base32Alphabet[i++] = 'S';
            Base32Alphabet[i++] = 'T';
            Base32Alphabet[i++] = 'U';
            Base32Alphabet[i++] = 'V';
            Base32Alphabet[i++] = 'W';
            Base32Alphabet[i++] = 'X';
            Base32Alphabet[i++] = 'Y';
            Base32Alphabet[i++] = 'Z';
            // Slots 26..31 hold '2'..'7'. The digits '0' and '1' never appear in this half.
            Base32Alphabet[i++] = '2';
            Base32Alphabet[i++] = '3';
            Base32Alphabet[i++] = '4';
            Base32Alphabet[i++] = '5';
            Base32Alphabet[i++] = '6';
            Base32Alphabet[i++] = '7';
            // The Base32-hex half starts here at slot 32. A digit d sits at slot 32 + d and stands
            // for the value d.
            Base32Alphabet[i++] = '0';
            Base32Alphabet[i++] = '1';
            Base32Alphabet[i++] = '2';
            Base32Alphabet[i++] = '3';
            Base32Alphabet[i++] = '4';
            Base32Alphabet[i++] = '5';
            Base32Alphabet[i++] = '6';
            Base32Alphabet[i++] = '7';
            Base32Alphabet[i++] = '8';
            Base32Alphabet[i++] = '9';
            // Slot 42 holds 'A' for the value 10, and the run ends with 'V' at slot 63 for 31, so
            // 'W'..'Z' never appear in hex output. The same byte 0x66 (groups 12 and 24) gives 'C'
            // at slot 44 and 'O' at slot 56 in this half.
            Base32Alphabet[i++] = 'A';
            Base32Alphabet[i++] = 'B';
            Base32Alphabet[i++] = 'C';
            Base32Alphabet[i++] = 'D';
            Base32Alphabet[i++] = 'E';
            Base32Alphabet[i++] = 'F';
            Base32Alphabet[i++] = 'G';
            Base32Alphabet[i++] = 'H';
            Base32Alphabet[i++] = 'I';
            Base32Alphabet[i++] = 'J';
            Base32Alphabet[i++] = 'K';
            Base32Alphabet[i++] = 'L';
            Base32Alphabet[i++] = 'M';
            Base32Alphabet[i++] = 'N';
            Base32Alphabet[i++] = 'O';
            Base32Alphabet[i++] = 'P';
            Base32Alphabet[i++] = 'Q';
            Base32Alphabet[i++] = 'R';
            Base32Alphabet[i++] = 'S';
            Base32Alphabet[i++] = 'T';
            Base32Alphabet[i++] = 'U';
            Base32Alphabet[i++] = 'V';
            // Base32DecodeTable holds two 128-entry reverse tables. Indices 0..127 decode Base32 and indices
            // 128..255 decode Base32-hex, so a hex lookup uses 128 + character code. In both
            // halves, -1 means invalid and 99 means '=' padding.
            i = 0;
            // Indices 0..49 hold -1. This range includes '0' (48) and '1' (49), because the
            // standard half accepts only the digits '2'..'7'.
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            // Codes 50..55 are '2'..'7', which decode to 26..31. They must match Base32Alphabet[26..31].
            Base32DecodeTable[i++] = 26;
            Base32DecodeTable[i++] = 27;
            Base32DecodeTable[i++] = 28;
            Base32DecodeTable[i++] = 29;
            Base32DecodeTable[i++] = 30;
            Base32DecodeTable[i++] = 31;
            // Indices 56..60 ('8', '9', ':', ';' and '<') are invalid in the standard half.
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            // Index 61 is '='. The same marker 99 appears again at 128 + 61 = 189 in the hex half.
            Base32DecodeTable[i++] = 99;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            // Indices 65..90 ('A'..'Z') decode to code - 65 and match Base32Alphabet[0..25]. For
            // example, 'Y' (89) decodes to 24.
            Base32DecodeTable[i++] = 0;
            Base32DecodeTable[i++] = 1;
            Base32DecodeTable[i++] = 2;
            Base32DecodeTable[i++] = 3;
            Base32DecodeTable[i++] = 4;
            Base32DecodeTable[i++] = 5;
            Base32DecodeTable[i++] = 6;
            Base32DecodeTable[i++] = 7;
            Base32DecodeTable[i++] = 8;
            Base32DecodeTable[i++] = 9;
            Base32DecodeTable[i++] = 10;
            Base32DecodeTable[i++] = 11;
            Base32DecodeTable[i++] = 12;
            Base32DecodeTable[i++] = 13;
            Base32DecodeTable[i++] = 14;
            Base32DecodeTable[i++] = 15;
            Base32DecodeTable[i++] = 16;
            Base32DecodeTable[i++] = 17;
            Base32DecodeTable[i++] = 18;
            Base32DecodeTable[i++] = 19;
            Base32DecodeTable[i++] = 20;
            Base32DecodeTable[i++] = 21;
            Base32DecodeTable[i++] = 22;
            Base32DecodeTable[i++] = 23;
            Base32DecodeTable[i++] = 24;
            Base32DecodeTable[i++] = 25;
            // This run of 85 entries covers indices 91..175. Indices 91..127 finish the standard
            // half, so lowercase Base32 letters (97..122) decode as -1. Indices 128..175 open the
            // hex half for codes 0..47, which are all invalid there.
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            // Index 176 is 128 + '0'. Indices 176..185 decode '0'..'9' to 0..9, and each matches
            // Base32Alphabet[32 + d].
            Base32DecodeTable[i++] = 0;
            Base32DecodeTable[i++] = 1;
            Base32DecodeTable[i++] = 2;
            Base32DecodeTable[i++] = 3;
            Base32DecodeTable[i++] = 4;
            Base32DecodeTable[i++] = 5;
            Base32DecodeTable[i++] = 6;
            Base32DecodeTable[i++] = 7;
            Base32DecodeTable[i++] = 8;
            Base32DecodeTable[i++] = 9;
            // Indices 186..188 are 128 plus ':', ';' and '<', and all three are invalid.
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            // Index 189 is 128 + 61, the hex-half entry for '=' padding.
            Base32DecodeTable[i++] = 99;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            // Indices 193..214 (128 + 'A' through 128 + 'V') decode to 10..31. For example, 'R'
            // (82) reads index 210, which decodes to 27, and Base32Alphabet[32 + 27] is 'R'.
            Base32DecodeTable[i++] = 10;
            Base32DecodeTable[i++] = 11;
            Base32DecodeTable[i++] = 12;
            Base32DecodeTable[i++] = 13;
            Base32DecodeTable[i++] = 14;
            Base32DecodeTable[i++] = 15;
            Base32DecodeTable[i++] = 16;
            Base32DecodeTable[i++] = 17;
            Base32DecodeTable[i++] = 18;
            Base32DecodeTable[i++] = 19;
            Base32DecodeTable[i++] = 20;
            Base32DecodeTable[i++] = 21;
            Base32DecodeTable[i++] = 22;
            Base32DecodeTable[i++] = 23;
            Base32DecodeTable[i++] = 24;
            Base32DecodeTable[i++] = 25;
            Base32DecodeTable[i++] = 26;
            Base32DecodeTable[i++] = 27;
            Base32DecodeTable[i++] = 28;
            Base32DecodeTable[i++] = 29;
            Base32DecodeTable[i++] = 30;
            Base32DecodeTable[i++] = 31;
            // Indices 215..255 cover 'W'..'Z', the rest of the ASCII range and lowercase letters
            // in the hex half, and all are invalid. The last write fills index 255 and leaves the
            // cursor at 256.
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
            Base32DecodeTable[i++] = -1;
        }
    }
}
