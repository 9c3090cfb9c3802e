/*
 * Represents an inclusive interval First..Last and implements interval arithmetic and integer
 * iteration over it. The arithmetic overrides act only when both endpoints are values and the
 * other operand is a value or a numeric range. They apply the operator to endpoint combinations
 * and keep the smallest and largest results; otherwise they defer to the general Expression
 * behaviour. Only ranges with integer value endpoints are treated as enumerable by CanLoop,
 * IsEmpty and Loop.
 */
using System;
using System.Collections.Generic;

namespace Calca
{
	public class RangeExpression : Expression
	{
		/// <summary>
		/// Upper bound on how far apart integer endpoints may be for CanLoop to accept the range.
		/// </summary>
		public const int MaxLoopCount = 16384;

		public Expression First { get; private set; }
		public Expression Last { get; private set; }

		/// <summary>
		/// A single expression makes a one-point range with identical endpoints.
		/// </summary>
		public RangeExpression (Expression firstAndLast)
		{
			First = firstAndLast;
			Last = firstAndLast;
		}

		public RangeExpression (Expression first, Expression last)
		{
			First = first;
			Last = last;
		}

		public bool IsNumeric {
			get {
				return First is ValueExpression && Last is ValueExpression;
			}
		}

		public override Expression Add(Expression right)
		{
			if (IsNumeric) {
				var val = right as ValueExpression;
				if (val != null) {
					return IntervalOpValue(val, (x, y) => x + y);
				}
				var range = right as RangeExpression;
				if (range != null && range.IsNumeric) {
					return IntervalOpRange(range, (x, y) => x + y);
				}
			}
			return base.Add(right);
		}

		public override Expression Subtract(Expression right)
		{
			if (IsNumeric) {
				var val = right as ValueExpression;
				if (val != null) {
					return IntervalOpValue(val, (x, y) => x - y);
				}
				var range = right as RangeExpression;
				if (range != null && range.IsNumeric) {
					return IntervalOpRange(range, (x, y) => x - y);
				}
			}
			return base.Subtract(right);
		}

		public override Expression Multiply(Expression right)
		{
			if (IsNumeric) {
				var val = right as ValueExpression;
				if (val != null) {
					return IntervalOpValue(val, (x, y) => x * y);
				}
				var range = right as RangeExpression;
				if (range != null && range.IsNumeric) {
					return IntervalOpRange(range, (x, y) => x * y);
				}
			}
			return base.Multiply(right);
		}

		public override Expression Divide(Expression right)
		{
			if (IsNumeric) {
				var val = right as ValueExpression;
				if (val != null) {
					return IntervalOpValue(val, (x, y) => x / y);
				}
				var range = right as RangeExpression;
				if (range != null && range.IsNumeric) {
					return IntervalOpRange(range, (x, y) => x / y);
				}
			}
			return base.Divide(right);
		}

		public override Expression Power(Expression exponent)
		{
			if (IsNumeric) {
				var val = exponent as ValueExpression;
				if (val != null) {
					return IntervalOpValue(val, (x, y) => x.Power(y));
				}
				var range = exponent as RangeExpression;
				if (range != null && range.IsNumeric) {
					return IntervalOpRange(range, (x, y) => x.Power(y));
				}
			}
			return base.Power(exponent);
		}

		/// <summary>
		/// Applies op to each endpoint with the value, then reorders the results. For example,
		/// (1..3) * -2 gives -2 and -6, producing -6..-2. The casts require op to return
		/// ValueExpression results and throw InvalidCastException otherwise.
		/// </summary>
		RangeExpression IntervalOpValue(ValueExpression right, Func<Expression, Expression, Expression> op)
		{
			var r1 = op(First, right);
			var r2 = op(Last, right);

			var fv = (ValueExpression)r1;
			var lv = (ValueExpression)r2;
			var v1 = Math.Min(fv.DoubleValue, lv.DoubleValue);
			var v2 = Math.Max(fv.DoubleValue, lv.DoubleValue);

			return new RangeExpression(new ValueExpression(v1, right, (ValueExpression)First),
			                           new ValueExpression(v2, right, (ValueExpression)Last));
		}

		/// <summary>
		/// Mirror of IntervalOpValue with the value as the left operand, which matters for
		/// non-commutative operators: 10 - (1..3) gives 9 and 7, hence 7..9.
		/// </summary>
		public static RangeExpression IntervalOp(ValueExpression left, RangeExpression right, Func<Expression, Expression, Expression> op)
		{
			var r1 = op(left, right.First);
			var r2 = op(left, right.Last);

			var fv = (ValueExpression)r1;
			var lv = (ValueExpression)r2;
			var v1 = Math.Min(fv.DoubleValue, lv.DoubleValue);
			var v2 = Math.Max(fv.DoubleValue, lv.DoubleValue);

			return new RangeExpression(new ValueExpression(v1, left, (ValueExpression)right.First),
			                           new ValueExpression(v2, left, (ValueExpression)right.Last));
		}

