/*
 * Codes for named tokens start at 257, above the 0–255 range that yacc-style parsers keep for
 * single-character tokens. yyInput is what the parser pulls tokens from, and yyUnexpectedEof marks
 * input that ends too early.
 */
using System;

namespace Calca
{
	/// <summary>
	/// The tokens and the input interface that ExpressionLexer shares with ExpressionParser.
	/// </summary>
	public class yyParser
	{
		public const int IDENT = 257;
		public const int NUMBER = 258;
		public const int STRING = 259;
		public const int TRUE = 260;
		public const int FALSE = 261;
		public const int POUNDS = 262;
		public const int EUROS = 263;
		public const int YEN = 264;
		public const int RUPEES = 265;
		public const int LE = 266;
		public const int GE = 267;
		public const int EQEQ = 268;
		public const int NE = 269;
		public const int AND = 270;
		public const int OR = 271;
		public const int IF = 272;
		public const int THEN = 273;
		public const int ELSE = 274;
		public const int LET = 275;
		public const int IN = 276;
		public const int DOTDOT = 277;
		public const int IMPORT = 278;
		public const int EQADD = 279;
		public const int MOD = 280;
		public const int XML = 281;

		public interface yyInput
		{
			/// <summary>
			/// advance moves to the next token and reports whether there is one; token and value
			/// then give its code and semantic value.
			/// </summary>
			bool advance ();
			int token ();
			object value ();
		}

		public class yyUnexpectedEof : Exception
		{
			public yyUnexpectedEof () : base ("Unexpected end of input")
			{
			}
		}
	}
}
