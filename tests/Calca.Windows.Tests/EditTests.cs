/*
 * Drives the Windows Forms window through the Ui helpers: each test starts a form, makes a new
 * document, types or presses keys, then checks the canvas text, colours, underlines, menu captions
 * and the clipboard. Every test closes its form in a finally block, so a failed assertion still
 * shuts the window.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Calca.Windows.Tests
{
  public class EditTests
  {
    [Fact]
    public void TypingEvaluatesAndColours()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        // The last line is left unfinished with an open parenthesis.
        Ui.Type(form, "x = 30\nx * 2 =>\ny = (3 +\n");
        var canvas = Ui.Canvas(form);
        Assert.Contains("x * 2 => 60", canvas.Text);

        canvas.Select(canvas.Text.IndexOf("30"), 2);
        var number = TextStyle.Current.NumberColor;
        // FromArgb(r, g, b) sets alpha to 255, so only the RGB parts of the style's number colour
        // are compared.
        Assert.Equal(Color.FromArgb(number.R, number.G, number.B).ToArgb(), canvas.SelectionColor.ToArgb());

        canvas.Select(canvas.Text.IndexOf("("), 1);
        // The '(' of the unfinished line is underlined, while the '*' of the complete line is not.
        Assert.True(canvas.SelectionFont.Underline);
        canvas.Select(canvas.Text.IndexOf("*"), 1);
        Assert.False(canvas.SelectionFont.Underline);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void EnterAfterAnAnswerStartsTheNextLine()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        // Enter right after the arrow must leave the answer " 3" on its line and put "abc" on the
        // next.
        Ui.Press(form, "1 + 2 =>\nabc");
        Assert.Equal("1 + 2 => 3\nabc", Ui.Canvas(form).Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void TabIsFourSpacesAndBackspaceOnTheArrowTakesTheAnswer()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Press(form, "\t2 + 2 =>");
        // A Tab becomes four spaces before the expression.
        Assert.Equal("    2 + 2 => 4", Ui.Canvas(form).Text);
        Ui.Press(form, "\b");
        // A backspace just after the arrow takes its '>' and the answer together, leaving "    2 +
        // 2 =".
        Assert.Equal("    2 + 2 =", Ui.Canvas(form).Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void UndoAndRedoTyping()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Type(form, "2 + 2 =>");
        var canvas = Ui.Canvas(form);
        Assert.Equal("2 + 2 => 4", canvas.Text);
        // The Undo item's caption names the last action, and after an undo the Redo item's caption
        // does.
        Assert.Equal("Undo Typing", Ui.Menu(form, "Edit", "Undo Typing").Text);

        Ui.Click(form, "Edit", "Undo Typing");
        // Undoing the typing takes away the final '>' and the answer with it.
        Assert.Equal("2 + 2 =", canvas.Text);
        Assert.Equal("Redo Typing", Ui.Menu(form, "Edit", "Redo Typing").Text);

        Ui.Click(form, "Edit", "Redo Typing");
        Assert.Equal("2 + 2 => 4", canvas.Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void CutCopyPasteAndSelectAll()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Type(form, "abc");
        var canvas = Ui.Canvas(form);

        Ui.Click(form, "Edit", "Select All");
        Assert.Equal(3, canvas.SelectionLength);
        Ui.Click(form, "Edit", "Copy");
        Assert.Equal("abc", Clipboard.GetText());

        // Range (1, 1) is the "b", which Cut moves to the clipboard; Paste then puts it at offset
        // 2, the end of "ac".
        canvas.Select(1, 1);
        Ui.Click(form, "Edit", "Cut");
        Assert.Equal("ac", canvas.Text);
        Assert.Equal("b", Clipboard.GetText());

        canvas.Select(2, 0);
        Ui.Click(form, "Edit", "Paste");
        Assert.Equal("acb", canvas.Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }
  }
}
