using System;

namespace Calca
{
	/// <summary>
	/// An XML literal written as <c>&lt;?tag ...&gt;...&lt;/tag&gt;</c>; Text holds it from its "&lt;" on, without the "?".
	/// </summary>
	public class XmlExpression : Expression
	{
		public string Text { get; private set; }

		public XmlExpression (string text)
		{
			Text = text ?? "";
		}

		public override bool Equals (object obj)
		{
			var xml = obj as XmlExpression;
			return xml != null && xml.Text == Text;
		}

		public override int GetHashCode ()
		{
			return Text.GetHashCode () + 0x3e1;
		}

		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitXml (this);
		}

		public override string ToCode (ExpressionFormat format)
		{
			// Puts back the "?" removed after the leading "<", so "<a>x</a>" becomes "<?a>x</a>".
			// Text that does not start with "<" is returned as is.
			return Text.StartsWith ("<", StringComparison.Ordinal) ? "<?" + Text.Substring (1) : Text;
		}
	}
}
