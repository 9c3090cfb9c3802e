/*
 * Represents a text value inside the expression tree, equal to another string expression when
 * their text matches. Adding two strings concatenates them, and multiplying by a number repeats
 * the text up to a length cap. Abs and Length both give the character count. GetCode turns the
 * text back into a double-quoted literal with escapes.
 */
using System.Text;
using Calca.Internals;

namespace Calca {
	public class StringExpression : Expression {
		public string Text { get; private set; }
		public int Location { get; private set; }

		/// <summary>
		/// A null text is stored as the empty string. Location defaults to -1 when no position is
		/// given.
		/// </summary>
		public StringExpression (string text, int location = -1)
		{
			Text = text ?? "";
			Location = location;
		}
		
		public StringExpression ()
		{
		}

		/// <summary>
		/// Only Text is compared, so Location is ignored. This agrees with GetHashCode, which also
		/// hashes only Text.
		/// </summary>
		public override bool Equals (object obj)
		{
			var str = obj as StringExpression;
			return str != null && str.Text.Equals(Text);
		}

		public override int GetHashCode ()
		{
			return Text.GetHashCode () + 0x2cc;
		}

		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitString(this);
		}

		ValueExpression lengthValue;
		const int MaxLength = 16 * 1024;

		/// <summary>
		/// The length value is built on first use and cached, so every later call returns the same
		/// object.
		/// </summary>
		public override Expression Abs ()
		{
			if (lengthValue == null) {
				lengthValue = new ValueExpression(Text.Length, 10, true, 4);
			}
			return lengthValue;
		}

		public override Expression Add (Expression right)
		{
			var rightString = right as StringExpression;
			if (rightString != null) {
				return new StringExpression (Text + rightString.Text);
			}
			return base.Add (right);
		}

		/// <summary>
		/// "ab" times 3 gives "ababab". An infinite count is returned as is, and a count of zero or
		/// less gives Empty. The product is computed as a long so it cannot overflow int. For
		/// example, 5000 copies of "abcd" is 20000 characters, which is at least 16384, so the
		/// result falls through to base.Multiply.
		/// </summary>
		public override Expression Multiply (Expression right)
		{
			var times = right as ValueExpression;
			if (times != null) {
				if (times.IsInfinity) return times;
				var n = times.IntValue;
				if (n <= 0) return Empty;
				if ((long)n * Text.Length < MaxLength) {
					var sb = new StringBuilder ();
					for (var i = 0; i < n; i++) {
						sb.Append (Text);
					}
					return new StringExpression (sb.ToString ());
				}
			}
			return base.Multiply (right);
		}

		public override Expression Length ()
		{
			return ValueExpression.GetInt (Text.Length);
		}

		/// <summary>
		/// The text is wrapped in double quotes, and newline, carriage return, tab, both quote
		/// kinds and backslash are escaped, so a"b becomes "a\"b".
		/// </summary>
		public static string GetCode(string text)
		{
			var sb = new StringBuilder();
			sb.Append('\"');
			for (var i = 0; i < text.Length; i++) {
				var c = text[i];
				if (c == '\n') sb.Append("\\n");
				else if (c == '\r') sb.Append("\\r");
				else if (c == '\t') sb.Append("\\t");
				else if (c == '\'') sb.Append("\\'");				
				else if (c == '\"') sb.Append("\\\"");				
				else if (c == '\\') sb.Append("\\\\");
				else sb.Append(c);
			}
			sb.Append('\"');			
			return sb.ToString();
		}
			
		public override string ToCode (ExpressionFormat provider)
		{
			return GetCode(Text);
		}
		
		public static readonly StringExpression Empty = new StringExpression("");
	}

}
