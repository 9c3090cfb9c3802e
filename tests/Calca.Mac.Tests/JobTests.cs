/*
 * Drives the Mac app through whole launches, then checks its editor text, documents, text
 * attributes, views and the files it writes. Each test starts the app with Run or RunAgain,
 * passing command-line files and script steps such as "type", "menu", "select", "open", "save" and
 * "print", and then inspects the result through members inherited from App. Hot-key checks press
 * Command-Shift-C through Carbon and read whether a handler answered.
 */
using System;
using System.IO;
using System.Linq;
using AppKit;
using Foundation;
using MonoDevelop.MacInterop;
using Praeclarum;
using Xunit;

namespace Calca.Mac.Tests
{
	public class JobTests : App
	{
		/// <summary>
		/// Command plus Shift; with VirtualKeycode.C it is the key chord every hot-key check
		/// presses.
		/// </summary>
		const HotKeyModifiers CommandShift = HotKeyModifiers.cmdKey | HotKeyModifiers.shiftKey;

		/// <summary>
		/// Two plain launches: the first must count one run, show the introduction and answer the
		/// hot key; the second counts two runs and shows an empty text.
		/// </summary>
		[Fact]
		public void LaunchCountsRunsInstallsHotKeyAndFirstRunOpensIntroduction ()
		{
			Run (new string[0]);
			var intro = Resource ("Calca Introduction.txt");
			// Only the resource's first line, up to its first '\n', is matched as a prefix of the
			// editor text; the resource must hold a newline, or IndexOf gives -1 and Substring
			// throws.
			Assert.StartsWith (intro.Substring (0, intro.IndexOf ('\n')), Text.Value);
			Assert.True (Carbon.PressHotKey (VirtualKeycode.C, CommandShift));
			Assert.Equal (1, Settings.Shared.RunCount);

			Run (new string[0]);
			Assert.Equal (2, Settings.Shared.RunCount);
			Assert.Equal ("", Text.Value);
		}

		[Fact]
		public void QuickEntryHotKeyIsNotInstalledWhenDisabled ()
		{
			RunAgain (new string[0]);
			// The setting is changed between launches, so the following Run must read it and leave
			// the hot key unanswered.
			AppDelegate.Shared.QuickEntryEnabled = false;
			Run (new string[0]);
			Assert.False (Carbon.PressHotKey (VirtualKeycode.C, CommandShift));
		}

		[Fact]
		public void NewDocumentIsEmptyOrHoldsTheQuickEntryText ()
		{
			// Typing goes into the first document; newDocument: then adds a second, empty one.
			RunAgain (new string[0], "type 1 + 1", "menu newDocument:");
			Assert.Equal (2, Documents.Length);
			Assert.Equal ("", Text.Value);

			Carbon.PressHotKey (VirtualKeycode.C, CommandShift);
			// Spins the main run loop for one second so the quick-entry window can appear and
			// become key before it is checked.
			NSRunLoop.Main.RunUntil (NSDate.FromTimeIntervalSinceNow (1));
			Assert.IsType<QuickEntryWindow> (NSApplication.SharedApplication.KeyWindow);
			Type ("3 * 4 =>");
			// With the quick-entry window key, the new document is seeded with its text,
			// evaluated: "3 * 4 =>" becomes "3 * 4 => 12", and the count reaches three.
			Menu ("newDocument:");
			Assert.Equal (3, Documents.Length);
			Assert.Equal ("3 * 4 => 12", Text.Value);
		}

