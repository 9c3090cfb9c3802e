/*
 * Rtf gives every character the plain style, then lays the runs over it in the order AddAttributes
 * received them, so a later run wins on overlap. It writes a font table, a colour table and then
 * the text, adding control words only where a character's style differs from the one before.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Praeclarum;
using GraphicsColor = Praeclarum.Graphics.Color;

namespace Calca.Windows
{
  // Records the attribute runs that MathText.Format gives a text, and writes the text with them as RTF.
  class AttributedTextProvider : IRichText
  {
    class Run
    {
      public IRichTextAttributes Attributes;
      public StringRange Range;
    }

    // The look of one character
    struct CharacterStyle
    {
      public string FontName;
      public float FontSize;
      public GraphicsColor Foreground;
      public GraphicsColor Background;
      public UnderlineStyle Underline;
    }

    readonly List<Run> runs = new List<Run>();

    public string Text { get; private set; }

    public AttributedTextProvider(string text)
    {
      Text = text;
    }

    public void AddAttributes(IRichTextAttributes attributes, StringRange range)
    {
      runs.Add(new Run { Attributes = attributes, Range = range.FitIn(Text.Length) });
    }

    public string Rtf(TextStyle style)
    {
      var styles = new CharacterStyle[Text.Length];
      var plain = new CharacterStyle
      {
        FontName = TextStyle.FontName,
        FontSize = TextStyle.FontSize * style.FontScale,
        Foreground = GraphicsColor.FromArgb(255, 0, 0, 0),
      };
      for (var i = 0; i < styles.Length; i++)
      {
        styles[i] = plain;
      }
      foreach (var run in runs)
      {
        var a = run.Attributes;
        for (var i = run.Range.Location; i < run.Range.End; i++)
        {
          // An attribute counts only when set: a null font name, a size of zero or less, or a
          // zero-alpha colour keeps the earlier value.
          if (a.FontName != null)
          {
            styles[i].FontName = a.FontName;
          }
          if (a.FontSize > 0)
          {
            styles[i].FontSize = a.FontSize;
          }
          if (a.ForegroundColor.A > 0)
          {
            styles[i].Foreground = a.ForegroundColor;
          }
          if (a.BackgroundColor.A > 0)
          {
            styles[i].Background = a.BackgroundColor;
          }
          // A visible underline colour makes the run's style apply even when that style is None,
          // which clears an earlier underline; the colour itself is not written.
          if (a.UnderlineStyle != UnderlineStyle.None || a.UnderlineColor.A > 0)
          {
            styles[i].Underline = a.UnderlineStyle;
          }
        }
      }

      // The plain family is appended so the table is never empty; Distinct keeps first-seen order,
      // so a family's list index is its \f number. Bold and italic go to \b and \i instead.
      var fonts = styles.Select(s => FontFamily(s.FontName)).Append(FontFamily(plain.FontName)).Distinct().ToList();
      var colors = styles.SelectMany(s => new[] { s.Foreground, s.Background }).Where(c => c.A > 0).Distinct().ToList();

      var rtf = new StringBuilder();
      rtf.Append(@"{\rtf1\ansi\deff0{\fonttbl");
      for (var i = 0; i < fonts.Count; i++)
      {
        rtf.Append(@"{\f").Append(i).Append(' ').Append(fonts[i]).Append(";}");
      }
      rtf.Append(@"}{\colortbl;");
      foreach (var c in colors)
      {
        rtf.Append(@"\red").Append(c.R).Append(@"\green").Append(c.G).Append(@"\blue").Append(c.B).Append(';');
      }
      rtf.Append('}');

      for (var i = 0; i < Text.Length; i++)
      {
        var s = styles[i];
        if (i == 0 || !styles[i - 1].Equals(s))
        {
          rtf.Append(@"\f").Append(fonts.IndexOf(FontFamily(s.FontName)));
          // RTF sizes are in half-points: 11.25 points gives 22.5, which rounds to 22.
          rtf.Append(@"\fs").Append((int)System.Math.Round(s.FontSize * 2));
          rtf.Append(IsBold(s.FontName) ? @"\b" : @"\b0");
          rtf.Append(IsItalic(s.FontName) ? @"\i" : @"\i0");
          // Entry 0 of the colour table is the empty one after \colortbl, so list index i is
          // written as i + 1. A zero-alpha colour is not in the list and gives -1 + 1 = 0, which
          // is the default colour or no highlight.
          rtf.Append(@"\cf").Append(colors.IndexOf(s.Foreground) + 1);
          rtf.Append(@"\highlight").Append(colors.IndexOf(s.Background) + 1);
          rtf.Append(s.Underline == UnderlineStyle.None ? @"\ulnone" : s.Underline == UnderlineStyle.Thick ? @"\ulth" : @"\ul");
          rtf.Append(' ');
        }
        var ch = Text[i];
        // A \r is dropped and \n becomes \par, so \r\n ends one paragraph, not two.
        if (ch == '\n')
        {
          rtf.Append("\\par\n");
        }
        else if (ch == '\r')
        {
        }
        else if (ch == '\t')
        {
          rtf.Append(@"\tab ");
        }
        else if (ch == '\\' || ch == '{' || ch == '}')
        {
          rtf.Append('\\').Append(ch);
        }
        else if (ch > 127)
        {
          rtf.Append(@"\u").Append(((short)ch).ToString(CultureInfo.InvariantCulture)).Append('?');
        }
        else
        {
          rtf.Append(ch);
        }
      }
      rtf.Append('}');
      return rtf.ToString();
    }

    // Font names like "Arial Bold" are a family and a style
    static string FontFamily(string fontName)
    {
      return fontName.Replace(" Bold", "").Replace(" Italic", "");
    }

    static bool IsBold(string fontName)
    {
      return fontName.Contains(" Bold");
    }

    static bool IsItalic(string fontName)
    {
      return fontName.Contains(" Italic");
    }
  }
}
