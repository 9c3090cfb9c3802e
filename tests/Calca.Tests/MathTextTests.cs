/*
 * Evaluates small documents through MathText and checks the text written after each "=>", along
 * with plots, HTML formatting, replacement handling and the one-expression Calc call. Eval sets
 * the text and forces evaluation; Answer keeps what follows the last arrow.
 */
using System.Collections.Generic;
using System.Linq;
using Praeclarum;
using Praeclarum.Text;
using Xunit;

// The unit, currency and search state is static: the tests don't run beside each other.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Calca.Tests
{
	public class MathTextTests
	{
		/// <summary>
		/// ForceEval runs after SetText, so the returned object already holds the evaluated
		/// TextData and plots.
		/// </summary>
		static MathText Eval (string text)
		{
			var m = new MathText ();
			m.SetText (text);
			m.ForceEval ();
			return m;
		}

		static string Answer (string text)
		{
			var data = Eval (text).TextData;
			// LastIndexOf picks the final "=>", so a multi-line input yields only its last answer;
			// adding 2 skips the arrow itself.
			return data.Substring (data.LastIndexOf ("=>") + 2).Trim ();
		}

		[Theory]
		[InlineData ("x = 3\ny = x * 2 =>", "6")]
		[InlineData ("f(a) = a^2 + 1\nf(4) =>", "17")]
		[InlineData ("0x1F + 1 =>", "0x20")]
		[InlineData ("12% * 50 =>", "6")]
		[InlineData ("[1, 2; 3, 4] * [1; 1] =>", "[3; 7]")]
		[InlineData ("if 2 > 1 then 10 else 20 =>", "10")]
		[InlineData ("let z = 2 in z^3 =>", "8")]
		[InlineData ("der(x^2, x) =>", "2 x")]
		[InlineData ("a + 2 = 10\na =>", "8")]
		[InlineData ("(1 + i) * (1 + i) =>", "2i")]
		[InlineData ("5 brl =>", "5 brl")]
		[InlineData ("expand((a + 1) * (a - 1)) =>", "a^2 - 1")]
		[InlineData ("v = [1, 2, 3, 4]\nv[1..2] =>", "[2, 3]")]
		[InlineData ("1 / (1 + i) =>", "1/(i + 1)")]
		[InlineData ("!0 =>", "1")]
		[InlineData ("!true =>", "false")]
		[InlineData ("0^0 =>", "1")]
		public void AnswersAreWrittenAfterTherefore (string text, string answer)
		{
			Assert.Equal (answer, Answer (text));
		}

		[Fact]
		public void OldAnswerIsReplaced ()
		{
			// An answer already after the arrow is replaced, not appended to: 42 becomes 3.
			Assert.Equal ("1 + 2 => 3", Eval ("1 + 2 => 42").TextData);
		}

		[Fact]
		public void CurrencyConverts ()
		{
			// Only the shape is checked: digits, a point, digits, then the euro sign.
			Assert.Matches (@"^\d+\.\d+€$", Answer ("$10 in eur =>"));
		}

		[Fact]
		public void PrecisionSettingChangesDigits ()
		{
			Assert.Equal ("0.3333", Answer ("1/3 =>"));
			// Four digits by default; the document line "@p=2" cuts that to two.
			Assert.Equal ("0.33", Answer ("@p=2\n1/3 =>"));
		}

		[Fact]
		public void IncompleteLineIsFlaggedNotAnswered ()
		{
			var m = Eval ("1 + =>");
			// An incomplete line keeps its text with no answer, and its formatted HTML carries the
			// class "incl".
			Assert.Equal ("1 + =>", m.TextData);
			var html = new HtmlRichText (m.TextData);
			m.Format (html, TextStyle.Current);
			Assert.Contains ("class=\"incl\"", html.Html);
		}

		[Fact]
		public void PlotsCompareBySeries ()
		{
			var plots = Eval ("plot(sin(x))\nplot(cos(x))").Plots.ToList ();
			// Plots compare by their series: a plot equals itself, while sin and cos differ.
			Assert.True (plots[0].Equals (plots[0]));
			Assert.False (plots[0].Equals (plots[1]));
		}

		[Fact]
		public void ArgumentsReachIntoLogarithms ()
		{
			var function = Eval ("plot(log2(x) + x)").Plots.First ().Series[0].Function;
			var four = new Dictionary<string, Expression> { { "x", ValueExpression.Two * ValueExpression.Two } };
			// Substituting x = 2 * 2 into log2(x) + x and simplifying gives log2(4) + 4 = 2 + 4 =
			// 6.
			Assert.Equal ("6", function.Value.Accept (new Substitutor (four)).Accept (new Simplifier ()).ToCode (new ExpressionFormat ()));
		}

		[Fact]
		public void DefaultStyleCarriesTheFonts ()
		{
			Assert.Equal (TextStyle.BodyFontName, TextStyle.Current.Body.FontName);
			Assert.Equal (TextStyle.BodyFontSize, TextStyle.Current.Body.FontSize);
		}

		[Fact]
		public void HeadingMarksAreHiddenAtTheirLevel ()
		{
			var m = Eval ("#### Four");
			var html = new HtmlRichText (m.TextData);
			m.Format (html, TextStyle.Current);
			Assert.Contains ("class=\"hiddenh4\"", html.Html);
		}

		[Fact]
		public void DeletingTheThereforeOfAnUnevaluatedBlockIsKept ()
		{
			var m = new MathText ();
			m.SetText ("x = 1 =>");
			// Offset 7 is the '>' of "x = 1 =>"; as nothing has been evaluated, the deletion must
			// come back as the very same replacement object.
			var delete = new StringReplacement ("", new StringRange (7, 1));
			Assert.Same (delete, m.GetReplacementText (delete));
		}

		[Fact]
		public void CalcAnswersOneExpression ()
		{
			Assert.Equal ("7", MathText.Calc ("3 + 4"));
		}

		[Fact]
		public void ExportHtmlGivesAStyledPage ()
		{
			var html = Eval ("# Title\nx = 2\nx * 3 =>").ExportHtml ("Doc", false);
			Assert.Contains ("<style", html);
			Assert.Contains ("Title", html);
			Assert.Contains ("6", html);
		}
	}
}
