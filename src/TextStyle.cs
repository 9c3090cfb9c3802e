/*
 * Builds the colour palette and the rich-text styles used to draw a document, in a light or a dark
 * variant. The constructor fills every colour field first and then fixes the font scale and code
 * fonts. It then creates one attribute object per kind of text (code, definitions, headings, body,
 * links, tokens, parse problems), reading the shared static font names and sizes and multiplying
 * each size by the scale. Every style is made through CreateStyleClass, which either calls the
 * optional factory or makes a RichTextAttributes, and records it in the list exposed as
 * KnownClasses. The extension methods below group the property assignments each style needs.
 */
using System;
using System.Collections.Generic;
using Praeclarum.Graphics;
using Praeclarum;

namespace Calca
{
	public class TextStyle
	{

		/// <summary>
		/// These shared defaults are read only when a constructor runs, so changing them affects
		/// instances built afterwards, not existing ones.
		/// </summary>
		public static string FontName = "Menlo-Regular";
		public static float FontSize = 16;
		public static string DefaultDefinitionFontName = "Menlo-Bold";
		
		public static string BodyFontName = "HelveticaNeue";
		public static float BodyFontSize = 16;
		public static float RefFontSize = 12;

		public static string HeadingFontName = "HelveticaNeue-Bold";
		public static float Heading1FontSize = 24;
		public static float Heading2FontSize = 20;
		public static float Heading3FontSize = 16;
		public static float Heading4FontSize = 16;		

		public static string BoldFontName = "HelveticaNeue-Bold";
		public static string ItalicBodyFontName = "HelveticaNeue-Italic";
		public static string ItalicCodeFontName = "Menlo-Italic";

		/// <summary>
		/// Built during static initialization with scale 1, light colours and default fonts; it
		/// must stay declared after the font fields above, because static initializers run in
		/// textual order and the constructor reads those fields.
		/// </summary>
		public static TextStyle Current = new TextStyle(1.0f);
		
		//
		// Colors
		

		public readonly Color IdentifierColor;
		public readonly Color DefinitionColor;
		public readonly Color BodyColor;
		public readonly Color LinkColor;
		public readonly Color HeadingColor;
		public readonly Color ComputedColor;
		public readonly Color CommentColor;
		public readonly Color HiddenColor;
		public readonly Color GroupMatchColor;
		public readonly Color GroupMatchBackgroundColor;
		public readonly Color IdentifierMatchColor;
		public readonly Color NumberColor;
		public readonly Color StringColor;
		public readonly Color XmlColor;
		public readonly Color UnitColor;
		public readonly Color KeywordColor;
		
		/// <summary>
		/// Both modes use the same two underline colours for lines with parse problems.
		/// </summary>
		public readonly Color ErrorLineColor;
		public readonly Color IncompleteLineColor;
		
		public readonly Color PlotBackgroundColor;
		public readonly Color PlotSelectedBackgroundColor;
		public readonly Color PlotLightLineColor;
		public readonly Color PlotDarkLineColor;
		/// <summary>
		/// Each mode fills this with six entries.
		/// </summary>
		public readonly Color[] PlotColors;
		
		//
		// Styles
		//

		public IRichTextAttributes Identifier;
		public IRichTextAttributes Definition;
		public IRichTextAttributes Therefore;
		public IRichTextAttributes Computed;
		public IRichTextAttributes Hidden;
		public IRichTextAttributes Heading1;
		public IRichTextAttributes Heading2;
		public IRichTextAttributes Heading3;
		public IRichTextAttributes Heading4;
		public IRichTextAttributes Heading1Hidden;
		public IRichTextAttributes Heading2Hidden;
		public IRichTextAttributes Heading3Hidden;
		public IRichTextAttributes Heading4Hidden;
		public IRichTextAttributes Body;
		public IRichTextAttributes QuotedBody;
		public IRichTextAttributes Ref;
		public IRichTextAttributes Number;
		public IRichTextAttributes Unit;
		public IRichTextAttributes String;
		public IRichTextAttributes Xml;
		public IRichTextAttributes Keyword;
		public IRichTextAttributes Symbol;
		public IRichTextAttributes Comment;
		public IRichTextAttributes Bold;
		public IRichTextAttributes Italic;
		public IRichTextAttributes Link;
		public IRichTextAttributes BadLink;

		public IRichTextAttributes ParseError;
		public IRichTextAttributes ParseIncomplete;
	
