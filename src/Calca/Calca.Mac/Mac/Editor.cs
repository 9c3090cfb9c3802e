/*
 * Serves as the Cocoa text view behind the shared editor interfaces ITextEditor and IView. Typed
 * input passes through InsertText, where the delegate's math model may rewrite it. The result
 * reaches NSTextView's own insertion through a direct objc_msgSendSuper call. It also replaces
 * text through the view's change-notification path, prefers plain-text pasteboard types and
 * reports the character range currently on screen.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using Praeclarum.Graphics;
using Praeclarum.UI;
using CoreGraphics;
using Praeclarum;

namespace Calca.Mac
{
	[Register ("Editor")]
	public class Editor : NSTextView, ITextEditor, IView
	{
		/// <summary>
		/// Sends insertText:replacementRange: to the superclass implementation, so the override
		/// below is not entered again.
		/// </summary>
		[System.Runtime.InteropServices.DllImport ("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSendSuper")]
		static extern void void_objc_msgSendSuper_IntPtr_NSRange (IntPtr receiver, IntPtr selector, IntPtr arg1, NSRange arg2);
		static readonly IntPtr selInsertTextReplacementRange_Handle = ObjCRuntime.Selector.GetHandle ("insertText:replacementRange:");

		public Editor (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export("initWithCoder:")]
		public Editor (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize()
		{
			LayoutManager.AllowsNonContiguousLayout = false;
		}

		/// <summary>
		/// Starts with an empty handler, so SelectPlot can raise it without a null check.
		/// </summary>
		public event Action<PlotExpression> PlotSelected = a => { };

		#region IView implementation
		Color IView.BackgroundColor {
			get { return BackgroundColor.GetColor (); }
			set { BackgroundColor = value.GetNSColor (); }
		}
		RectangleF IView.Bounds {
			get {
				var f = Bounds.ToRectangleF ();
				return new RectangleF (f.X, f.Y, f.Width, f.Height);
			}
		}
		#endregion

		public void SelectPlot (PlotExpression plot)
		{
			PlotSelected (plot);
		}

		/// <summary>
		/// Queues the action on the main thread and returns before it runs.
		/// </summary>
		public void Modify (Action action)
		{
			BeginInvokeOnMainThread(() => { action ();});
		}

		#region ITextEditor implementation

		/// <summary>
		/// The setter clamps the range to the current text length before applying it.
		/// </summary>
		StringRange ITextEditor.SelectedRange {
			get {
				return SelectedRange.ToStringRange ();
			}
			set {
				var r = value.FitIn ((int)TextStorage.Length);
				SetSelectedRange (r.ToNSRange ());
			}
		}

		/// <summary>
		/// A location at or above int.MaxValue (no explicit range) means the current selection is
		/// used. If the delegate returns empty text or the unchanged replacement, the original
		/// input goes through with the original range. Otherwise the rewritten text replaces the
		/// clamped range and the caret lands after it: inserted at 5 with length 1, the caret ends
		/// at 6.
		/// </summary>
		[Export ("insertText:replacementRange:")]
		public void InsertText (NSObject aString, NSRange inputRange)
		{
			try {
				NSApplication.EnsureUIThread ();
				Console.WriteLine ("InsertText at inputRange = {0} ({1})", inputRange, TextStorage.Length);
				var rr = inputRange;
				if (rr.Location >= int.MaxValue) {
					rr = SelectedRange;
				}

				Console.WriteLine ("InsertText at range = {0} ({1})", rr, TextStorage.Length);

				var s = aString is NSAttributedString
					? ((NSAttributedString)aString).Value
					: aString.ToString ();
				var origReplacement = new StringReplacement (s, rr.ToStringRange ());

				var replacement = origReplacement;
				var td = Delegate as TextEditorDelegate;
				if (td != null) {
					replacement = td.GetReplacementText (origReplacement);
				}

				if (replacement.Text.Length == 0 || replacement == origReplacement) {
					BaseInsertText (aString, inputRange);
				}
				else {
					//
					// Updates to text
					//
					var range = replacement.Range.FitIn ((int)TextStorage.Length);
					BaseInsertText ((NSString)replacement.Text, range.ToNSRange ());
					SetSelectedRange (new NSRange (range.Location + replacement.Text.Length, 0));
				}
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		/// <summary>
		/// Must run on the UI thread, and throws on a null string.
		/// </summary>
		void BaseInsertText (NSObject aString, NSRange range)
		{
			NSApplication.EnsureUIThread ();
			Console.WriteLine ("BaseInsertText at {0} ({1})", range, TextStorage.Length);
			if (aString == null)
				throw new ArgumentNullException("aString");
			void_objc_msgSendSuper_IntPtr_NSRange(base.SuperHandle, selInsertTextReplacementRange_Handle, aString.Handle, range);
		}

		/// <summary>
		/// Goes through ShouldChangeText and DidChangeText so the view's delegate and undo see the
		/// edit, and does nothing if the change is refused. The old selection comes back only if it
		/// still fits: a selection at 10 of length 2 is dropped once the text shrinks to 11.
		/// </summary>
		public void ReplaceText (StringRange range, string text)
		{
			var ts = TextStorage;
			var tr = new NSRange (range.Location, range.Length);
			var sr = SelectedRange;
			if (ShouldChangeText (tr, text)) {
				ts.Replace (tr, text);
				DidChangeText ();
			}
			if (sr.Location >= 0 && sr.Location + sr.Length <= ts.Length) {
				SetSelectedRange (sr);
			}
		}

		/// <summary>
		/// Prefers UTF-8 plain text, then the legacy string type. Otherwise it defers to the base,
		/// with null arrays replaced by empty ones.
		/// </summary>
		public override string GetPreferredPasteboardType (string[] availableTypes, string[] allowedTypes)
		{
			try {
				var ts = "public.utf8-plain-text";
				if (availableTypes.Contains (ts))
					return ts;
				var tn = "NSStringPboardType";
				if (availableTypes.Contains (tn))
					return tn;
			} catch (Exception) {
			}

			return base.GetPreferredPasteboardType (availableTypes ?? new string[0], allowedTypes ?? new string[0]);
		}

		/// <summary>
		/// Maps the glyphs inside the visible rectangle back to the characters they come from.
		/// </summary>
		public StringRange VisibleRange {
			get {
				var lm = LayoutManager;
				var vr = this.VisibleRect ();
				var gr = lm.GlyphRangeForBoundingRect (vr, TextContainer);
				var cr = new NSRange ();
				return lm.CharacterRangeForGlyphRange (gr, out cr).ToStringRange ();
			}
		}

		#endregion
	}
}
