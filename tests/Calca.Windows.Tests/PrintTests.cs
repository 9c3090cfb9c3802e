/*
 * Drives the File menu's print commands, answering each modal dialog through Ui.WhenDialogShows.
 * Print must add exactly one file to ~/PDF. Print Preview must render several pages only in
 * preview mode, even after an earlier Print. Page Setup must show its titled dialog.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Calca.Windows.Tests
{
  // Printing needs a printer: .ci/run gives CUPS a PDF printer (cups-pdf), which writes to ~/PDF
  public class PrintTests
  {
    [Fact]
    public void PrintWritesThePagesToThePrinter()
    {
      var output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
      // Counting files already there keeps earlier runs' output from passing the test; a missing
      // folder counts as zero.
      var before = Directory.Exists(output) ? Directory.GetFiles(output).Length : 0;
      var form = Ui.Start();
      try
      {
        // Queued before the click because the print dialog is modal.
        Ui.WhenDialogShows(d => Ui.ClickButton(d, "OK"));
        Ui.Click(form, "File", "Print...");
        // The printer writes in the background, so this polls up to 100 × 100 ms for the folder to
        // appear or gain a file.
        for (var i = 0; i < 100 && (!Directory.Exists(output) || Directory.GetFiles(output).Length == before); i++)
        {
          Thread.Sleep(100);
        }
        Assert.Equal(before + 1, Directory.GetFiles(output).Length);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void PrintPreviewShowsThePagesEvenAfterAPrint()
    {
      var form = Ui.Start();
      try
      {
        Ui.WhenDialogShows(d => Ui.ClickButton(d, "OK"));
        Ui.Click(form, "File", "Print...");

        // Reads the form's private printDocument by reflection so the handler below sees every
        // page it renders.
        var document = (PrintDocument)typeof(DocumentForm).GetField("printDocument", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        var previewPages = 0;
        var printedPages = 0;
        document.PrintPage += (s, e) =>
        {
          // IsPreview separates preview rendering from real printing, keeping the two counts
          // apart.
          if (document.PrintController.IsPreview)
          {
            previewPages++;
          }
          else
          {
            printedPages++;
          }
        };
        Form preview = null;
        Ui.WhenDialogShows(d =>
        {
          preview = d;
          // Pumping lets the preview render its pages before the dialog is closed.
          Ui.Pump();
          Ui.ClickButton(d, "Close");
        });
        Ui.Click(form, "File", "Print Preview...");
        Assert.IsType<PrintPreviewDialog>(preview);
        Assert.True(previewPages > 1);
        // Zero printed pages shows the preview did not send anything to the printer.
        Assert.Equal(0, printedPages);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void PageSetupShowsItsDialog()
    {
      var form = Ui.Start();
      try
      {
        string title = null;
        Ui.WhenDialogShows(d =>
        {
          title = d.Text;
          Ui.ClickButton(d, "OK");
        });
        Ui.Click(form, "File", "Page Setup...");
        Assert.Equal("Page Setup", title);
      }
      finally
      {
        Ui.Close(form);
      }
    }
  }
}
