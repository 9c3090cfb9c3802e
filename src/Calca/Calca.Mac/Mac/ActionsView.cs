using System;
using System.Collections.Generic;
using Foundation;
using AppKit;
using CoreGraphics;

namespace Calca.Mac
{
	// The plots pane: the document view of its scroll view, holding the plot views one under the other
	[Register ("ActionsView")]
	public class ActionsView : NSView
	{
		public ActionsView (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public ActionsView (NSCoder coder) : base (coder)
		{
		}

		public void LayoutPlots (List<PlotView> plotViews)
		{
			var scrollView = EnclosingScrollView;
			var width = scrollView != null ? scrollView.ContentSize.Width : Frame.Width;
			nfloat y = 0;
			foreach (var pv in plotViews) {
				var height = width / 1.618034f;
				pv.Frame = new CGRect (0, y, width, height);
				y += height;
			}
			Frame = new CGRect (0, 0, width, y);
		}
	}
}
