using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Calca.Windows.Tests
{
  public class FileTests
  {
    [Fact]
    public void NewGivesAnUntitledDocument()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Assert.Equal("Untitled - Calca", form.Text);
        Assert.Equal("", Ui.Canvas(form).Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void OpenShowsTheFileEvaluated()
    {
      var path = Ui.TempFile("sums.calca", "a = 2\na + 5 =>\n");
      var form = Ui.Start();
      try
      {
        Ui.WhenDialogShows(d => Ui.ChooseFile(d, path, "Open"));
        Ui.Click(form, "File", "Open...");
        Assert.Equal("sums.calca - Calca", form.Text);
        Assert.Contains("a + 5 => 7", Ui.Canvas(form).Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void OpenInNewWindowStartsAnotherCalca()
    {
      var path = Ui.TempFile("other.calca", "1 + 1 =>\n");
      var form = Ui.Start();
      try
      {
        Ui.WhenDialogShows(d => Ui.ChooseFile(d, path, "Open"));
        Ui.Click(form, "File", "Open in New Window...");
        Assert.Equal("Calca Introduction.calca - Calca", form.Text);
        Ui.KillProcessWithArgument(path);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void OpenRecentListSurvivesARestart()
    {
      var path = Ui.TempFile("recent.calca", "b = 4\n");
      var form = Ui.Start();
      Ui.WhenDialogShows(d => Ui.ChooseFile(d, path, "Open"));
      Ui.Click(form, "File", "Open...");
      Ui.Close(form);

      Properties.Settings.Default.Reload();
      form = Ui.Start();
      try
      {
        // What a click on the menu bar raises
        Ui.Call(form.MainMenuStrip, "OnMenuActivate", EventArgs.Empty);
        var recent = Ui.Menu(form, "File", "Open Recent").DropDownItems.Cast<ToolStripItem>();
        recent.Single(i => i.Text == path).PerformClick();
        Ui.Pump();
        Assert.Equal("recent.calca - Calca", form.Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void DroppingAFileOpensIt()
    {
      var path = Ui.TempFile("dropped.calca", "c = 1\n");
      var form = Ui.Start();
      try
      {
        var data = new DataObject(DataFormats.FileDrop, new[] { path });
        Ui.Call(form, "OnDragDrop", new DragEventArgs(data, 0, 10, 10, DragDropEffects.Copy, DragDropEffects.Copy));
        Ui.Pump();
        Assert.Equal("dropped.calca - Calca", form.Text);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void SaveAsThenSaveWriteTheFile()
    {
      var path = Ui.TempFile("saved.calca", null);
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Type(form, "3 * 3 =>");
        Ui.WhenDialogShows(d => Ui.ChooseFile(d, path, "Save"));
        Ui.Click(form, "File", "Save As...");
        Assert.Equal("3 * 3 => 9", File.ReadAllText(path));
        Assert.Equal("saved.calca - Calca", form.Text);
        Assert.False(Ui.Menu(form, "File", "Save").Enabled);

        Ui.Type(form, "\n");
        Assert.True(Ui.Menu(form, "File", "Save").Enabled);
        Ui.Click(form, "File", "Save");
        Assert.Equal("3 * 3 => 9\n", File.ReadAllText(path));
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void ClosingWithUnsavedChangesAsksToSave()
    {
      var form = Ui.Start();
      Ui.Click(form, "File", "New");
      Ui.Type(form, "x");
      string question = null;
      Ui.WhenDialogShows(d =>
      {
        question = d.Text + ": " + string.Join(" ", Ui.Controls(d).Select(c => c.Text));
        Ui.ClickButton(d, "Cancel");
      });
      form.Close();
      Ui.Pump();
      Assert.Equal("Calca: Yes No Cancel", question);
      Assert.True(form.Visible);
      Ui.Close(form);
      Assert.True(form.IsDisposed);
    }
  }
}
