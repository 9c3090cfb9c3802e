/*
 * Tests two ways out of the editor. A clicked link goes to whatever xdg-open comes first on PATH,
 * and a "= ?" line is answered by the search service named in CALCA_SEARCH_URL. Each test changes
 * a process-wide environment variable before starting the form, then restores or clears it in
 * finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Calca.Windows.Tests
{
  public class LinkAndSearchTests
  {
    [Fact]
    public void ClickingALinkOpensItInTheBrowser()
    {
      // A stand-in xdg-open that records what it was asked to open
      var opened = Ui.TempFile("opened.txt", null);
      var bin = Path.GetDirectoryName(opened);
      var opener = Path.Combine(bin, "xdg-open");
      // The script writes its first argument plus a newline into opened.txt, which is why the
      // assertion expects a trailing \n.
      File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
      // Without the execute bit the shell cannot run the script as a command.
      Process.Start("chmod", "+x '" + opener + "'").WaitForExit();
      var path = Environment.GetEnvironmentVariable("PATH");
      // Putting the temp directory first makes this xdg-open win over any installed one.
      Environment.SetEnvironmentVariable("PATH", bin + ":" + path);

      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Type(form, "see https://example.org/page for more");
        // What the editor raises when the link is clicked
        Ui.Call(Ui.Canvas(form), "OnLinkClicked", new LinkClickedEventArgs("https://example.org/page"));
        // xdg-open runs as its own process, so this polls up to 50 × 100 ms, about five seconds,
        // for its output file.
        for (var i = 0; i < 50 && !File.Exists(opened); i++)
        {
          Thread.Sleep(100);
        }
        Assert.Equal("https://example.org/page\n", File.ReadAllText(opened));
      }
      finally
      {
        Environment.SetEnvironmentVariable("PATH", path);
        Ui.Close(form);
      }
    }

    [Fact]
    public void AWebSearchAnswerReplacesItsQuestionMark()
    {
      // The search goes to the loopback stand-in of stubs/Servers, not to the web
      var directory = Path.GetDirectoryName(new Uri(typeof(LinkAndSearchTests).Assembly.CodeBase).LocalPath);
      // Walks up from the test assembly's folder until it reaches a folder holding
      // stubs/Servers/search_server.py.
      while (!File.Exists(Path.Combine(directory, "stubs", "Servers", "search_server.py")))
      {
        directory = Path.GetDirectoryName(directory);
      }
      var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(directory, "stubs", "Servers", "search_server.py") + "\" 0")
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
      });
      // The server's first output line is taken as the search URL.
      Environment.SetEnvironmentVariable("CALCA_SEARCH_URL", server.StandardOutput.ReadLine());

      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Type(form, "gravity on mars = ?");
        var canvas = Ui.Canvas(form);
        // Each Pump takes about 100 ms, so the answer gets up to about ten seconds to replace the
        // trailing ?.
        for (var i = 0; i < 100 && canvas.Text.EndsWith("?"); i++)
        {
          Ui.Pump();
        }
        Assert.Equal("gravity on mars = 3.721 m/s^2 #googled", canvas.Text);
      }
      finally
      {
        Environment.SetEnvironmentVariable("CALCA_SEARCH_URL", null);
        server.Kill();
        Ui.Close(form);
      }
    }
  }
}
