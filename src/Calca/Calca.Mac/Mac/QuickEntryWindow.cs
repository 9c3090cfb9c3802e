using System;
using Foundation;
using AppKit;

namespace Calca.Mac
{
	// The window the quick-entry hot key brings up: the user types a calculation to start a new document with
	[Register ("QuickEntryWindow")]
	public class QuickEntryWindow : NSWindow
	{
		public QuickEntryWindow (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public QuickEntryWindow (NSCoder coder) : base (coder)
		{
		}

		[Outlet]
		NSTextView inputText { get; set; }

		public string InputText {
			get { return inputText.Value; }
		}
	}
}