		/// <summary>
		/// Multiplier applied to every font size set by the constructor.
		/// </summary>
		public float FontScale { get; private set; }

		public string CodeFontName { get; private set; }
		public float CodeFontSize { get; private set; }
		public string CodeDefinitionFontName { get; private set; }
		
		public void InitializeFonts ()
		{
			
		}


		/// <summary>
		/// Every style this instance has created, in creation order, including each one later made
		/// by LinkTo.
		/// </summary>
		private readonly List<IRichTextAttributes> knownClasses = new List<IRichTextAttributes> ();
		
		/// <summary>
		/// Optional factory turning a class name into an attribute object; when null,
		/// RichTextAttributes is used instead.
		/// </summary>
		private Func<string, IRichTextAttributes> createStyle;

		/// <summary>
		/// The order matters: colours come first, then scale and fonts, then styles, because each
		/// style reads both the colour and the font fields. Passing dark selects the second
		/// palette.
		/// </summary>
		public TextStyle (float scale, string codeFontName = null, string boldCodeFontName = null, Func<string, IRichTextAttributes> createStyle = null, bool forceScale = false, bool dark = false)
		{

			if (dark) {
				IdentifierColor = White (0.85);
				DefinitionColor = White (0.95);
				BodyColor = White (0.75);
				HeadingColor = White (1);
				LinkColor = Rgb (0, 0.4, 0.8);
				ComputedColor = White (0.2);
				CommentColor = White (0.35);
				HiddenColor = White (0.333);
				GroupMatchColor = White (1);
				GroupMatchBackgroundColor = White (0.4);
				
				NumberColor = Rgb (0.313725501298904, 0.68235296010971069, 1);
				KeywordColor = Rgb (0.8705882430076599, 0.25882354378700256, 1.0);
				StringColor = Rgb (0.650980412960052, 0.650980412960052, 1.0);
				
				PlotBackgroundColor = White (0.2);
				PlotSelectedBackgroundColor = White (0.0);
				PlotDarkLineColor = White (0.5);
				PlotLightLineColor = White (0.2);
				PlotColors = new [] { Rgb (0.27450981736183167, 0.6431372761726379, 1.0), Rgb (0.8705882430076599, 0.0, 1.0),
				Rgb (0.48750001192092896, 0.796875, 0.796875), Rgb (0.190476194024086, 0.41428571939468384, 0.6071428656578064), Rgb (0.5285714268684387, 0.0, 0.6071428656578064), Rgb (0.2943396270275116, 0.4811320900917053, 0.4811320900917053)
				};
				IdentifierMatchColor = Rgb (0.22, 0.22, 0.27);
			}
			else {
				IdentifierColor = White (0.15);
				DefinitionColor = White (0.25);
				BodyColor = White (0.15);
				HeadingColor = White (0.05);
				LinkColor = Rgb (0, 0.4, 0.8);
				ComputedColor = White (0.925);
				CommentColor = White (0.65);
				HiddenColor = White (0.7372549176216125);
				GroupMatchColor = White (0.3);
				GroupMatchBackgroundColor = White (0.9);
				
				NumberColor = Rgb (0.0784313753247261, 0.44705882668495178, 0.94117647409439087);
				KeywordColor = Rgb (0.5803921818733215, 0.0, 0.8274509906768799);
				StringColor = Rgb (0.5333333611488342, 0.5333333611488342, 0.9019607901573181);

				PlotBackgroundColor = White (0.95);
				PlotSelectedBackgroundColor = White (1.0);
				PlotDarkLineColor = White (0.5);
				PlotLightLineColor = White (0.85);
				PlotColors = new [] { Rgb (0.0784313753247261, 0.4470588266849518, 0.9411764740943909), Rgb (0.5803921818733215, 0.0, 0.8274509906768799),
				Rgb (0.39375001192092896, 0.6875, 0.6875), Rgb (0.0476190485060215, 0.27142858505249023, 0.5714285969734192), Rgb (0.3523809611797333, 0.0, 0.5023809671401978), Rgb (0.23773585259914398, 0.4150943458080292, 0.4150943458080292)
				};
				IdentifierMatchColor = Rgb (0.9019607901573181, 0.9019607901573181, 1.0);
			}
			
			ErrorLineColor = Rgb (1, 0.7, 0.7);
			IncompleteLineColor = Rgb (1, 0.843137264251709, 0);

			// Xml and unit text reuse the string colour in both modes.
			XmlColor = StringColor;
			UnitColor = StringColor;
			
			this.createStyle = createStyle;

			const float minScale = 0.5f;
			const float maxScale = 4.0f;
			// Unless forceScale is set, the scale is clamped to the range 0.5 to 4: a scale of 5
			// gives 4, so code text is 16 × 4 = 64; a scale of 0.25 gives 0.5, so code text is 8.
			FontScale = forceScale ? scale : Math.Min (maxScale, Math.Max (minScale, scale));

			InitializeFonts ();

			// A null code font falls back to FontName, and a null bold font falls back to
			// DefaultDefinitionFontName.
			CodeFontName = codeFontName ?? FontName;
			CodeFontSize = FontSize * FontScale;
			CodeDefinitionFontName = boldCodeFontName ?? DefaultDefinitionFontName;

			Identifier = CreateStyleClass ("code");
			Identifier.SetFont (CodeFontName, CodeFontSize);
			Identifier.SetForeground (IdentifierColor);

			Definition = CreateStyleClass ("d");
			Definition.SetFont (CodeDefinitionFontName, CodeFontSize);
			Definition.SetForeground (DefinitionColor);

			Therefore = CreateStyleClass ("t");
			// Unlike Definition, this uses the static default bold font, so a custom
			// boldCodeFontName does not reach it.
			Therefore.SetFont (DefaultDefinitionFontName, FontSize * FontScale);
			Therefore.SetForeground (IdentifierColor);

			Heading1 = CreateStyleClass ("h1");
			Heading1.SetFont (HeadingFontName, Heading1FontSize * FontScale);
			Heading1.SetForeground (HeadingColor);
			
			Heading2 = CreateStyleClass ("h2");
			Heading2.SetFont (HeadingFontName, Heading2FontSize * FontScale);
			Heading2.SetForeground (HeadingColor);
			
			Heading3 = CreateStyleClass ("h3");
			Heading3.SetFont (HeadingFontName, Heading3FontSize * FontScale);
			Heading3.SetForeground (HeadingColor);
			
			Heading4 = CreateStyleClass ("h4");
			Heading4.SetFont (HeadingFontName, Heading4FontSize * FontScale);
			Heading4.SetForeground (HeadingColor);

			// Hidden headings keep their heading sizes but use the body font and the hidden
			// colour.
			Heading1Hidden = CreateStyleClass ("hiddenh1");
			Heading1Hidden.SetFont (BodyFontName, Heading1FontSize * FontScale);
			Heading1Hidden.SetForeground (HiddenColor);
			
			Heading2Hidden = CreateStyleClass ("hiddenh2");
			Heading2Hidden.SetFont (BodyFontName, Heading2FontSize * FontScale);
			Heading2Hidden.SetForeground (HiddenColor);
			
			Heading3Hidden = CreateStyleClass ("hiddenh3");
			Heading3Hidden.SetFont (BodyFontName, Heading3FontSize * FontScale);
			Heading3Hidden.SetForeground (HiddenColor);
			
			Heading4Hidden = CreateStyleClass ("hiddenh4");
			Heading4Hidden.SetFont (BodyFontName, Heading4FontSize * FontScale);
			Heading4Hidden.SetForeground (HiddenColor);

			Body = CreateStyleClass ("body");
			Body.SetFont (BodyFontName, BodyFontSize * FontScale);
			Body.SetForeground (BodyColor);

			QuotedBody = CreateStyleClass ("quot");
			QuotedBody.SetFont (ItalicBodyFontName, BodyFontSize * FontScale);
			QuotedBody.SetForeground (BodyColor);

			Bold = CreateStyleClass ("strong");
			Bold.SetFont (BoldFontName, BodyFontSize * FontScale);
			Bold.SetForeground (BodyColor);
			
			Italic = CreateStyleClass ("em");
			Italic.SetFont (ItalicBodyFontName, BodyFontSize * FontScale);
			Italic.SetForeground (BodyColor);
			
			Link = CreateStyleClass ("a");
			Link.SetFont (BodyFontName, BodyFontSize * FontScale);
			Link.SetForeground (LinkColor);
			Link.SetUnderline (UnderlineStyle.Thick, LinkColor);
			
			// Has the same class name and colour as Link, but no underline is set.
			BadLink = CreateStyleClass ("a");
			BadLink.SetFont (BodyFontName, BodyFontSize * FontScale);
			BadLink.SetForeground (LinkColor);

			Ref = CreateStyleClass ("r");
			// References use the smaller RefFontSize, which is 12 × scale, together with the
			// hidden colour.
			Ref.SetFont (BodyFontName, RefFontSize * FontScale);
			Ref.SetForeground (HiddenColor);
			
			// Only a background is set here; font and foreground are left unset on this style.
			Computed = CreateStyleClass ("ans");
			Computed.SetBackground (ComputedColor);
			
			Hidden = CreateStyleClass ("hidden");
			Hidden.SetForeground (HiddenColor);
			
			// The token styles from here on set a colour only, not a font, except Symbol, which
			// sets a font only.
			Number = CreateStyleClass ("n");
			Number.SetForeground (NumberColor);
			
			String = CreateStyleClass ("s");
			String.SetForeground (StringColor);

			Xml = CreateStyleClass ("xml");
			Xml.SetForeground (XmlColor);
			
			Unit = CreateStyleClass ("u");
			Unit.SetForeground (UnitColor);

			Keyword = CreateStyleClass ("k");
			Keyword.SetForeground (KeywordColor);
			
			Symbol = CreateStyleClass ("sy");
			Symbol.SetFont (ItalicCodeFontName, FontSize * FontScale);
			
			Comment = CreateStyleClass ("c");
			Comment.SetForeground (CommentColor);
			// The underline style is set explicitly to None, with the body colour.
			Comment.SetUnderline (UnderlineStyle.None, BodyColor);

			// The two parse-problem styles set only an underline, in the error or incomplete
			// colour.
			ParseError = CreateStyleClass ("err");
			ParseError.SetUnderline (UnderlineStyle.Single, ErrorLineColor);
			
			ParseIncomplete = CreateStyleClass ("incl");
			ParseIncomplete.SetUnderline (UnderlineStyle.Single, IncompleteLineColor);

		}

