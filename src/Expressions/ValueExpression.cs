/*
 * Wraps a scalar literal, a boxed double or bool, as an expression, along with display hints
 * (radix, grouping, digit count, exponent, percent) that arithmetic results merge from their
 * operands so output keeps the user's notation. Shared constants, GetInt and GetMagnitude hand out
 * cached instances for common numbers and SI prefixes. Each binary operator first tries a
 * ValueExpression operand, then numeric ranges via RangeExpression.IntervalOp, matrices or
 * objects, and otherwise falls back to the base Expression. Arithmetic reads a non-double as 0.0,
 * while truthiness treats false, zero and null as false.
 */
using System;
using System.Linq;
using System.Numerics;
using Praeclarum.Text;
using Calca.Internals;

namespace Calca
{
	public class ValueExpression : Expression
	{
		public readonly static ValueExpression False = new ValueExpression (false);
		public readonly static ValueExpression True = new ValueExpression (true);
		public readonly static ValueExpression Zero = new ValueExpression (0.0);
		public readonly static ValueExpression Epsilon = new ValueExpression (1e-200);
		public readonly static ValueExpression One = new ValueExpression (1.0);
		public readonly static ValueExpression Two = new ValueExpression (2.0);
		public readonly static ValueExpression Three = new ValueExpression (3.0);
		public readonly static ValueExpression Four = new ValueExpression (4.0);
		public readonly static ValueExpression Nine = new ValueExpression (9.0);
		public readonly static ValueExpression Ten = new ValueExpression (10.0);
		public readonly static ValueExpression Hundred = new ValueExpression (100.0);
		public readonly static ValueExpression Eighteen = new ValueExpression (18.0);
		public readonly static ValueExpression TwentySeven = new ValueExpression (27.0);
		
		public readonly static ValueExpression NegativeOne = new ValueExpression (-1.0);
		public readonly static ValueExpression Half = new ValueExpression (0.5);
		public readonly static ValueExpression Third = new ValueExpression (1.0/3.0);
		public readonly static ValueExpression Sqrt3 = new ValueExpression (Math.Sqrt (3.0));
		public readonly static ValueExpression Sqrt2Over2 = new ValueExpression (Math.Sqrt (2.0) / 2.0);
		
		public readonly static ValueExpression PI = new ValueExpression (Math.PI);
		
		public readonly static ValueExpression NaN = new ValueExpression (System.Double.NaN);
		
		public readonly static ValueExpression PositiveInfinity = new ValueExpression (System.Double.PositiveInfinity);
		
		public readonly static ValueExpression Femto = new ValueExpression (1e-15);
		public readonly static ValueExpression Pico = new ValueExpression (1e-12);
		public readonly static ValueExpression Nano = new ValueExpression (1e-09);
		public readonly static ValueExpression Micro = new ValueExpression (1e-06);
		public readonly static ValueExpression Milli = new ValueExpression (0.001);
		public readonly static ValueExpression Centi = new ValueExpression (0.01);
		public readonly static ValueExpression Kilo = new ValueExpression (1000.0);
		public readonly static ValueExpression Mega = new ValueExpression (1e+06);
		public readonly static ValueExpression Giga = new ValueExpression (1e+09);
		public readonly static ValueExpression Tera = new ValueExpression (1e+12);
		public readonly static ValueExpression Peta = new ValueExpression (1e+15);
		
		/// <summary>
		/// These are exactly the characters GetMagnitude accepts; 'u', Greek mu and the micro sign
		/// all map to Micro.
		/// </summary>
		public readonly static char[] MagnitudePrefixes = new[]{'f', 'p', 'n', 'u', '\u03bc', '\u00b5', 'm', 'c', 'k', 'M', 'G', 'T', 'P'};
		
