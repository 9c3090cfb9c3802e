/*
 * Checks the View and Format menus against what the canvas shows and what gets saved. A plot line
 * gets a PlotControl whose curve spans the width, and View > Plots hides and shows its container.
 * Font size and precision commands re-render the text and persist in the settings. Each test
 * reloads those settings to read back the saved values. Expectations start from the Precision 4
 * and FontScale 1 that Ui.Start sets.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace Calca.Windows.Tests
{
  public class ViewTests
  {
    [Fact]
    public void APlotLineShowsItsCurveAndViewPlotsToggles()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Type(form, "plot(sin(x))");
        // Single fails the test if the plot line produced no PlotControl or more than one.
        var plot = Ui.Controls(form).OfType<PlotControl>().Single();
        Assert.True(plot.Visible && plot.Parent.Visible);

        // The first plot colour is a blue; the background, grid and labels are greys
        using (var bitmap = new Bitmap(plot.Width, plot.Height))
        {
          plot.DrawToBitmap(bitmap, new Rectangle(0, 0, plot.Width, plot.Height));
          // Counts columns holding at least one pixel whose blue exceeds its red by over 80; for a
          // 400-pixel-wide plot, more than 360 such columns are needed.
          var curveColumns = Enumerable.Range(0, bitmap.Width).Count(x =>
            Enumerable.Range(0, bitmap.Height).Select(y => bitmap.GetPixel(x, y)).Any(c => c.B > c.R + 80));
          Assert.True(curveColumns > bitmap.Width * 0.9, curveColumns + " of " + bitmap.Width);
        }

        Ui.Click(form, "View", "Plots");
        // The check is on the parent, the container that View > Plots hides.
        Assert.False(plot.Parent.Visible);
        Ui.Click(form, "View", "Plots");
        Assert.True(plot.Parent.Visible);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void FontSizeChangesAreSavedAndReRender()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Type(form, "1 + 1 =>");
        var canvas = Ui.Canvas(form);
        // Selecting the first character makes SelectionFont report that text's font; this first
        // reading is the size at FontScale 1.
        canvas.Select(0, 1);
        var normal = canvas.SelectionFont.Size;

        Ui.Click(form, "Format", "Increase Font Size");
        // Reload rereads the stored settings, so the assertion checks what was saved, not just the
        // in-memory value.
        Properties.Settings.Default.Reload();
        // Compared to three decimal places.
        Assert.Equal(1.1546f, Properties.Settings.Default.FontScale, 3);
        canvas.Select(0, 1);
        Assert.True(canvas.SelectionFont.Size > normal);

        Ui.Click(form, "Format", "Decrease Font Size");
        // Two decreases from the raised scale take it below 1, so the text must end up smaller
        // than normal.
        Ui.Click(form, "Format", "Decrease Font Size");
        Properties.Settings.Default.Reload();
        Assert.True(Properties.Settings.Default.FontScale < 1);
        canvas.Select(0, 1);
        Assert.True(canvas.SelectionFont.Size < normal);

        Ui.Click(form, "Format", "Normal Font Size");
        Properties.Settings.Default.Reload();
        Assert.Equal(1f, Properties.Settings.Default.FontScale);
        canvas.Select(0, 1);
        Assert.Equal(normal, canvas.SelectionFont.Size);
      }
      finally
      {
        Ui.Close(form);
      }
    }

    [Fact]
    public void PrecisionChangesAreSavedAndReRender()
    {
      var form = Ui.Start();
      try
      {
        Ui.Click(form, "File", "New");
        Ui.Type(form, "1/3 =>");
        var canvas = Ui.Canvas(form);
        // Four decimals because Ui.Start set Precision to 4.
        Assert.Equal("1/3 => 0.3333", canvas.Text);

        Ui.Click(form, "Format", "Increase Precision");
        // Checked before Reload, showing the new precision renders at once.
        Assert.Equal("1/3 => 0.33333", canvas.Text);
        Properties.Settings.Default.Reload();
        Assert.Equal(5, Properties.Settings.Default.Precision);

        Ui.Click(form, "Format", "Decrease Precision");
        // From 5, two steps down gives 3, so 1/3 shows as 0.333.
        Ui.Click(form, "Format", "Decrease Precision");
        Assert.Equal("1/3 => 0.333", canvas.Text);
        Properties.Settings.Default.Reload();
        Assert.Equal(3, Properties.Settings.Default.Precision);
      }
      finally
      {
        Ui.Close(form);
      }
    }
  }
}
