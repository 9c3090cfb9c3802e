// Replaces part of the Praeclarum library: StringReplacement, text that replaces a range of a document.
namespace Praeclarum
{
	public class StringReplacement
	{
		public string Text { get; }
		public StringRange Range { get; }

		public StringReplacement (string text, StringRange range)
		{
			Text = text;
			Range = range;
		}
	}
}