		/// <summary>
		/// Only constructors set this, to a boxed double or bool; the arithmetic helpers read any
		/// non-double as 0.0.
		/// </summary>
		public object Value
		{
			get;
			private set;
		}
		/// <summary>
		/// Display base used by ToCode; 10 unless a lexer, an explicit radix or a merge of operands
		/// sets it.
		/// </summary>
		public int Radix
		{
			get;
			private set;
		}
		public int NumDigits
		{
			get;
			private set;
		}
		/// <summary>
		/// Set only by the lexer constructor; every other constructor leaves it at 0, and derived
		/// values do not carry it.
		/// </summary>
		public int Exponent
		{
			get;
			private set;
		}
		public bool Grouped
		{
			get;
			private set;
		}
		/// <summary>
		/// Set only by the lexer constructor or GetPercent and not copied by any other constructor,
		/// so a sum involving a percent prints without the % sign.
		/// </summary>
		public bool IsPercent
		{
			get;
			private set;
		}
		/// <summary>
		/// Returns shared instances for 0 to 4; other ints are widened to a new double, e.g. 5
		/// becomes 5.0.
		/// </summary>
		public static ValueExpression GetInt (int i)
		{
			switch (i) {
			case 0:
				return Zero;
			case 1:
				return One;
			case 2:
				return Two;
			case 3:
				return Three;
			case 4:
				return Four;
			default:
				return new ValueExpression (i);
			}
		}
		/// <summary>
		/// Maps an SI prefix character to its shared scale value, e.g. 'k' to 1000 and 'n' to
		/// 1e-09; any other character throws NotSupportedException.
		/// </summary>
		public static ValueExpression GetMagnitude (char ch)
		{
			switch (ch) {
			case 'f':
				return Femto;
			case 'p':
				return Pico;
			case 'n':
				return Nano;
			case 'u':
				return Micro;
			case '\u03bc':
				return Micro;
			case '\u00b5':
				return Micro;
			case 'm':
				return Milli;
			case 'c':
				return Centi;
			case 'k':
				return Kilo;
			case 'M':
				return Mega;
			case 'G':
				return Giga;
			case 'T':
				return Tera;
			case 'P':
				return Peta;
			default:
				throw new NotSupportedException ("Magnitude " + ch.ToString () + " not supported");
			}
		}
		/// <summary>
		/// Chains to the general constructor first, then copies percent and exponent, so only
		/// parsed literals carry those two hints.
		/// </summary>
		internal ValueExpression (double value, ExpressionLexer lex)
			: this (value, lex.Radix, lex.Grouped, lex.NumDigits)
		{
			IsPercent = lex.Percent;
			Exponent = lex.Exponent;
		}
		/// <summary>
		/// Leaves NumDigits and Exponent at 0 and the radix at 10; the shared constants and GetInt
		/// are built this way.
		/// </summary>
		protected ValueExpression (double value)
		{
			Value = value;
			Radix = 10;
			Grouped = false;
		}
		public ValueExpression (bool value)
		{
			Value = value;
			Radix = 10;
			Grouped = false;
		}
		public ValueExpression (double value, int radix, bool grouped, int numDigits)
		{
			Value = value;
			Radix = radix;
			Grouped = grouped;
			NumDigits = numDigits;
		}
		public ValueExpression (double value, ValueExpression a)
		{
			Value = value;
			Radix = a.Radix;
			Grouped = a.Grouped;
			NumDigits = a.NumDigits;
		}
		/// <summary>
		/// Merge rule: a non-decimal radix wins over 10, two non-decimal radices keep the larger,
		/// grouping holds if either side is grouped, and the larger digit count is kept; e.g. radix
		/// 16 with 10 gives 16, and 2 with 8 gives 8.
		/// </summary>
		public ValueExpression (double value, ValueExpression a, ValueExpression b)
		{
			Value = value;
			Radix = a.Radix == 10 ? b.Radix : (b.Radix == 10 ? a.Radix : Math.Max (a.Radix, b.Radix));
			Grouped = a.Grouped || b.Grouped;
			NumDigits = Math.Max (a.NumDigits, b.NumDigits);
		}
		/// <summary>
		/// Returns this when the radix already matches; otherwise a copy that drops IsPercent and
		/// Exponent.
		/// </summary>
		public ValueExpression SetRadix (int newRadix)
		{
			if (Radix != newRadix) {
				return new ValueExpression (DoubleValue, newRadix, Grouped, NumDigits);
			}
			return this;
		}
		/// <summary>
		/// The fraction is stored, e.g. 0.25, grouped with two digits; ToCode multiplies by 100 and
		/// appends %.
		/// </summary>
		public static ValueExpression GetPercent (double value)
		{
			var v = new ValueExpression (value, 10, true, 2);
			v.IsPercent = true;
			return v;
		}
		/// <summary>
		/// Only the boxed value is compared, so formatting is ignored and a bool never equals a
		/// double: true is not equal to 1.0.
		/// </summary>
		public override bool Equals (object obj)
		{
			var val = obj as ValueExpression;
			return val != null && val.Value.Equals (Value);
		}
		public override int GetHashCode ()
		{
			return Value.GetHashCode ();
		}
		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitValue (this);
		}
		public override Expression Length ()
		{
			return One;
		}
		public override Expression Index (params Expression[] indices)
		{
			return this;
		}
		public override bool TryGetValueAndUnits (out ValueExpression value, out Expression units, bool strict)
		{
			value = this;
			units = One;
			return true;
		}
		/// <summary>
		/// A cast truncates toward zero, e.g. 2.9 gives 2 and -2.9 gives -2; a bool gives 0 here,
		/// unlike DoubleValue.
		/// </summary>
		public int IntValue
		{
			get
			{
				if (Value is double) {
					return (int)((double)Value);
				}
				return 0;
			}
		}
		public long LongValue
		{
			get
			{
				if (Value is double) {
					return (long)((double)Value);
				}
				return 0L;
			}
		}
		public static int IntegerValue (double d)
		{
			return (int)d;
		}
		public static long LongIntegerValue (double d)
		{
			return (long)d;
		}
		public override bool IsNegative
		{
			get
			{
				return DoubleValue < 0;
			}
		}
		/// <summary>
		/// Compares with the value truncated to long and allows up to 1e-12 above it, e.g.
		/// 3.0000000000001 counts as an integer.
		/// </summary>
		public static bool IsInteger (double d)
		{
			var l = (long)d;
			return Math.Abs (d - l) < 1.0e-12;
		}
		public bool IsInt
		{
			get
			{
				if (Value is double) {
					return IsInteger ((double)Value);
				}
				return false;
			}
		}
		/// <summary>
		/// Bools map to 1.0 or 0.0, so DoubleValue is the accessor to use when a bool should count
		/// as a number.
		/// </summary>
		public override double DoubleValue
		{
			get
			{
				if (Value is double) {
					return (double)Value;
				}
				if (Value is bool) {
					return ((bool)Value) ? 1.0 : 0.0;
				}
				return (double)Value;
			}
		}
		public bool IsDouble
		{
			get
			{
				return Value is double;
			}
		}
		/// <summary>
		/// Only doubles count, so the bool true is not IsOne, and false is not IsZero.
		/// </summary>
		public override bool IsOne
		{
			get
			{
				return Value is double && (double)Value == 1.0;
			}
		}
		public override bool IsZero
		{
			get
			{
				return Value is double && (double)Value == 0.0;
			}
		}
		public bool IsTrue
		{
			get
			{
				return Value is bool && ((bool)Value);
			}
		}
		/// <summary>
		/// Truish is everything that is not false, 0.0 or null, which includes negative numbers and
		/// NaN.
		/// </summary>
		public bool IsTruish
		{
			get
			{
				return !IsFalsish;
			}
		}
		public bool IsFalse
		{
			get
			{
				return Value is bool && (!(bool)Value);
			}
		}
		public bool IsFalsish
		{
			get
			{
				return IsFalse || IsZero || IsNull;
			}
		}
		public bool IsNull
		{
			get
			{
				return Value == null;
			}
		}
		public bool IsInfinity
		{
			get
			{
				return Value is double && double.IsInfinity ((double)Value);
			}
		}
		/// <summary>
		/// Dispatch order: a scalar right operand folds directly, a numeric range goes through
		/// interval arithmetic, and anything else falls back to the base symbolic Add.
		/// </summary>
		public override Expression Add (Expression right)
		{
			ValueExpression valueRight = right as ValueExpression;
			if (valueRight != null) {
				return AddValue (valueRight);
			}
			var rightRange = right as RangeExpression;
			if (rightRange != null && rightRange.IsNumeric) {
				return RangeExpression.IntervalOp (this, rightRange, (a, b) => a + b);
			}
			return base.Add (right);
		}
		/// <summary>
		/// Bools count as 0.0 here, so true + 2 gives 2; the result merges both operands'
		/// formatting through the two-operand constructor.
		/// </summary>
		public ValueExpression AddValue (ValueExpression other)
		{
            var a = Value is double ? (double)Value : 0.0;
            var b = other.Value is double ? (double)other.Value : 0.0;
			return new ValueExpression (a + b, this, other);
		}
		public override Expression Subtract (Expression right)
		{
			ValueExpression valueRight = right as ValueExpression;
			if (valueRight != null) {
				return SubtractValue (valueRight);
			}
			var rightRange = right as RangeExpression;
			if (rightRange != null && rightRange.IsNumeric) {
				return RangeExpression.IntervalOp (this, rightRange, (a, b) => a - b);
			}
			return base.Subtract (right);
		}
		public ValueExpression SubtractValue (ValueExpression other)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = other.Value is double ? (double)other.Value : 0.0;
			return new ValueExpression (a - b, this, other);
		}
		/// <summary>
		/// A scalar times a matrix or object is handed to that operand's MultiplyElements, with
		/// this scalar and true as arguments.
		/// </summary>
		public override Expression Multiply (Expression right)
		{
			ValueExpression valueRight = right as ValueExpression;
			if (valueRight != null) {
				return MultiplyValue (valueRight);
			}
			var mat = right as MatrixExpression;
			if (mat != null) {
				return mat.MultiplyElements (this, true);
			}
			var rightRange = right as RangeExpression;
			if (rightRange != null && rightRange.IsNumeric) {
				return RangeExpression.IntervalOp (this, rightRange, (a, b) => a * b);
			}
			var o = right as ObjectExpression;
			if (o != null) {
				return o.MultiplyElements (this, true);
			}
			return base.Multiply (right);
		}
		public ValueExpression MultiplyValue (ValueExpression other)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = other.Value is double ? (double)other.Value : 0.0;
			return new ValueExpression (a * b, this, other);
		}
		public override Expression Divide (Expression right)
		{
			ValueExpression valueRight = right as ValueExpression;
			if (valueRight != null) {
				return DivideValue (valueRight);
			}
			var rightRange = right as RangeExpression;
			if (rightRange != null && rightRange.IsNumeric) {
				return RangeExpression.IntervalOp (this, rightRange, (a, b) => a / b);
			}
			return base.Divide (right);
		}
		/// <summary>
		/// Follows IEEE double rules, so 1 / 0 gives +Infinity and 0 / 0 gives NaN rather than
		/// throwing.
		/// </summary>
		public ValueExpression DivideValue (ValueExpression other)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = other.Value is double ? (double)other.Value : 0.0;
			return new ValueExpression (a / b, this, other);
		}
		/// <summary>
		/// This reads a bool as 0.0, so reciprocating true gives +Infinity, whereas Inv goes
		/// through DoubleValue and gives 1.
		/// </summary>
		public override Expression Reciprocate ()
		{
			var a = Value is double ? (double)Value : 0.0;
			return new ValueExpression (1.0 / a, this);
		}
		public override Expression Dot (Expression other)
		{
			return this.Multiply (other);
		}
		public override Expression Exp ()
		{
			return new ValueExpression (Math.Exp (DoubleValue), this);
		}
		public override Expression Inv ()
		{
			return new ValueExpression (1.0 / DoubleValue, this);
		}
		public override Expression Mod (Expression divisor)
		{
			ValueExpression valueDivisor = divisor as ValueExpression;
			if (valueDivisor != null) {
				return ModValue (valueDivisor);
			}
			return base.Mod (divisor);
		}
		/// <summary>
		/// The C# % operator keeps the dividend's sign, e.g. -7 mod 3 gives -1, not 2.
		/// </summary>
		public Expression ModValue (ValueExpression divisor)
		{
			return new ValueExpression (DoubleValue % divisor.DoubleValue, this, divisor);
		}
		/// <summary>
		/// One to any power stays one, even for a symbolic exponent; zero to a symbolic exponent
		/// becomes Zero, while zero to a numeric exponent goes through Math.Pow, so 0^0 gives 1 and
		/// 0^-1 gives +Infinity.
		/// </summary>
		public override Expression Power (Expression exponent)
		{
			if (IsOne)
				return this;
			if (IsZero && !(exponent is ValueExpression))
				return Zero;
			ValueExpression valueExponent = exponent as ValueExpression;
			if (valueExponent != null) {
				return PowerValue (valueExponent);
			}
			var exponentRange = exponent as RangeExpression;
			if (exponentRange != null && exponentRange.IsNumeric) {
				return RangeExpression.IntervalOp (this, exponentRange, (a, b) => a.Power(b));
			}
			return base.Power (exponent);
		}
		/// <summary>
		/// An exponent equal to 0.5 is special-cased so that a negative base yields an imaginary
		/// result instead of NaN, e.g. (-4)^0.5 gives 2 times I; other negative bases with
		/// fractional exponents still give NaN from Math.Pow.
		/// </summary>
		public Expression PowerValue (ValueExpression other)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = other.Value is double ? (double)other.Value : 0.0;
			if (other.Equals (Half)) {
				if (a < 0) {
					return new ValueExpression (Math.Sqrt (-a), this, other) * ImaginaryExpression.I;
				}
				else {
					return new ValueExpression (Math.Sqrt (a), this, other);
				}
			}
			return new ValueExpression (Math.Pow (a, b), this, other);
		}
		/// <summary>
		/// This value is the argument and bas is the base, e.g. 8 with base 2 gives 3.
		/// </summary>
		public override Expression Log (Expression bas)
		{
			ValueExpression valueBas = bas as ValueExpression;
			if (valueBas != null) {
				return LogValue (valueBas);
			}
			// The check is by reference against the E variable, and when it matches the natural
			// log is taken.
			if (VariableExpression.E == bas) {
				return new ValueExpression (Math.Log (DoubleValue, Math.E), this);
			}
			return base.Log (bas);
		}
		public Expression LogValue (ValueExpression bas)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = bas.Value is double ? (double)bas.Value : 0.0;
			return new ValueExpression (Math.Log (a, b), this, bas);
		}
		public override Expression LessThan (Expression other)
		{
			var valueOther = other as ValueExpression;
			if (valueOther != null) {
				return LessThanValue (valueOther);
			}
			return base.LessThan (other);
		}
		/// <summary>
		/// All four comparisons return a bool-valued expression and read bool operands as 0.0, so
		/// true &lt; 1 is true.
		/// </summary>
		public ValueExpression LessThanValue (ValueExpression other)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = other.Value is double ? (double)other.Value : 0.0;
			return new ValueExpression (a < b);
		}
		public override Expression LessThanOrEqual (Expression other)
		{
			var valueOther = other as ValueExpression;
			if (valueOther != null) {
				return LessThanOrEqualValue (valueOther);
			}
			return base.LessThanOrEqual (other);
		}
		public ValueExpression LessThanOrEqualValue (ValueExpression other)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = other.Value is double ? (double)other.Value : 0.0;
			return new ValueExpression (a <= b);
		}
		public override Expression GreaterThan (Expression other)
		{
			var valueOther = other as ValueExpression;
			if (valueOther != null) {
				return GreaterThanValue (valueOther);
			}
			return base.GreaterThan (other);
		}
		public ValueExpression GreaterThanValue (ValueExpression other)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = other.Value is double ? (double)other.Value : 0.0;
			return new ValueExpression (a > b);
		}
		public override Expression GreaterThanOrEqual (Expression other)
		{
			var valueOther = other as ValueExpression;
			if (valueOther != null) {
				return GreaterThanOrEqualValue (valueOther);
			}
			return base.GreaterThanOrEqual (other);
		}
		public ValueExpression GreaterThanOrEqualValue (ValueExpression other)
		{
			var a = Value is double ? (double)Value : 0.0;
			var b = other.Value is double ? (double)other.Value : 0.0;
			return new ValueExpression (a >= b);
		}
		/// <summary>
		/// The result is a numeric 1.0 or 0.0 with merged formatting only when both operands are
		/// doubles; a bool on either side gives a bool result. OrValue follows the same rule.
		/// </summary>
		public ValueExpression AndValue (ValueExpression other)
		{
			var a = IsTruish;
			var b = other.IsTruish;
			var v = (a && b);
			if (IsDouble && other.IsDouble) {
				return new ValueExpression (v ? 1.0 : 0.0, this, other);
			}
			else {
				return new ValueExpression (v);
			}
		}
		public ValueExpression OrValue (ValueExpression other)
		{
			var a = IsTruish;
			var b = other.IsTruish;
			var v = (a || b);
			if (IsDouble && other.IsDouble) {
				return new ValueExpression (v ? 1.0 : 0.0, this, other);
			}
			else {
				return new ValueExpression (v);
			}
		}
		public override Expression BinaryAnd (Expression right)
		{
			var valueRight = right as ValueExpression;
			if (valueRight != null) {
				return BinaryAndValue(valueRight);
			}
			return base.BinaryAnd (right);
		}
		/// <summary>
		/// Each operand is truncated to long and then cast to uint, keeping the low 32 bits, e.g.
		/// -1 becomes 0xFFFFFFFF; the result is stored as a double again.
		/// </summary>
		ValueExpression BinaryAndValue (ValueExpression other)
		{
			var x = (uint)LongValue;
			var y = (uint)other.LongValue;
			return new ValueExpression ((x & y) & 0xffffffff, this, other);
		}
		public override Expression BinaryOr (Expression right)
		{
			var valueRight = right as ValueExpression;
			if (valueRight != null) {
				return BinaryOrValue(valueRight);
			}
			return base.BinaryOr (right);
		}
		ValueExpression BinaryOrValue (ValueExpression other)
		{
			var x = (uint)LongValue;
			var y = (uint)other.LongValue;
			return new ValueExpression ((x | y) & 0xffffffff, this, other);
		}
		/// <summary>
		/// Unlike arithmetic, this compares the boxed values, so true equals only true and never
		/// 1.0, and null equals only null.
		/// </summary>
		public ValueExpression EqualToValue (ValueExpression other)
		{
			if (Value == null) {
				return new ValueExpression (other.Value == null);
			}
			else {
				return new ValueExpression (Value.Equals (other.Value));
			}
		}
		public ValueExpression NotEqualToValue (ValueExpression other)
		{
			if (Value == null) {
				return new ValueExpression (other.Value != null);
			}
			else {
				return new ValueExpression (!Value.Equals (other.Value));
			}
		}
		/// <summary>
		/// A bool negates as 0.0, so negating true gives zero.
		/// </summary>
		public override Expression Negate ()
		{
			var a = Value is double ? (double)Value : 0.0;
			return new ValueExpression (-a, this);
		}
		/// <summary>
		/// Reads through DoubleValue, so a bool gives 1 or 0; Norm returns the same absolute value
		/// whatever p is.
		/// </summary>
		public override Expression Abs ()
		{
			var a = DoubleValue;
			return new ValueExpression (a < 0 ? -a : a, this);
		}
		public override Expression Norm (int p)
		{
			var a = DoubleValue;
			return new ValueExpression (a < 0 ? -a : a, this);
		}
		/// <summary>
		/// The operand's kind is kept: doubles flip to the shared Zero or One, and bools flip to
		/// False or True; e.g. Not(5) is 0 and Not(0) is 1.
		/// </summary>
		public override Expression Not ()
		{
			var a = IsTruish;
			if (IsDouble) {
				if (a)
					return Zero;
				else
					return One;
			}
			else {
				if (a)
					return False;
				else
					return True;
			}
		}
		/// <summary>
		/// Returns one of the operands rather than a bool: right unchanged when this is truish,
		/// otherwise this; right is never evaluated here. Or mirrors this.
		/// </summary>
		public override Expression And (Expression right)
		{
			if (IsTruish) {
				return right;
			}
			else {
				return this;
			}
		}
		public override Expression Or (Expression right)
		{
			if (IsTruish) {
				return this;
			}
			else {
				return right;
			}
		}
		public override Expression Sign ()
		{
			return new ValueExpression (Math.Sign (DoubleValue), this);
		}
		public override Expression Floor ()
		{
			return new ValueExpression (Math.Floor (DoubleValue), this);
		}
		public override Expression Ceil ()
		{
			return new ValueExpression (Math.Ceiling (DoubleValue), this);
		}
		public override Expression Truncate ()
		{
			return new ValueExpression (Math.Truncate (DoubleValue), this);
		}
		/// <summary>
		/// Math.Round defaults to rounding half to even, so 2.5 at zero places gives 2.
		/// </summary>
		public override Expression Round (int decimalPlaces)
		{
			return new ValueExpression (Math.Round (DoubleValue, decimalPlaces), this);
		}
		/// <summary>
		/// Folds to a number only when both sides pass IsInt; otherwise the base class builds a
		/// symbolic result.
		/// </summary>
		public override Expression Choose (Expression other)
		{
			var otherTerm = other as ValueExpression;
			if (otherTerm != null && IsInt && otherTerm.IsInt) {
				return new ValueExpression (BinomialCoefficient (IntValue, otherTerm.IntValue), this, otherTerm);
			}
			return base.Choose (other);
		}
		/// <summary>
		/// When k is outside 0 to n the result is 0, e.g. 3 choose 5 gives 0.
		/// </summary>
		private static double BinomialCoefficient (int n, int k)
		{
			if (k < 0 || k > n)
				return 0;

			// This is an optimization for the case where k > (n - k)
			// Example: when computing (10 choose 8), the important part of the equation is
			//   9 * 10 /2, not all of 7 * 8 * 9 * 10.
			if (k > n - k)
				k = n - k;

			// Multiplies by the next factor and then divides by i, so each intermediate r is
			// itself a binomial coefficient and the division is exact; e.g. 5 choose 2: r = 4 / 1
			// = 4, then 4 * 5 / 2 = 10.
			long r = 1;
			for (int i = 1; i <= k; ++i) {
				r *= n - (k - i);
				r /= i;
			}
			return r;
		}
		public override Expression Conj ()
		{
			return this;
		}
		public override Expression Der (VariableExpression wrt)
		{
			return Zero;
		}
		/// <summary>
		/// A constant c integrates to c times wrt, and IntExpression.WithConstant wraps the result.
		/// </summary>
		public override Expression Int (VariableExpression wrt)
		{
			return IntExpression.WithConstant(this * wrt);
		}
		/// <summary>
		/// Bools print as true or false, a percent is scaled by 100 before formatting (0.25 prints
		/// as 25 followed by %), null prints as null, and any other type goes through
		/// Convert.ToString with the format's provider.
		/// </summary>
		public override string ToCode (ExpressionFormat format)
		{
			if (Value is bool) {
				return ((bool)Value) ? "true" : "false";
			}
			else if (IsDouble) {
				var v = DoubleValue;
				if (IsPercent) {
					return format.FormatNumber (v * 100, Radix, Grouped, NumDigits) + "%";
				}
				return format.FormatNumber (v, Radix, Grouped, NumDigits);
			}
			else if (Value == null) {
				return "null";
			}
			else {
				return Convert.ToString (Value, format.Provider);
			}
		}
	}
}
