// Replaces part of the Praeclarum library: HtmlRichText, a text and its attribute runs rendered as HTML.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Praeclarum.Text
{
	public class HtmlRichText : IRichText
	{
		// Style classes written as the HTML element of the same name when the HTML is for presentation
		static readonly HashSet<string> PresentationElements = new HashSet<string> { "h1", "h2", "h3", "h4", "strong", "em", "code", "a" };

		class Run
		{
			public IRichTextAttributes Attributes;
			public int Start;
			public int End;
			public int Rank;
		}

		readonly string text;
		readonly List<Run> runs = new List<Run> ();

		// The HTML is a page for reading: headings, strong, em, code and links become their HTML elements,
		// and the text keeps its line breaks and indentation
		public bool ForPresentation { get; set; }

		public HtmlRichText (string text)
		{
			this.text = text;
		}

		public void AddAttributes (IRichTextAttributes attributes, StringRange range)
		{
			var r = range.FitIn (text.Length);
			if (r.Length > 0)
				runs.Add (new Run { Attributes = attributes, Start = r.Location, End = r.End });
		}

		// The text, HTML-escaped, with each run wrapped in an element of its style class. Runs that start together
		// nest longest outermost, later-added innermost; a run that outlasts one it was opened inside is closed
		// with it and opened again after it.
		public string Html {
			get {
				var ordered = runs.OrderBy (x => x.Start).ThenByDescending (x => x.End).ToList ();
				for (var i = 0; i < ordered.Count; i++)
					ordered[i].Rank = i;
				var bounds = runs.Select (x => x.Start).Concat (runs.Select (x => x.End)).Concat (new[] { 0, text.Length })
					.Distinct ().OrderBy (x => x).ToList ();

				var sb = new StringBuilder ();
				if (ForPresentation)
					sb.Append ("<div style=\"white-space: pre-wrap\">");
				var open = new List<Run> ();
				var nextRun = 0;
				for (var b = 0; b < bounds.Count; b++) {
					var p = bounds[b];
					var toOpen = new List<Run> ();
					var firstEnded = open.FindIndex (x => x.End <= p);
					if (firstEnded >= 0) {
						for (var i = open.Count - 1; i >= firstEnded; i--)
							sb.Append ("</" + ElementName (open[i].Attributes) + ">");
						toOpen.AddRange (open.Skip (firstEnded).Where (x => x.End > p));
						open.RemoveRange (firstEnded, open.Count - firstEnded);
					}
					while (nextRun < ordered.Count && ordered[nextRun].Start == p)
						toOpen.Add (ordered[nextRun++]);
					foreach (var r in toOpen.OrderByDescending (x => x.End).ThenBy (x => x.Rank)) {
						sb.Append (StartTag (r.Attributes));
						open.Add (r);
					}
					if (b + 1 < bounds.Count)
						sb.Append (text.Substring (p, bounds[b + 1] - p).Encode ());
				}
				if (ForPresentation)
					sb.Append ("</div>");
				return sb.ToString ();
			}
		}

		string ElementName (IRichTextAttributes attributes)
		{
			if (attributes.Link != null)
				return "a";
			var className = (attributes as RichTextAttributes)?.ClassName;
			if (ForPresentation && className != null && PresentationElements.Contains (className))
				return className;
			return "span";
		}

		string StartTag (IRichTextAttributes attributes)
		{
			var tag = "<" + ElementName (attributes);
			var className = (attributes as RichTextAttributes)?.ClassName;
			if (className != null)
				tag += " class=\"" + className.Encode () + "\"";
			if (attributes.Link != null)
				tag += " href=\"" + attributes.Link.Encode () + "\"";
			return tag + ">";
		}
	}
}
