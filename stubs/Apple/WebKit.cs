// Replaces part of Xamarin.Mac's WebKit (stand-in of the Apple APIs): a web view that keeps the page it was given
// to show. No drawing and no JavaScript, so it never raises its alert event.
using System;
using AppKit;
using Foundation;

namespace WebKit
{
	public class WebViewJavaScriptEventArgs : EventArgs
	{
		public string WithMessage { get; set; }
	}

	public class WebFrame : NSObject
	{
		// The page's HTML, as last loaded
		public string Html { get; private set; }

		public void LoadHtmlString (string htmlString, NSUrl baseUrl)
		{
			Html = htmlString;
		}
	}

	public class WebView : NSView
	{
		public WebView ()
		{
		}

		public WebView (NSCoder coder) : base (coder)
		{
		}

		public WebFrame MainFrame { get; } = new WebFrame ();

#pragma warning disable 67
		public event EventHandler<WebViewJavaScriptEventArgs> UIRunJavaScriptAlertPanelMessage;
#pragma warning restore 67
	}
}
