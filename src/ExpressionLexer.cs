/*
 * Turns a calculator expression string into tokens for the generated parser, one token for each
 * call to advance; the parser then reads the result through token() and value(). A single cursor p
 * walks the input. advance skips whitespace and '#' comments, recording their ranges, and marks
 * the token start in loc. It then dispatches on the first character, either to inline operator
 * handling or to LexString, LexIdent, LexXml or LexNumber, each of which moves p past the token
 * and sets tok and val. Number lexing uses the decimal and group separators read from the format
 * provider, and leaves details of the last number in public properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Praeclarum;

namespace Calca
{
    class ExpressionLexer : yyParser.yyInput
    {
        string input;

        IFormatProvider provider;

        /// <summary>
        /// Read cursor: the index of the next unread character. Each Lex method starts with p on
        /// the token's first character and leaves p just past the token.
        /// </summary>
        int p;

        /// <summary>
        /// Code of the last token: the character code itself for single-character operators,
        /// otherwise a yyParser constant.
        /// </summary>
        int tok;

        /// <summary>
        /// Value of the last token: the boxed start index for operators, the source text for
        /// identifiers and keywords, the unescaped text for strings, and a double for numbers.
        /// </summary>
        object val;

        int loc;

        /// <summary>
        /// Set to 1 by a let token, advanced to 2 by an '=' while it is 1, and reset to 0 by an in
        /// token.
        /// </summary>
        private int letStatus;

        public int Location { get { return loc; } }

        /// <summary>
        /// Characters consumed by the last token. When LexIdent stops before a trailing keyword,
        /// this excludes that keyword.
        /// </summary>
        public int Length { get { return p - loc; } }

        public int End { get { return p; } }

        /// <summary>
        /// Radix, Grouped, NumDigits, Exponent and Percent are written only by LexNumber and the
        /// constructor. After a non-number token they still describe the most recent number.
        /// </summary>
        public int Radix { get; private set; }

        public bool Grouped { get; private set; }

        public int NumDigits { get; private set; }

        public int Exponent { get; private set; }

        public bool Percent { get; private set; }

        /// <summary>
        /// One range per '#' comment skipped so far, in input order. Each range runs from the '#'
        /// up to, but not including, the line break.
        /// </summary>
        public List<StringRange> CommentRanges { get; private set; }

        private readonly char numberDecimalSeparator;
        private readonly string numberGroupSeparator;

        public ExpressionLexer(string input, IFormatProvider format)
        {
            this.input = input;
            this.provider = format;
            Radix = 10;
            Grouped = false;
            CommentRanges = new List<StringRange>();
            // Invariant-style defaults, kept if the provider cannot supply a NumberFormatInfo.
            numberDecimalSeparator = '.';
            numberGroupSeparator = ",";

            // Any failure is swallowed and the defaults stay in place: a null provider, a provider
            // with no NumberFormatInfo (the cast gives null and the property read throws), or an
            // empty separator string.
            try
            {
                var numberFormatInfo = (NumberFormatInfo)format.GetFormat(typeof(NumberFormatInfo));
                numberDecimalSeparator = numberFormatInfo.NumberDecimalSeparator[0];
                numberGroupSeparator = numberFormatInfo.NumberGroupSeparator;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lexes the next token into tok and val and returns true. Returns false once only
        /// whitespace and comments remain, so the caller must check the result before reading
        /// token().
        /// </summary>
        public bool advance()
        {
            var l = input.Length;

            // Skip dead characters and comments
            while (p < l)
            {
                if (IsWhiteSpace(input[p]))
                {
                    p++;
                }
                else if (input[p] == '#') {
                    // The range starts with zero length and is widened once the line break or end
                    // of input is found. The break itself is left for the whitespace branch.
                    var cr = new StringRange(p, 0);
                    // Go until newline
                    while (p < l && input [p] != '\r' && input [p] != '\n') {
                        p++;
                    }
                    cr.Length = p - cr.Location;
                    CommentRanges.Add (cr);
                }
                else
                {
                    break;
                }
            }

            if (p >= l)
                return false;

            loc = p;
            // Boxed start index, kept as the value for operator tokens that set no value of their
            // own.
            val = loc;

            switch (input[p])
            {
                // Plain one-character tokens use the character code as the token number.
                case '%':
                case '(':
                case ')':
                case ',':
                case '-':
                case '/':
                case ':':
                case ';':
                case '?':
                case '[':
                case ']':
                case '^':
                case '{':
                case '}':
                case '~':
                    tok = input[p];
                    p++;
                    break;

                case '*':
                    // "**" is an alias for power and yields the same '^' token as a caret.
                    if (p + 1 < input.Length && input[p+1] == '*')
                    {
                        tok = '^';
                        p+=2;
                    }
                    else
                    {
                        tok = '*';
                        p++;
                    }
                    break;
                // Unicode characters
                case '×':
                    tok = '*';
                    p++;
                    break;
                case '÷':
                    tok = '/';
                    p++;
                    break;
                case '−':
                    tok = '-';
                    p++;
                    break;

                case '.':
                    // Starts a number like ".5" only when '.' is the decimal separator, a digit
                    // follows, and the previous character is not a '.'. For "1...5", the first two
                    // dots become DOTDOT and the third, preceded by '.', becomes a plain '.'
                    // token.
                    if (numberDecimalSeparator == '.' && (p == 0 || input [p - 1] != '.') &&
                        (p + 1 < input.Length && Char.IsDigit (input [p + 1])))
                    {
                        LexNumber();
                    }
                    else if (p + 1 < input.Length && input [p + 1] == '.')
                    {
                        tok = yyParser.DOTDOT;
                        p += 2;
                    }
                    else
                    {
                        tok = '.';
                        p++;
                    }
                    break;

                case '+':
                    if (p + 1 < input.Length && input [p + 1] == '=')
                    {
                        tok = yyParser.EQADD;
                        p += 2;
                    }
                    else
                    {
                        tok = input[p];
                        p++;
                    }
                    break;
                case '=':
                    if (p + 1 < input.Length && input [p + 1] == '=')
                    {
                        tok = yyParser.EQEQ;
                        p += 2;
                    }
                    else
                    {
                        tok = input[p];
                        p++;
                    }
                    break;

                // A currency sign becomes its own token only when whitespace or a digit follows,
                // as in "$5" or "€ 10". Otherwise it falls to LexIdent, since IsIdentChar accepts
                // '$' and every character at or above 128, so "$rate" lexes as one identifier.
                case '$':
                case '£':
                case '¥':
                case '€':
                case '₹':
                    if (p + 1 < input.Length && (IsWhiteSpace(input[p+1]) || char.IsDigit(input[p+1]))) {
                        // '¥' is the only sign that reaches the default branch.
                        switch (input[p]) {
                            case '$':
                                tok = '$';
                                break;
                            case '£':
                                tok = yyParser.POUNDS;
                                break;
                            case '€':
                                tok = yyParser.EUROS;
                                break;
                            case '₹':
                                tok = yyParser.RUPEES;
                                break;
                            default:
                                tok = yyParser.YEN;
                                break;
                        }
                        p++;
                        break;
                    }
                    LexIdent();
                    break;

                case '!':
                    if (p + 1 < input.Length && input [p + 1] == '=')
                    {
                        tok = yyParser.NE;
                        p += 2;
                    }
                    else
                    {
                        tok = input[p];
                        p++;
                    }
                    break;

                case '≠':
                    tok = yyParser.NE;
                    p+= 1;
                    break;

                case '¬':
                    tok = '!';
                    p+=1;
                    break;

                case '<':
                    if (p + 1 < input.Length && input[p + 1] == '=')
                    {
                        tok = yyParser.LE;
                        p += 2;
                    }
                    else if (p + 1 < input.Length && input[p+1] == '?')
                    {
                        // "<?" opens an inline XML literal.
                        LexXml();
                    }
                    else
                    {
                        tok = input[p];
                        p++;
                    }
                    break;

                case '≤':
                    tok = yyParser.LE;
                    p+=1;
                    break;

                case '>':
                    if (p + 1 < input.Length && input[p + 1] == '=')
                    {
                        tok = yyParser.GE;
                        p += 2;
                    }
                    else
                    {
                        tok = input[p];
                        p++;
                    }
                    break;

                case '≥':
                    tok = yyParser.GE;
                    p+=1;
                    break;

                case '&':
                    if (p + 1 < input.Length && input[p + 1] == '&')
                    {
                        tok = yyParser.AND;
                        p += 2;
                    }
                    else
                    {
                        tok = input[p];
                        p++;
                    }
                    break;

                case '|':
                    if (p + 1 < input.Length && input[p + 1] == '|')
                    {
                        tok = yyParser.OR;
                        p += 2;
                    }
                    else
                    {
                        tok = input[p];
                        p++;
                    }
                    break;

                case '"':
                case '\'':
                    LexString();
                    break;

                default:
                    // A decimal separator other than '.' reaches here, so it starts a number when
                    // a digit follows. Letters, '_' and any character at or above 128 start
                    // identifiers.
                    if (char.IsDigit (input [p]) || (numberDecimalSeparator == input[p] && (p + 1 < input.Length && char.IsDigit (input [p + 1]))))
                    {
                        LexNumber();
                    }
                    else if (IsLetter(input[p]) || input[p] == '_' || input[p] >= 128)
                    {
                        LexIdent();
                    }
                    else
                    {
                        // Any other ASCII symbol, such as '@' or a backtick, aborts lexing.
                        throw new LexException("Not supported char: " + input[p]);
                    }
                    break;
            }

            // Runs after every token, keyword or not, so letStatus follows the token stream across
            // let ... = ... in.
            if (tok == yyParser.LET) {
                letStatus = 1;
            }
            else if (tok == '=' && letStatus == 1) {
                letStatus = 2;
            }
            else if (tok == yyParser.IN) {
                letStatus = 0;
            }

            return true;
        }

        /// <summary>
        /// The excluded symbols are all at or above 128 and would otherwise be taken by the c &gt;=
        /// 128 rule. Excluding them lets "a×b" split into a, ×, b. Caller must keep the index
        /// within input.
        /// </summary>
        private bool IsIdentChar (int p)
        {
            char c = input [p];
            return (c != '×' && c != '−' && c != '÷' && c != '≤' && c != '≥' && c != '≠' && c != '¬' && (IsLetterOrDigit (c) || c == '_' || c == '$' || c >= 128));
        }

        /// <summary>
        /// Case-sensitive, character-by-character comparison of an input slice against word. The
        /// caller guarantees the slice lies inside input.
        /// </summary>
        private bool SubstringEquals (int startIndex, int length, string word)
        {
          if (length != word.Length)
                     return false;
             int i = 0, j = startIndex;
             while (i < length) {
                     if (word[i] != input[j])
                             return false;
                     i++;
                     j++;
             }
             return true;
        }


        /// <summary>
        /// Dispatches on length first so that each candidate needs at most three comparisons.
        /// Matching is case-sensitive, so "If" or "TRUE" come back as IDENT.
        /// </summary>
        private int GetKeywordToken (int startIndex, int length)
        {
            if (length == 2 && input[startIndex] == 'i') {
                if (input [startIndex + 1] == 'f')
                    return yyParser.IF;
                if (input [startIndex + 1] == 'n')
                    return yyParser.IN;
            }
            else if (length == 3) {
                if (SubstringEquals(startIndex, length, "let"))
                    return yyParser.LET;
                if (SubstringEquals(startIndex, length, "mod"))
                    return yyParser.MOD;
            }
            else if (length == 4) {
                if (SubstringEquals(startIndex, length, "then"))
                    return yyParser.THEN;
                if (SubstringEquals(startIndex, length, "else"))
                    return yyParser.ELSE;
                if (SubstringEquals(startIndex, length, "true"))
                    return yyParser.TRUE;
            }
            else if (length == 5) {
                if (SubstringEquals(startIndex, length, "false"))
                    return yyParser.FALSE;
            }
            else if (length == 6) {
                if (SubstringEquals(startIndex, length, "import"))
                    return yyParser.IMPORT;
            }
            return yyParser.IDENT;
        }

        bool IsSpaceThenIdentChar (int start)
        {
            // Tests the cursor position p, not start. True only for exactly one space followed by
            // an identifier character, which is how identifiers may contain single spaces.
            return input [p] == ' ' && p + 1 < input.Length && IsIdentChar (p + 1);
        }

        /// <summary>
        /// The opening quote character, ' or ", is also the only closing one, so the other quote
        /// may appear inside unescaped.
        /// </summary>
        void LexString()
        {
            int l = input.Length;
            char quote = input[p];
            var str = new StringBuilder();
            p++; // skip quote
            while (p < l)
            {
                char c = input[p];
                if (c == quote)
                {
                    p++; // Skip closing quote
                    break;
                }
                else if (c == '\r' || c == '\n')
                {
                    // The line break is consumed but not added. Reaching the end of input likewise
                    // ends the string without error.
                    p++; // Newline terminates the string
                    break;
                }
                else if (c == '\\' && p + 1 < l)
                {
                    char e = input[p + 1]; // Escaped character
                    if (e == 'n')
                        str.Append('\n');
                    else if (e == 'r')
                        str.Append('\r');
                    else if (e == 't')
                        str.Append('\t');
                    else
                        str.Append(e);
                    p += 2;
                }
                else
                {
                    str.Append(c);
                    p++;
                }
            }
            val = str.ToString();
            tok = yyParser.STRING;
        }

        private static bool IsLatin1(char ch)
        {
            return ch <= 0xFF;
        }

        private static bool IsAscii(char ch)
        {
            return ch <= 0x7f;
        }

        private static bool IsWhiteSpace(char charCode)
        {
            return Char.IsWhiteSpace(charCode);
        }

        private static bool IsLetter(char c) {
            return Char.IsLetter(c);
        }


        private static bool IsLetterOrDigit(char ch) {
            return Char.IsLetterOrDigit(ch);
        }

        /// <summary>
        /// Scans one identifier, which may span several words separated by single spaces. idStart
        /// marks where the current word begins. For "x if y": after 'x', the space-then-ident test
        /// moves idStart to 'i'. At 'f' the word "if" is a keyword followed by a non-letter, so p
        /// backs up to the space and the token is just "x". The next advance then lexes "if" on its
        /// own.
        /// </summary>
        void LexIdent()
        {
            int startIndex = p;
            int idStart = startIndex;

            while (p < input.Length)
            {
                // The following-letter test stops "iffy" from matching "if". A keyword at the very
                // start is consumed whole and becomes the token.
                if (IsIdentChar (p) && IsKeyword (idStart, p + 1 - idStart) && (p + 1 >= input.Length || !IsLetter (input [p + 1]))) {
                    if (idStart > startIndex) {  // Have a number part to lex
                        p = idStart - 1; // Return back one character.
                        break;
                    } else {
                        p += 1;
                        break;
                    }
                }

                // Joins the next word only if the text lexed so far is not itself a keyword; a
                // keyword followed by a space ends the token.
                if (IsSpaceThenIdentChar (startIndex) && p > startIndex && IsIdentChar (p - 1) && !IsKeyword (startIndex, p - startIndex)) {
                    idStart = p + 1;
                    p += 2;
                } else if (!IsIdentChar (p))
                    break;
                else
                    p += 1;
            }

            // The value keeps inner spaces, as in "tax rate". The token is re-classified so that a
            // lone keyword gets its own token.
            val = input.Substring(startIndex, p - startIndex);
            tok = GetKeywordToken (startIndex, p - startIndex);
        }

        /// <summary>
        /// Test current multi letter chunk whether or not it's composed of any keywords.
        /// </summary>
        /// <returns><c>true</c>, if chunk contains keyword, <c>false</c> otherwise.</returns>
        /// <param name="startIndex">Start index.</param>
        /// <param name="length">Length.</param>
        private bool IsKeyword (int startIndex, int length)
        {
            // No keyword is shorter than 2 or longer than 6 characters, so those lengths skip the
            // lookup.
            if (length < 2 || length > 6)
                return false;
            return GetKeywordToken (startIndex, length) != yyParser.IDENT;
        }

        /// <summary>
        /// Scans an XML literal by tag nesting. A plain '&lt;' adds a level, while "&lt;/...&gt;"
        /// and "/&gt;" each close one. Scanning stops at depth 0 or at the end of input. For
        /// "&lt;?a&gt;&lt;b/&gt;&lt;/a&gt;", the depth goes 1, 2, 1, 0, and the value is
        /// "&lt;a&gt;&lt;b/&gt;&lt;/a&gt;".
        /// </summary>
        void LexXml ()
        {
            int l = input.Length;
            p += 2;
            int depth = 1;

            int start = p;
            while (p < l && depth > 0) {
                if (input [p] == '<') {
                    if (p + 1 < l && input [p + 1] == '/') {
                        while (p < l && input [p] != '>') {
                            p++;
                        }
                        if (p < l) {
                            p++;
                        }
                        depth--;
                    } else {
                        p++;
                        depth++;
                    }
                } else if (input [p] == '/') {
                    if (p + 1 < l && input [p+1] == '>') {
                        p += 2;
                        depth--;
                    } else {
                        p++;
                    }
                } else {
                    p++;
                }
                if (depth == 0)
                    break;
            }

            // The value is "<" followed by the text after "<?", so the '?' is not kept.
            val = "<" + input.Substring (start, p - start);
            tok = yyParser.XML;
        }

        /// <summary>
        /// These digit tests read input[p] without a range check, so callers check the bound first.
        /// </summary>
        bool IsHex (int p)
        {
            char c = input [p];
            if ('0' <= c && c <= '9')
                return true;
            if ('a' <= c && c <= 'f')
                return true;
            if ('A' <= c && c <= 'F')
                return true;
            return false;
        }
        bool IsBin (int p)
        {
            char c = input [p];
            return c == '0' || c == '1';
        }
        bool IsOct (int p)
        {
            char c = input [p];
            return '0' <= c && c <= '7';
        }

        /// <summary>
        /// Reads hex digits with single underscores allowed between them: "ff_ff" gives 65535. An
        /// underscore not followed by a hex digit ends the number before it.
        /// </summary>
        void LexHex ()
        {
            int startIndex = p;
            while (p < input.Length) {
                if (IsHex (p)) {
                    p++;
                } else if (input [p] == '_' && p + 1 < input.Length && IsHex (p + 1)) {
                    p++;
                } else {
                    break;
                }
            }
            var str = input.Substring (startIndex, p - startIndex).Replace ("_", "");
            try {
                // More than 64 bits overflows ulong and yields positive infinity instead of an
                // error.
                val = (double)ulong.Parse (str, NumberStyles.HexNumber, provider);
            }
            catch (OverflowException) {
                val = double.PositiveInfinity;
            } 
            tok = yyParser.NUMBER;
        }

        /// <summary>
        /// Same scan as LexHex, but for binary digits. "1010" gives 10.
        /// </summary>
        void LexBin ()
        {
            int startIndex = p;
            while (p < input.Length) {
                if (IsBin (p)) {
                    p++;
                } else if (input [p] == '_' && p + 1 < input.Length && IsBin (p + 1)) {
                    p++;
                } else {
                    break;
                }
            }
            var str = input.Substring (startIndex, p - startIndex).Replace ("_", "");
            try {
                ulong v = 0;
                for (int i = 0; i < str.Length; i++) {
                    // checked throws once a 65th significant bit would be shifted in, which the
                    // catch turns into infinity. After the shift the low bit is zero, so the OR
                    // adds the digit.
                    v = checked (v * 2);
                    v |= (str [i] == '1') ? 1u : 0u;
                }
                val = (double)v;
            }
            catch (OverflowException) {
                val = double.PositiveInfinity;
            } 
            tok = yyParser.NUMBER;
        }

        /// <summary>
        /// Same scan as LexHex, but for octal digits. "17" gives 15.
        /// </summary>
        void LexOct ()
        {
            int startIndex = p;
            while (p < input.Length) {
                if (IsOct (p)) {
                    p++;
                } else if (input [p] == '_' && p + 1 < input.Length && IsOct (p + 1)) {
                    p++;
                } else {
                    break;
                }
            }
            var str = input.Substring (startIndex, p - startIndex).Replace ("_", "");
            try {
                ulong v = 0;
                for (int i = 0; i < str.Length; i++) {
                    v = checked (v * 8);
                    // Multiplying by 8 clears the low three bits, so the OR adds the digit
                    // exactly.
                    v |= (ulong)(str [i] - '0');
                }
                val = (double)v;
            }
            catch (OverflowException) {
                val = double.PositiveInfinity;
            } 
            tok = yyParser.NUMBER;
        }

        /// <summary>
        /// Lexes a decimal number, or a 0x, 0b or 0o literal, into a double. It also records the
        /// radix, grouping, digits after the separator, the exponent and a trailing percent.
        /// </summary>
        private void LexNumber ()
        {
            var groupSep = numberGroupSeparator;
            var groupSep2 = groupSep;
            // When the group separator is a no-break space, an ordinary space is also accepted, so
            // "1 234" still groups.
            if (groupSep2 [0] == (char)160)
                groupSep2 = " ";
            var decSep = numberDecimalSeparator;
            bool haveDecP = false;
            bool haveExpP = false;
            Radix = 10;
            Grouped = false;
            Percent = false;
            NumDigits = 0;
            Exponent = 0;

            // Check for 0x, etc

            if (input[p] == '0' && p + 2 < input.Length && input [p + 1] == 'x' && IsHex (p + 2)) {
                p += 2;
                LexHex ();
                Radix = 16;
                return;
            }
            if (input[p] == '0' && p + 2 < input.Length && input [p + 1] == 'b' && IsBin (p + 2)) {
                p += 2;
                LexBin ();
                Radix = 2;
                return;
            }
            if (input[p] == '0' && p + 2 < input.Length && input [p + 1] == 'o' && IsOct (p + 2)) {
                p += 2;
                LexOct ();
                Radix = 8;
                return;
            }

            // Scan loop: digits, at most one decimal separator followed by a digit, at most one
            // e/E, and a sign only directly after the e.
            int startIndex = p;
            while (p < input.Length)
            {
                if (Char.IsDigit(input[p]))
                    p++;
                else if (input[p] == decSep && (p + 1 < input.Length && Char.IsDigit(input[p+1])))
                {
                    if (haveDecP)
                        break; // We've hit a second decimal point! quit!
                    haveDecP = true;
                    p++;
                }
                else if ((input[p] == 'e' || input[p] == 'E') && (p + 1 < input.Length && (Char.IsDigit(input[p+1]) || input[p+1] == '-' || input[p+1] == '+')))
                {
                    if (haveExpP)
                        break; // We've hit a second exponent! quit!
                    haveExpP = true;
                    p++;
                }
                else if (input[p] == '+')
                {
                    if (haveExpP && (input[p-1] == 'e' || input[p-1] == 'E'))
                        p++;
                    else
                        break;
                }
                else if (input[p] == '-')
                {
                    if (haveExpP && (input[p-1] == 'e' || input[p-1] == 'E'))
                        p++;
                    else
                        break;
                }
                else if ((input[p] == groupSep[0] || input[p] == groupSep2[0]) && p + 3 < input.Length && Char.IsDigit(input[p+1]) && Char.IsDigit(input[p+2]) && Char.IsDigit(input[p+3]))
                {
                    Grouped = true;
                    p++;
                }
                else
                {
                    break;
                }
            }
            var str = input.Substring(startIndex, p - startIndex);
            if (Grouped) {
                str = str.Replace(groupSep, "").Replace(groupSep2, "");
            }
            // A sign can end the text only as in "2e-x", where the e was accepted because the '-'
            // followed. Both characters are dropped, and p backs up so they are lexed again as
            // separate tokens.
            if (str[str.Length - 1] == '-' || str[str.Length - 1] == '+')
            {
                str = str.Substring(0, str.Length - 2);                
                p -= 2;
            }
            else if (str[str.Length - 1] == 'e' || str[str.Length - 1] == 'E')
            {
                str = str.Substring(0, str.Length - 1);                
            }
            try {
                // Float style honours the provider's decimal separator and exponents. If parsing
                // throws OverflowException, the value becomes positive infinity.
                val = ParseDouble(str, provider);
            }
            catch (OverflowException)
            {
                val = double.PositiveInfinity;
            }
            tok = yyParser.NUMBER;

            // Test for a percent
            Percent = false;
            // A '%' after the number, even with spaces between, divides by 100 and is consumed:
            // "50 %" yields 0.5. Prefixed literals return before this check.
            int i = p;
            while (i < input.Length && Char.IsWhiteSpace(input[i]))
                i += 1;
            if (i < input.Length && input[i] == '%') {
                Percent = true;
                val = (double)val / 100;
                p = i + 1;
            }

            // Count the number of decimal places
            NumDigits = 0;
            // Counts digits after the separator and stops at an exponent. "3.14e2" gives NumDigits
            // 2 and Exponent 2.
            var decPoint = str.IndexOf(decSep);
            if (decPoint >= 0) {
                for (var j = decPoint + 1; j < str.Length; j++) {
                    if (!Char.IsDigit(str, j))
                        break;
                    NumDigits++;
                }
            }

            // Compute the exponent if used
            Exponent = 0;
            if (haveExpP)
            {
                var a = 0;
                // "1e+5" parses "+5" as 5. If TryParse fails, for example on a value too large for
                // int, a is set to 0.
                var expI = str.IndexOfAny (ExpChars);
                if (expI > 0 && expI + 1 < str.Length) {
                    int.TryParse(str.Substring(expI+1), out a);
                }
                Exponent = a;
            }
            else
                Exponent = 0;
        }

        private static readonly char[] ExpChars = new [] { 'e', 'E' };

        private static double ParseDouble(String s, IFormatProvider provider)
        {
            return Double.Parse(s, NumberStyles.Float, provider);
        }

        /// <summary>
        /// Returns the code of the token from the last advance call that returned true.
        /// </summary>
        public int token()
        {
            return tok;
        }

        /// <summary>
        /// Returns the value of the token from the last advance call that returned true.
        /// </summary>
        public object value()
        {
            return val;
        }
    }
}
