using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Calca.Windows.Tests
{
  // Drives the program as a user would: starts it as Program does, clicks menu items, types, answers dialogs.
  static class Ui
  {
    public static DocumentForm Start()
    {
      // Every test starts as a first run with precision 4 and normal font, whatever earlier tests
      // saved.
      Properties.Settings.Default.RunCount = 0;
      Properties.Settings.Default.Precision = 4;
      Properties.Settings.Default.FontScale = 1;
      var form = Program.Start();
      form.Show();
      Pump();
      return form;
    }

    public static void Pump()
    {
      // Ten rounds of DoEvents with 10 ms sleeps, about 100 ms, let posted messages and timers
      // run.
      for (var i = 0; i < 10; i++)
      {
        Application.DoEvents();
        Thread.Sleep(10);
      }
    }

    // Closes the window, answering No if it asks to save
    public static void Close(Form form)
    {
      // The timer is set before Close because the save question is modal and Close waits on it. It
      // is disposed afterwards in case no question came.
      var timer = WhenDialogShows(d => ClickButton(d, "No"));
      form.Close();
      timer.Dispose();
      form.Dispose();
      Pump();
    }

    public static ToolStripMenuItem Menu(Form form, params string[] path)
    {
      ToolStripItemCollection items = form.MainMenuStrip.Items;
      ToolStripMenuItem item = null;
      foreach (var name in path)
      {
        // Menu texts are matched without their "&" markers, and First throws if a step isn't
        // found.
        item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == name);
        items = item.DropDownItems;
      }
      return item;
    }

    public static void Click(Form form, params string[] path)
    {
      Menu(form, path).PerformClick();
      Pump();
    }

    public static Canvas Canvas(Form form)
    {
      return Controls(form).OfType<Canvas>().Single();
    }

    public static IEnumerable<Control> Controls(Control parent)
    {
      foreach (Control c in parent.Controls)
      {
        yield return c;
        foreach (var d in Controls(c))
        {
          yield return d;
        }
      }
    }

    // Types text at the end of the document, one key at a time
    public static void Type(Form form, string text)
    {
      var canvas = Canvas(form);
      foreach (var ch in text)
      {
        // The caret moves to the end before every character, so typing doesn't depend on a
        // selection left by earlier steps.
        canvas.Select(canvas.TextLength, 0);
        canvas.SelectedText = ch.ToString();
        Application.DoEvents();
      }
      Pump();
    }

    // Types text at the cursor as a keyboard does, through the canvas's key messages: for each key a key down, its
    // character and a key up (\n is Enter; the key code is right for letters, digits, space, Enter, Tab, Backspace)
    public static void Press(Form form, string text)
    {
      var canvas = Canvas(form);
      foreach (var c in text)
      {
        // "\n" becomes "\r", the character that Enter produces.
        var ch = c == '\n' ? '\r' : c;
        var key = (Keys)char.ToUpper(ch);
        Call(canvas, "WndProc", Message.Create(canvas.Handle, 0x100, (IntPtr)key, IntPtr.Zero)); // WM_KEYDOWN
        Call(canvas, "WndProc", Message.Create(canvas.Handle, 0x102, (IntPtr)ch, IntPtr.Zero)); // WM_CHAR
        Call(canvas, "WndProc", Message.Create(canvas.Handle, 0x101, (IntPtr)key, IntPtr.Zero)); // WM_KEYUP
        Application.DoEvents();
      }
      Pump();
    }

    // Acts on the next modal window (a dialog or a message box) as soon as it shows
    public static System.Windows.Forms.Timer WhenDialogShows(Action<Form> act)
    {
      // Forms already open are excluded, so the first new visible form is taken as the dialog.
      var before = Application.OpenForms.Cast<Form>().ToList();
      var timer = new System.Windows.Forms.Timer { Interval = 100 };
      timer.Tick += (s, e) =>
      {
        var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
        if (dialog == null)
        {
          return;
        }
        // Stopped before act runs so it fires once, even if act enters a modal loop of its own.
        timer.Stop();
        timer.Dispose();
        act(dialog);
      };
      timer.Start();
      return timer;
    }

    public static void ClickButton(Form dialog, string text)
    {
      Controls(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();
    }

    // Types a full path into a file dialog and presses its Open or Save button
    public static void ChooseFile(Form dialog, string path, string button)
    {
      // The editable combo box is taken as the dialog's file name field.
      Controls(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
      ClickButton(dialog, button);
    }

    public static string TempFile(string name, string text)
    {
      // A fresh folder for each call, so names like sums.calca never clash.
      var dir = Path.Combine(Path.GetTempPath(), "calca-tests-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      var path = Path.Combine(dir, name);
      if (text != null)
      {
        File.WriteAllText(path, text);
      }
      return path;
    }

    // Ends (by its id) the Calca process that the program started on the given file; fails if there is none
    public static void KillProcessWithArgument(string argument)
    {
      for (var i = 0; i < 50; i++)
      {
        // Processes can end or be unreadable during the scan, hence the skips. The scan repeats
        // for up to 5 s.
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
          int id;
          string commandLine;
          try
          {
            if (!int.TryParse(Path.GetFileName(dir), out id))
            {
              continue;
            }
            commandLine = File.ReadAllText(Path.Combine(dir, "cmdline"));
          }
          catch (IOException)
          {
            continue;
          }
          catch (System.UnauthorizedAccessException)
          {
            continue;
          }
          if (commandLine.Contains("Calca.exe") && commandLine.Contains(argument))
          {
            System.Diagnostics.Process.GetProcessById(id).Kill();
            return;
          }
        }
        Thread.Sleep(100);
      }
      throw new Exception("No Calca was started on " + argument);
    }

    // Runs xdotool on the display, to act on another Calca process's windows; returns what it prints
    public static string Xdotool(string arguments)
    {
      var info = new System.Diagnostics.ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      using (var process = System.Diagnostics.Process.Start(info))
      {
        var output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd(); // X errors of windows that went while it looked
        process.WaitForExit();
        return output.Trim();
      }
    }

    // Waits for a shown window with this exact title and returns its id; fails if none shows
    public static string WaitForWindow(string title)
    {
      for (var i = 0; i < 100; i++)
      {
        // The title is a regular expression anchored with "^" and "$", so "Calca" does not match
        // "Untitled - Calca". The first id is used when several match.
        var id = Xdotool("search --onlyvisible --name \"^" + title + "$\"");
        if (id != "")
        {
          return id.Split('\n')[0];
        }
        Thread.Sleep(100);
      }
      throw new Exception("No window " + title);
    }

    public static object Call(object target, string method, params object[] args)
    {
      var type = target.GetType();
      // GetMethod doesn't return private methods of base types, so the search climbs until a type
      // has it, and it throws if none does.
      while (type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) == null)
      {
        type = type.BaseType;
      }
      return type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
    }
  }
}
