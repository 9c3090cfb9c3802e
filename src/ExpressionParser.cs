using System;
using System.Collections.Generic;
using Praeclarum;

namespace Calca
{
	/// <summary>
	/// Recursive-descent parser of a math block into statements (see AssignExpression).
	/// A newline ends a statement unless a bracket is open or an operand is still owed.
	/// </summary>
	public class ExpressionParser
	{
		public const int Identifier = yyParser.IDENT;
		public const int Number = yyParser.NUMBER;
		public const int String = yyParser.STRING;
		public const int True = yyParser.TRUE;
		public const int False = yyParser.FALSE;
		public const int If = yyParser.IF;
		public const int Then = yyParser.THEN;
		public const int Else = yyParser.ELSE;
		public const int Not = 282;
		public const int Do = 283;
		public const int Typeof = 284;
		public const int And = yyParser.AND;
		public const int XmlLiteral = yyParser.XML;

		public List<AssignExpression> Assigns { get; private set; }

		public List<StringRange> Groupings { get; private set; }

		const int Eof = -1;

		string text;
		IFormatProvider provider;
		ExpressionLexer lexer;
		int tok;
		int prevEnd;
		bool newLine;
		int depth;
		bool inBars;

		int Location => tok == Eof ? text.Length : lexer.Location;

		/// <summary>
		/// Inside any bracket, newlines never end a statement.
		/// </summary>
		bool SameLine => depth > 0 || !newLine;

		public void Parse (string text, IFormatProvider provider)
		{
			this.text = text;
			this.provider = provider;
			Assigns = new List<AssignExpression> ();
			Groupings = new List<StringRange> ();
			lexer = new ExpressionLexer (text, provider);
			Next ();
			while (tok != Eof) {
				Assigns.Add (Statement ());
				// Each statement must end at a newline or end of input.
				if (tok != Eof && !newLine)
					throw Error ();
			}
		}

		AssignExpression Statement ()
		{
			var left = Expr ();
			if (tok == yyParser.EQADD) {
				var sumIndex = Location;
				Next ();
				return new AssignExpression (left, sumIndex, ValueExpression.Zero, isSum: true) { EndIndex = prevEnd };
			}
			int eqIndex = -1, questionIndex = -1, thereforeIndex = -1;
			Expression right = null;
			// "=>" shares the '=' token and is told apart by the next character.
			if (tok == '=' && !IsTherefore) {
				eqIndex = Location;
				Next ();
				if (tok == '?')
					questionIndex = Expect ('?');
				else
					right = Expr ();
			}
			var endIndex = prevEnd;
			if (IsTherefore) {
				// Skip the old answer to the end of its line: MathBlock writes the new one
				thereforeIndex = Location + 1;
				endIndex = text.IndexOfAny (LineEnds, thereforeIndex);
				if (endIndex < 0)
					endIndex = text.Length;
				// Refeeding the lexer with the skipped span blanked to spaces keeps the text
				// length unchanged, so later Location values still index the original text.
				lexer = new ExpressionLexer (new string (' ', endIndex) + text.Substring (endIndex), provider);
				Next ();
			}
			return new AssignExpression (left, eqIndex, right, thereforeIndex, questionIndex) { EndIndex = endIndex };
		}

		static readonly char[] LineEnds = { '\n', '\r' };

		bool IsTherefore => tok == '=' && Location + 1 < text.Length && text [Location + 1] == '>';

		Expression Expr ()
		{
			var e = Logic (1);
			while (tok == yyParser.IN && SameLine) {
				Next ();
				e = new UnitConvertExpression (e, Logic (1));
			}
			return e;
		}

		// Levels: 1 ||, 2 &&, 3 | &, 4 comparisons; then RangeOrMod ()
		Expression Logic (int level)
		{
			var e = level == 4 ? RangeOrMod () : Logic (level + 1);
			Binop op;
			while (SameLine && BinopLevel (out op) == level) {
				Next ();
				e = new BinaryExpression (e, op, level == 4 ? RangeOrMod () : Logic (level + 1));
			}
			return e;
		}

