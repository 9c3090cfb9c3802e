using System.IO;
using Praeclarum.Text;
using Xunit;

namespace Calca.Tests
{
	public class MathTextTests
	{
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
		public void AnswersAreWrittenAfterTherefore (string text, string answer)
		{
			Assert.Equal (answer, Answer (text));
		}

		[Fact]
		public void OldAnswerIsReplaced ()
		{
			Assert.Equal ("1 + 2 => 3", Eval ("1 + 2 => 42").TextData);
		}

		[Fact]
		public void CurrencyConverts ()
		{
			Assert.Matches (@"^\d+\.\d+€$", Answer ("$10 in eur =>"));
		}

		[Fact]
		public void PrecisionSettingChangesDigits ()
		{
			Assert.Equal ("0.3333", Answer ("1/3 =>"));
			Assert.Equal ("0.33", Answer ("@p=2\n1/3 =>"));
		}

		[Fact]
		public void IncompleteLineIsFlaggedNotAnswered ()
		{
			var m = Eval ("1 + =>");
			Assert.Equal ("1 + =>", m.TextData);
			var html = new HtmlRichText (m.TextData);
			m.Format (html, TextStyle.Current);
			Assert.Contains ("class=\"incl\"", html.Html);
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
