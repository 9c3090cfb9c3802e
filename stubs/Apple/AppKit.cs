// Replaces part of Xamarin.Mac's AppKit (stand-in of the Apple APIs): only the types and members the Mac front-end
// calls, doing plainly what the host does, with no drawing. Views keep frames, text views keep their text and
// selection and tell their delegate of changes; windows and documents come from NSApplication.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public class NSResponder : NSObject
	{
		public NSResponder ()
		{
		}

		public NSResponder (IntPtr handle) : base (handle)
		{
		}

		public NSResponder (NSCoder coder) : base (coder)
		{
		}
	}

	public class NSView : NSResponder
	{
		readonly List<NSView> subviews = new List<NSView> ();
		internal NSWindow window;

		public NSView ()
		{
		}

		public NSView (IntPtr handle) : base (handle)
		{
		}

		public NSView (NSCoder coder) : base (coder)
		{
		}

		public NSView (CGRect frameRect)
		{
			Frame = frameRect;
		}

		public virtual CGRect Frame { get; set; }
		/// <summary>
		/// Derived from Frame with a zero origin in this stub; in AppKit the bounds are separate
		/// from the frame and can have their own origin.
		/// </summary>
		public CGRect Bounds { get { return new CGRect (0, 0, Frame.Width, Frame.Height); } }
		public bool Hidden { get; set; }
		public NSMenu Menu { get; set; }
		public NSView Superview { get; private set; }
		public NSView[] Subviews { get { return subviews.ToArray (); } }

		// Set when the view is to be drawn again (the stand-in draws nothing)
		public bool NeedsDisplay { get; set; }

		public NSWindow Window {
			get {
				var v = this;
				while (v.Superview != null)
					v = v.Superview;
				return v.window;
			}
		}

		public NSScrollView EnclosingScrollView {
			get {
				for (var v = Superview; v != null; v = v.Superview) {
					var s = v as NSScrollView;
					if (s != null)
						return s;
				}
				return null;
			}
		}

		public void AddSubview (NSView aView)
		{
			aView.RemoveFromSuperview ();
			subviews.Add (aView);
			aView.Superview = this;
			if (aView.Window != null)
				aView.ViewDidMoveToWindow ();
		}

		public void RemoveFromSuperview ()
		{
			if (Superview == null)
				return;
			Superview.subviews.Remove (this);
			Superview = null;
		}

		public virtual void ViewDidMoveToWindow ()
		{
		}

		/// <summary>
		/// The rectangle is ignored and the whole view is flagged; AppKit marks only that rectangle
		/// as needing display.
		/// </summary>
		public void SetNeedsDisplayInRect (CGRect invalidRect)
		{
			NeedsDisplay = true;
		}

		/// <summary>
		/// The whole bounds here; AppKit gives only the part of the view not clipped by a scroll
		/// view or superview.
		/// </summary>
		public CGRect VisibleRect ()
		{
			return Bounds;
		}

		// Scrolls the enclosing scroll view so that the rectangle (of this document view) is seen
		public bool ScrollRectToVisible (CGRect rect)
		{
			var sv = EnclosingScrollView;
			if (sv == null)
				return false;
			var v = sv.DocumentVisibleRect;
			if (v.Contains (rect))
				return false;
			if (rect.Y < v.Y || rect.Height > v.Height)
				v.Y = rect.Y;
			else if (rect.Y + rect.Height > v.Y + v.Height)
				v.Y = rect.Y + rect.Height - v.Height;
			if (rect.X < v.X || rect.Width > v.Width)
				v.X = rect.X;
			else if (rect.X + rect.Width > v.X + v.Width)
				v.X = rect.X + rect.Width - v.Width;
			sv.DocumentVisibleRect = v;
			return true;
		}
	}

	public class NSViewController : NSResponder
	{
		public NSView View { get; set; }
	}

	public class NSScrollView : NSView
	{
		NSView documentView;
		CGRect visibleRect;

		public NSScrollView ()
		{
		}

		public NSScrollView (NSCoder coder) : base (coder)
		{
		}

		public NSView DocumentView {
			get { return documentView; }
			set {
				if (documentView != null)
					documentView.RemoveFromSuperview ();
				documentView = value;
				if (value != null)
					AddSubview (value);
			}
		}

		/// <summary>
		/// The whole frame size here; AppKit's content size leaves out scrollers and border, so it
		/// can be smaller.
		/// </summary>
		public CGSize ContentSize { get { return Frame.Size; } }

		// The part of the document view that is seen: its size is the content size
		public CGRect DocumentVisibleRect {
			get { return new CGRect (visibleRect.X, visibleRect.Y, ContentSize.Width, ContentSize.Height); }
			internal set { visibleRect = value; }
		}
	}

	public class NSSplitViewDelegate : NSObject
	{
		public virtual bool ShouldHideDivider (NSSplitView splitView, nint dividerIndex)
		{
			return false;
		}
	}

	// Subviews side by side, divided by vertical dividers; hidden subviews are collapsed
	public class NSSplitView : NSView
	{
		const int DividerThickness = 1;

		public NSSplitView ()
		{
		}

		public NSSplitView (NSCoder coder) : base (coder)
		{
		}

		public NSSplitViewDelegate Delegate { get; set; }

		nfloat Divider {
			get { return Delegate != null && Delegate.ShouldHideDivider (this, 0) ? 0 : DividerThickness; }
		}

		// Resizes the shown subviews to fill the split view, keeping their proportions
		public void AdjustSubviews ()
		{
			var shown = Subviews.Where (v => !v.Hidden).ToList ();
			if (shown.Count == 0)
				return;
			var space = Frame.Width - Divider * (shown.Count - 1);
			nfloat total = 0;
			foreach (var v in shown)
				total += v.Frame.Width;
			nfloat x = 0;
			foreach (var v in shown) {
				var w = total > 0 ? v.Frame.Width * space / total : space / shown.Count;
				v.Frame = new CGRect (x, 0, w, Frame.Height);
				x += w + Divider;
			}
		}

		public void SetPositionOfDivider (nfloat position, nint dividerIndex)
		{
			var a = Subviews[(int)dividerIndex];
			var b = Subviews[(int)dividerIndex + 1];
			var end = b.Frame.X + b.Frame.Width;
			if (end <= position)
				end = Frame.Width;
			a.Frame = new CGRect (a.Frame.X, 0, position - a.Frame.X, Frame.Height);
			b.Frame = new CGRect (position + Divider, 0, end - position - Divider, Frame.Height);
		}
	}

	public enum NSCellStateValue : long
	{
		Mixed = -1,
		Off = 0,
		On = 1,
	}

	// A check box
	public class NSButton : NSView
	{
		public NSButton ()
		{
		}

		public NSButton (NSCoder coder) : base (coder)
		{
		}

		public NSCellStateValue State { get; set; }
		public string Title { get; set; }

		public event EventHandler Activated;

		// The user clicks it
		public void PerformClick (NSObject sender)
		{
			// Every button flips on and off here, pop-up buttons included; in AppKit a push button
			// keeps its state and a pop-up button opens its menu.
			State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			var a = Activated;
			if (a != null)
				a (this, EventArgs.Empty);
		}
	}

	public class NSPopUpButton : NSButton
	{
		public NSPopUpButton ()
		{
		}

		public NSPopUpButton (NSCoder coder) : base (coder)
		{
		}
	}

	// A spinning indicator: spinning is drawing, so nothing is done here
	public class NSProgressIndicator : NSView
	{
		public NSProgressIndicator ()
		{
		}

		public NSProgressIndicator (NSCoder coder) : base (coder)
		{
		}

		public void StartAnimation (NSObject sender)
		{
		}

		public void StopAnimation (NSObject sender)
		{
		}
	}

	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem> ();

		public NSMenu ()
		{
		}

		public NSMenu (NSCoder coder) : base (coder)
		{
		}

		public NSMenuDelegate Delegate { get; set; }

		public void AddItem (NSMenuItem newItem)
		{
			items.Add (newItem);
		}
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem (string title)
		{
			Title = title;
		}

		public string Title { get; set; }
		public Selector Action { get; set; }
		public NSView View { get; set; }
	}

	public class NSMenuDelegate : NSObject
	{
		public virtual void MenuWillHighlightItem (NSMenu menu, NSMenuItem item)
		{
		}

		public virtual void MenuWillOpen (NSMenu menu)
		{
		}
	}

	public enum NSStatusItemLength
	{
		Variable = -1,
		Square = -2,
	}

	public class NSStatusItem : NSObject
	{
		public string Title { get; set; }
		public bool HighlightMode { get; set; }
		public NSMenu Menu { get; set; }
	}

	public class NSStatusBar : NSObject
	{
		public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar ();

		public NSStatusItem CreateStatusItem (NSStatusItemLength length)
		{
			// The length is ignored and the item is shown nowhere; AppKit puts the new item into
			// the system menu bar.
			return new NSStatusItem ();
		}
	}

	// An alert: the message is written out and its first button is taken
	public class NSAlert : NSObject
	{
		const int FirstButtonReturn = 1000;

		public string MessageText { get; set; }

		public NSButton AddButton (string title)
		{
			// The alert does not keep the button, unlike AppKit, where each added button joins the
			// alert and sets the return codes.
			return new NSButton { Title = title };
		}

		public nint RunSheetModal (NSWindow window)
		{
			Console.WriteLine ("Alert: " + MessageText);
			return FirstButtonReturn;
		}
	}

	// The save panel: the user takes the proposed name (with an allowed extension) in the current folder and saves
	public class NSSavePanel : NSWindow
	{
		const int OKButton = 1;

		public bool ExtensionHidden { get; set; }
		public string[] AllowedFileTypes { get; set; }
		public bool AllowsOtherFileTypes { get; set; }
		public string NameFieldStringValue { get; set; }
		public NSUrl Url { get; private set; }

		public void BeginSheet (NSWindow window, Action<nint> onComplete)
		{
			var name = NameFieldStringValue ?? "Untitled";
			var types = AllowedFileTypes ?? new string[0];
			if (types.Length > 0 && !types.Contains (System.IO.Path.GetExtension (name).TrimStart ('.')))
				name += "." + types[0];
			Url = NSUrl.FromFilename (System.IO.Path.Combine (Environment.CurrentDirectory, name));
			BeginInvokeOnMainThread (() => onComplete (OKButton));
		}
	}

	public class NSFont : NSObject
	{
		public string FontName { get; private set; }
		public nfloat PointSize { get; private set; }

		public static NSFont FromFontName (string fontName, nfloat fontSize)
		{
			// Any name gives a font here; AppKit gives null when no font by that name exists.
			return new NSFont { FontName = fontName, PointSize = fontSize };
		}
	}

	public class NSColorSpace : NSObject
	{
		public static NSColorSpace DeviceRGBColorSpace { get; } = new NSColorSpace ();
	}

	public class NSColor : NSObject
	{
		public nfloat RedComponent { get; private set; }
		public nfloat GreenComponent { get; private set; }
		public nfloat BlueComponent { get; private set; }
		public nfloat AlphaComponent { get; private set; }

		public static NSColor FromRgba (nfloat red, nfloat green, nfloat blue, nfloat alpha)
		{
			return new NSColor { RedComponent = red, GreenComponent = green, BlueComponent = blue, AlphaComponent = alpha };
		}

		public static NSColor Red { get { return FromRgba (1, 0, 0, 1); } }

		// The colour of text in the light appearance
		public static NSColor Text { get { return FromRgba (0, 0, 0, 1); } }

		public NSColor UsingColorSpace (NSColorSpace space)
		{
			// Returned unconverted; AppKit converts the colour and can give null when it cannot be
			// expressed in that space.
			return this;
		}
	}

	public static class NSStringAttributeKey
	{
		public static readonly NSString Font = new NSString ("NSFont");
		public static readonly NSString ForegroundColor = new NSString ("NSColor");
		public static readonly NSString BackgroundColor = new NSString ("NSBackgroundColor");
		public static readonly NSString UnderlineStyle = new NSString ("NSUnderline");
		public static readonly NSString UnderlineColor = new NSString ("NSUnderlineColor");
		public static readonly NSString Link = new NSString ("NSLink");
	}

	public class NSTextStorage : NSMutableAttributedString
	{
		internal readonly List<NSLayoutManager> layoutManagers = new List<NSLayoutManager> ();

		protected override void CharactersEdited (NSRange range, int newLength)
		{
			foreach (var lm in layoutManagers)
				lm.CharactersEdited (range, newLength);
		}
	}

	public class NSTextContainer : NSObject
	{
	}

	// Lays out the text (the stand-in has no layout: a glyph is a character) and keeps the temporary attributes
	public class NSLayoutManager : NSObject
	{
		readonly NSTextStorage textStorage;
		readonly NSMutableAttributedString temporary = new NSMutableAttributedString ();

		/// <summary>
		/// Tied to one storage at creation here; in AppKit a layout manager is made on its own and
		/// added with the storage's AddLayoutManager.
		/// </summary>
		internal NSLayoutManager (NSTextStorage textStorage)
		{
			this.textStorage = textStorage;
			textStorage.layoutManagers.Add (this);
			CharactersEdited (new NSRange (0, 0), (int)textStorage.Length);
		}

		public bool AllowsNonContiguousLayout { get; set; }

		internal void CharactersEdited (NSRange range, int newLength)
		{
			temporary.Replace (range, new string (' ', newLength));
			temporary.SetAttributes (new NSDictionary (), new NSRange (range.Location, newLength));
		}

		public NSRange GlyphRangeForBoundingRect (CGRect bounds, NSTextContainer container)
		{
			// The whole text, whatever the rectangle; AppKit gives only the glyphs that fall
			// inside it.
			return new NSRange (0, textStorage.Length);
		}

		public NSRange CharacterRangeForGlyphRange (NSRange glyphRange, out NSRange actualGlyphRange)
		{
			actualGlyphRange = glyphRange;
			return glyphRange;
		}

		public void SetTemporaryAttributes (NSDictionary attrs, NSRange charRange)
		{
			temporary.SetAttributes (attrs, charRange);
		}

		public void RemoveTemporaryAttribute (string attrName, NSRange charRange)
		{
			temporary.RemoveAttribute (attrName, charRange);
		}

		public NSDictionary GetTemporaryAttributes (nuint charIndex, out NSRange effectiveCharRange)
		{
			return temporary.GetAttributes ((nint)charIndex, out effectiveCharRange);
		}
	}

	public class NSTextViewDelegate : NSObject
	{
		public virtual string[] GetCompletions (NSTextView textView, string[] words, NSRange charRange, ref nint index)
		{
			return words;
		}

		public virtual nint ShouldSetSpellingState (NSTextView textView, nint value, NSRange affectedCharRange)
		{
			return value;
		}

		public virtual void DidChangeSelection (NSNotification notification)
		{
		}

		public virtual NSValue[] WillChangeSelectionFromRanges (NSTextView textView, NSValue[] oldSelectedCharRanges, NSValue[] newSelectedCharRanges)
		{
			return newSelectedCharRanges;
		}

		public virtual void TextDidChange (NSNotification notification)
		{
		}

		public virtual bool LinkClicked (NSTextView textView, NSObject link, nuint charIndex)
		{
			return false;
		}
	}

	// Keeps its text (TextStorage) and selection, and tells its delegate of the user's changes
	public class NSTextView : NSView
	{
		static readonly NSString SpellingState = new NSString ("NSSpellingState");

		NSRange selectedRange;

		public NSTextView ()
		{
			Initialize ();
		}

		public NSTextView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		public NSTextView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public NSTextView (CGRect frameRect) : base (frameRect)
		{
			Initialize ();
		}

		void Initialize ()
		{
			TextStorage = new NSTextStorage ();
			LayoutManager = new NSLayoutManager (TextStorage);
			TextContainer = new NSTextContainer ();
		}

		public NSTextStorage TextStorage { get; private set; }
		public NSLayoutManager LayoutManager { get; private set; }
		public NSTextContainer TextContainer { get; private set; }
		public NSTextViewDelegate Delegate { get; set; }

		public NSFont Font { get; set; }
		public NSColor TextColor { get; set; }
		public NSColor BackgroundColor { get; set; }
		public CGSize TextContainerInset { get; set; }
		public bool AutomaticDashSubstitutionEnabled { get; set; }
		public bool AutomaticDataDetectionEnabled { get; set; }
		public bool AutomaticLinkDetectionEnabled { get; set; }
		public bool AutomaticQuoteSubstitutionEnabled { get; set; }
		public bool AutomaticSpellingCorrectionEnabled { get; set; }
		[Export ("automaticTextCompletionEnabled")]
		public bool AutomaticTextCompletionEnabled { get; set; }
		public bool AutomaticTextReplacementEnabled { get; set; }
		public bool ContinuousSpellCheckingEnabled { get; set; }

		public string Value {
			get { return TextStorage.Value; }
			set { TextStorage.SetString (new NSAttributedString (value ?? "")); }
		}

		// Kept inside the text as the text changes
		public NSRange SelectedRange {
			get {
				var len = TextStorage.Length;
				var loc = selectedRange.Location < len ? selectedRange.Location : len;
				var end = selectedRange.Location + selectedRange.Length < len ? selectedRange.Location + selectedRange.Length : len;
				return new NSRange (loc, end - loc);
			}
			set { SetSelectedRange (value); }
		}

		// The delegate may keep the old selection; it is told of the change
		public void SetSelectedRange (NSRange charRange)
		{
			var old = new[] { NSValue.FromRange (SelectedRange) };
			var ranges = new[] { NSValue.FromRange (charRange) };
			if (Delegate != null)
				ranges = Delegate.WillChangeSelectionFromRanges (this, old, ranges);
			selectedRange = ranges[0].RangeValue;
			if (Delegate != null)
				Delegate.DidChangeSelection (NSNotification.FromName ("NSTextViewDidChangeSelectionNotification", this));
		}

		[Export ("selectAll:")]
		public void SelectAll (NSObject sender)
		{
			SetSelectedRange (new NSRange (0, TextStorage.Length));
		}

		// A change made by the program: the delegate is not told
		public void Replace (NSRange range, string str)
		{
			TextStorage.Replace (range, str);
		}

		public bool ShouldChangeText (NSRange affectedCharRange, string replacementString)
		{
			// Always true here; AppKit also asks the delegate and refuses when the view is not
			// editable.
			return true;
		}

		public void DidChangeText ()
		{
			if (Delegate != null)
				Delegate.TextDidChange (NSNotification.FromName ("NSTextDidChangeNotification", this));
		}

		public void InsertText (NSObject text)
		{
			InsertText (text, new NSRange (NSRange.NotFound, 0));
		}

		// What typing does: the range (the selection where its location is NSNotFound) is replaced by the text and
		// the cursor goes after it
		[Export ("insertText:replacementRange:")]
		public void InsertText (NSObject text, NSRange replacementRange)
		{
			var s = text is NSAttributedString ? ((NSAttributedString)text).Value : text.ToString ();
			var r = replacementRange.Location == NSRange.NotFound ? SelectedRange : replacementRange;
			if (!ShouldChangeText (r, s))
				return;
			TextStorage.Replace (r, s);
			SetSelectedRange (new NSRange (r.Location + s.Length, 0));
			DidChangeText ();
		}

		/// <summary>
		/// Empty here; AppKit scrolls the enclosing scroll view until the range is seen.
		/// </summary>
		public void ScrollRangeToVisible (NSRange range)
		{
		}

		// Ligatures are drawing: nothing to do here
		public void TurnOffLigatures (NSObject sender)
		{
		}

		public virtual string GetPreferredPasteboardType (string[] availableTypes, string[] allowedTypes)
		{
			return availableTypes.FirstOrDefault (t => allowedTypes.Length == 0 || allowedTypes.Contains (t));
		}

		// The user clicks a link in the text: the delegate follows it
		public bool ClickedOnLink (NSObject link, nuint charIndex)
		{
			return Delegate != null && Delegate.LinkClicked (this, link, charIndex);
		}

		// The partial word before the cursor, that completion completes
		public NSRange RangeForUserCompletion {
			get {
				var text = Value;
				var end = (int)SelectedRange.Location;
				var start = end;
				while (start > 0 && (char.IsLetterOrDigit (text[start - 1]) || text[start - 1] == '_'))
					start--;
				return new NSRange (start, end - start);
			}
		}

		// The completions offered for the partial word (the stand-in has no dictionary words of its own)
		public string[] CompletionsForPartialWordRange (NSRange charRange, ref nint index)
		{
			var words = new string[0];
			return Delegate != null ? Delegate.GetCompletions (this, words, charRange, ref index) : words;
		}

		// The spell checker marks a range as misspelled (value 1) if the delegate lets it
		public void SetSpellingState (nint value, NSRange charRange)
		{
			if (Delegate != null)
				value = Delegate.ShouldSetSpellingState (this, value, charRange);
			var attrs = new NSMutableDictionary ();
			if (value != 0)
				attrs[SpellingState] = NSNumber.FromInt32 ((int)value);
			LayoutManager.SetTemporaryAttributes (attrs, charRange);
		}
	}
}
