/*
 * Paints a plot. Samples are built on the first paint after the plot is set or
 * InvalidatePlotDrawing is called, then reused. Each paint clears to the background, draws grid
 * lines and labels at round tick values, then draws each series.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Calca.Windows
{
  // Draws a plot: the points that PlotSampler gives for each series, in TextStyle's plot colours.
  class PlotControl : Control
  {
    PlotExpression plot;
    PlotSampler samples;

    public float DpiScale { get; set; } = 1;

    public PlotExpression Plot
    {
      get { return plot; }
      set
      {
        plot = value;
        InvalidatePlotDrawing();
        Invalidate();
      }
    }

    public PlotControl()
    {
      DoubleBuffered = true;
      // ResizeRedraw repaints on every resize, but the cached samples keep the point count taken
      // from the width when they were built until InvalidatePlotDrawing runs.
      ResizeRedraw = true;
    }

    public void InvalidatePlotDrawing()
    {
      samples = null;
    }

    static Color ToColor(Praeclarum.Graphics.Color c)
    {
      return Color.FromArgb(c.A, c.R, c.G, c.B);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      var style = TextStyle.Current;
      var g = e.Graphics;
      g.Clear(ToColor(style.PlotBackgroundColor));
      if (plot == null || Width < 4 || Height < 4)
      {
        return;
      }
      if (samples == null)
      {
        // One function sample per pixel column, with a minimum of two, so a 300-pixel-wide control
        // evaluates each function at 300 x values.
        samples = new PlotSampler(plot, Math.Max(2, Width));
      }
      g.SmoothingMode = SmoothingMode.AntiAlias;

      var width = (float)Width;
      var height = (float)Height;
      // toX maps MinX to 0 and MaxX to width - 1. toY flips the axis so MaxY is at the top, at 0.
      // For example, with MinY -1, MaxY 1 and a height of 101, y = 0 lands at 50. PlotSampler
      // widens equal bounds, so neither mapping divides by zero.
      Func<double, float> toX = x => (float)((x - samples.MinX) / (samples.MaxX - samples.MinX) * (width - 1));
      Func<double, float> toY = y => (float)((samples.MaxY - y) / (samples.MaxY - samples.MinY) * (height - 1));

      using (var light = new Pen(ToColor(style.PlotLightLineColor)))
      using (var dark = new Pen(ToColor(style.PlotDarkLineColor)))
      using (var labelBrush = new SolidBrush(ToColor(style.PlotDarkLineColor)))
      using (var font = new Font(FontFamily.GenericSansSerif, 8 * DpiScale))
      {
        foreach (var x in PlotSampler.Ticks(samples.MinX, samples.MaxX, 6))
        {
          // The line at exactly zero, which is the axis, uses the dark pen. Ticks snaps near-zero
          // values to 0 so this comparison can match.
          g.DrawLine(x == 0 ? dark : light, toX(x), 0, toX(x), height);
          g.DrawString(x.ToString("G4", CultureInfo.CurrentCulture), font, labelBrush, toX(x) + 2, height - font.Height - 2);
        }
        foreach (var y in PlotSampler.Ticks(samples.MinY, samples.MaxY, 5))
        {
          g.DrawLine(y == 0 ? dark : light, 0, toY(y), width, toY(y));
          g.DrawString(y.ToString("G4", CultureInfo.CurrentCulture), font, labelBrush, 2, toY(y) + 1);
        }
      }

      var colors = style.PlotColors;
      for (var s = 0; s < samples.Series.Count; s++)
      {
        var series = samples.Series[s];
        // Colours repeat through the style's palette when there are more series than colours.
        var color = ToColor(colors[s % colors.Length]);
        using (var pen = new Pen(color, 2 * DpiScale))
        using (var brush = new SolidBrush(color))
        {
          var radius = 3 * DpiScale;
          PointF? previous = null;
          for (var i = 0; i < series.X.Count; i++)
          {
            var y = series.Y[i];
            // A NaN or infinite value breaks the line, leaving a gap instead of a segment drawn
            // through it.
            if (double.IsNaN(y) || double.IsInfinity(y))
            {
              previous = null;
              continue;
            }
            var point = new PointF(toX(series.X[i]), toY(y));
            if (series.IsDiscrete)
            {
              // Discrete series get a dot at every point as well as the connecting lines.
              g.FillEllipse(brush, point.X - radius, point.Y - radius, 2 * radius, 2 * radius);
            }
            if (previous.HasValue)
            {
              g.DrawLine(pen, previous.Value, point);
            }
            previous = point;
          }
        }
      }
    }
  }
}
