/*
 * Checks the Help menu: each help item writes a temporary .calca file starting with its heading
 * and opens it in its own Calca process, which the test then ends; About shows a dialog titled
 * About Calca.
 */
using System.IO;
using Xunit;

namespace Calca.Windows.Tests
{
  public class HelpTests
  {
    [Fact]
    public void HelpDocumentsOpenInNewWindows()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        foreach (var name in new[] { "Introduction", "Examples", "Reference", "Plots" })
        {
          Ui.Click(form, "Help", name);
          var path = Path.Combine(Path.GetTempPath(), "Calca " + name + ".calca");
          Assert.StartsWith("# Calca " + name, File.ReadAllText(path));
          // Ends the Calca process started on that file, polling up to 50 × 100 ms and throwing if
          // none appears.
          Ui.KillProcessWithArgument(path);
        }
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void AboutShowsTheAboutBox()
    {
      var form = Ui.Start();
      try
      {
        string title = null;
        // Queued before the click because the About box is modal and the click only returns once
        // it closes.
        Ui.WhenDialogShows(d =>
        {
          title = d.Text;
          Ui.ClickButton(d, "OK");
        });
        Ui.Click(form, "Help", "About...");
        Assert.Equal("About Calca", title);
      }
      finally
      {
        Ui.Close(form);
      }
    }
  }
}