		/// <summary>
		/// Evaluates all four endpoint pairings and keeps the extremes. For example, (1..2) -
		/// (3..5) yields -2, -4, -1 and -3, so the result is -4..-1.
		/// </summary>
		Expression IntervalOpRange(RangeExpression right, Func<Expression, Expression, Expression> op)
		{
			var r11 = op(First, right.First);
			var r12 = op(First, right.Last);
			var r21 = op(Last, right.First);
			var r22 = op(Last, right.Last);

			var fv1 = (ValueExpression)r11;
			var fv2 = (ValueExpression)r12;
			var lv1 = (ValueExpression)r21;
			var lv2 = (ValueExpression)r22;

			var f1 = fv1.DoubleValue;
			var f2 = fv2.DoubleValue;
			var l1 = lv1.DoubleValue;
			var l2 = lv2.DoubleValue;
			var v1 = Math.Min(f1, Math.Min(f2, Math.Min(l1, l2)));
			var v2 = Math.Max(f1, Math.Max(f2, Math.Max(l1, l2)));

			return new RangeExpression(new ValueExpression(v1, (ValueExpression)First, (ValueExpression)right.First),
			                           new ValueExpression(v2, (ValueExpression)Last, (ValueExpression)right.Last));
		}

		/// <summary>
		/// n is last minus first, so 0..16383 (n = 16383) passes while 0..16384 fails. A reversed
		/// range gives a negative n and is rejected.
		/// </summary>
		public bool CanLoop {
			get {
				var fe = First as ValueExpression;
				var le = Last as ValueExpression;
				if (fe == null || le == null) return false;
				if (!fe.IsInt || !le.IsInt) return false;
				var n = le.IntValue - fe.IntValue;
				return 0 <= n && n < MaxLoopCount;
			}
		}

		/// <summary>
		/// Only a reversed integer range counts as empty. Non-integer or symbolic endpoints report
		/// false here and also fail CanLoop.
		/// </summary>
		public bool IsEmpty {
			get {
				var fe = First as ValueExpression;
				var le = Last as ValueExpression;
				if (fe == null || le == null) return false;
				if (!fe.IsInt || !le.IsInt) return false;
				var n = le.IntValue - fe.IntValue;
				return n < 0;
			}
		}

		/// <summary>
		/// Yields every integer from First to Last inclusive, reusing First itself when the
		/// endpoints are equal and yielding nothing when reversed. MaxLoopCount is not enforced
		/// here; only CanLoop checks it.
		/// </summary>
		public IEnumerable<ValueExpression> Loop
		{
			get {
				var fv = First as ValueExpression;
				var lv = Last as ValueExpression;
				if (fv == null || lv == null) yield break;
				if (!fv.IsInt || !lv.IsInt) yield break;

				var first = fv.IntValue;
				var last = lv.IntValue;

				if (last == first) {
					yield return fv;
					yield break;
				}

				if (last < first) {
					yield break;
				}

				// After the earlier returns, last is always greater than first, so inc is 1 and
				// the loop stops once i reaches last.
				var inc = last > first ? 1 : -1;

				for (var i = first; true; i += inc) {
					yield return new ValueExpression(i, fv, lv);
					if (i == last)
						break;
				}
			}
		}

		public override bool Equals(object obj)
		{
			var other = obj as RangeExpression;
			return other != null && other.First.Equals(First) && other.Last.Equals(Last);
		}

		public override int GetHashCode()
		{
			return First.GetHashCode() + Last.GetHashCode() + 42;
		}

		/// <summary>
		/// Variables and positive values count as binding tighter than '..'. Anything else, such as
		/// a negative value, does not.
		/// </summary>
		protected override bool BindsTighter(Expression expr)
		{
			if (expr is VariableExpression) return true;
			var vexpr = expr as ValueExpression;
			if (vexpr != null && vexpr.IsPositive) return true;
			return false;
		}

		public override string ToCode(ExpressionFormat format)
		{
			return ChildToString(First, format) + ".." + ChildToString(Last, format);
		}

		public override Expression Accept(ExpressionVisitor visitor)
		{
			return visitor.VisitRange(this);
		}
	}
}