		[Fact]
		public void OpenAndSaveMarkdownOrPlainText ()
		{
			File.WriteAllText ("notes.md", "# Costs\n\nrent = 100\nrent * 12 =>\n");
			File.WriteAllText ("plain.txt", "a = 2\n");
			// The file ends in a lone 0xE9 byte before '\n', which is not valid UTF-8; the test
			// expects no document to remain open for it.
			File.WriteAllBytes ("latin1.txt", new byte[] { (byte)'c', (byte)'a', (byte)'f', 0xE9, (byte)'\n' });
			// "select 6 0" puts the cursor at offset 6, just past "a = 2\n", so the typed line
			// lands on the new last line of plain.txt.
			RunAgain (new[] { "notes.md" }, "save copy.md", "open latin1.txt", "open plain.txt", "select 6 0", "type a + 1 =>", "save");
			Assert.DoesNotContain (Documents, d => d.FileUrl.Path.EndsWith ("latin1.txt"));
			var notes = Documents.Single (d => d.FileUrl.Path.EndsWith ("copy.md"));
			// The copy saved as .md keeps Markdown mode, and its answer gets a thousands
			// separator: 100 * 12 gives "1,200".
			Assert.Equal (FormattingMode.Markdown, notes.Math.FormattingMode);
			Assert.Equal ("# Costs\n\nrent = 100\nrent * 12 => 1,200\n", File.ReadAllText ("copy.md"));
			// Document here is expected to be plain.txt, the last file opened, which saves without
			// a trailing newline after its answer.
			Assert.Equal (FormattingMode.PlainText, Document.Math.FormattingMode);
			Assert.Equal ("a = 2\na + 1 => 3", File.ReadAllText ("plain.txt"));
		}

		[Fact]
		public void TypingEvaluatesAndColoursTheText ()
		{
			// In a script step the two characters backslash and n stand for a newline, as the
			// expected output shows; "print" makes RunAgain return the text.
			var output = RunAgain (new string[0], "type x = 21\\n", "type x * 2 =>", "print");
			Assert.Contains ("x = 21\nx * 2 => 42", output);
			var style = TextStyle.Current;
			// Offset 4 is the "2" of "x = 21", which must carry the style's number colour.
			var number = (NSColor)Attribute (Text.TextStorage, 4, NSStringAttributeKey.ForegroundColor);
			// The last character is the "2" of the answer "42", which must carry the
			// computed-answer background.
			var answer = (NSColor)Attribute (Text.TextStorage, Text.Value.Length - 1, NSStringAttributeKey.BackgroundColor);
			Assert.Equal (style.NumberColor, number.GetColor ());
			Assert.Equal (style.ComputedColor, answer.GetColor ());
		}

		[Fact]
		public void ReturnAfterAnAnswerKeepsWhatIsTypedNext ()
		{
			// 1/3 * 2 shows as 0.6667; the Return typed after the answer must start a new line, so
			// "abc" does not join the answer.
			RunAgain (new string[0], "type x = 1/3\\n", "type x * 2 =>", "type \\n", "type abc");
			Assert.Equal ("x = 1/3\nx * 2 => 0.6667\nabc", Text.Value);
		}

		[Fact]
		public void CompletionsSpellingAndMatchesAtTheCursor ()
		{
			RunAgain (new string[0], "type Hello, this is prose.\\n\\nlength = (2 + 3)\\nlen");
			// Kept so the cursor can go back after "len" before the rest of the word is typed.
			var end = Text.SelectedRange;
			nint index = 0;
			// index is the by-reference selected-completion index NSTextView asks for; the defined
			// name "length" must be offered for "len".
			Assert.Contains ("length", Text.CompletionsForPartialWordRange (Text.RangeForUserCompletion, ref index));

			// Spelling marks are set on "Hell" in the prose and on the name "length" in a
			// calculation; only the prose keeps the NSSpellingState attribute.
			Text.SetSpellingState (1, new NSRange (0, 4));
			var code = Text.Value.IndexOf ("length");
			Text.SetSpellingState (1, new NSRange (code, 6));
			Assert.NotNull (TemporaryAttribute (0, new NSString ("NSSpellingState")));
			Assert.Null (TemporaryAttribute (code, new NSString ("NSSpellingState")));

			Text.SetSelectedRange (end);
			Type ("gth * 2 =>");
			var open = Text.Value.IndexOf ('(');
			Text.SetSelectedRange (new NSRange (open + 1, 0));
			var style = TextStyle.Current;
			// "(2 + 3)" is seven characters, so its ')' sits at open + 6; with the cursor just
			// inside '(' both brackets get the group-match background.
			Assert.Equal (style.GroupMatchBackgroundColor, ((NSColor)TemporaryAttribute (open, CTStringAttributesWrapper.BackgroundColorAttributeName)).GetColor ());
			Assert.Equal (style.GroupMatchBackgroundColor, ((NSColor)TemporaryAttribute (open + 6, CTStringAttributesWrapper.BackgroundColorAttributeName)).GetColor ());
			Text.SetSelectedRange (new NSRange (code + 1, 0));
			// With the cursor inside the defining "length", both it and the later use found by
			// LastIndexOf get the identifier-match colour.
			Assert.Equal (style.IdentifierMatchColor, ((NSColor)TemporaryAttribute (code, CTStringAttributesWrapper.BackgroundColorAttributeName)).GetColor ());
			Assert.Equal (style.IdentifierMatchColor, ((NSColor)TemporaryAttribute (Text.Value.LastIndexOf ("length"), CTStringAttributesWrapper.BackgroundColorAttributeName)).GetColor ());
		}

