/*
 * View controller whose view is a new plot view created with the argument 1000.
 */
using AppKit;
using Foundation;
using CoreGraphics;

namespace Calca.Mac
{
	public class PlotViewController : NSViewController
	{
		public PlotViewController ()
		{
			View = new PlotView (1000);
		}
	}
}
