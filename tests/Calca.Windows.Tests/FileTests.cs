/*
 * Exercises the Windows window's file handling: new, open, open in a new window, recent files
 * across a restart, drag and drop, save, a failed open at start-up, and the unsaved-changes
 * prompt. A dialog is answered by a handler registered with Ui.WhenDialogShows before the click
 * that shows it, and the window title "name - Calca" tells which document is open. One test runs
 * the built program as separate processes and drives their windows with xdotool.
 */
using System;
using System.Diagnostics;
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
        // The handler is set before the click, since the click is what shows the dialog.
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
        // This window keeps its own document; the chosen file goes to another process, found and
        // killed by its argument.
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

      // Reload re-reads the stored settings, so the second form sees the recent list the first one
      // saved.
      Properties.Settings.Default.Reload();
      form = Ui.Start();
      try
      {
        // What a click on the menu bar raises
        Ui.Call(form.MainMenuStrip, "OnMenuActivate", EventArgs.Empty);
        // Each Open Recent item is titled with the file's full path.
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
        // The drop is made by calling OnDragDrop directly with a file-drop DataObject holding one
        // path.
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
        // Right after Save As there are no changes, so Save is disabled until the newline is
        // typed; that save then writes the trailing newline.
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
    public void AFileThatCannotBeOpenedAtStartLeavesANewDocument()
    {
      var path = Path.Combine(Ui.TempFile("gone", null), "notes.calca"); // in a folder that isn't there
      var home = Path.GetDirectoryName(Ui.TempFile("home", null)); // the started Calcas' settings and first folder
      var info = new ProcessStartInfo(typeof(DocumentForm).Assembly.Location) { UseShellExecute = false, WorkingDirectory = home };
      info.EnvironmentVariables["HOME"] = home;
      info.EnvironmentVariables["XDG_DATA_HOME"] = home;
      var first = Process.Start(info); // the first run opens the Introduction, the next the file given
      Process calca = null;
      try
      {
        Ui.WaitForWindow("Calca Introduction.calca - Calca");
        // The path is quoted so that it stays a single argument if it holds spaces.
        info.Arguments = "\"" + path + "\"";
        calca = Process.Start(info);
        Ui.Xdotool("windowfocus --sync " + Ui.WaitForWindow("Calca") + " key Return"); // the message
        Ui.Xdotool("windowfocus --sync " + Ui.WaitForWindow("Untitled - Calca") + " type \"1+1=>\"");
        Ui.Xdotool("key ctrl+s");
        // Return accepts the save dialog's suggestion, which puts Untitled.calca in the home
        // folder; the file must hold the evaluated "1+1=> 2".
        Ui.Xdotool("windowfocus --sync " + Ui.WaitForWindow("Save Calculation") + " key Return");
        Ui.WaitForWindow("Untitled.calca - Calca");
        Assert.Equal("1+1=> 2", File.ReadAllText(Path.Combine(home, "Untitled.calca")));
      }
      finally
      {
        // calca stays null if the second start was never reached; only processes still running are
        // killed.
        foreach (var process in new[] { first, calca })
        {
          if (process != null && !process.HasExited)
          {
            process.Kill();
          }
        }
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
        // Records the dialog's title and the texts of its controls, then cancels.
        question = d.Text + ": " + string.Join(" ", Ui.Controls(d).Select(c => c.Text));
        Ui.ClickButton(d, "Cancel");
      });
      form.Close();
      Ui.Pump();
      Assert.Equal("Calca: Yes No Cancel", question);
      // Cancelling keeps the form open; Ui.Close then must leave it disposed.
      Assert.True(form.Visible);
      Ui.Close(form);
      Assert.True(form.IsDisposed);
    }
  }
}
