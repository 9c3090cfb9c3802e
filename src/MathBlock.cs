/*
 * Holds one block of document text at a document offset, evaluates it, and styles it. Eval sorts
 * the block into blank, heading, preprocessor directive or expressions. For expressions it parses
 * the assignments, adds definitions and equations to a chained EvalEnvironment, and evaluates or
 * solves each one. It then rebuilds Text with the new answers spliced in after each therefore
 * marker. The ranges kept during Eval (answers, declared names, groupings) are relative to the
 * block, so Format, IsEditable, GetComputedRangeAfter and the spell-check and identifier queries
 * reflect the last Eval. Format picks heading, preprocessor, Markdown reference, prose or
 * expression styling, and adds Location to each block offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Praeclarum;
using Praeclarum.UI;
using System.Globalization;

namespace Calca
{
    public class MathBlock
    {
        /// <summary>
        /// Document offset of the block's first character. Ranges stored inside the block are
        /// block-relative and get this added when they are applied to rich text or returned to
        /// callers.
        /// </summary>
        public int Location { get; set; }
        /// <summary>
        /// Derived from Text, so it changes when Eval replaces Text with the rebuilt answer text.
        /// </summary>
        public int Length => Text.Length;
        public string Text { get; private set; }
        /// <summary>
        /// The block's span in document coordinates.
        /// </summary>
        public StringRange Range => new StringRange (Location, Length);
        public ExpressionFormat Formatter => provider;
        public IFormatProvider FormatProvider => provider.Provider;
        /// <summary>
        /// Set to the caller's environment by Eval, then moved to a new ForDefinitions layer for
        /// each definition, so later assignments in the block see earlier ones.
        /// </summary>
        public EvalEnvironment Environment { get; private set; }
        /// <summary>
        /// Counts the assignments in the last Eval that asked for an answer; Invalidate resets it
        /// to zero.
        /// </summary>
        public int NumCalculations { get; private set; }
        /// <summary>
        /// Set when a variable assignment is marked as a sum. Otherwise it keeps its value across
        /// Eval calls until a later sum assignment replaces it.
        /// </summary>
        public Definition SummingDefinition { get; private set; }

        /// <summary>
        /// Starts as the invariant culture with default precision; Eval replaces it with the format
        /// handed down from earlier blocks.
        /// </summary>
        private ExpressionFormat provider = new ExpressionFormat (CultureInfo.InvariantCulture, ExpressionFormat.DefaultNumberPrecision);
        /// <summary>
        /// Starts true, so a block that was never parsed counts as parsed in LooksLikeBody and gets
        /// no error styling in FormatExprText.
        /// </summary>
        private bool parseSucceeded = true;
        /// <summary>
        /// True only when the last parse hit an unexpected end of input. FormatExprText then uses
        /// the ParseIncomplete style instead of ParseError.
        /// </summary>
        private bool parseIncomplete = true;
        /// <summary>
        /// Cleared only by a LexException in Parse. ExpandSelection and LooksLikeBody read it to
        /// decide whether the text is expression-like at all.
        /// </summary>
        private bool lexSucceeded = true;

        /// <summary>
        /// Created on the first AddAction. Null means no actions, and Actions then yields an empty
        /// sequence.
        /// </summary>
        private List<ExpressionAction> actions = null;
        public IEnumerable<ExpressionAction> Actions => actions ?? Enumerable.Empty<ExpressionAction> ();

        /// <summary>
        /// Block-relative spans of answer text written into the rebuilt Text by EvalExpr, in text
        /// order. They drive the Computed styling, IsEditable and GetComputedRangeAfter.
        /// </summary>
        private List<StringRange> computedRanges = null;

        /// <summary>
        /// Cap on rendered answer length. A 5000-character answer is replaced by the text "# Answer
        /// too long (5000)".
        /// </summary>
        private const int MaxAnswerLength = 4096;

        /// <summary>
        /// Because this is true, the Environment.Lookup check in EvalExpr short-circuits and every
        /// variable or function declaration is added, even when the name already exists.
        /// </summary>
        private readonly bool AllowRedefinitions = true;
        /// <summary>
        /// Block-relative spans that ShouldSpellCheck rejects. Link keys, reference keys and code
        /// spans are added here during formatting and link collection, and Invalidate empties it.
        /// </summary>
        private readonly List<StringRange> dontSpellCheck = new List<StringRange> ();
        /// <summary>
        /// Caches GetIdentifierUses results per identifier. Eval clears it just before replacing
        /// Text, because the cached ranges are positions in the old text.
        /// </summary>
        private readonly Dictionary<string, List<StringRange>> identMem = new Dictionary<string, List<StringRange>>();

        public MathBlock (int location, string text)
        {
            Location = location;
            Text = text;
        }

        /// <summary>
        /// Measures leading indentation, counting a space as 1 and a tab as 4, and stops at the
        /// first other character. For example "\t  x" gives 6.
        /// </summary>
        public int Indent {
            get {
                var r = 0;
                for (var i = 0; i < Text.Length; i++) {
                    var ch = Text [i];
                    if (ch == ' ') {
                        r++;
                    }
                    else if (ch == '\t') {
                        r += 4;
                    }
                    else {
                        break;
                    }
                }
                return r;
            }
        }

        /// <summary>
        /// Matches a directive body such as "p = 3" or "precision=10" after the '@' marker has been
        /// stripped. Group 2 is the value token, which is parsed as an int.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex PrecisionRegex = new System.Text.RegularExpressions.Regex ("^(p|prec|precision)\\s*=\\s*([^\\s]+)");
        /// <summary>
        /// The grouping counterpart of PrecisionRegex: "g=true" or "grouping = false", with group 2
        /// parsed by bool.TryParse.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex GroupingRegex = new System.Text.RegularExpressions.Regex ("^(g|group|grouping)\\s*=\\s*([^\\s]+)");

        /// <summary>
        /// Matches a Markdown reference definition such as "[key]: url title" with up to three
        /// leading whitespace characters. The destination is lazy and must be followed by at least
        /// one whitespace character, which a trailing newline satisfies. The constants below name
        /// the key, destination and title groups.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex MarkdownRefPattern = new System.Text.RegularExpressions.Regex("^(\\s{0,3}\\[)(\\w+)(\\]:\\s+)(.*?)(\\s+)(.*)?$");
        const int MarkdownRefPatternRef = 2;
        const int MarkdownRefPatternUrl = 4;
        const int MarkdownRefPatternTitle = 6;

        /// <summary>
        /// Removes every character other than ASCII letters and digits. It builds heading anchors
        /// and implicit reference keys, so both reduce to the same form.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex MarkdownHeadingBadChars = new System.Text.RegularExpressions.Regex ("[^a-zA-Z0-9]");
        /// <summary>
        /// Recognizes numbered list items ("1. " or "1.2. "), "* " bullets and "&gt; " quotes at
        /// the start of a line. LooksLikeBody treats these as prose.
        /// </summary>
        static System.Text.RegularExpressions.Regex MarkdownSpecialLine = new System.Text.RegularExpressions.Regex("^((\\d+\\.)+\\s|\\*\\s|>\\s)");

        /// <summary>
        /// Block-relative bracket groupings reported by the parser. A successful Parse replaces
        /// them, and EvalExpr edits them to match newly written answers.
        /// </summary>
        private List<StringRange> groupings;

        /// <summary>
        /// Runs the expression parser over Text and records the outcome in the three parse flags.
        /// It returns the assignments on success and null on any failure. lexSucceeded is reset
        /// first because only a LexException clears it. On failure, groupings keep their previous
        /// value. An unexpected end of input is kept apart from other errors so unfinished input is
        /// styled as incomplete rather than wrong.
        /// </summary>
        public List<AssignExpression> Parse ()
        {
            var p = new ExpressionParser ();

            lexSucceeded = true;

            try {
                p.Parse (Text, provider.Provider);
                var assigns = p.Assigns;

                groupings = p.Groupings;

                parseSucceeded = true;
                parseIncomplete = false;

                return assigns;
            }
            catch (LexException) {
                lexSucceeded = false;
                parseSucceeded = false;
                parseIncomplete = false;
            }
            catch (yyParser.yyUnexpectedEof)
            {
                parseSucceeded = false;
                parseIncomplete = true;
            }
            catch (Exception)
            {
                parseSucceeded = false;
                parseIncomplete = false;
            }

            return null;
        }

        /// <summary>
        /// Set by Eval when this block is a heading line or a setext underline. Invalidate clears
        /// it at the start of each Eval.
        /// </summary>
        public bool IsHeading { get; set; }
        /// <summary>
        /// The block holding the nearest heading at or above this one. Eval sets it on heading
        /// blocks and copies it from prev on the others.
        /// </summary>
        public MathBlock HeadingBlock { get; set; }
        /// <summary>
        /// Strips a leading run of '#' and trims, so "## Costs\n" gives "Costs". Text made only of
        /// '#' is returned unchanged, and the result is empty when there is no heading block.
        /// </summary>
        public string HeadingText {
            get {
                if (HeadingBlock == null)
                    return "";
                var t = HeadingBlock.Text;
                if (t.Length > 0 && t[0] == '#') {
                    var n = 0;
                    while (n < t.Length && t[n] == '#') {
                        n++;
                    }
                    if (n < t.Length) {
                        return t.Substring (n).Trim ();
                    }
                    else {
                        return t;
                    }
                }
                else {
                    return t;
                }
            }
        }
        /// <summary>
        /// Number of parsed assignments in the last successful Eval; zero for headings, directives,
        /// blank text or parse failures.
        /// </summary>
        public int NumExpressions { get; private set; }
        /// <summary>
        /// The last non-null evaluated value across the block's assignments. An assignment without
        /// a value keeps the earlier one.
        /// </summary>
        public Expression LastExpression { get; private set; }
        /// <summary>
        /// The input side of the last assignment: its right side if it has one, otherwise its left.
        /// </summary>
        public Expression LastExpressionInput { get; private set; }

        /// <summary>
        /// Re-evaluates the block in document order. prev must already have been evaluated, because
        /// heading links are copied from it. A preprocessor directive changes newProvider through
        /// the ref, so the change carries to the blocks evaluated after this one. For expressions,
        /// each assignment is handed to EvalExpr. EvalExpr appends the text from the current
        /// position up to that assignment's end, with any fresh answer, and returns where the next
        /// one starts. Text is then swapped for the rebuilt string.
        /// </summary>
        public void Eval (EvalEnvironment env, MathBlock prev, MathBlock next, ref ExpressionFormat newProvider, Searcher searcher, MathUIMode uiMode)
        {
            // A null env is rejected up front because EvalExpr layers definitions on it and
            // queries it for solving.
            if (env == null)
                throw new ArgumentNullException (nameof (env));

            // Clears earlier results first, so the early returns below leave no stale answers,
            // actions or ranges.
            Invalidate ();

            provider = newProvider;
            Environment = env;

            // Blank blocks carry the current heading forward and produce nothing else.
            if (Text.IsBlank ()) {
                HeadingBlock = prev?.HeadingBlock;
                return;
            }

            // On a setext underline ("===" or "---" under text), the heading words sit in prev.
            // prev has already marked itself as its own heading block because its next is this
            // underline, so the underline copies that instead of pointing at itself.
            if (LooksLikeHeading (prev, next)) {
                if (prev != null && (AllOneChar ('-') > 1 || AllOneChar ('=') > 1)) {
                    HeadingBlock = prev.HeadingBlock;
                }
                else {
                    HeadingBlock = this;
                }
                IsHeading = true;
                return;
            }
            else if (prev != null) {
                HeadingBlock = prev.HeadingBlock;
            }

            // A directive line such as "@precision=4" only changes formatting. It is never parsed,
            // and the flags are set so it is not styled as an error.
            if (InterpretPreprocessor(ref newProvider))
            {
                provider = newProvider;
                lexSucceeded = true;
                parseSucceeded = true;
                return;
            }

            if (LooksLikeHeading (prev, next)) {
                lexSucceeded = true;
                parseSucceeded = true;
                return;
            }

            // Null here means a parse failure. Text is then left untouched, and the flags set by
            // Parse drive error styling.
            var assigns = Parse ();

            if (assigns != null) {
                NumExpressions = assigns.Count;

                // Position in the original Text up to which output has been copied. Each EvalExpr
                // call continues from it.
                var i = 0;

                var sb = new System.Text.StringBuilder ();
                foreach (var ass in assigns) {
                    var ei = EvalExpr (ass, i, sb, searcher, uiMode);
                    
                    LastExpression = ass.Value ?? LastExpression;
                    LastExpressionInput = ass.Right ?? ass.Left;

                    i = ei;
                }

                // Copies anything after the last assignment, such as trailing comment text,
                // unchanged.
                if (i < Text.Length) {
                    sb.Append (Text.Substring (i));
                }

                // Answers replace text up to an assignment's end, which can swallow the final line
                // break. One is re-added so the block still ends the way it did.
                if (Text.Length > 0 && Text[Text.Length - 1] == '\n') {
                    if (sb.Length == 0 || sb [sb.Length - 1] != '\n') {
                        sb.Append ('\n');
                    }
                }

                // The cache holds ranges in the old text, which is about to be replaced.
                identMem.Clear ();

                // From here on, Length, Range and every stored range refer to the rebuilt text.
                Text = sb.ToString ();
            }
        }

        /// <summary>
        /// Creates the action list on first use, so a block with no actions keeps a null list.
        /// </summary>
        void AddAction(ExpressionAction a)
        {
            if (actions == null)
                actions = new List<ExpressionAction>();
            actions.Add(a);
        }

        /// <summary>
        /// Ignores formattingMode and only checks for a directive marker.
        /// </summary>
        bool LooksLikePreprocessor(FormattingMode formattingMode)
        {
            return GetPreprocessor().HasValue;
        }

        StringRange? GetPreprocessor()
        {
            var t = Text;
            var l = t.Length;
            var start = 0;
            while (start < l && char.IsWhiteSpace(t[start]))
            {
                start++;
            }
            if (l - start < 3)
            {
                return null;
            }
            var e = t.IndexOf('\n', start);
            if (e < 0)
            {
                e = l;
            }
            int tstart;
            if (t[start] == '@')
            {
                tstart = start + 1;
            }
            else if (t[start] == '#' && start + 1 < Text.Length && t[start + 1] == '@')
            {
                tstart = start + 2;
            }
            else
            {
                return null;
            }
            return new StringRange(tstart, e - tstart);
        }

        bool InterpretPreprocessor(ref ExpressionFormat provider)
        {
            var r = GetPreprocessor();
            if (!r.HasValue)
                return false;

            var rr = r.Value;

            var t = Text.Substring(rr.Location, rr.Length).Trim();

            var m = PrecisionRegex.Match(t);
            if (m.Success)
            {
                int prec;
                if (int.TryParse(m.Groups[2].Value, out prec))
                {
                    provider = provider.WithPrecision(prec);
                }
                return true;
            }

            m = GroupingRegex.Match(t);
            if (m.Success)
            {
                bool grouping;
                if (bool.TryParse(m.Groups[2].Value, out grouping))
                {
                    provider = provider.WithGrouping(grouping);
                }
                return true;
            }

            try
            {
                // A blank directive ("@" or "#@" followed only by spaces) selects the invariant
                // culture.
                var cult = t.IsBlank() ? CultureInfo.InvariantCulture : new CultureInfo(t);
                provider = provider.WithProvider(cult);
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Gives the name being declared: a plain variable, or the function name of a call that
        /// looks like a declaration; otherwise null.
        /// </summary>
        string GetDeclaration(Expression left)
        {
            var v = left as VariableExpression;
            if (v != null)
            {
                return v.Name;
            }
            var f = left as FuncallExpression;
            if (f != null && f.LooksLikeDeclaration)
            {
                return ((VariableExpression)f.Function).Name;
            }
            return null;
        }

        /// <summary>
        /// Pairs a definition with the block-relative span of its declared name. FormatExprText
        /// styles that span, and Definitions enumerates the definitions.
        /// </summary>
        class DefRange
        {
            public Definition Definition;
            public StringRange Range;
        }

        List<DefRange> defRanges = null;

        /// <summary>
        /// Handles one assignment in three phases. First it records any variable or function
        /// definition. Then it evaluates or solves the expression when an answer, output action or
        /// plot needs it. Last it appends the block text from p, with a fresh answer after the
        /// therefore marker, records actions and adds an equation for later solving. It returns the
        /// assignment's end index, which becomes p for the next call.
        /// </summary>
        int EvalExpr (AssignExpression ass, int p, System.Text.StringBuilder sb, Searcher searcher, MathUIMode uiMode)
        {
            // droppedDeclVar holds the declared name's span for definition styling. dropping means
            // a search result has already replaced this assignment's text in sb.
            StringRange? droppedDeclVar = null;
            var dropping = false;
            Definition newDef = null;

            // An assignment with a question mark and no right side becomes a search. The found
            // text replaces everything from the question mark to the assignment's end. The query
            // is rendered in the invariant culture so it does not depend on the block's number
            // format.
            if (ass.Right == null && ass.QuestionIndex >= 0) {
                if (searcher != null) {
                    var code = ass.Left.ToCode(new ExpressionFormat (CultureInfo.InvariantCulture, ExpressionFormat.DefaultNumberPrecision));
                    // Location plus QuestionIndex gives the searcher the question mark's document
                    // position.
                    var sr = searcher.Search (code, Location + ass.QuestionIndex, provider.Provider);
                    if (sr != null) {
                        var i = ass.QuestionIndex;
                        sb.Append (Text.Substring (p, i - p));
                        sb.Append (sr);
                        dropping = true;
                    }
                }
            }
            else if (ass.Right != null) {
                if (ass.Left is VariableExpression) {
                    var variable = (VariableExpression)ass.Left;
                    var varName = variable.Name;
                    var rightExpr = ass.Right;
                    // When the right side is only the name being defined, as in "x = x", it is
                    // replaced by its ToSymbol() form instead of being kept as a reference to the
                    // new definition's own name.
                    var rve = rightExpr as VariableExpression;
                    if (rve != null && rve.Name == varName)
                        rightExpr = rve.ToSymbol ();
                    if (AllowRedefinitions || Environment.Lookup(varName) == null) {
                        newDef = new Definition (varName, rightExpr);
                        // Each definition gets a new environment layer over the current one, and
                        // Environment moves to it, so the assignments that follow resolve the name
                        // to this definition.
                        Environment = EvalEnvironment.ForDefinitions (Environment);
                        ass.Definition = newDef;
                        Environment.AddDefinition (newDef);
                        // Span of the declared name in the block's original text.
                        droppedDeclVar = new StringRange (variable.Location, variable.Name.Length);

                        if (ass.IsSum) {
                            SummingDefinition = newDef;
                        }
                    }
                }
                else if (ass.Left is FuncallExpression && ((FuncallExpression)ass.Left).LooksLikeDeclaration) {
                    var fe = (FuncallExpression)ass.Left;
                    var nameVar = (VariableExpression)fe.Function;
                    var varName = nameVar.Name;
                    if (AllowRedefinitions || Environment.Lookup(varName) == null) {
                        Environment = EvalEnvironment.ForDefinitions(Environment);
                        var rightExpr = ass.Right;
                        var rightLambda = (LambdaExpression)null;
                        // A body of "__internal__" takes its implementation from
                        // InternalExpression by function name, and that expression is used
                        // directly as the lambda.
                        if (rightExpr is VariableExpression && ((VariableExpression)rightExpr).Name == "__internal__")
                        {
                            var ie = InternalExpression.Lookup(varName);
                            rightExpr = ie;
                            rightLambda = ie;
                        }
                        if (rightExpr != null) {
                            var args = fe.Arguments.Select(a => a.ValueVariableName).ToList();
                            if (rightLambda == null)
                            {
                                rightLambda = new LambdaExpression(args, rightExpr);
                            }
                            newDef = new Definition(varName, rightLambda);
                            ass.Definition = newDef;
                            Environment.AddDefinition(newDef);
                        }
                        droppedDeclVar = new StringRange(nameVar.Location, nameVar.Name.Length);
                    }
                }

            }

            // A negative EndIndex means the assignment runs to the end of the block.
            var endIndex = ass.EndIndex >= 0 ? ass.EndIndex : Text.Length;

            var toEval = (ass.Right != null) ? ass.Right : ass.Left;

            string error = null;

            // Evaluation is skipped for plain definitions that show no answer, have no output
            // action and are not plot calls.
            if (ass.WantsEval || (ass.Action != null && ass.Action.IsOutput) || IsPlot(ass.Left))
            {
                Solver.Solution sol = null;
                FuncallExpression solFun = null;
                try
                {
                    string defName = null;
                    var te = toEval;

                    // A unit conversion is unwrapped so solving works on the inner expression. It
                    // is wrapped again around a successful solution further down.
                    var conv = te as UnitConvertExpression;
                    if (conv != null)
                    {
                        te = conv.Value;
                    }

                    // An undefined variable is solved from the equations recorded so far. On
                    // success the expression to evaluate becomes the solution's right side.
                    if (te is VariableExpression)
                    {
                        var ve = (VariableExpression)te;
                        if (Environment.IsUndefined(ve.Name))
                        {
                            sol = Solve(ve, provider, uiMode, out defName);
                            if (sol != null && sol.Success)
                            {
                                te = sol.Right;
                            }
                        }
                    }
                    else if (te is FuncallExpression && ((FuncallExpression)te).Function is VariableExpression)
                    {
                        solFun = (FuncallExpression)te;
                        var ve = (VariableExpression)solFun.Function;
                        if (Environment.IsUndefined(ve.Name))
                        {
                            sol = Solve(ve, provider, uiMode, out defName);
                            if (sol != null && sol.Success)
                            {
                                te = new FuncallExpression(sol.Right, solFun.Arguments, 0);
                            }
                        }
                    }

                    if (sol != null && sol.Success)
                    {
                        if (conv != null)
                        {
                            te = new UnitConvertExpression(te, conv.Units);
                        }
                        toEval = te;
                    }

                    // Evaluation runs in a throwaway layer. The definition whose equation supplied
                    // the solution is removed there, so evaluation does not use that definition.
                    var env = EvalEnvironment.ForDefinitions (Environment);
                    if (!string.IsNullOrEmpty (defName)) {
                        env.RemoveDefinition (defName);
                    }
                    env.SetStartingDepthToDepth ();
                    var eval = new Evaluator (env, provider, uiMode);

                    var solvedNumerically = true;

                    // When symbolic solving failed, known values are substituted into both sides,
                    // with a call's named arguments bound as definitions. The code then tries
                    // numeric roots of left minus right. If those cannot be found, the equation is
                    // kept unevaluated as the answer.
                    if (sol != null && !sol.Success)
                    {
                        var subeval = eval;
                        if (solFun != null && solFun.Arguments.Count > 0)
                        {
                            var argEnv = EvalEnvironment.ForDefinitions(subeval.Environment);
                            foreach (var sa in solFun.Arguments)
                            {
                                if (!string.IsNullOrEmpty(sa.Name) && sa.Value != null)
                                {
                                    argEnv.AddDefinition(sa.Name, sa.Value);
                                }
                            }
                            subeval = new Evaluator(argEnv, provider, uiMode);
                        }

                        sol.Left = sol.Left.Accept(subeval);
                        sol.Right = sol.Right?.Accept(subeval);
                        if (sol.CanSolveNumerically(env))
                        {
                            toEval = NumericalSolver.FindRoots(sol.Left - sol.Right, sol.wrt, provider);
                            if (toEval == null)
                            {
                                toEval = new BinaryExpression(sol.Left, Binop.EqualTo, sol.Right);
                                solvedNumerically = false;
                            }
                        }
                        else if (sol.Right != null)
                        {
                            toEval = new BinaryExpression(sol.Left, Binop.EqualTo, sol.Right);
                            solvedNumerically = false;
                        }
                        else
                        {
                            toEval = sol.Left;
                        }
                    }

                    // An unsolved equation is stored as it stands; evaluating it again would only
                    // compare the two sides.
                    var v = solvedNumerically ? toEval.Accept (eval) : toEval;
                    ass.Value = v;
                }
                catch (Exception ex)
                {
                    // Errors become a single-line "#" comment, which is then written into the
                    // answer slot like any other answer.
                    error = "# " + ex.Message.Replace('\n', ' ').Replace("\r", "");
                }
            }

            // Copies the text through the character at ThereforeIndex, then a space, then the new
            // answer; the old answer after the marker is not copied. If ThereforeIndex points at
            // the '>' of "2+3 => 4", the output is "2+3 => " followed by the new result.
            if (ass.WantsEval) {
                var thereforeIndex = ass.ThereforeIndex;
                NumCalculations++;
                sb.Append (Text.Substring (p, thereforeIndex + 1 - p));
                sb.Append (" ");

                var newAnsLeft = sb.Length;
                var newAnsWidth = 0;
                try {
                    // Measures the width of the current output line up to the answer. It becomes
                    // provider.Indent before ToCode renders the value; for the line "x = 1 => "
                    // the indent is nine spaces.
                    var newAnsStart = sb.Length - 1;
                    while (newAnsStart >= 0 && sb [newAnsStart] != '\n') {
                        newAnsStart--;
                    }
                    if (newAnsStart < 0) {
                        newAnsStart = 0;
                    }
                    else {
                        newAnsStart++;
                    }
                    newAnsWidth = sb.Length - newAnsStart;
                }
                catch (Exception) {
                    newAnsWidth = 0;
                }

                provider.Indent = new string (' ', newAnsWidth);

                // The rendered value reuses the error variable, which from here on holds whatever
                // text goes into the answer slot.
                if (error == null && ass.Value != null) {
                    try {
                        error = ass.Value.ToCode (provider);
                    }
                    catch (Exception) {
                        error = "";
                    }
                }
                if (error == null) {
                    error = "";
                }

                if (error.Length > MaxAnswerLength) {
                    error = "# Answer too long (" + error.Length + ")";
                }

                sb.Append (error);

                // The answer's span is recorded in rebuilt-text coordinates, since sb becomes the
                // new Text.
                var newAns = new StringRange (newAnsLeft, sb.Length - newAnsLeft);
                if (computedRanges == null) {
                    computedRanges = new List<StringRange> ();
                }
                computedRanges.Add (newAns);

                // Groupings that overlap the new answer are dropped. The answer text is then
                // parsed on its own and its groupings are shifted by newAnsLeft. Answers that fail
                // to parse, such as error messages, add none.
                if (groupings != null) {
                    groupings.RemoveAll (x => x.Location + x.Length > newAns.Location && x.Location < newAns.Location + newAns.Length);
                    var p2 = new ExpressionParser ();
                    try {
                        p2.Parse (error, provider.Provider);
                        foreach (var g in p2.Groupings) {
                            groupings.Add (new StringRange (g.Location + newAnsLeft, g.Length));
                        }
                    }
                    catch (Exception) {
                    }
                }
            }
            else if (!dropping) {
                sb.Append (Text.Substring (p, endIndex - p));
            }

            var addedInputAction = false;
            // A simple variable with an inputable right side, such as "rate = 5", gets an input
            // action when its value is missing or equals the right side. The input range is the
            // right side with surrounding whitespace trimmed. For "rate = 5\n" with EqIndex 5 and
            // end 9, the range starts at 7 with length 1.
            if (ass.EqIndex > 0 && (ass.Left is VariableExpression) && ass.Right != null && ass.Right.IsInputable) {
                if (ass.Value == null || ass.Value.Equals (ass.Right)) {
                    var s = ass.EqIndex + 1;
                    while (s < endIndex && char.IsWhiteSpace (Text[s])) {
                        s++;
                    }
                    var e = endIndex;
                    while (e > s && char.IsWhiteSpace (Text[e - 1])) {
                        e--;
                    }
                    AddAction (new ExpressionAction (ass.Left, ass.Right, true, this) { InputBlockRange = new StringRange (s, e - s) });
                    addedInputAction = true;
                }
            }
            // Evaluated or plotted expressions whose value differs from their input get an output
            // action. A unit conversion on the left is unwrapped first.
            if (!addedInputAction && ass.Value != null) {
                if (ass.WantsEval || IsPlot (ass.Left)) {
                    if (!ass.Left.Equals (ass.Value)) {
                        var l = ass.Left;
                        var conv = l as UnitConvertExpression;
                        if (conv != null)
                        {
                            l = conv.Value;
                        }
                        AddAction (new ExpressionAction (l, ass.Value, false, this));
                    }
                }
            }

            if (droppedDeclVar.HasValue)
            {
                if (defRanges == null)
                {
                    defRanges = new List<DefRange>();
                }
                defRanges.Add(new DefRange { Definition = newDef, Range = droppedDeclVar.Value });
            }

            // Every assignment with a right side records the equation left minus right under the
            // defined name, which is empty for non-definitions. Functions are stored under their
            // name variable rather than the call. Solve later searches these equations.
            if (ass.Right != null)
            {
                var name = newDef?.Name ?? "";
                var expr = ass.Left;
                if (newDef?.Value is LambdaExpression) {
                    expr = newDef.NameVariable;
                }
                Environment.AddEquation(name, expr - ass.Right);
            }

            // The returned index is where the next assignment's copy starts in the original text.
            return endIndex;
        }

        /// <summary>
        /// True only for a call whose function is the variable named "plot".
        /// </summary>
        static bool IsPlot (Expression e)
        {
            var fv = e as FuncallExpression;
            if (fv == null) {
                return false;
            }
            var v = fv.Function as VariableExpression;
            if (v == null) {
                return false;
            }
            return v.Name == "plot";
        }

        /// <summary>
        /// Takes the first recorded equation that mentions the variable and solves it in a layer
        /// with that equation's own definition removed. With no equation, or a zero one that cannot
        /// constrain anything, it returns null and sets defName to "".
        /// </summary>
        Solver.Solution Solve (VariableExpression wrt, ExpressionFormat format, MathUIMode uiMode, out string defName)
        {
            var wrtName = wrt.Name;
            var defExpr = Environment.FindEquationsForVariable (wrtName).FirstOrDefault ();
            if (defExpr == null || defExpr.Value.IsZero) {
                defName = "";
                return null;
            }
            defName = defExpr.Name;
            var s = new Solver (defExpr.Value);
            var env = EvalEnvironment.ForDefinitions (Environment);
            if (!string.IsNullOrEmpty(defName))
            {
                env.RemoveDefinition(defName);
            }
            return s.Solve (wrt, env, format, uiMode);
        }

        /// <summary>
        /// Resets the results of the previous Eval. Groupings, Text and SummingDefinition are left
        /// as they are.
        /// </summary>
        void Invalidate ()
        {
            computedRanges?.Clear();
            defRanges?.Clear();
            actions = null;
            dontSpellCheck.Clear();
            NumCalculations = 0;
            IsHeading = false;
            HeadingBlock = null;
            NumExpressions = 0;
            LastExpression = null;
            LastExpressionInput = null;
        }

        /// <summary>
        /// True when the last Eval recorded at least one declared name.
        /// </summary>
        public bool ContainsDefinitions => defRanges != null && defRanges.Count > 0;
        public IEnumerable<Definition> Definitions => defRanges == null ? Enumerable.Empty<Definition> () : defRanges.Select (x => x.Definition);

        /// <summary>
        /// Takes a document range. The stored block-relative spans are shifted by Location before
        /// the intersection test.
        /// </summary>
        public bool ShouldSpellCheck(StringRange range)
        {
            foreach (var r in dontSpellCheck)
            {
                if (r.Offset(Location).Intersects(range))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks one styling path per block. plainText forces expression styling. Otherwise the
        /// order is: heading from the last Eval, directive, Markdown reference definition, prose,
        /// then expressions. Exceptions are swallowed, so a failure leaves whatever attributes were
        /// already added.
        /// </summary>
        public void Format(IRichText at, MathBlock prev, MathBlock next, FormattingMode formattingMode, Dictionary<string, string> linkRefs, TextStyle s, bool plainText = false)
        {
            try
            {
                if (plainText)
                {
                    FormatExprText(at, s);
                }
                else
                {
                    if (IsHeading)
                    {
                        FormatHeading(at, s, HeadingLevel(prev, next));
                    }
                    else if (LooksLikePreprocessor(formattingMode))
                    {
                        FormatPreprocessor(at, s);
                    }
                    else
                    {
                        var m = MarkdownRefPattern.Match(Text);
                        if (m.Success)
                        {
                            FormatReferenceText(at, s, m);
                        }
                        else if (LooksLikeBody(prev, next, formattingMode))
                        {
                            FormatBodyText(at, s, linkRefs);
                        }
                        else
                        {
                            FormatExprText(at, s);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Styles the whole line by level and hides the leading run of '#' and whitespace. For "##
        /// Title" that run is 3 characters. Levels above 3 share the Heading4 style.
        /// </summary>
        void FormatHeading(IRichText at, TextStyle s, int h)
        {
            var hashChars = 0;
            while (hashChars < Text.Length && (Text[hashChars] == '#' || char.IsWhiteSpace(Text[hashChars])))
            {
                hashChars++;
            }

            switch (h)
            {
                case 1:
                    at.AddAttributes(s.Heading1, new StringRange(Location, Text.Length));
                    if (hashChars > 0)
                    {
                        at.AddAttributes(s.Heading1Hidden, new StringRange(Location, hashChars));
                    }
                    break;
                case 2:
                    at.AddAttributes(s.Heading2, new StringRange(Location, Text.Length));
                    if (hashChars > 0)
                    {
                        at.AddAttributes(s.Heading2Hidden, new StringRange(Location, hashChars));
                    }
                    break;
                case 3:
                    at.AddAttributes(s.Heading3, new StringRange(Location, Text.Length));
                    if (hashChars > 0)
                    {
                        at.AddAttributes(s.Heading3Hidden, new StringRange(Location, hashChars));
                    }
                    break;
                default:
                    at.AddAttributes(s.Heading4, new StringRange(Location, Text.Length));
                    if (hashChars > 0)
                    {
                        at.AddAttributes(s.Heading4Hidden, new StringRange(Location, hashChars));
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds this block's link targets to the shared table, whose keys are upper-cased. A
        /// heading registers its text lowercased and stripped to letters and digits: "## My Costs!"
        /// becomes key "MYCOSTS" with anchor "#mycosts". A reference definition maps its trimmed
        /// key to its destination. A later entry with the same key overwrites an earlier one.
        /// </summary>
        public void AddLinkReference(Dictionary<string, string> r, MathBlock prev, MathBlock next)
        {
            //
            // Headings
            //
            if (HeadingLevel(prev, next) > 0)
            {
                var stripped = MarkdownHeadingBadChars.Replace(Text.Trim().ToLowerInvariant(), "");
                var anchor = "#" + stripped;
                r[stripped.ToUpperInvariant()] = anchor;
                return;
            }
            
            //
            // Normal MD references
            //
            var m = MarkdownRefPattern.Match(Text);
            if (m.Success) {
                var g = m.Groups[MarkdownRefPatternRef];
                var k = g.Value.Trim().ToUpperInvariant();
                var url = m.Groups[MarkdownRefPatternUrl];
                var dest = url.Value.Trim ();
                r[k] = dest;
                // The key's span is block-relative because the match ran on Text.
                dontSpellCheck.Add (new StringRange (g.Index, g.Length));
            }
        }

        /// <summary>
        /// Builds the same "#"-prefixed anchor as AddLinkReference, so fragments match the link
        /// table's heading targets.
        /// </summary>
        public string GetFragment(MathBlock prev, MathBlock next)
        {
            if (HeadingLevel(prev, next) > 0)
            {
                var stripped = MarkdownHeadingBadChars.Replace(Text.Trim().ToLowerInvariant(), "");
                return "#" + stripped;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Styles a reference definition line as a whole and turns its destination into a link. The
        /// key is excluded from spell checking in block coordinates, while the attributes use
        /// document coordinates.
        /// </summary>
        void FormatReferenceText(IRichText at, TextStyle s, System.Text.RegularExpressions.Match m)
        {
            at.AddAttributes (s.Ref, new StringRange (Location, Text.Length));
            var refg = m.Groups[MarkdownRefPatternRef];
            var uriRange = new StringRange (refg.Index, refg.Length);
            dontSpellCheck.Add (uriRange);
            var urlg = m.Groups[MarkdownRefPatternUrl];
            var url = urlg.Value;
            var urlRange = new StringRange (Location + urlg.Index, urlg.Length);
            at.AddAttributes (s.LinkTo (url), urlRange);
        }

        /// <summary>
        /// Applies a subset of Markdown to a prose line. A leading '&gt;' selects the quoted style.
        /// A horizontal rule is bolded and ends the scan, and a "* " or "- " bullet has its marker
        /// bolded. The scan then walks the text: "**" gives bold, "*" italic, backticks code, '['
        /// links, and a backslash skips the next character. Each construct hides its markers and
        /// moves i past its run.
        /// </summary>
        void FormatBodyText(IRichText at, TextStyle s, Dictionary<string, string> linkRefs)
        {
            var bodyLen = Text.Length;

            IRichTextAttributes textAttributes = s.Body;
            if (bodyLen > 0 && Text[0] == '>') {
                textAttributes = s.QuotedBody;
            }

            at.AddAttributes (textAttributes, new StringRange (Location, Text.Length));

            if (IsHRule (this)) {
                at.AddAttributes (s.Bold, new StringRange (Location, Text.Length));
                return;
            }

            var isBullet = bodyLen > 1 && (Text [0] == '*' || Text [0] == '-') && char.IsWhiteSpace (Text [1]);
            if (isBullet) {
                at.AddAttributes (s.Bold, new StringRange (Location, 1));
            }

            var i = 0;
            while (i < bodyLen) {
                var ch = Text [i];
                // A '*' at position 0 of a bullet line is the bullet marker, not emphasis.
                if (ch == '*' && (i > 0 || (i == 0 && !isBullet))) {
                    if (i + 1 < bodyLen && Text [i + 1] == '*') {
                        // A closed run hides both markers and bolds the text between. For "a **b**
                        // c" the run starts at 2 with length 5, so the bold covers offset 4 for
                        // one character. An unclosed run bolds everything to the end of the text.
                        var runR = FindRun (i, "**");
                        at.AddAttributes (s.Hidden, new StringRange (runR.Location + Location, 2));
                        if (runR.Length >= 4 && runR.EndsWith ("**", Text)) {
                            at.AddAttributes (s.Bold, new StringRange (runR.Location + Location + 2, runR.Length - 4));
                            at.AddAttributes (s.Hidden, new StringRange (runR.Location + Location + runR.Length - 2, 2));
                        }
                        else if (runR.Length > 2) {
                            at.AddAttributes (s.Bold, new StringRange (runR.Location + Location + 2, runR.Length - 2));
                        }
                        i = runR.Location + runR.Length;
                    }
                    else {
                        var runR = FindRun (i, "*");
                        at.AddAttributes (s.Hidden, new StringRange (runR.Location + Location, 1));
                        if (runR.Length >= 2 && runR.EndsWith ("*", Text)) {
                            at.AddAttributes (s.Italic, new StringRange (runR.Location + Location + 1, runR.Length - 2));
                            at.AddAttributes (s.Hidden, new StringRange (runR.Location + Location + runR.Length - 1, 1));
                        }
                        else if (runR.Length > 1) {
                            at.AddAttributes (s.Italic, new StringRange (runR.Location + Location + 1, runR.Length - 1));
                        }
                        i = runR.Location + runR.Length;
                    }
                }
                else if (ch == '`') {
                    // Code spans are styled as identifiers, syntax-coloured and excluded from
                    // spell checking.
                    var runR = FindRun (i, "`");
                    at.AddAttributes (s.Hidden, new StringRange (Location + runR.Location, 1));
                    if (runR.Length >= 2 && runR.EndsWith ("`", Text)) {
                        at.AddAttributes (s.Identifier, new StringRange (Location + runR.Location + 1, runR.Length - 2));
                        at.AddAttributes (s.Hidden, new StringRange (Location + runR.Location + runR.Length - 1, 1));
                        ColorizeSyntax(at, s, new StringRange(runR.Location + 1, runR.Length - 2));
                    }
                    else if (runR.Length > 1) {
                        at.AddAttributes (s.Identifier, new StringRange (Location + runR.Location + 1, runR.Length - 1));
                    }
                    i = runR.Location + runR.Length;
                    dontSpellCheck.Add (runR);
                }
                else if (ch == '[') {
                    // Link text in brackets. Runs shorter than two characters are skipped one
                    // character at a time. Otherwise both brackets are hidden, even when no target
                    // follows.
                    var name = FindRun (i, "]");
                    if (name.Length < 2) {
                        i++;
                        continue;
                    }
                    at.AddAttributes (s.Hidden, new StringRange (name.Location + Location, 1));
                    at.AddAttributes (s.Hidden, new StringRange (name.Location + Location + name.Length - 1, 1));
                    i = name.Location + name.Length;
                    while (i < bodyLen && char.IsWhiteSpace (Text [i])) {
                        i++;
                    }
                    // In the reference form, the second bracket pair supplies the key. An empty
                    // key, as in "[Costs][]", falls back to the link text stripped and
                    // upper-cased, "COSTS", so it matches heading keys from AddLinkReference. Keys
                    // not in the table get the BadLink style.
                    if (i < bodyLen && Text[i] == '[') {
                        // Reference style link                        
                        var val = FindRun (i, "]");
                        if (val.Length < 2) {
                            i++;
                            continue;
                        }
                        at.AddAttributes (s.Hidden, new StringRange (val.Location + Location, val.Length));
                        var refKey = Text.Substring(val.Location + 1, val.Length - 2).Trim().ToUpperInvariant();
                        if (string.IsNullOrEmpty(refKey))
                        {
                            // Implicit reference
                            var name2 = Text.Substring(name.Location + 1, name.Length - 2);
                            refKey = MarkdownHeadingBadChars.Replace(name2, "").Trim().ToUpperInvariant();
                        }
                        var linkTextRange = new StringRange(name.Location + Location + 1, name.Length - 2);
                        string dest;
                        if (linkRefs.TryGetValue(refKey, out dest)) {
                            at.AddAttributes (s.LinkTo (dest), linkTextRange);
                        }
                        else {
                            at.AddAttributes (s.BadLink, linkTextRange);
                        }

                        i = val.Location +val.Length ;
                        dontSpellCheck.Add (val);
                    }
                    else if (i < bodyLen && Text [i] == '(') {
                        // In-line link
                        var url = FindRun (i, ")");
                        if (url.Length < 2) {
                            i++;
                            continue;
                        }
                        var urlStr = Text.Substring (url.Location + 1, url.Length - 2);
                        at.AddAttributes (s.Hidden, new StringRange (url.Location + Location, url.Length));
                        at.AddAttributes (s.LinkTo (urlStr), new StringRange (name.Location + Location + 1, name.Length - 2));
                        at.AddAttributes (s.LinkTo (urlStr), new StringRange (url.Location + Location + 1, url.Length - 2));
                        i = url.Location + url.Length;
                    }
                }
                else if (ch == '\\' && i + 1 < bodyLen) {
                    i += 2;
                }
                else {
                    i++;
                }
            }
        }

        /// <summary>
        /// Returns the block-relative range from the opening marker at b through the first closing
        /// marker after it, or to the end of text if none is found. FindRun(2, "**") on "a **b** c"
        /// finds the closer at 5 and returns the range at 2 with length 5.
        /// </summary>
        StringRange FindRun(int b, string term)
        {
            var start = b + term.Length;

            var end = -1;
            var L = Text.Length;
            for (var i = start; i < L; i++) {
                var c = Text [i];
                if (c == term [0]) {
                    if (term.Length == 1 || (term.Length == 2 && i + 1 < L && Text [i + 1] == term [1])) {
                        end = i;
                        break;
                    }
                }
            }
            var realEnd = end < 0 ? Text.Length : end + term.Length;
            return new StringRange (b, realEnd - b);
        }

        /// <summary>
        /// Grows a caret or selection to the whole number token touching its start. With the block
        /// at 100 holding "x = 12.5" and the caret at 105, the token at 104 of length 4 is
        /// returned. When lexing failed earlier, or nothing matches, the range comes back
        /// unchanged.
        /// </summary>
        public StringRange ExpandSelection (StringRange range)
        {
            if (!lexSucceeded)
                return range;

            try {
                var lexer = new ExpressionLexer (Text, provider.Provider);
                while (lexer.advance ()) {
                    var r = new StringRange (Location + lexer.Location, lexer.Length);
                    if (lexer.token () == ExpressionParser.Number) {
                        if (r.Location <= range.Location && range.Location <= r.Location + r.Length) {
                            return r;
                        }
                    }
                }
            }
            catch (Exception) {
            }

            return range;
        }

        /// <summary>
        /// Takes a document range and refuses it when its first or last character falls inside an
        /// answer. The check also covers the character just before an answer, which is the space
        /// written after the marker. For an answer at block offset 10, an edit starting at offset 9
        /// is refused too.
        /// </summary>
        public bool IsEditable (StringRange range)
        {
            if (computedRanges == null)
                return true;
            var loc = range.Location - Location;
            foreach (var r in computedRanges) {
                if ((r.Location - 1) <= loc && loc < r.End) {
                    return false;
                }
            }

            // The last character is checked only when the range covers more than one character.
            var loc2 = loc + range.Length - 1;
            if (loc2 > loc) {
                foreach (var r in computedRanges) {
                    if ((r.Location - 1) <= loc2 && loc2 < r.End) {
                        return false;
                    }
                }
            }

            return true;
        }
        
        /// <summary>
        /// Returns the first answer starting after the given document position, in document
        /// coordinates. This works because EvalExpr records answers in text order.
        /// </summary>
        public StringRange? GetComputedRangeAfter (StringRange range)
        {
            if (computedRanges == null)
                return null;
            var loc = range.Location - Location;
            foreach (var r in computedRanges) {
                if (loc < r.Location) {
                    return new StringRange (Location + r.Location, r.Length);
                }
            }
            return null;
        }

        /// <summary>
        /// A block is code when it is neither a heading nor prose.
        /// </summary>
        public bool LooksLikeCode (MathBlock prev, MathBlock next, FormattingMode formattingMode)
        {
            return !LooksLikeHeading (prev, next) && !LooksLikeBody(prev, next, formattingMode);
        }

        bool LooksLikeHeading (MathBlock prev, MathBlock next)
        {
            return HeadingLevel (prev, next) > 0;
        }

        /// <summary>
        /// Returns the length of a leading run of ch, provided nothing but whitespace follows;
        /// otherwise it returns 0. For example "===\n" gives 3, "== x" gives 0, and empty text
        /// gives 0.
        /// </summary>
        int AllOneChar (char ch)
        {
            var firstNotCh = -1;
            for (var i = 0; firstNotCh < 0 && i < Text.Length; i++) {
                if (Text [i] != ch) {
                    firstNotCh = i;
                }
            }
            if (firstNotCh < 0) {
                return Text.Length;
            }
            if (firstNotCh == 0) {
                return 0;
            }
            for (var i = firstNotCh; i < Text.Length; i++) {
                if (!char.IsWhiteSpace (Text [i])) {
                    return 0;
                }
            }
            return firstNotCh;
        }
        
        /// <summary>
        /// Returns a heading level, or -1. An underline of two or more '=' or '-' under non-blank
        /// text is itself a level 1 or 2 heading, and so is the text above such an underline.
        /// Otherwise a "#" line needs at least three characters, a space or '#' second, and a
        /// newline only at its end. Its level is the count of leading '#', so "## Sub\n" gives 2.
        /// </summary>
        int HeadingLevel (MathBlock prev, MathBlock next)
        {
            // H1
            if (AllOneChar ('=') > 1 && !IsBlank(prev)) {
                return 1;
            }
            // H2
            if (AllOneChar ('-') > 1 && !IsBlank(prev)) {
                return 2;
            }

            if (next != null && !IsBlank(this)) {
                var count = next.AllOneChar ('=');
                if (count <= 0) {
                    count = next.AllOneChar ('-');
                }
                if (count > 1) {
                    // The first character shows whether the count came from '=' (level 1) or '-'
                    // (level 2).
                    if (next.Text [0] != '=') {
                        return 2;
                    }
                    else {
                        return 1;
                    }
                }
            }

            if (Text.Length < 3 || Text [0] != '#' || (Text [1] != ' ' && Text [1] != '#')) {
                return -1;
            }

            var nl = Text.IndexOf ('\n');
            if (nl >= 0 && nl != Text.Length - 1) {
                return -1;
            }
            
            var lvl = 0;
            for (var i = 0; i < Text.Length && Text [i] == '#'; i++) {
                lvl++;
            }
            return lvl;
        }

        /// <summary>
        /// Sentence punctuation that LooksLikeBody treats as a sign of prose; the backtick counts
        /// too.
        /// </summary>
        static bool IsPunc (char ch)
        {
            return ch == '.' || ch == ',' || ch == '?' || ch == ':' || ch == '!' || ch == '`';
        }

        /// <summary>
        /// True when everything from index to the end is whitespace, or when index is at or past
        /// the end.
        /// </summary>
        bool EndsWithWhite (int index)
        {
            var L = Text.Length;
            if (index >= L) {
                return true;
            }
            for (var i = index; i < L; i++) {
                if (!char.IsWhiteSpace (Text [i])) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A missing block counts as blank, so the first block can never be a setext underline.
        /// </summary>
        static bool IsBlank (MathBlock block)
        {
            return block == null || block.Text.IsBlank ();
        }

        /// <summary>
        /// With requireSpace, the text must start "-", whitespace, non-whitespace, as in "- item".
        /// Without it, any text beginning with '-' matches.
        /// </summary>
        static bool IsDashList (MathBlock block, bool requireSpace = true)
        {
            if (block != null && block.Text.Length > (requireSpace ? 2 : 0) )
            {
                if (block.Text[0] == '-')
                {
                    if (!requireSpace || char.IsWhiteSpace(block.Text[1]) && !char.IsWhiteSpace(block.Text[2]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True for text of only dashes and whitespace with at least two dashes, as in "- -"; empty
        /// text fails.
        /// </summary>
        static bool IsHRule (MathBlock block)
        {
            var t = block.Text;
            var n = 0;
            for (var i = 0; i < t.Length; i++) {
                if (t [i] == '-') {
                    n++;
                }
                else if (!char.IsWhiteSpace (t [i])) {
                    return false;
                }
            }
            return n >= 2;
        }

        /// <summary>
        /// Indented code in Markdown: non-blank text starting with a tab, or with four spaces and
        /// more after them.
        /// </summary>
        bool IsMarkdownCode ()
        {
            return !StringHelper.IsBlank (Text)
                    && (
                        (Text.Length > 1 && Text [0] == '\t') ||
                        (Text.Length > 4 && Text [0] == ' ' && Text [1] == ' ' && Text [2] == ' ' && Text [3] == ' ')
                    );
        }

        /// <summary>
        /// Decides prose versus expressions. Markdown mode treats everything except indented code
        /// as prose. Otherwise dash lists and rules count as prose, and text that lexed and parsed
        /// counts as code. Empty, indented or '#' lines count as code, while list or quote openers
        /// count as prose. A line with no punctuation counts as code. Otherwise the letter ratio
        /// decides, with a lower bar once lexing has failed. "Total cost is high." scores 15/19.
        /// </summary>
        bool LooksLikeBody (MathBlock prev, MathBlock next, FormattingMode formattingMode)
        {
            if (formattingMode == FormattingMode.Markdown)
                return !IsMarkdownCode ();

            if (IsDashList(this))
                return true;

            if (IsHRule(this))
                return true;

            if (lexSucceeded && parseSucceeded)
                return false;

            if (Text.Length == 0)
                return false;

            if (char.IsWhiteSpace(Text[0]))
                return false;

            if (Text[0] == '#')
                return false;

            if (MarkdownSpecialLine.IsMatch(Text))
                return true;

            var hasPunc = false;
            for (var i = Text.Length -1; i >= 0 && !hasPunc; i--)
            {
                if (IsPunc(Text[i]))
                    hasPunc = true;
            }

            if (!hasPunc)
                return false;

            var ir = GetIdentitfierRatio ();

            if (!lexSucceeded)
                return ir > 0.4;

            return ir > 0.51;
        }

        /// <summary>
        /// Ratio of letters to characters, ignoring trailing whitespace; it is 1 when nothing
        /// remains. "ab 1\n" has 2 letters over 4 counted characters, giving 0.5.
        /// </summary>
        double GetIdentitfierRatio()
        {
            var numIdent = 0;
            var numChars = 0;
            var numTrailingWhite = 0;
            for (var i = 0; i < Text.Length; i++)
            {
                var ch = Text[i];
                if (char.IsLetter(ch))
                {
                    numIdent++;
                }
                else if (char.IsWhiteSpace(ch))
                {
                    numTrailingWhite++;
                }
                else
                {
                    numTrailingWhite = 0;
                }
                numChars++;
            }
            numChars -= numTrailingWhite;

            if (numChars <= 0)
                return 1;

            return numIdent / (double)numChars;
        }

        /// <summary>
        /// Identifier tokens in order, duplicates kept. A lexing error ends the list silently,
        /// keeping the names found so far.
        /// </summary>
        public IEnumerable<string> VariableNames
        {
            get
            {
                var r = new List<string>();
                try {
                    var lexer = new ExpressionLexer(Text, provider.Provider);
                    while (lexer.advance())
                    {
                        if (lexer.token() == ExpressionParser.Identifier)
                        {
                            r.Add((string)lexer.value());
                        }
                    }
                }
                catch (Exception) {
                }
                return r;
            }
        }

        /// <summary>
        /// A token-based version of the identifier ratio. A lexing error counts as one more
        /// identifier, which pushes the ratio toward prose.
        /// </summary>
        double GetIdentitfierRatioWithLexer()
        {
            var lexer = new ExpressionLexer(Text, provider.Provider);
            var numIdent = 0;
            var numTokes = 0;
            try
            {
                while (lexer.advance())
                {
                    if (lexer.token() == ExpressionParser.Identifier)
                    {
                        numIdent++;
                    }
                    numTokes++;
                }
            }
            catch (Exception)
            {
                numIdent++;
            }

            if (numTokes <= 0)
                return 1;

            return numIdent / (double)numTokes;
        }

        /// <summary>
        /// Lexes only the code span's text, so token offsets are relative to the span and need both
        /// run.Location and Location added. Numbers and booleans get the number style, and control
        /// words the keyword style.
        /// </summary>
        void ColorizeSyntax (IRichText at, TextStyle s, StringRange run)
        {
            try {
                var lexer = new ExpressionLexer (Text.Substring(run.Location, run.Length), provider.Provider);
                while (lexer.advance ()) {
                    var tt = lexer.token ();
                    if (tt == ExpressionParser.Number || tt == ExpressionParser.True || tt == ExpressionParser.False) {
                        at.AddAttributes (s.Number, new StringRange (Location + lexer.Location + run.Location, lexer.Length));
                    } else if (tt == ExpressionParser.If || tt == ExpressionParser.Then || tt == ExpressionParser.Else || tt == ExpressionParser.Not || tt == ExpressionParser.Do) {
                        at.AddAttributes (s.Keyword, new StringRange (Location + lexer.Location + run.Location, lexer.Length));
                    }
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Directive lines get the identifier style, then the comment style over the same span.
        /// </summary>
        void FormatPreprocessor(IRichText at, TextStyle s)
        {
            at.AddAttributes(s.Identifier, new StringRange(Location, Text.Length));
            at.AddAttributes(s.Comment, new StringRange(Location, Text.Length));
        }

        /// <summary>
        /// Styles expression text at exprLocation. The whole span first gets the identifier style,
        /// then tokens override it by kind. Identifiers are checked against a UnitEnvironment built
        /// on first need. An '=' followed by '&gt;' is styled as a therefore marker. Comment ranges
        /// are applied last, and only when lexing finished without an exception.
        /// </summary>
        public static void FormatExpressionText(IRichText docText, int exprLocation, string exprText, EvalEnvironment env, TextStyle style, IFormatProvider format)
        {
            List<StringRange> comments = null;

            try {
                docText.AddAttributes (style.Identifier, new StringRange (exprLocation, exprText.Length));

                EvalEnvironment unitEnv = null;

                var lexer = new ExpressionLexer (exprText, format);
                var prevToken = -1;
                var prevLoc = 0;
                while (lexer.advance ()) {
                    switch (lexer.token ()) {
                        case ExpressionParser.Number:
                        case ExpressionParser.True:
                        case ExpressionParser.False:
                            docText.AddAttributes (style.Number, new StringRange (exprLocation + lexer.Location, lexer.Length));
                            break;
                        case ExpressionParser.String:
                            docText.AddAttributes (style.String, new StringRange (exprLocation + lexer.Location, lexer.Length));
                            break;
                        case ExpressionParser.XmlLiteral:
                            docText.AddAttributes (style.Xml, new StringRange (exprLocation + lexer.Location, lexer.Length));
                            break;
                        case ExpressionParser.If:
                        case ExpressionParser.Then:
                        case ExpressionParser.Else:
                        case ExpressionParser.Not:
                        case ExpressionParser.Do:
                        case ExpressionParser.Typeof:
                        case ExpressionParser.And:
                            docText.AddAttributes (style.Keyword, new StringRange (exprLocation + lexer.Location, lexer.Length));
                            break;
                        case ExpressionParser.Identifier:
                            {
                                if (unitEnv == null) {
                                    unitEnv = new UnitEnvironment (env);
                                }
                                PaintIdentifier (docText, exprLocation, exprText, style, lexer.Location, lexer.Length, unitEnv);
                                break;
                            }
                        case '>':
                            if (prevToken == '=') {
                                // The span runs from the '=' through the '>'. With '=' at 6 and
                                // '>' at 7, it starts at 6 with length 2.
                                docText.AddAttributes (style.Therefore, new StringRange (exprLocation + prevLoc, lexer.Location - prevLoc + 1));
                            }
                            break;
                        default:
                            break;
                    }
                    prevToken = lexer.token ();
                    prevLoc = lexer.Location;
                }

                comments = lexer.CommentRanges;
            }
            catch (Exception) {
            }

            if (comments != null) {
                foreach (var c in comments) {
                    var rng = new StringRange (exprLocation + c.Location, c.Length);
                    docText.AddAttributes (style.Comment, rng);
                }
            }
        }

        /// <summary>
        /// Adds block-specific styling on top of the shared expression styling. Answers are marked
        /// as computed without their trailing whitespace, and declared names get the definition
        /// style. After a failed parse, the text from the first non-blank character to the first
        /// '#' is marked as an error or as incomplete. For "  1 + # note" that span starts at block
        /// offset 2 with length 4.
        /// </summary>
        void FormatExprText (IRichText at, TextStyle s)
        {
            FormatExpressionText (at, Location, Text, Environment, s, provider.Provider);

            if (computedRanges != null) {
                foreach (var r in computedRanges) {
                    var computeLoc = r.Location;
                    var computeEnd = r.End - 1;
                    while (computeEnd > computeLoc && char.IsWhiteSpace (Text [computeEnd])) {
                        computeEnd--;
                    }
                    var computeR = new StringRange (Location + computeLoc, computeEnd - computeLoc + 1);
                    at.AddAttributes (s.Computed, computeR);
                }
            }

            if (defRanges != null) {
                foreach (var d in defRanges) {
                    var r = d.Range;
                    var r2 = new StringRange (Location + r.Location, r.Length);
                    at.AddAttributes (s.Definition, r2);
                }
            }

            if (!parseSucceeded) {
                var textLen = Text.Length;
                var whiteStart = 0;
                while (whiteStart < textLen && char.IsWhiteSpace (Text [whiteStart])) {
                    whiteStart++;
                }
                var commentStart = 0;
                while (commentStart < textLen && Text [commentStart] != '#') {
                    commentStart++;
                }
                if (commentStart - whiteStart > 0) {
                    at.AddAttributes (parseIncomplete ? s.ParseIncomplete : s.ParseError, new StringRange (Location + whiteStart, commentStart - whiteStart));
                }
            }
        }

        /// <summary>
        /// Identifiers that resolve to a unit, currency or scaled definition get the unit style.
        /// Built-in internal functions get the keyword style, and other names keep the base
        /// identifier style.
        /// </summary>
        static void PaintIdentifier (IRichText at, int Location, string Text, TextStyle s, int identLocation, int identLength, EvalEnvironment env)
        {
            var ident = Text.Substring (identLocation, identLength);            
            var def = env?.Lookup (ident);
            if (def?.IsUnit == true || def?.IsCurrency == true || def?.IsScaled == true) {
                at.AddAttributes (s.Unit, new StringRange (Location + identLocation, identLength));
            }
            else if (def?.Value is InternalExpression) {
                at.AddAttributes (s.Keyword, new StringRange (Location + identLocation, identLength));
            }
        }

        /// <summary>
        /// Takes a block-relative index and yields each grouping containing it. The end is
        /// inclusive, so a caret just after a closing bracket still matches.
        /// </summary>
        public IEnumerable<StringRange> FindGroupings(int index)
        {
            if (groupings == null)
            {
                yield break;
            }
            foreach (var g in groupings)
            {
                if (g.Location <= index && index <= g.Location + g.Length)
                {
                    yield return g;
                }
            }
        }

        /// <summary>
        /// Finds the identifier, or with includeKeywords the keyword, whose block-relative span
        /// contains index, end inclusive. It returns the token's value and sets range to that span.
        /// Keyword lengths come from their fixed spellings. It returns null when nothing matches or
        /// lexing fails.
        /// </summary>
        public string FindIdentifier(int index, out StringRange range, bool includeKeywords)
        {
            range = new StringRange();

            try
            {
                var lexer = new ExpressionLexer(Text, provider.Provider);
                while (lexer.advance())
                {
                    var loc = lexer.Location;
                    var token = lexer.token();
                    var len = 0;
                    if (token == ExpressionParser.Identifier)
                    {
                        len = lexer.Length;
                    }
                    else if (includeKeywords)
                    {
                        switch (token)
                        {
                            case ExpressionParser.If:
                            case ExpressionParser.Do:
                                len = 2;
                                break;
                            case ExpressionParser.Not:
                            case ExpressionParser.And:
                                len = 3;
                                break;
                            case ExpressionParser.True:
                            case ExpressionParser.Then:
                            case ExpressionParser.Else:
                                len = 4;
                                break;
                            case ExpressionParser.False:
                                len = 5;
                                break;
                            case ExpressionParser.Typeof:
                                len = 6;
                                break;
                        }
                    }
                    if (len > 0)
                    {
                        range = new StringRange(loc, len);
                        if (index >= range.Location && index <= range.End)
                        {
                            return lexer.value().ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Block-relative spans of every use of an identifier, cached until the next Eval rewrites
        /// Text.
        /// </summary>
        public IEnumerable<StringRange> GetIdentifierUses(string ident)
        {
            if (identMem.ContainsKey (ident)) {
                return identMem[ident];
            }
            else {
                var uses = ReallyGetIdentifierUses (ident);
                identMem [ident] = uses;
                return uses;
            }
        }

        /// <summary>
        /// Compares each identifier token's value to ident exactly; a lexing error keeps the uses
        /// found so far.
        /// </summary>
        List<StringRange> ReallyGetIdentifierUses(string ident)
        {
            var r = new List<StringRange>();

            try {
                var lexer = new ExpressionLexer (Text, provider.Provider);
                while (lexer.advance ()) {
                    if (lexer.token () == ExpressionParser.Identifier && lexer.value ().ToString() == ident) {
                        r.Add (new StringRange (lexer.Location, lexer.Length));
                    }
                }
            }
            catch (Exception) {
            }

            return r;
        }

        public override string ToString()
        {
            return "@" + Location.ToString() + " " + Text.TrimEnd();
        }
    }

    /// <summary>
    /// How a block's prose is recognized. Markdown makes LooksLikeBody treat every line except
    /// indented code as prose.
    /// </summary>
    public enum FormattingMode
    {
        Calca,
        Markdown,
        PlainText,
    }
}
