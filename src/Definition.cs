/*
 * Pairs an optional name with a required expression, plus flags that environments set to mark
 * currencies, units and magnitude-scaled lookups.
 */
using System;

namespace Calca
{
	public class Definition
	{
		public string Name { get; private set; }
		public Expression Value { get; private set; }
		public bool HasName { get { return !string.IsNullOrEmpty (Name); } }
		public VariableExpression NameVariable { get { return new VariableExpression (Name); } }
		public string ValueVariableName
		{
			get {
				var vv = Value as VariableExpression;
				// Returns an empty string rather than null when the value is not a plain variable.
				// For example, x = 3 gives an empty string, and y = x gives x.
				return vv != null ? vv.Name : "";
			}
		}
		public bool IsCurrency { get; set; }
		public bool IsScaled { get; set; }
		public bool IsUnit { get; set; }


		public Definition (string name, Expression value)
		{
			if (value == null) {
				throw new ArgumentNullException ("value");
			}
			Name = name;
			Value = value;
		}

		/// <summary>
		/// An unnamed definition has a null Name, so AddDefinition keeps it in the list but not in
		/// the name index.
		/// </summary>
		public Definition (Expression value) {
			if (value == null) {
				throw new ArgumentNullException ("value");
			}
			Name = null;
			Value = value;
		}

		public Definition (VariableExpression name, Expression value) : this (name.Name, value) {
		}

		/// <summary>
		/// Two definitions are equal when their names match and their values are equal; the flags
		/// are ignored. GetHashCode adds the two parts' hashes, using 0 for a null name.
		/// </summary>
		public override bool Equals (object obj)
		{
			var d = obj as Definition;
			if (d == null || d.Name != Name)
				return false;
			var e = d.Value;
			if (e == null)
				return Value == null;
			return e.Equals (Value);
		}

		public override int GetHashCode ()
		{
			var a = Name != null ? Name.GetHashCode () : 0;
			var b = Value != null ? Value.GetHashCode () : 0;
			return a + b;
		}

		public override string ToString ()
		{
			return string.Format ("{0} = {1}", Name, Value);
		}
	}
}
