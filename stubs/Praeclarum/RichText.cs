// Replaces part of the Praeclarum library: IRichText and its attributes (a named style class).
using Praeclarum.Graphics;

namespace Praeclarum
{
	public enum UnderlineStyle
	{
		None,
		Single,
		Thick,
	}

	public interface IRichTextAttributes
	{
		string FontName { get; set; }
		float FontSize { get; set; }
		UnderlineStyle UnderlineStyle { get; set; }
		Color UnderlineColor { get; set; }
		Color ForegroundColor { get; set; }
		Color BackgroundColor { get; set; }
		string Link { get; set; }
	}

	// A text that takes attribute runs; ranges are offsets in the whole text
	public interface IRichText
	{
		void AddAttributes (IRichTextAttributes attributes, StringRange range);
	}

	public class RichTextAttributes : IRichTextAttributes
	{
		// The style class, also the CSS class of the HTML rendering
		public string ClassName { get; }

		public string FontName { get; set; }
		public float FontSize { get; set; }
		public UnderlineStyle UnderlineStyle { get; set; }
		public Color UnderlineColor { get; set; }
		public Color ForegroundColor { get; set; }
		public Color BackgroundColor { get; set; }
		public string Link { get; set; }

		public RichTextAttributes (string className)
		{
			ClassName = className;
		}
	}
}