		int BinopLevel (out Binop op)
		{
			op = Binop.And;
			switch (tok) {
			// Inside abs or norm bars a bar is the closing delimiter, not an operator; nested
			// groups reset inBars, so "|(a | b)|" still works.
			case yyParser.OR: op = Binop.Or; return inBars ? 0 : 1;
			case yyParser.AND: return 2;
			case '|': op = Binop.BinaryOr; return inBars ? 0 : 3;
			case '&': op = Binop.BinaryAnd; return 3;
			case yyParser.EQEQ: op = Binop.EqualTo; return 4;
			case yyParser.NE: op = Binop.NotEqualTo; return 4;
			case '<': op = Binop.LessThan; return 4;
			case yyParser.LE: op = Binop.LessThanOrEqual; return 4;
			case '>': op = Binop.GreaterThan; return 4;
			case yyParser.GE: op = Binop.GreaterThanOrEqual; return 4;
			}
			return 0;
		}

		Expression RangeOrMod ()
		{
			var e = Additive ();
			if (tok == yyParser.DOTDOT && SameLine) {
				Next ();
				e = new RangeExpression (e, Additive ());
			}
			if (tok == yyParser.MOD && SameLine) {
				Next ();
				// Mod recurses on the right, so "a mod b mod c" is a mod (b mod c); a range is
				// never chained.
				return e.Mod (RangeOrMod ());
			}
			return e;
		}

		Expression Additive ()
		{
			var e = Term ();
			while ((tok == '+' || tok == '-') && SameLine) {
				var op = tok;
				Next ();
				var r = Term ();
				e = op == '+' ? e.Add (r) : e.Subtract (r);
			}
			return e;
		}

		Expression Term ()
		{
			var e = Unary ();
			while (SameLine) {
				if (tok == '*' || tok == '/') {
					var op = tok;
					Next ();
					var r = Unary ();
					e = op == '*' ? e.Multiply (r) : e.Divide (r);
				}
				else if (StartsImplicitFactor)
					e = e.Multiply (Power ());
				else
					break;
			}
			return e;
		}

		bool StartsImplicitFactor {
			get {
				switch (tok) {
				case yyParser.NUMBER: case yyParser.IDENT: case '(': case '[': case '{':
				case '$': case yyParser.POUNDS: case yyParser.EUROS: case yyParser.YEN: case yyParser.RUPEES:
					return true;
				}
				return false;
			}
		}

		Expression Unary ()
		{
			if (tok == '-') {
				Next ();
				// Unary wraps Power, so "-x^2" negates the power, not x.
				return Unary ().Negate ();
			}
			if (tok == '!') {
				Next ();
				return new NotExpression (Unary ());
			}
			return Power ();
		}

		Expression Power ()
		{
			var e = Primary ();
			// Indexing applies only when '[' directly touches the previous token, so "a[1]"
			// indexes while "a [1]" multiplies by a matrix.
			while (tok == '[' && Location == prevEnd)
				e = new IndexExpression (e, Group (']', false, () => List (Expr)).ToArray ());
			if (tok == '^' && SameLine) {
				Next ();
				// Taking Unary on the right allows "2^-1" and makes "2^3^2" mean 2^(3^2).
				return e.Power (Unary ());
			}
			return e;
		}

