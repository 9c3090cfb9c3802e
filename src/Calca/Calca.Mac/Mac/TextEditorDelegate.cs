/*
 * Connects an Editor view to its MathText model. Edits in the view push the text into the model
 * and evaluate it. When the model changes, the view's storage is rebuilt from the model's text
 * with formatting. Selection changes highlight matching groups and identifiers and pick the plot
 * under the caret. Completion, spell checking, link clicks and typed-text rewriting are decided by
 * the model. The preventSelectionChanges flag is set only while storage is being rebuilt.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using CoreGraphics;
using Praeclarum;
using Praeclarum.Graphics;

namespace Calca.Mac
{
	public class TextEditorDelegate : NSTextViewDelegate
	{
		readonly Editor textEditor;
		readonly MathText math;
		readonly TextStyle style;

		PlotExpression selectedPlot;
		NSMutableDictionary groupFormatting;
		NSMutableDictionary identFormatting;

		bool preventSelectionChanges;

		public bool CursorFormattingEnabled = true;

		/// <summary>
		/// Subscribes to the model at once. math.Editor must be an Editor or the cast throws.
		/// </summary>
		public TextEditorDelegate (MathText math, TextStyle style = null)
		{
			this.math = math;
			this.style = style;
			this.textEditor = (Editor)math.Editor;
			math.TextChanged += HandleTextChanged;
		}

		void HandleTextChanged (object sender, TextChangedEventArgs e)
		{
			try {
				var a = math.TextData.Length;
				var b = textEditor.TextStorage.Length;
				var updateAll = a != b;
				UpdateText (updateAll);
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}

		/// <summary>
		/// The model's completions replace the system's words whenever there are any.
		/// </summary>
		public override string[] GetCompletions (NSTextView textView, string[] words, NSRange charRange, ref nint index)
		{
			try {
				var cs = math.GetCompletionsInRange (charRange.ToStringRange ());
				if (cs.Count > 0) {
					return cs.Select (x => x.Text).ToArray ();
				}
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
			return words;
		}

		/// <summary>
		/// A zero state stays zero, and the model can turn off spell checking for the affected
		/// range.
		/// </summary>
		public override nint ShouldSetSpellingState (NSTextView textView, nint value, NSRange affectedCharRange)
		{
			try {
				if (value == 0)
					return 0;
				if (!math.ShouldSpellCheck (affectedCharRange.ToStringRange ()))
					return 0;
				return value;
			} catch (Exception ex) {
				Console.WriteLine (ex);
				return 0;
			}
		}

		public override void DidChangeSelection (NSNotification notification)
		{
			try {
				PerformCursorFormatting ();
				SelectPlot (false);
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		/// <summary>
		/// While UpdateText rebuilds the storage, a single-selection move to the very end is
		/// refused if the old selection still lies in the text. For example, with length 40 and the
		/// caret at 12, a jump to 40 keeps 12.
		/// </summary>
		public override NSValue[] WillChangeSelectionFromRanges (NSTextView textView, NSValue[] oldSelectedCharRanges, NSValue[] newSelectedCharRanges)
		{
			try {
				if (oldSelectedCharRanges != null &&
					newSelectedCharRanges != null &&
					oldSelectedCharRanges.Length == 1 &&
					newSelectedCharRanges.Length == 1) {
					var a = oldSelectedCharRanges[0].RangeValue;
					var b = newSelectedCharRanges[0].RangeValue;
					var tsl = textView.TextStorage.Length;
					if (preventSelectionChanges && b.Location == tsl && a.Location + a.Length <= tsl) {
						return oldSelectedCharRanges;
					}
				}
			} catch (Exception ex) {
				Log.Error (ex);
			}
			return newSelectedCharRanges;
		}

		/// <summary>
		/// The view's text becomes the model's text, is evaluated, and highlighting is redone for
		/// the current selection.
		/// </summary>
		public override void TextDidChange (NSNotification notification)
		{
			try {
				var text = textEditor.Value;
				math.SetText (text);
				math.EvalIfNeeded ();
				PerformCursorFormatting ();
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		public StringReplacement GetReplacementText (StringReplacement input)
		{
			return math.GetReplacementText (input);
		}

		/// <summary>
		/// Only links starting with "#" that resolve to a block are handled, by scrolling to it and
		/// putting the caret at its start. Everything else returns false.
		/// </summary>
		public override bool LinkClicked(NSTextView textView, NSObject link, nuint charIndex)
		{
			try {
				var s = link != null ? link.ToString () : "";
				if (s.StartsWith ("#", StringComparison.Ordinal)) {
					var f = math.FindBlockForFragment (s);
					if (f != null) {
						textView.ScrollRangeToVisible (f.Range.ToNSRange ());
						textView.SetSelectedRange (new NSRange (f.Range.Location, 0));
						return true;
					}
				}
				return false;
			} catch (Exception ex) {
				Console.WriteLine (ex);
				return false;
			}
		}

		/// <summary>
		/// An empty selection is widened by one character, when one exists, so the block under the
		/// caret is found. Only the first plot counts, and it is reported only if it differs from
		/// the last one unless force is set.
		/// </summary>
		public void SelectPlot (bool force)
		{
			if (textEditor == null)
				return;
			try {
				var r = textEditor.SelectedRange.ToStringRange ();
				if (r.Length < 1 && r.Location + 1 <= textEditor.TextStorage.Length) {
					r.Length += 1;
				}
				foreach (var block in math.GetBlocksInRange (r)) {
					var plot = MathText.GetPlots (block.Actions).FirstOrDefault ();
					if (plot != null) {
						if (!force && selectedPlot == plot)
							break;
						selectedPlot = plot;
						textEditor.SelectPlot (plot);
						break;
					}
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// The style dictionaries are built once from the style in effect on first use. Temporary
		/// layout attributes leave the stored text untouched, and all three are cleared over the
		/// whole text before each match is colored by kind.
		/// </summary>
		void PerformCursorFormatting ()
		{
			//
			// Feature Check
			//
			if (!CursorFormattingEnabled)
				return;

			//
			// Create Format Styles
			//
			var s = style ?? TextStyle.Current;
			if (groupFormatting == null) {
				groupFormatting = new NSMutableDictionary ();
				groupFormatting[CTStringAttributesWrapper.ForegroundColorAttributeName] = s.GroupMatchColor.GetNSColor ();
				groupFormatting[CTStringAttributesWrapper.BackgroundColorAttributeName] = s.GroupMatchBackgroundColor.GetNSColor ();
			}
			if (identFormatting == null) {
				identFormatting = new NSMutableDictionary ();
				identFormatting[CTStringAttributesWrapper.BackgroundColorAttributeName] = s.IdentifierMatchColor.GetNSColor ();
			}

			var sr = textEditor.SelectedRange;
			var lm = textEditor.LayoutManager;
			var rall = new NSRange (0, textEditor.TextStorage.Length);
			lm.RemoveTemporaryAttribute (CTStringAttributesWrapper.BackgroundColorAttributeName, rall);
			lm.RemoveTemporaryAttribute (CTStringAttributesWrapper.ForegroundColorAttributeName, rall);
			lm.RemoveTemporaryAttribute (NSStringAttributeKey.UnderlineStyle, rall);

			var ms = math.FindMatches (sr.ToStringRange ()).ToList ();
			if (ms.Count > 0) {
				foreach (var m in ms) {
					lm.SetTemporaryAttributes (m.Kind == MathText.TextMatchKind.Grouping ? groupFormatting : identFormatting, new NSRange (m.Range.Location, m.Range.Length));
				}
			}
		}

		public void UpdateAllText ()
		{
			UpdateText (true);
		}

		/// <summary>
		/// Builds a fresh formatted copy of the model's text and swaps it into the storage in one
		/// editing batch. The flag tells WillChangeSelectionFromRanges to hold the selection
		/// meanwhile.
		/// </summary>
		void UpdateText (bool all)
		{
			if (textEditor == null)
				return;

			var a = textEditor.TextStorage;
			preventSelectionChanges = true;
			var s = new NSMutableAttributedStringWrapper (math.TextData);
			math.Format (s, style ?? TextStyle.Current);
			a.BeginEditing ();
			a.SetString (s.AttributedText);
			a.EndEditing ();
			preventSelectionChanges = false;
		}
		/// <summary>
		/// Reformats the existing storage in place without replacing its text. EndEditing still
		/// runs after a logged formatting error.
		/// </summary>
		public void UpdateFormatting ()
		{
			if (textEditor == null)
				return;
			var a = textEditor.TextStorage;
			a.BeginEditing ();
			try {
				math.Format (new NSMutableAttributedStringWrapper (a), style ?? TextStyle.Current);
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
			a.EndEditing ();
		}
	}
}