		[Fact]
		public void HeadingLinkJumpsToTheHeading ()
		{
			File.WriteAllText ("doc.md", "See [Totals][] below.\n\nSome text.\n\n# Totals\n\n1 + 2 =>\n");
			RunAgain (new[] { "doc.md" });
			// Offset 5 is the 'T' inside "[Totals]", a reference link to the "# Totals" heading.
			var link = Attribute (Text.TextStorage, 5, NSStringAttributeKey.Link);
			Assert.True (Text.ClickedOnLink (link, 5));
			Assert.Equal (Text.Value.IndexOf ("# Totals"), (int)Text.SelectedRange.Location);
		}

		[Fact]
		public void PlotsPaneBuildsUpdatesSelectsAndToggles ()
		{
			// "select 5 0" puts the cursor at the end of "a = 2", so the second plot's line goes
			// between the definition and plot(x^2).
			RunAgain (new string[0], "type a = 2\\nplot(x^2) =>", "select 5 0", "type \\nplot(a * x, 0..1) =>");
			var plots = Views<PlotView> ();
			Assert.Equal (2, plots.Count);
			var line = plots.Single (p => p.Plot.Series[0].Name == "a*x");
			// The series name has its spaces removed; at x = 1 the last sample is a * 1 = 2.
			Assert.Equal (2.0, line.Samples.Series[0].Y.Last (), 6);

			line.NeedsDisplay = false;
			// Range (4, 1) is the "2" of "a = 2"; typing "3" replaces it, and the same view must
			// be kept, resampled to 3 and marked for redraw.
			Text.SetSelectedRange (new NSRange (4, 1));
			Type ("3");
			Assert.Same (line, Views<PlotView> ().Single (p => p.Plot.Series[0].Name == "a*x"));
			Assert.Equal (3.0, line.Samples.Series[0].Y.Last (), 6);
			Assert.True (line.NeedsDisplay);

			Text.SetSelectedRange (new NSRange (Text.Value.IndexOf ("plot(x^2)"), 0));
			// A cursor on the plot(x^2) line must select that plot's view and no other.
			Assert.True (plots.Single (p => p != line).IsSelected);
			Assert.False (line.IsSelected);

			var pane = line.EnclosingScrollView;
			Assert.False (pane.Hidden);
			Menu ("togglePlots:");
			Assert.True (pane.Hidden);
		}
	
