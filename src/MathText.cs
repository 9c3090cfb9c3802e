/*
 * Holds a plain-text calculation document, splits it into MathBlock objects by line indentation,
 * evaluates those blocks and exposes the regenerated text, plots and actions to an editor. SetText
 * replaces the text, rebuilds the blocks and marks evaluation as needed from block zero; Eval
 * picks a starting environment, runs MathBlockEx.Eval, stores the returned text and raises
 * TextChanged and PropertyChanged. The editor helpers (matching, completion, indenting, comment
 * toggling, edit filtering and value dragging) map character offsets to blocks through
 * GetBlockIndexFromLocation, so they rely on the blocks describing the current TextData. HTML
 * export evaluates a separate copy of the text in HTML mode and formats it into a page or snippet.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;

using Praeclarum;
using Praeclarum.Text;
using Praeclarum.UI;

namespace Calca
{
	public class MathText : INotifyPropertyChanged
	{
		/// <summary>
		/// Passed to MathBlockEx.Eval on every evaluation, so a change takes effect only at the
		/// next Eval.
		/// </summary>
		public MathUIMode UIMode;

		public FormattingMode FormattingMode { get; set; }

		/// <summary>
		/// Holds the text as last returned by evaluation, which can differ from what SetText
		/// received because evaluation writes results into it.
		/// </summary>
		public string TextData {
			get { return textData; }
		}

		/// <summary>
		/// Replaced with a new list on each Eval rather than modified, so a list obtained earlier
		/// keeps the old actions.
		/// </summary>
		public List<ExpressionAction> Actions { get; private set; }
		public IEnumerable<PlotExpression> Plots {
			get {
				return GetPlots(Actions);
			}
		}

		/// <summary>
		/// Lazy filter: only actions whose Value is a PlotExpression are returned, in document
		/// order.
		/// </summary>
		public static IEnumerable<PlotExpression> GetPlots(IEnumerable<ExpressionAction> actions)
		{
			return actions.Select (x => x.Value).OfType<PlotExpression> ();
		}

		/// <summary>
		/// Results from the Searcher are written into the text only while an editor is attached.
		/// </summary>
		public ITextEditor Editor { get; set; }
		public Searcher Searcher { get; private set; }

		string textData = "";
		/// <summary>
		/// Index of the first block needing evaluation, or -1 when results are current; SetText and
		/// ForceEval set it to 0 and Eval sets it to -1.
		/// </summary>
		int startLineIndex;
		List<MathBlock> lines = new List<MathBlock> ();
		/// <summary>
		/// Root library for evaluating block zero; Import adds definitions to it and completions
		/// list its names.
		/// </summary>
		EvalEnvironment stdlib = InternalExpression.CreateEnvironment();
		int numPrecision = ExpressionFormat.DefaultNumberPrecision;

		/// <summary>
		/// Matches a line ending in "+=" followed by optional whitespace; a parent line like that
		/// keeps its indented children as separate blocks during merging.
		/// </summary>
		static readonly Regex SumDefRe = new Regex(@"\+\=\s*$");

		/// <summary>
		/// Pairs a range in TextData coordinates with the kind of highlight it represents.
		/// </summary>
		public class TextMatch
		{
			public StringRange Range;
			public TextMatchKind Kind;
			public TextMatch (int location, int length, TextMatchKind kind)
			{
				Range = new StringRange (location, length);
				Kind = kind;
			}
		}
		public enum TextMatchKind
		{
			Grouping,
			Ident,
		}

		public MathText ()
		{
			Searcher = new Searcher();
			// Subscribing here lets answers found later be written back into the text by
			// HandleResultFound.
			Searcher.ResultFound += HandleResultFound;
			FormattingMode = FormattingMode.Calca;
			Actions = new List<ExpressionAction>();
		}

		public int EvaluatedBlockCount {
			get {
				return lines.Sum (x => x.NumCalculations);
			}
		}

		/// <summary>
		/// Replaces a single '?' at index with the found value; the checks drop results whose index
		/// is out of range or no longer points at '?', such as after the text was edited.
		/// </summary>
		void HandleResultFound (string query, int index, string value)
		{
			if (Editor == null)
				return;
			if (index < 0 || index >= textData.Length)
				return;
			if (textData[index] != '?')
				return;
			// The value is formatted with the number format of the block containing the '?'.
			var b = lines[GetBlockIndexFromLocation(index)];
			value = Searcher.GetFormattedNumber(value, b.FormatProvider);
			Editor.Modify(() => {
				var r = new StringRange(index, 1);
				var newRange = r.WithLength(value.Length);
				var sel = Editor.SelectedRange;
				Editor.ReplaceText(r, value);
				// If the selection lay inside the inserted text, the whole value is selected, cut
				// before any " #" part; for a value "42 # km" the selection length becomes 2.
				if (newRange.Contains(sel)) {
					var c = value.IndexOf(" #");
					if (c >= 0) {
						newRange.Length = c;
					}
					Editor.SelectedRange = newRange;
				}
			});
		}

		public void InvalidateFormatting()
		{
		}
		
		/// <summary>
		/// Every block registers its references into one shared dictionary, given its neighbours,
		/// so formatting of any block can see references made anywhere in the document.
		/// </summary>
		Dictionary<string, string> GetLinkReferences()
		{
			var refs = new Dictionary<string, string>();
			for (int i = 0; i < lines.Count; ++i) {
				MathBlock prev, next;
				var block = lines.GetBlock(i, out prev, out next);
				block.AddLinkReference(refs, prev, next);
			}
			return refs;
		}

		public void Format(IRichText at)
		{
			Format (at, TextStyle.Current);
		}
		/// <summary>
		/// References are gathered over the whole document before any block is formatted, and each
		/// block is formatted with its previous and next block.
		/// </summary>
		public void Format(IRichText at, TextStyle style)
		{
			var refs = GetLinkReferences();
			for (var i = 0; i < lines.Count; ++i) {
				MathBlock prev, next;
				var block = lines.GetBlock(i, out prev, out next);
				block.Format (at, prev, next, FormattingMode, refs, style, false);
			}
		}

		/// <summary>
		/// Collects references over all blocks as Format does, but formats only the block that is
		/// the same object as the one passed.
		/// </summary>
		public void FormatBlock (MathBlock block, IRichText at, TextStyle style)
		{
			var refs = GetLinkReferences ();
			for (var i = 0; i < lines.Count; ++i) {
				MathBlock prev, next;
				var b = lines.GetBlock (i, out prev, out next);
				if (b == block) {
					block.Format (at, prev, next, FormattingMode, refs, style, false);
				}
			}
		}

		//
		// Evaluation
		//
		public bool NeedsEval {
			get { return startLineIndex >= 0; }
		}
		/// <summary>
		/// Evaluates only when SetText or ForceEval has marked the blocks as stale.
		/// </summary>
		public void EvalIfNeeded()
		{
			if (NeedsEval)
				Eval();
		}
		public void ForceEval()
		{
			startLineIndex = 0;
			Eval();
		}
		/// <summary>
		/// Evaluates from startLineIndex to the end of the document and leaves the results, actions
		/// and TextData in step with each other.
		/// </summary>
		void Eval()
		{
			if (startLineIndex < 0)
				return;

			//
			// Find the earliest position in the doc that is still valid
			//
			while (startLineIndex > 0 && lines[startLineIndex].Environment == null) {
				startLineIndex--;
			}

			//
			// Get the environment to evaluate the first line
			//
			EvalEnvironment env;
			if (startLineIndex >= 1) {
				// Each block's Environment is the state after that block, so the previous block's
				// environment seeds the restart.
				env = lines[startLineIndex - 1].Environment;
			} else {
				// Block zero starts from a fresh definitions environment built over stdlib, which
				// is why imported definitions reach the document.
				env = EvalEnvironment.ForDefinitions(stdlib);
			}

			//
			// Do the actual evaluation
			//
			var newTextData = MathBlockEx.Eval(lines, startLineIndex, ref env, Searcher, NumberPrecision, UIMode);
			var oldTextData = textData;
			textData = newTextData;
			// Cleared before the events fire, so a handler calling EvalIfNeeded does no repeated
			// work.
			startLineIndex = -1;

			// Collect Actions
			var newActions = new List<ExpressionAction>();
			foreach (var mb in lines) {
				newActions.AddRange(mb.Actions);
			}
			Actions = newActions;
			// Listeners learn whether the text itself changed; formatting is always reported as
			// changed.
			OnTextDataChanged(textData != oldTextData);
		}

		protected virtual void OnTextDataChanged(bool textChanged)
		{
			var changed = TextChanged;
			if (changed != null)
				changed(this, new TextChangedEventArgs { TextChanged = textChanged, FormattingChanged = true, });
			OnPropertyChanged ("TextData");
		}

		public event TextChangedEventHandler TextChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string name)
		{
			var ev = PropertyChanged;
			if (ev != null)
				ev (this, new PropertyChangedEventArgs (name));
		}

		//
		// Text <-> Lines
		//

		public void SetText(string text)
		{
			// Skips re-splitting only when the text is unchanged and blocks already exist; lines
			// starts empty, so the first call always splits, even for "".
			if (textData == text && lines.Count > 0)
				return;
			textData = text;
			lines = ReadMathBlocks (text);
			// SetText does not evaluate; callers follow it with EvalIfNeeded or Eval.
			startLineIndex = 0;
		}

		/// <summary>
		/// Makes one block per line, each keeping its '\n' and absolute Location, plus the
		/// remainder as a last block; "a\nb" gives (0,"a\n") and (2,"b"), "a\n" gives (0,"a\n") and
		/// (2,""), so there is always at least one block.
		/// </summary>
		public static List<MathBlock> ReadMathBlocks(string text)
		{
			var lines = new List<MathBlock>();
			var i = 0;
			for (int j = 0; j < text.Length; j++) {
				if (text[j] == '\n') {
					var len = j - i + 1;
					var ltext = text.Substring (i, len);
					lines.Add (new MathBlock (i, ltext));
					i = j + 1;
				}
			}
			lines.Add (new MathBlock (i, text.Substring (i, text.Length - i)));
			return MergeLinesIntoBlocks(lines);
		}

		public static List<MathBlock> ReadMathBlocks(System.IO.TextReader reader)
		{
			var text = reader.ReadToEnd ();
			return ReadMathBlocks (text);
		}

		/// <summary>
		/// A line starts a new block when it is blank, when it is comment-only right after a blank
		/// line, or when it is not comment-only and its indent is at most the parent's; otherwise
		/// it joins the current parent, so comment-only lines after code stay attached.
		/// </summary>
		static List<MathBlock> MergeLinesIntoBlocks(List<MathBlock> lines)
		{
			var nlines = new List<MathBlock>();

			int parentIndex = 0;
			// A blank parent gets int.MaxValue as its indent, so whatever non-comment line follows
			// always starts a new block.
			int parentIndent = StringHelper.IsBlank (lines[0].Text) ? int.MaxValue : lines[0].Indent;
			
			// Emits the parent together with the lines before linesEnd; a merged block keeps the
			// parent's Location so offsets stay absolute.
			Action<int> writeParent = (linesEnd) => {
				var cplx = lines[parentIndex];
					//
					// See if it's the special sum case
					//
					if (SumDefRe.IsMatch(cplx.Text)) {
						//
						// Add all the sum lines
						//
						for (int j = parentIndex; j < linesEnd; ++j) {
							nlines.Add(lines[j]);
						}
					}
					else {
						//
						// Merge into one block
						//
						var newText = cplx.Text;
						for (int j = parentIndex+1; j < linesEnd; ++j) {
							 newText += lines[j].Text;
						}
						var newCplx = new MathBlock(cplx.Location, newText);
						nlines.Add(newCplx);
					}
			};

			for (int i = 1; i < lines.Count; ++i) {
				var indent = lines[i].Indent;
				var blank = StringHelper.IsBlank(lines[i].Text);
				var blankish = !blank && IsBlankish(lines[i].Text);
				var preBlank = blankish &&
					(i - 1 >= 0 && !StringHelper.IsBlank(lines[i - 1].Text));
				var blankishBreak = blankish && !preBlank;
				if ((!blankish && indent <= parentIndent) || blank || blankishBreak) {
					writeParent(i);
					parentIndex = i;
					parentIndent = blank ? int.MaxValue : indent;
				}
			}
			// Flushes the last parent and its children, which the loop never reaches.
			writeParent(lines.Count);

			return nlines;
		}

		/// <summary>
		/// True only when the first '#' is preceded by nothing but whitespace, that is, a
		/// comment-only line; a line without '#' is false.
		/// </summary>
		static bool IsBlankish(string text)
		{
			var hash = text.IndexOf('#');
			if (hash < 0)
				return false;
			for (int i = 0; i < hash; i++) {
				if (!char.IsWhiteSpace(text[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Linear scan for the block whose half-open span holds location; otherwise returns the
		/// last index, so a caret at the very end of the text maps to the last block, and the
		/// result is -1 only when there are no blocks.
		/// </summary>
		int GetBlockIndexFromLocation(int location)
		{
			for (var i = 0; i < lines.Count; ++i) {
				var l = lines[i];
				if (l.Location <= location && location < l.Location + l.Length) {
					return i;
				}
			}
			return lines.Count - 1;
		}

		void InsertBlankLine (int lineIndex, int textLocation)
		{
			lines.Insert(lineIndex, new MathBlock(textLocation, ""));
		}

		public static Dictionary<string, Definition> UnitIndex { get; set; }
		/// <summary>
		/// Empty until UnitIndex is assigned; the index is static and shared by all documents.
		/// </summary>
		public static IEnumerable<Definition> UnitDefinitions {
			get {
				if (UnitIndex == null)
					return Enumerable.Empty<Definition> ();
				return UnitIndex.Values;
			}
		}

		/// <summary>
		/// Evaluates the text with no parent library, no searcher and no UI mode, then walks the
		/// environment chain from the final environment up to, but not including, the starting one,
		/// keying definitions by name.
		/// </summary>
		public static Dictionary<string, Definition> ReadDefinitions(System.IO.TextReader reader)
		{
			var defs = new Dictionary<string, Definition> ();
			var lines = ReadMathBlocks (reader);
			var env = EvalEnvironment.ForDefinitions (null);
			var evalEnv = env;
			MathBlockEx.Eval (lines, 0, ref evalEnv, null, ExpressionFormat.DefaultNumberPrecision, MathUIMode.None);
			for (var e = evalEnv; e != null && e != env; e = e.Parent) {
				foreach (var ve in e.Definitions) {
					defs [ve.Name] = ve;
				}
			}
			return defs;
		}

		/// <summary>
		/// Adds to stdlib only; nothing is marked for evaluation, and the definitions reach block
		/// zero when evaluation next starts from it, for example after ForceEval.
		/// </summary>
		public void Import(System.IO.TextReader reader)
		{
			var defs = ReadDefinitions (reader);
			foreach (var de in defs.Values) {
				stdlib.AddDefinition (de);
			}
		}

		public MathBlock GetLastBlock()
		{
			// Returns null when no block has an expression.
			return lines.LastOrDefault(x => x.NumExpressions > 0);
		}

		MathBlock GetBlock(int blockIndex, out MathBlock prev, out MathBlock next)
		{
			return lines.GetBlock (blockIndex, out prev, out next);
		}

		public IEnumerable<MathBlock> GetBlocksInRange(StringRange range)
		{
			return lines.Where(x => x.Range.Intersects (range));
		}

		/// <summary>
		/// Lowercases the fragment and compares it exactly with each block's fragment, which is
		/// computed with its neighbours; null when nothing matches.
		/// </summary>
		public MathBlock FindBlockForFragment(string fragment)
		{
			var fl = fragment.ToLowerInvariant();
			for (int i = 0; i < lines.Count; ++i) {
				MathBlock prev, next;
				var b = GetBlock (i, out prev, out next);
				var f = b.GetFragment (prev, next);
				if (fl == f) {
					return b;
				}
			}
			return null;
		}

		/// <summary>
		/// Yields highlights for the position in findRange: the bracket pair around it and other
		/// uses of the identifier there, all in TextData coordinates; loc may equal the text
		/// length, which is the caret at the end.
		/// </summary>
		public IEnumerable<TextMatch> FindMatches(StringRange findRange)
		{
			int loc = findRange.Location;
			if (loc < 0)
				yield break;
			if (loc >= textData.Length + 1)
				yield break;

			//
			// What block are we in?
			//
			var blockIndex = GetBlockIndexFromLocation(loc);
			if (blockIndex < 0)
				yield break;
			MathBlock prev, next;
			var block = GetBlock(blockIndex, out prev, out next);
			var locInBlock = loc - block.Location;

			//
			// Does this block look like it contains code?
			//
			if (!block.LooksLikeCode(prev, next, FormattingMode))
				yield break;

			//
			// Match groupings
			//
			var g = block.FindGroupings(locInBlock);
			// Only the first grouping is used, yielding its opening and closing characters; a
			// grouping at 3 with length 5 in a block at 10 gives 13 and 17.
			foreach (var r in g.Take(1)) {
				yield return new TextMatch (block.Location + r.Location, 1, TextMatchKind.Grouping);
				yield return new TextMatch (block.Location + r.Location + r.Length - 1, 1, TextMatchKind.Grouping);
			}

			//
			// Match identifiers
			//
			StringRange identRange;
			var ident = block.FindIdentifier (locInBlock, out identRange, false);
			if (!string.IsNullOrEmpty (ident)) {
				// Uses in other blocks are always yielded; uses in this block are shown only when
				// other blocks refer to the identifier or it appears more than once here, so a
				// lone use is not highlighted.
				var hasRefs = false;
				for (int i = 0; i < lines.Count; ++i) {
					var bl = lines [i];
					if (i != blockIndex) {
						foreach (var r in bl.GetIdentifierUses (ident)) {
							hasRefs = true;
							yield return new TextMatch (bl.Location + r.Location, r.Length, TextMatchKind.Ident);
						}
					}
				}
				var localUses = block.GetIdentifierUses(ident).ToList();
				if (hasRefs || localUses.Count > 1) {
					foreach (var r in localUses) {
						yield return new TextMatch (block.Location + r.Location, r.Length, TextMatchKind.Ident);
					}
				}
			}
		}

		/// <summary>
		/// Blocks that look like code are never spell-checked; other blocks decide per range.
		/// </summary>
		public bool ShouldSpellCheck(StringRange range)
		{
			var blockIndex = GetBlockIndexFromLocation(range.Location);
			MathBlock prev, next;
			var block = GetBlock(blockIndex, out prev, out next);
			if (block.LooksLikeCode(prev, next, FormattingMode))
				return false;
			return block.ShouldSpellCheck (range);
		}

		public bool IsInCode(StringRange range)
		{
			var blockIndex = GetBlockIndexFromLocation(range.Location);
			MathBlock prev, next;
			var block = GetBlock(blockIndex, out prev, out next);
			return block.LooksLikeCode(prev, next, FormattingMode);
		}

		public bool IsEditable(StringRange range)
		{
			var blockIndex = GetBlockIndexFromLocation(range.Location);
			return lines[blockIndex].IsEditable(range);
		}

		public StringRange ExpandSelection(StringRange range)
		{
			var blockIndex = GetBlockIndexFromLocation(range.Location);
			return lines[blockIndex].ExpandSelection(range);
		}

		/// <summary>
		/// Adds four spaces to each touched line, blank lines included.
		/// </summary>
		public void Indent(ITextEditor at, StringRange range)
		{
			ProcessLines (at, range, line => {
				return "    " + line;
			});
		}

		/// <summary>
		/// Removes the first tab in the leading whitespace if there is one, else up to four leading
		/// whitespace characters: "  \tx" becomes "  x" and six spaces before x become two.
		/// </summary>
		public void Unindent(ITextEditor at, StringRange range)
		{
			ProcessLines (at, range, line => {
				if (StringHelper.IsBlank (line))
					return line;
				for (int i = 0; i < line.Length; i++) {
					if (!char.IsWhiteSpace (line [i])) {
						if (i > 0) {
							for (int j = 0; j < i; j++) {
								if (line [j] == '\t') {
									return line.Remove (j, 1);
								}
							}
							var n = Math.Min (i, 4);
							return line.Remove (0, n);
						} else {
							return line;
						}
					}
				}
				return line;
			});
		}

		/// <summary>
		/// Removes the first '#' when only whitespace precedes it, otherwise inserts '#' after the
		/// indentation, so "  x = 1" becomes "  #x = 1" and back.
		/// </summary>
		public void ToggleComment(ITextEditor at, StringRange range)
		{
			ProcessLines (at, range, line => {

				if (StringHelper.IsBlank (line))
					return line;

				//
				// Is it commented?
				//
				var commentIndex = line.IndexOf ('#');
				if (commentIndex >= 0 && StringHelper.IsBlank (line.Substring (0, commentIndex)))
					return line.Remove (commentIndex, 1);

				//
				// Add comment after indentation
				//
				var i = 0;
				for (; i < line.Length && char.IsWhiteSpace (line [i]); i++) {
				}
				if (i >= line.Length)
					return line + "#";
				if (i == 0)
					return "#" + line;
				return line.Substring (0, i) + "#" + line.Substring (i);
			});
		}

		/// <summary>
		/// Widens range to whole lines, splits them keeping each '\n', transforms each line, then
		/// replaces the span in one edit and selects the result.
		/// </summary>
		void ProcessLines(ITextEditor at, StringRange range, Func<string, string> transform)
		{
			//
			// Join all the lines
			//
			int start = range.Location;
			// Moves start back to just after the previous '\n', or to 0.
			while (start > 0 && textData[start-1] != '\n') {
				start = start - 1;
			}
			int end = range.Location + range.Length;
			while (end < textData.Length && textData[end] != '\n') {
				end = end + 1;
			}
			// Takes the line break that ends the last line into the span, so the transformed text
			// keeps it.
			if (end < textData.Length)
				end = end + 1;

			var joinedRange = new StringRange(start, end - start);

			var sb = new StringBuilder();

			//
			// Ident all the lines
			//
			var ls = start;
			for (int i = ls; i < end; ++i) {
				// The i == end - 1 test catches a last line at the end of the text that has no
				// '\n'.
				if (textData[i] == '\n' || i == end-1) {
					var line = textData.Substring(ls, i-ls+1);
					var newLine = transform (line);
					sb.Append (newLine);
					ls = i+1;
				}
			}
			var buf = sb.ToString ();

			//
			// Replaced joined range
			//
			at.ReplaceText (joinedRange, buf);
			// The selection is one character shorter than the replacement, so the final line break
			// is not selected.
			at.SelectedRange = new StringRange(joinedRange.Location, buf.Length-1);
		}

		public void SelectExpression(ITextEditor text)
		{
			text.SelectedRange = ExpandSelection (text.SelectedRange);
		}
		
		/// <summary>
		/// Finds the identifier at location and converts its range to TextData coordinates; ident
		/// is left null when nothing is found.
		/// </summary>
		public List<Completion> GetCompletions(int location, out string ident)
		{
			ident = null;

			var i = GetBlockIndexFromLocation(location);
			if (i < 0)
				return new List<Completion> ();

			var block = lines[i];
			var locInBlock = location - block.Location;

			StringRange identRange;
			ident = block.FindIdentifier (locInBlock, out identRange, true);
			if (string.IsNullOrEmpty(ident))
				return new List<Completion> ();

			identRange.Location = identRange.Location + block.Location;

			// A lone e right after a digit, as in 2e5, yields no completions.
			if (ident == "e") {
				if (identRange.Location > 0 && char.IsDigit(textData[identRange.Location-1])) {
					return new List<Completion>();
				}
			}

			return GetCompletionsInRange(identRange);
		}

		/// <summary>
		/// Completes only in code blocks with a non-empty name, using names that start with it
		/// (ordinal, case-sensitive) but are not equal to it.
		/// </summary>
		public List<Completion> GetCompletionsInRange(StringRange nameRange)
		{
			var i = GetBlockIndexFromLocation(nameRange.Location);

			MathBlock prev, next;
			var block = GetBlock(i, out prev, out next);


			var rs = new List<Completion>();

			if (block.LooksLikeCode(prev, next, FormattingMode) && nameRange.Length > 0) {
				var ci = new { name = nameRange.Substring (textData) };

				var d = new Dictionary<string, Completion> ();
				
				// Units first, then stdlib, then user variables; each writes by text, so a later
				// source replaces an earlier entry with the same name.
				foreach (var x in UnitEnvironment.SharedUnits.Values
				         .Select(f => new { v = f, n = f.Name }).
				         Where(a => a.n != ci.name && a.n.StartsWith(ci.name, StringComparison.Ordinal))
				         .Select(a => new Completion () { Text = a.n, Source = CompletionSource.Unit })) {
					d[x.Text] = x;
				}

				foreach (var x in stdlib.Definitions
				         .Select(f => new { v = f, n = f.Name }).
				         Where(a => a.n != ci.name && a.n.StartsWith(ci.name, StringComparison.Ordinal))
				         .Select(a => new Completion () { Text = a.n, Source = CompletionSource.Internal })) {
					d[x.Text] = x;
				}

				foreach (var x in lines.SelectMany(b => b.VariableNames, (b, n) => new { b = b, n = n, }).
				         Where(a => a.n != ci.name && a.n.StartsWith(ci.name, StringComparison.Ordinal))
				         .Select(a => new Completion () { Text = a.n, Source = Praeclarum.UI.CompletionSource.UserVariable })) {
					d[x.Text] = x;
				}


				// Sorted by source, then alphabetically within each source.
				rs.AddRange (d.Values.OrderBy(a => a.Source).ThenBy(a => a.Text));
					
			}

			return rs;
		}


		/// <summary>
		/// Clamped to 0 through MaxNumberPrecision, so -3 becomes 0; setting it does not trigger
		/// evaluation.
		/// </summary>
		public int NumberPrecision {
			get { return numPrecision; }
			set { numPrecision = Math.Max (0, Math.Min (ExpressionFormat.MaxNumberPrecision, value)); }
		}

		/// <summary>
		/// Returns the leading whitespace of the line containing index, cut at index; for "  x\n"
		/// and index 3 it returns "  ", and at a line start it returns "".
		/// </summary>
		string GetLineIndent(int index)
		{
			if (index <= 0)
				return "";
			var start = index - 1;
			while (start >= 0 && textData[start] != '\n') {
				start--;
			}
			if (start < 0) {
				start = 0;
			} else {
				start++;
			}
			if (start == index)
				return "";
			var end = start;
			while (end < textData.Length && end < index && char.IsWhiteSpace(textData[end])) {
				end++;
			}
			return textData.Substring(start, end - start);
		}
		
		/// <summary>
		/// Adjusts an editor edit before it is applied: newlines carry indentation, deleting the
		/// '&gt;' of "=&gt;" also removes the computed result, and tabs become four spaces.
		/// </summary>
		public StringReplacement GetReplacementText(StringReplacement input)
		{
			var ir = input.Range;
			var blockIndex = GetBlockIndexFromLocation(ir.Location);
			var block = lines[blockIndex];
			if (!block.IsEditable(ir)) {
				// In a non-editable range, a newline is moved to the end of the current line and
				// given that line's indentation.
				if (input.Text == "\n" && input.Range.Length == 0) {
					var end = input.Range.Location + input.Text.Length;
					while (end < textData.Length &&
						textData[end] != '\r' && textData[end] != '\n') {
						end++;
					}
					return new StringReplacement("\n" + GetLineIndent(input.Range.Location), new StringRange(end, 0));
				}
				// Any other edit in a non-editable range becomes empty text over the same range.
				return new StringReplacement("", ir);
			}

			if (input.Text == "\n" && input.Range.Length == 0) {
				var indent = GetLineIndent(input.Range.Location);
				var i = input.Range.Location;
				// A newline typed just before "=>" gets two extra spaces of indentation.
				if (i + 1 < textData.Length && textData[i] == '=' && textData[i+1] == '>') {
					indent = indent + "  ";
				}
				return new StringReplacement("\n" + indent, input.Range);
			}
			if (input.Text.Length == 0 && input.Range.Length == 1 && textData[input.Range.Location] == '>' &&
				input.Range.Location > 0 && textData[input.Range.Location-1] == '=') {
				// Deleting '>' at 10 with a computed range ending at 15 widens the deletion to
				// length 5.
				var r = block.GetComputedRangeAfter(input.Range);
				if (r.HasValue) {
					return new StringReplacement(input.Text, new StringRange(input.Range.Location, r.Value.End - input.Range.Location));					
				}
			}
			if (input.Text.IndexOf('\t') >= 0) {
				return new StringReplacement(input.Text.Replace("\t", "    "), input.Range);
			}
			return input;
		}

		public static string NewDocHeader(CultureInfo cult)
		{
			var sc = cult.Name;
			if (sc.IsBlank() || sc.StartsWith("en", StringComparison.Ordinal))
				return "";
			return "@" + sc + "\n\n";			
		}

		/// <summary>
		/// Evaluates text in a fresh document and returns only what evaluation appended; "=&gt;" is
		/// added when missing so a result is produced, and for an output "1+1=&gt; 2" the answer is
		/// "2".
		/// </summary>
		public static string Calc(string rawBody)
		{
			var body = (rawBody ?? "").Trim();

			if (!body.EndsWith("=>", StringComparison.Ordinal))
				body += "=>";

			var m = new MathText();
			try {
				m.SetText(body);
				m.Eval();
			}
			catch (Exception ex) {
				Log.Error(ex);
			}
			var output = m.TextData;
			// If nothing was appended, the whole output is returned unchanged.
			if (output.Length <= body.Length)
				return output;
			return output.Substring(body.Length).Trim();
		}

		/// <summary>
		/// Takes UI actions from each block's last expression input and offsets them by the block's
		/// Location, so their positions are absolute.
		/// </summary>
		public List<ExpressionAction> UIActions {
			get {
				return lines.SelectMany (b => {
					if (b.LastExpressionInput == null)
						return Enumerable.Empty<ExpressionAction> ();
					return b.LastExpressionInput.UIActions
						.Select (a => a.OffsetLocation (b.Location));
				}).ToList ();
			}
		}

		/// <summary>
		/// Works only on an editable selection that parses to exactly one expression with no right
		/// side; otherwise returns null. The selection location keys the drag state.
		/// </summary>
		public string ChangeTextValue(StringRange sel, int dx, int dy)
		{
			if (!IsEditable(sel))
				return null;

			var textToChange = TextData.Substring(sel.Location, sel.Length);
			var block = new MathBlock (0, textToChange);
			var exprs = block.Parse ();
			if (exprs == null || exprs.Count != 1 || exprs[0].Right != null)
				return null;

			var evalExpr = exprs[0].Left;

			var changed = ChangeExpressionValue (evalExpr, dx, dy, sel.Location);
			return changed.ToCode(block.Formatter);
		}

		/// <summary>
		/// Nudges every numeric literal in an expression and flips true and false; the first pass
		/// records the original literals in visit order, so later steps of the same drag size their
		/// change by the originals.
		/// </summary>
		class ChangeValueVisitor : TransformingExpressionVisitor
		{
			public int Dx;
			public int Dy;
			public int Index;
			public readonly int Location;
			readonly List<ValueExpression> Origs = new List<ValueExpression> ();

			public ChangeValueVisitor (int loc)
			{
				Location = loc;
			}

			public override Expression VisitValue (ValueExpression expr)
			{
				if (expr.IsTrue)
					return ValueExpression.False;
				if (expr.IsFalse)
					return ValueExpression.True;

				var orig = expr;
				// Index is reset before each pass, so the n-th literal always pairs with the n-th
				// recorded original.
				if (Index == Origs.Count) {
					Origs.Add (expr);
				}
				else {
					orig = Origs [Index];
				}
				Index++;

				var mod = GetModifier (orig);
				// The larger of |Dx| and |Dy| picks the direction: Dx -3 and Dy 1 subtracts,
				// because Dx is negative.
				var changed = (Math.Abs (Dx) >= Math.Abs (Dy) ? Dx : Dy) < 0 ? expr - mod : expr + mod;
				var cv = changed as ValueExpression;
				// A numeric result is turned back into a percent or given the original radix.
				if (cv != null) {
					if (orig.IsPercent) {
						changed = ValueExpression.GetPercent (cv.DoubleValue);
					}
					else {
						changed = cv.SetRadix (orig.Radix);
					}
				}
				return changed;
			}

			/// <summary>
			/// A percent steps by 0.01 / 10^NumDigits; otherwise the step is 10^-(NumDigits -
			/// Exponent) horizontally and 100 times that vertically, so NumDigits 2 and Exponent 0
			/// give 0.01 and 1.
			/// </summary>
			Expression GetModifier (ValueExpression expr) {
				Expression mod = ValueExpression.One;
				if (expr.IsPercent) {
					return ValueExpression.GetPercent (0.01 / Math.Pow (10, expr.NumDigits));
				}
				var numInt = expr.NumDigits - expr.Exponent;
				if (Math.Abs (Dx) >= Math.Abs (Dy)) {
					mod = ValueExpression.Ten.Power (ValueExpression.GetInt (-numInt));
				}
				else {
					mod = ValueExpression.Ten.Power (ValueExpression.GetInt (-(numInt - 2)));
				}
				return mod;
			}
		}

		//
		// UI Mode
		//

		public Expression ChangeExpressionValue (Expression expr, int dx, int dy, int location)
		{
			// The visitor, and with it the recorded originals, is kept while drags stay at the
			// same location; a new location starts fresh.
			if (changeValue != null && changeValue.Location != location) {
				changeValue = null;
			}
			if (changeValue == null) {
				changeValue = new ChangeValueVisitor (location);
			}
			changeValue.Dx = dx;
			changeValue.Dy = dy;
			changeValue.Index = 0;
			return expr.Accept (changeValue);
		}
		ChangeValueVisitor changeValue;

		//
		// HTML
		//

		string GetPresentationHtml()
		{
			var m = new MathText { UIMode = MathUIMode.Html, NumberPrecision = NumberPrecision, };
			m.SetText(TextData);
			m.EvalIfNeeded();
			
			var at = new HtmlRichText(m.TextData) { ForPresentation = true, };
			m.Format(at, new TextStyle(scale: 1));

			return at.Html;
		}

		/// <summary>
		/// Emits the opening of the page: encoded title, an optional script tag and styles that
		/// hide comments and hidden headings; body and the calca div are left open for the caller
		/// to close.
		/// </summary>
		static string GetHtmlHead(string name, bool includeScript)
		{
			var scriptSrc = !includeScript ? "" :
					"http://notebook.example/notebook.js";
			return @"<html>
<head>
  <meta charset=""utf-8""/>
  <title>" + (name.Encode()) + @"</title>" + 
  (scriptSrc.Length == 0 ? "" : "\n  <script src=\"" + scriptSrc.Encode () + "\"></script>") + 
  @"  
  <style>
    body { font-family: ""Helvetica Neue"", sans-serif; }
    code, input { font-family: Menlo, monospace; }
    input { font-size: 100%; }
    pre { white-space: pre-wrap; }
    .hidden, .hiddenh1, .hiddenh2, .hiddenh3, .hiddenh4 { color: #BCBCBC; font-weight: normal; }
    .ans { background-color: #ECECEC; padding: 0 0.25em 0 0.25em;}
    .err { border-bottom: 2px solid #FFB2B2; }
    .incl { border-bottom: 2px solid #FFD700; }
    .c { color: #A6A6A6; }
    .n { color: #1472F0; }
    .t { font-weight: bold; }
    .d { font-weight: bold; }		
    .k { color: #9400D3; }
    .s { color: #8888E6; }
    .u { color: #8888E6; }
    .r { font-size: 75%; }
    .xml { color: #8888E6; }
    .hidden, .hiddenh1, .hiddenh2, .hiddenh3, .hiddenh4 { display: none; }
    .c { display: none; }
  </style>
</head>
<body><div class=""calca"">
";
		}

		public string ExportInteractiveHtml(string name)
		{
			var txtEnc = TextData
				.Replace("\\", "\\\\")
				.Replace("\"", "\\\"")
					.Replace("\r", "\\r")
					.Replace("\n", "\\n")
					.Replace("\t", "\\t")
					.Replace("<", "\\u003C")
					.Replace(">", "\\u003E")
					.Replace("&", "\\u0026")
					.Replace("\u2028", "\\u2028")
					.Replace("\u2029", "\\u2029");
			var script = "<script>\n" +
					"var calcaText = \"" + txtEnc + "\";\ncalcaForm(document.getElementsByClassName(\"calca\")[0], calcaText, 1234);\n" +
					"</script>";
			return GetHtmlHead(name, true) + GetPresentationHtml() + 
				"\n</div>\n" + script + "\n</body></html>";
		}

		/// <summary>
		/// Full page without the script.
		/// </summary>
		public string ExportHtml(string name, bool forPresentation)
		{
			return GetHtmlHead(name, false) + GetPresentationHtml() + 
				"\n</div></body></html>";
		}

		/// <summary>
		/// Only the formatted body, without head or closing tags.
		/// </summary>
		public string ExportHtmlSnippet(string name, bool forPresentation)
		{
			return GetPresentationHtml();
		}
	}
}
