/*
 * Checks ExpressionParser and Expression.Parse: printed code parses back to itself, operators bind
 * in a fixed order, statements record their offsets, brackets become groupings, and bad input
 * raises a distinct exception for each kind of failure. Parse always uses the invariant culture;
 * Code turns the non-breaking spaces ToCode writes into plain spaces, so expectations can use
 * ordinary spaces.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Calca.Tests
{
	public class ParserTests
	{
		static ExpressionParser Parse (string text)
		{
			var p = new ExpressionParser ();
			p.Parse (text, CultureInfo.InvariantCulture);
			return p;
		}

		static string Code (string text)
		{
			return Expression.Parse (text).ToCode (new ExpressionFormat ()).Replace ('\u00A0', ' ');
		}

		[Theory]
		[InlineData ("1,234.5")]
		[InlineData ("0x1F")]
		[InlineData ("12%")]
		[InlineData ("-$12.5")]
		[InlineData ("2 x^2")]
		[InlineData ("x^-2")]
		[InlineData ("1/x")]
		[InlineData ("|v|")]
		[InlineData ("||v||2")]
		[InlineData ("[1, 2; 3, 4]")]
		[InlineData ("{a: 1, b c: 2}")]
		[InlineData ("{}")]
		[InlineData ("A[1, 2]")]
		[InlineData ("a mod 3")]
		[InlineData ("let x = 2 in x")]
		[InlineData ("if true then 1 else 2")]
		[InlineData ("x in ft")]
		[InlineData ("(-1)..10")]
		[InlineData ("f(2, n=3)")]
		[InlineData ("rand()")]
		[InlineData ("1e20")]
		[InlineData ("\"a\\\"b\"")]
		[InlineData ("\"a\\\\b\"")]
		[InlineData ("<?b>hi</b>")]
		[InlineData ("[5%, 0x10]")]
		[InlineData ("(a < b) && !c")]
		[InlineData ("(a | b) || (c & 6)")]
		public void AnswersParseBack (string code)
		{
			// Round trip: parsing then printing must give back the input exactly.
			Assert.Equal (code, Code (code));
		}

		/// <summary>
		/// -2^2 = -4 puts ^ above unary minus; 2^3^2 = 2^9 = 512 groups to the right; "6/2 3" =
		/// (6/2) * 3 = 9; "10 mod 4 + 1" = 10 mod 5 = 0 puts mod below +; ".." binds looser than +,
		/// so 1..1 + 2 is 1..3; after "2e", '+' and '-' start a new term.
		/// </summary>
		[Theory]
		[InlineData ("-2^2", "-4")]
		[InlineData ("2^3^2", "512")]
		[InlineData ("1 + 2 * 3", "7")]
		[InlineData ("6/2 3", "9")]
		[InlineData ("2(1 + 2)", "6")]
		[InlineData ("10 mod 4 + 1", "0")]
		[InlineData ("1..1 + 2", "1..3")]
		[InlineData ("$ 2 + 1", "$2 + 1")]
		[InlineData ("x in %", "x in %")]
		[InlineData ("| |a| - 1 |", "|(|a| - 1)|")]
		[InlineData ("a≤b", "a <= b")]
		[InlineData ("a≥b", "a >= b")]
		[InlineData ("a ≠ b", "a != b")]
		[InlineData ("(1 +\n 2)", "3")]
		[InlineData ("2e+x", "2 e + x")]
		[InlineData ("2e-x", "2 e - x")]
		public void OperatorsBindAsToCodeExpects (string text, string code)
		{
			Assert.Equal (code, Code (text));
		}

		[Fact]
		public void StatementsCarryTheirOffsets ()
		{
			var text = "x = 2 # two\n  y = ?\n  f(a) = a => old # answer\n  x +=\n  3 x\n  -1 =>";
			var a = Parse (text).Assigns;

			Assert.Equal (6, a.Count);
			// For "x = 2 # two" the '=' is at 2, there is no arrow (-1), and the statement ends at
			// 5, before the comment.
			Assert.Equal ((2, -1, 5), (a[0].EqIndex, a[0].ThereforeIndex, a[0].EndIndex));
			Assert.Equal (0, ((VariableExpression)a[0].Left).Location);
			Assert.Null (a[1].Right);
			Assert.Equal (text.IndexOf ('?'), a[1].QuestionIndex);
			Assert.True (((FuncallExpression)a[2].Left).LooksLikeDeclaration);
			// ThereforeIndex points at the '>' of the arrow, one past where "=>" starts.
			Assert.Equal (text.IndexOf ("=>") + 1, a[2].ThereforeIndex);
			// The third statement ends at the newline before "  x", so its old answer and comment
			// lie inside it.
			Assert.Equal (text.IndexOf ("\n  x"), a[2].EndIndex);
			Assert.True (a[3].IsSum);
			Assert.NotNull (a[3].Right);
			// "3 x" and "-1" are separate statements; the indented "-1" is not read as a
			// subtraction from the line above.
			Assert.Equal ("3 x", a[4].Left.ToCode (new ExpressionFormat ()).Replace ('\u00A0', ' '));
			Assert.Equal ("-1", a[5].Left.ToCode (new ExpressionFormat ()));
			Assert.Equal (text.Length, a[5].EndIndex);
		}

		[Fact]
		public void GroupingsSpanEachBracketPair ()
		{
			var p = Parse ("f([1], {a: (2)})");

			// Groupings are listed in the order their closing brackets appear: "[1]" at 2, "(2)"
			// at 11, the braces at 7 spanning 8, and the call's parentheses at 1 spanning 15.
			Assert.Equal (new[] { (2, 3), (11, 3), (7, 8), (1, 15) }, p.Groupings.Select (g => (g.Location, g.Length)));
			// EndLocation 16 is one past the call's closing ')'.
			Assert.Equal (16, ((FuncallExpression)p.Assigns[0].Left).EndLocation);
			Assert.Empty (Parse ("# only a comment").Assigns);
		}

		[Theory]
		[InlineData ("1 +")]
		[InlineData ("f(1,\n  2")]
		[InlineData ("if a then b")]
		[InlineData ("x =")]
		[InlineData ("1 + => 3")]
		public void EarlyEndIsIncomplete (string text)
		{
			// Input that ends mid-expression, the arrow case included, must throw yyUnexpectedEof.
			Assert.Throws<yyParser.yyUnexpectedEof> (() => Parse (text));
		}

		[Theory]
		[InlineData ("1 )")]
		[InlineData ("This is prose.")]
		[InlineData ("x += 5")]
		[InlineData ("{1: 2}")]
		public void MalformedInputIsAParseError (string text)
		{
			var e = Record.Exception (() => Parse (text));
			Assert.NotNull (e);
			// Other bad input must throw something that is neither the early-end nor the lexing
			// exception.
			Assert.IsNotType<yyParser.yyUnexpectedEof> (e);
			Assert.IsNotType<LexException> (e);
		}

		[Fact]
		public void PointIsNoDecimalSeparatorWhereCommaIs ()
		{
			var de = new CultureInfo ("de-DE");
			// Under de-DE the comma is the decimal separator, so "1.5" throws FormatException.
			Assert.Throws<FormatException> (() => new ExpressionParser ().Parse ("1.5", de));
		}

		[Fact]
		public void LexErrorPassesThrough ()
		{
			Assert.Throws<LexException> (() => Parse ("1 ` 2"));
		}

		[Theory]
		[InlineData ("a = 2\n  b = 3 a => 0\n  b + 1 => 0 # old\nc = 1", "a = 2\n  b = 3 a => 6\n  b + 1 => 7\nc = 1")]
		[InlineData ("total +=\n  a = 2\n  b = 3\ntotal =>", "total +=\n  a = 2\n  b = 3\ntotal => 5")]
		public void BlocksEvaluateThroughMathText (string text, string result)
		{
			var m = new MathText ();
			m.SetText (text);
			m.ForceEval ();
			Assert.Equal (result, m.TextData);
		}
	}
}
