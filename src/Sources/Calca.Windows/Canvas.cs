using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Praeclarum;

namespace Calca.Windows
{
  // The document editor: a RichTextBox that shows the formatted text of a MathText.
  class Canvas : RichTextBox
  {
    int updating;

    public MathText Math { get; set; }

    public bool IsUpdating { get { return updating > 0; } }

    public void BeginUpdating()
    {
      updating++;
    }

    public void EndUpdating()
    {
      updating--;
    }

    public StringRange SelectedRange
    {
      get { return new StringRange(SelectionStart, SelectionLength); }
    }

    // Shows new formatted text (rtf, whose plain text is text), keeping the selection
    public void UpdateText(string rtf, string text)
    {
      var start = SelectionStart;
      var length = SelectionLength;
      BeginUpdating();
      try
      {
        Rtf = rtf;
        start = System.Math.Min(start, text.Length);
        Select(start, System.Math.Min(length, text.Length - start));
      }
      finally
      {
        EndUpdating();
      }
    }

    // Replaces text as an edit of the user's, so it is evaluated and can be undone
    public void Replace(StringReplacement replacement)
    {
      var start = SelectionStart;
      var length = SelectionLength;
      Select(replacement.Range.Location, replacement.Range.Length);
      SelectedText = replacement.Text;
      if (start > replacement.Range.Location)
      {
        start = System.Math.Max(replacement.Range.Location, start + replacement.Text.Length - replacement.Range.Length);
      }
      Select(System.Math.Min(start, TextLength), length);
    }

    // The user's typed keys go through the math's rules for edits: Enter before an answer goes to the end of the
    // line, typing inside an answer is refused, a tab is four spaces, deleting the > of => takes the answer with it.
    // Tab, Backspace and Delete are taken on key down, where Mono's box acts on them.
    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
      var key = e.Modifiers == Keys.None ? e.KeyCode : Keys.None;
      var start = SelectionLength > 0 || key != Keys.Back ? SelectionStart : SelectionStart - 1;
      var range = new StringRange(start, key == Keys.Tab ? SelectionLength : System.Math.Max(SelectionLength, 1));
      var deletes = (key == Keys.Back || key == Keys.Delete) && start >= 0 && range.End <= TextLength;
      if (!e.Handled && (key == Keys.Tab || deletes))
      {
        e.Handled = e.SuppressKeyPress = Edit(key == Keys.Tab ? "\t" : "", range);
      }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
      base.OnKeyPress(e);
      if (!e.Handled && (e.KeyChar >= ' ' || e.KeyChar == '\r'))
      {
        e.Handled = Edit(e.KeyChar == '\r' ? "\n" : e.KeyChar.ToString(), SelectedRange);
      }
    }

    // Applies what the math makes of an edit, with the cursor after the inserted text; false leaves it to the box
    bool Edit(string text, StringRange range)
    {
      var edit = new StringReplacement(text, range);
      var replacement = Math == null ? edit : Math.GetReplacementText(edit);
      if (replacement == edit)
      {
        return false;
      }
      if (replacement.Text.Length > 0 || replacement.Range.Length > 0)
      {
        Replace(replacement);
      }
      Select(replacement.Range.Location + replacement.Text.Length, 0);
      return true;
    }

    // Pastes plain text: the document's formatting comes from its math, not from the clipboard
    public new void Paste()
    {
      Paste(DataFormats.GetFormat(DataFormats.UnicodeText));
    }

    // Prints the text from index from up to index to on one page; returns the index where the next page starts
    public int Print(int from, int to, PrintPageEventArgs e)
    {
      var text = Text.Substring(from, to - from);
      // The margins are in hundredths of an inch; drawing in points keeps them so on every platform
      e.Graphics.PageUnit = GraphicsUnit.Point;
      var margins = e.MarginBounds;
      var bounds = new RectangleF(margins.X * 0.72f, margins.Y * 0.72f, margins.Width * 0.72f, margins.Height * 0.72f);
      var format = new StringFormat(StringFormatFlags.LineLimit);
      int charactersFitted;
      int linesFilled;
      e.Graphics.MeasureString(text, Font, bounds.Size, format, out charactersFitted, out linesFilled);
      if (charactersFitted <= 0)
      {
        return to;
      }
      e.Graphics.DrawString(text.Substring(0, charactersFitted), Font, Brushes.Black, bounds, format);
      return from + charactersFitted;
    }
  }
}
