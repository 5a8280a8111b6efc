namespace FileTransfer
{
    internal partial class ArticleCodec : CodecBase
    {
        /// <summary>
        /// Fills four static tables in place: two encode alphabets and two reverse tables. The
        /// arrays must already be allocated at least as long as the writes below: 64 for Base64Alphabet and
        /// _Def, 123 for _KNC and 256 for _rpb. Otherwise the running index throws
        /// IndexOutOfRangeException partway through, leaving the tables half filled. Each table is
        /// written in strict index order through i, so inserting or dropping one line shifts every
        /// later entry by one slot.
        /// </summary>
        internal static void InitializeTables()
        {
            // One counter is reused for every table and is reset to 0 before each new table
            // starts.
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
            Base64Alphabet[i++] = '+';
            Base64Alphabet[i++] = '/';
            // _KNC is the Base64 reverse table, indexed by character code. A valid character maps
            // to its 6-bit value, -1 marks an invalid character, and 99 marks '=' padding. Only
            // codes 0..122 (through 'z') are written, so a lookup for a higher code must be
            // range-checked before indexing.
            i = 0;
            // Codes 0..42 are control characters, space and punctuation, none of which is valid
            // Base64.
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            // Code 43 is '+', which decodes to 62. It must agree with Base64Alphabet[62].
            _KNC[i++] = 62;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            // Code 47 is '/', which decodes to 63. It must agree with Base64Alphabet[63].
            _KNC[i++] = 63;
            // Codes 48..57 are '0'..'9', which decode to 52..61.
            _KNC[i++] = 52;
            _KNC[i++] = 53;
            _KNC[i++] = 54;
            _KNC[i++] = 55;
            _KNC[i++] = 56;
            _KNC[i++] = 57;
            _KNC[i++] = 58;
            _KNC[i++] = 59;
            _KNC[i++] = 60;
            _KNC[i++] = 61;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            // Code 61 is '='. The value 99 lies outside 0..63, so padding is told apart from data
            // and from invalid input (-1).
            _KNC[i++] = 99;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            // Codes 65..90 are 'A'..'Z', which decode to 0..25. For example, 'C' (67) gives 2.
            _KNC[i++] = 0;
            _KNC[i++] = 1;
            _KNC[i++] = 2;
            _KNC[i++] = 3;
            _KNC[i++] = 4;
            _KNC[i++] = 5;
            _KNC[i++] = 6;
            _KNC[i++] = 7;
            _KNC[i++] = 8;
            _KNC[i++] = 9;
            _KNC[i++] = 10;
            _KNC[i++] = 11;
            _KNC[i++] = 12;
            _KNC[i++] = 13;
            _KNC[i++] = 14;
            _KNC[i++] = 15;
            _KNC[i++] = 16;
            _KNC[i++] = 17;
            _KNC[i++] = 18;
            _KNC[i++] = 19;
            _KNC[i++] = 20;
            _KNC[i++] = 21;
            _KNC[i++] = 22;
            _KNC[i++] = 23;
            _KNC[i++] = 24;
            _KNC[i++] = 25;
            // Codes 91..96 fall between 'Z' and 'a' and are invalid.
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            _KNC[i++] = -1;
            // Codes 97..122 are 'a'..'z', which decode to 26..51. This is the last written entry,
            // so lowercase 'z' is index 122.
            _KNC[i++] = 26;
            _KNC[i++] = 27;
            _KNC[i++] = 28;
            _KNC[i++] = 29;
            _KNC[i++] = 30;
            _KNC[i++] = 31;
            _KNC[i++] = 32;
            _KNC[i++] = 33;
            _KNC[i++] = 34;
            _KNC[i++] = 35;
            _KNC[i++] = 36;
            _KNC[i++] = 37;
            _KNC[i++] = 38;
            _KNC[i++] = 39;
            _KNC[i++] = 40;
            _KNC[i++] = 41;
            _KNC[i++] = 42;
            _KNC[i++] = 43;
            _KNC[i++] = 44;
            _KNC[i++] = 45;
            _KNC[i++] = 46;
            _KNC[i++] = 47;
            _KNC[i++] = 48;
            _KNC[i++] = 49;
            _KNC[i++] = 50;
            _KNC[i++] = 51;
            // _Def holds two 32-character alphabets back to back. Slots 0..31 are Base32
            // ('A'..'Z', then '2'..'7'), and slots 32..63 are Base32-hex ('0'..'9', then
            // 'A'..'V'). A 5-bit value v encodes as _Def[v] in Base32 or _Def[32 + v] in
            // Base32-hex. For example, v = 27 gives '3' and 'R'.
            i = 0;
            _Def[i++] = 'A';
            _Def[i++] = 'B';
            _Def[i++] = 'C';
            _Def[i++] = 'D';
            _Def[i++] = 'E';
            _Def[i++] = 'F';
            _Def[i++] = 'G';
            _Def[i++] = 'H';
            _Def[i++] = 'I';
            _Def[i++] = 'J';
            _Def[i++] = 'K';
            _Def[i++] = 'L';
            _Def[i++] = 'M';
            _Def[i++] = 'N';
            _Def[i++] = 'O';
            _Def[i++] = 'P';
            _Def[i++] = 'Q';
            _Def[i++] = 'R';
            _Def[i++] = 'S';
            _Def[i++] = 'T';
            _Def[i++] = 'U';
            _Def[i++] = 'V';
            _Def[i++] = 'W';
            _Def[i++] = 'X';
            _Def[i++] = 'Y';
            _Def[i++] = 'Z';
            // Base32 uses only the digits '2'..'7', for values 26..31. '0', '1', '8' and '9' are
            // left out of this alphabet.
            _Def[i++] = '2';
            _Def[i++] = '3';
            _Def[i++] = '4';
            _Def[i++] = '5';
            _Def[i++] = '6';
            _Def[i++] = '7';
            // Start of the Base32-hex alphabet at offset 32: '0' is value 0.
            _Def[i++] = '0';
            _Def[i++] = '1';
            _Def[i++] = '2';
            _Def[i++] = '3';
            _Def[i++] = '4';
            _Def[i++] = '5';
            _Def[i++] = '6';
            _Def[i++] = '7';
            _Def[i++] = '8';
            _Def[i++] = '9';
            // In Base32-hex, 'A' is value 10 and the letters run only up to 'V' (31).
            _Def[i++] = 'A';
            _Def[i++] = 'B';
            _Def[i++] = 'C';
            _Def[i++] = 'D';
            _Def[i++] = 'E';
            _Def[i++] = 'F';
            _Def[i++] = 'G';
            _Def[i++] = 'H';
            _Def[i++] = 'I';
            _Def[i++] = 'J';
            _Def[i++] = 'K';
            _Def[i++] = 'L';
            _Def[i++] = 'M';
            _Def[i++] = 'N';
            _Def[i++] = 'O';
            _Def[i++] = 'P';
            _Def[i++] = 'Q';
            _Def[i++] = 'R';
            _Def[i++] = 'S';
            _Def[i++] = 'T';
            _Def[i++] = 'U';
            _Def[i++] = 'V';
            // _rpb holds two 128-entry reverse tables. Indices 0..127 decode Base32 and indices
            // 128..255 decode Base32-hex, so a hex lookup uses 128 + character code. In both
            // halves, -1 means invalid and 99 means '=' padding.
            i = 0;
            // Base32 half: codes 0..49 are invalid, including '0' and '1'.
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            // Codes 50..55 are '2'..'7', which decode to 26..31. They must match _Def[26..31].
            _rpb[i++] = 26;
            _rpb[i++] = 27;
            _rpb[i++] = 28;
            _rpb[i++] = 29;
            _rpb[i++] = 30;
            _rpb[i++] = 31;
            // Codes 56..60 ('8', '9', ':', ';', '<') are invalid in Base32.
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            // Code 61, '=', is padding.
            _rpb[i++] = 99;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            // Codes 65..90 are 'A'..'Z', which decode to 0..25. Lowercase letters are not mapped
            // and fall in the -1 run that follows.
            _rpb[i++] = 0;
            _rpb[i++] = 1;
            _rpb[i++] = 2;
            _rpb[i++] = 3;
            _rpb[i++] = 4;
            _rpb[i++] = 5;
            _rpb[i++] = 6;
            _rpb[i++] = 7;
            _rpb[i++] = 8;
            _rpb[i++] = 9;
            _rpb[i++] = 10;
            _rpb[i++] = 11;
            _rpb[i++] = 12;
            _rpb[i++] = 13;
            _rpb[i++] = 14;
            _rpb[i++] = 15;
            _rpb[i++] = 16;
            _rpb[i++] = 17;
            _rpb[i++] = 18;
            _rpb[i++] = 19;
            _rpb[i++] = 20;
            _rpb[i++] = 21;
            _rpb[i++] = 22;
            _rpb[i++] = 23;
            _rpb[i++] = 24;
            _rpb[i++] = 25;
            // Codes 91..127 close the Base32 half. The run then continues through index 175, which
            // covers Base32-hex codes 0..47.
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            // Index 176 = 128 + 48, so '0'..'9' decode to 0..9 in the Base32-hex half.
            _rpb[i++] = 0;
            _rpb[i++] = 1;
            _rpb[i++] = 2;
            _rpb[i++] = 3;
            _rpb[i++] = 4;
            _rpb[i++] = 5;
            _rpb[i++] = 6;
            _rpb[i++] = 7;
            _rpb[i++] = 8;
            _rpb[i++] = 9;
            // Indices 186..188 are ':', ';' and '<' shifted by 128, and are invalid.
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            // Index 189 = 128 + 61 is '=' padding for Base32-hex.
            _rpb[i++] = 99;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            // Indices 193..214 are 'A'..'V' (codes 65..86) shifted by 128, which decode to 10..31.
            // For example, 'R' (82) sits at 210 and gives 27.
            _rpb[i++] = 10;
            _rpb[i++] = 11;
            _rpb[i++] = 12;
            _rpb[i++] = 13;
            _rpb[i++] = 14;
            _rpb[i++] = 15;
            _rpb[i++] = 16;
            _rpb[i++] = 17;
            _rpb[i++] = 18;
            _rpb[i++] = 19;
            _rpb[i++] = 20;
            _rpb[i++] = 21;
            _rpb[i++] = 22;
            _rpb[i++] = 23;
            _rpb[i++] = 24;
            _rpb[i++] = 25;
            _rpb[i++] = 26;
            _rpb[i++] = 27;
            _rpb[i++] = 28;
            _rpb[i++] = 29;
            _rpb[i++] = 30;
            _rpb[i++] = 31;
            // Indices 215..255 cover 'W'..'Z', the lowercase letters and the remaining codes
            // through 127. All are invalid, and this run fills the table to exactly 256 entries.
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
            _rpb[i++] = -1;
        }
    }
}