		Expression Primary ()
		{
			var loc = Location;
			var value = tok == Eof ? null : lexer.value ();
			switch (tok) {
			case yyParser.NUMBER:
				var number = new ValueExpression ((double)value, lexer);
				Next ();
				return number;
			case yyParser.IDENT:
				Next ();
				if (tok != '(' || !SameLine)
					return new VariableExpression ((string)value, loc);
				var args = Group (')', false, () => tok == ')' ? new List<Definition> () : List (Argument));
				return new FuncallExpression (new VariableExpression ((string)value, loc), args, prevEnd);
			case yyParser.STRING:
				Next ();
				return new StringExpression ((string)value, loc);
			case yyParser.XML:
				Next ();
				return new XmlExpression ((string)value);
			case yyParser.TRUE:
				Next ();
				return ValueExpression.True;
			case yyParser.FALSE:
				Next ();
				return ValueExpression.False;
			case '%':
				Next ();
				return new VariableExpression ("%", loc);
			case '(':
				return Group (')', false, Expr);
			case '[':
				return MatrixExpression.FromRowsAndColumns (Group (']', false, () => {
					var rows = new List<List<Expression>> ();
					do
						rows.Add (List (Expr));
					while (Accept (';'));
					return rows;
				}));
			case '{':
				return new ObjectExpression (Group ('}', false, () => {
					var members = new Dictionary<string, Expression> ();
					if (tok != '}') {
						do {
							if (tok != yyParser.IDENT && tok != yyParser.STRING)
								throw Error ();
							var key = (string)lexer.value ();
							Next ();
							Expect (':');
							// A duplicate key keeps its last value.
							members [key] = Expr ();
						} while (Accept (','));
					}
					return members;
				}));
			case '|':
				return new AbsExpression (Group ('|', true, Expr));
			case yyParser.OR:
				var normed = Group (yyParser.OR, true, Expr);
				var p = 1;
				// A norm order is read only from a number touching the closing bars, e.g. "||v||2"
				// gives p = 2; otherwise p stays 1, and a fractional order is truncated.
				if (tok == yyParser.NUMBER && Location == prevEnd) {
					p = (int)(double)lexer.value ();
					Next ();
				}
				return new NormExpression (normed, p);
			case '$':
			case yyParser.POUNDS:
			case yyParser.EUROS:
			case yyParser.YEN:
			case yyParser.RUPEES:
				var currency = tok == '$' ? VariableExpression.Dollar : tok == yyParser.POUNDS ? VariableExpression.Gbp :
					tok == yyParser.EUROS ? VariableExpression.Euro : tok == yyParser.YEN ? VariableExpression.Yen : VariableExpression.Rupee;
				Next ();
				// "$5" parses as 5 times the currency unit.
				return Power ().Multiply (currency);
			case yyParser.LET:
				Next ();
				if (tok != yyParser.IDENT)
					throw Error ();
				var name = (string)lexer.value ();
				Next ();
				Expect ('=');
				// Logic, not Expr, so the "in" of let is not taken as a unit conversion.
				var bound = Logic (1);
				Expect (yyParser.IN);
				return new LetExpression (name, bound, Expr ());
			case yyParser.IF:
				Next ();
				var condition = Expr ();
				Expect (yyParser.THEN);
				var trueValue = Expr ();
				Expect (yyParser.ELSE);
				return new IfExpression (condition, trueValue, Expr ());
			}
			throw Error ();
		}

		Definition Argument ()
		{
			var e = Expr ();
			var v = e as VariableExpression;
			// A named argument needs a bare variable directly before '='.
			if (v == null || tok != '=')
				return new Definition (e);
			Next ();
			return new Definition (v.Name, Expr ());
		}

		List<T> List<T> (Func<T> item)
		{
			var items = new List<T> ();
			do
				items.Add (item ());
			while (Accept (','));
			return items;
		}

		/// <summary>
		/// Parses body between the current opening token and close; abs and norm bars are not recorded in Groupings.
		/// </summary>
		T Group<T> (int close, bool bars, Func<T> body)
		{
			var open = Location;
			var outerBars = inBars;
			depth++;
			inBars = bars;
			Next ();
			var r = body ();
			depth--;
			inBars = outerBars;
			var closeLocation = Expect (close);
			if (!bars)
				Groupings.Add (new StringRange (open, closeLocation + 1 - open));
			return r;
		}

		bool Accept (int t)
		{
			if (tok != t)
				return false;
			Next ();
			return true;
		}

		int Expect (int t)
		{
			if (tok != t)
				throw Error ();
			var loc = Location;
			Next ();
			return loc;
		}

		void Next ()
		{
			prevEnd = lexer.End;
			tok = lexer.advance () ? lexer.token () : Eof;
			// A newline lies between two tokens when a line break occurs in the gap from the
			// previous token's end to the current token's start; Math.Max keeps the count from
			// going negative.
			newLine = text.IndexOfAny (LineEnds, prevEnd, Math.Max (0, Location - prevEnd)) >= 0;
		}

		Exception Error ()
		{
			// Input ending early or at "=>" reports unexpected end rather than a format error.
			if (tok == Eof || IsTherefore)
				return new yyParser.yyUnexpectedEof ();
			return new FormatException ("Unexpected '" + text.Substring (Location, lexer.Length) + "' at " + Location);
		}
	}
}
