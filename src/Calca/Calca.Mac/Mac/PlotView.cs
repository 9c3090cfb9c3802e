using System;
using Foundation;
using AppKit;
using CoreGraphics;

namespace Calca.Mac
{
	// A plot in the plots pane. Its series are sampled as the Windows PlotControl samples them (PlotSampler);
	// a change of plot or of selection asks for the view to be drawn again.
	[Register ("PlotView")]
	public class PlotView : NSView
	{
		readonly int functionPointCount;
		bool isSelected;

		public PlotExpression Plot { get; private set; }
		public PlotSampler Samples { get; private set; }

		public PlotView (int functionPointCount) : this (null, functionPointCount, new CGRect ())
		{
		}

		public PlotView (PlotExpression plot, int functionPointCount, CGRect frame) : base (frame)
		{
			this.functionPointCount = functionPointCount;
			UpdatePlot (plot);
		}

		// Shown on TextStyle.PlotSelectedBackgroundColor when selected
		public bool IsSelected {
			get { return isSelected; }
			set {
				if (isSelected == value)
					return;
				isSelected = value;
				SetNeedsDisplayInRect (Bounds);
			}
		}

		public void UpdatePlot (PlotExpression plot)
		{
			Plot = plot;
			Samples = plot != null ? new PlotSampler (plot, functionPointCount) : null;
			SetNeedsDisplayInRect (Bounds);
		}
	}
}