		[Fact]
		public void FontSizeAndPrecision ()
		{
			// One increaseNumberPrecision: step turns four digits into five, and one
			// increaseFontSize: is expected to scale the font by 1.1546, checked to three places.
			RunAgain (new string[0], "type 1/3 =>", "menu increaseFontSize:", "menu increaseNumberPrecision:");
			Assert.Equal ("1/3 => 0.33333", Text.Value);
			var font = (NSFont)Attribute (Text.TextStorage, 0, NSStringAttributeKey.Font);
			Assert.Equal (TextStyle.FontSize * 1.1546f, (float)font.PointSize, 3);

			RunAgain (new string[0], "type 1/3 =>", "menu decreaseNumberPrecision:", "menu normalizeFontSize:");
			Assert.Equal ("1/3 => 0.333", Text.Value);
			Assert.Equal (TextStyle.FontSize, (float)((NSFont)Attribute (Text.TextStorage, 0, NSStringAttributeKey.Font)).PointSize);
			// The precision chosen is expected to be stored in user defaults under
			// NumberPrecision.
			Assert.Equal (3, (int)NSUserDefaults.StandardUserDefaults.IntForKey ("NumberPrecision"));
		}

		[Fact]
		public void EditingCommands ()
		{
			RunAgain (new string[0], "type a = 1\\nb = 2", "menu selectAll:", "menu indent:");
			// indent: prefixes every selected line with four spaces; unindent: takes them off
			// again.
			Assert.Equal ("    a = 1\n    b = 2", Text.Value);
			Menu ("unindent:");
			Assert.Equal ("a = 1\nb = 2", Text.Value);
			Menu ("toggleComment:");
			// The comment mark is '#' with no space; the second toggle restores the text before
			// the next steps.
			Assert.Equal ("#a = 1\n#b = 2", Text.Value);
			Menu ("toggleComment:");

			Text.SetSelectedRange (new NSRange (Text.Value.Length, 0));
			Type ("\na + 12.5");
			Menu ("insertTherefore:");
			// insertTherefore: adds the arrow and evaluates: a is 1, so a + 12.5 gives 13.5.
			Assert.Equal ("a = 1\nb = 2\na + 12.5 => 13.5", Text.Value);

			// The cursor goes one character into "12.5"; selectExpression: must select exactly
			// that number.
			Text.SetSelectedRange (new NSRange (Text.Value.IndexOf ("12.5") + 1, 0));
			Menu ("selectExpression:");
			Assert.Equal ("12.5", Text.Value.Substring ((int)Text.SelectedRange.Location, (int)Text.SelectedRange.Length));
		}

		[Fact]
		public void ExportHtmlAndWebPreview ()
		{
			RunAgain (new string[0], "type x = 2\\nx * 3 =>", "menu exportHTML:");
			// The export writes Untitled.html and shows the same page in the single WebView, first
			// without a calcaText variable.
			var preview = Views<WebKit.WebView> ().Single ().MainFrame.Html;
			Assert.Contains ("<html>", preview);
			Assert.Contains ("6", preview);
			Assert.Equal (preview, File.ReadAllText ("Untitled.html"));
			Assert.DoesNotContain ("calcaText", preview);

			Views<NSButton> ().Single (b => !(b is NSPopUpButton)).PerformClick (null);
			preview = Views<WebKit.WebView> ().Single ().MainFrame.Html;
			Assert.Contains ("var calcaText = \"x = 2\\nx * 3 =\\u003E 6\";", preview);
			Menu ("exportHTML:");
			Assert.Equal (preview, File.ReadAllText ("Untitled.html"));
		}

		[Fact]
		public void HelpDocumentsUnitsAndCurrencies ()
		{
			RunAgain (new string[0], "menu openPlots:", "menu openExamples:", "menu openReference:", "menu openUnits:", "menu openCurrencies:");
			// Skip(1) leaves out the document the launch opened, keeping the five help documents
			// in menu order.
			var texts = Documents.Skip (1).Select (d => d.Math.TextData).ToList ();
			Assert.Equal (5, texts.Count);
			var names = new[] { "Calca Plots.txt", "Calca Examples.txt", "Calca Reference.txt", "units.txt" };
			for (var i = 0; i < names.Length; i++) {
				var resource = Resource (names[i]);
				Assert.StartsWith (resource.Substring (0, resource.IndexOf ('\n')), texts[i]);
			}
			// The currency document has no resource here, so its content is checked instead of its
			// first line.
			Assert.Contains ("$10 in €", texts[4]);
			Assert.Contains ("eur", texts[4]);
		}
	}
}
