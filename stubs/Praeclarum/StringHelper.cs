// Replaces part of the Praeclarum library: StringHelper, string tests and HTML escaping.
using System.Text;

namespace Praeclarum
{
	public static class StringHelper
	{
		// Null, empty, or nothing but white space
		public static bool IsBlank (this string text)
		{
			return string.IsNullOrWhiteSpace (text);
		}

		// The text escaped for HTML content and attribute values
		public static string Encode (this string text)
		{
			var sb = new StringBuilder (text.Length);
			foreach (var c in text) {
				switch (c) {
				case '&': sb.Append ("&amp;"); break;
				case '<': sb.Append ("&lt;"); break;
				case '>': sb.Append ("&gt;"); break;
				case '"': sb.Append ("&quot;"); break;
				case '\'': sb.Append ("&#39;"); break;
				default: sb.Append (c); break;
				}
			}
			return sb.ToString ();
		}
	}
}