		/// <summary>
		/// Exposes the same list that CreateStyleClass and LinkTo append to, so enumerating it sees
		/// later additions.
		/// </summary>
		public IEnumerable<IRichTextAttributes> KnownClasses {
			get {
				return knownClasses;
			}
		}

		/// <summary>
		/// Routes every style through the factory when one is given and records the result, so
		/// KnownClasses lists styles in the order they were created.
		/// </summary>
		private IRichTextAttributes CreateStyleClass (string name)
		{
			IRichTextAttributes a = createStyle == null ? new RichTextAttributes(name) : createStyle (name);
			knownClasses.Add (a);
			return a;
		}

		/// <summary>
		/// Each call creates and records a new attribute object with the link colour and the
		/// target; unlike Link, it sets no font or underline.
		/// </summary>
		public IRichTextAttributes LinkTo (string url)
		{
			var attr = CreateStyleClass ("a");
			attr.Link = url;
			attr.SetForeground (LinkColor);
			return attr;
		}

		/// <summary>
		/// Converts a 0–1 grey level to an opaque colour by rounding to the nearest byte; for
		/// example, 0.15 × 255 + 0.5 = 38.75 truncates to 38 for each channel, and alpha 1 gives
		/// 255.
		/// </summary>
		static Color White (double white, double alpha = 1.0)
		{
			var c = (int)(white * 255 + 0.5);
			return Color.FromArgb ((int)(alpha * 255 + 0.5), c, c, c);
		}

		/// <summary>
		/// Uses the same round-to-nearest rule as White for each of the four channels.
		/// </summary>
		static Color Rgb (double red, double green, double blue, double alpha = 1.0)
		{
			return Color.FromArgb ((int)(alpha * 255 + 0.5), (int)(red * 255 + 0.5), (int)(green * 255 + 0.5), (int)(blue * 255 + 0.5));
		}
	}

	/// <summary>
	/// Helpers that set related attribute properties together, so that style setup reads as one
	/// call per aspect.
	/// </summary>
	public static class RichTextAttributesExtensions
	{
		public static void SetFont (this IRichTextAttributes attrs, string fontName, float size)
		{
			attrs.FontName = fontName;
			attrs.FontSize = size;			
		}
		
		public static void SetUnderline (this IRichTextAttributes attrs, UnderlineStyle style, Color color)
		{
			attrs.UnderlineStyle = style;
			attrs.UnderlineColor = color;
		}
		
		public static void SetForeground (this IRichTextAttributes attrs, Color color)
		{
			attrs.ForegroundColor = color;
		}
		
		public static void SetBackground (this IRichTextAttributes attrs, Color color)
		{
			attrs.BackgroundColor = color;
		}
	}
}
