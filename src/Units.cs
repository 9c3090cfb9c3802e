/*
 * Adds unit and currency names as a fallback below ordinary definitions. Every scope is searched
 * first, then a shared table built lazily from the currencies followed by the units, so a unit
 * named like a currency replaces it. InvalidateCurrency drops the table so it is rebuilt from the
 * current rates.
 */
using System.Collections.Generic;

namespace Calca
{
	public class UnitEnvironment : EvalEnvironment
	{
		public UnitEnvironment (EvalEnvironment parent) : base (parent, false)
		{
			UseMagnitudesDuringLookup = true;
		}

		static Dictionary<string, Definition> sharedUnits = null;
		public static Dictionary<string, Definition> SharedUnits {
			get { 
				var r = sharedUnits;

				if (r == null) {

					r = new Dictionary<string, Definition> ();

					foreach (var c in CurrencyData.Shared.Definitions) {
						c.IsCurrency = true;
						r [c.Name] = c;
					}

					if (MathText.UnitDefinitions != null) {
						foreach (var d in MathText.UnitDefinitions) {
							d.IsUnit = true;
							r [d.Name] = d;
						}
					}

					sharedUnits = r;
				}

				return r;
			}
		}

		public static void InvalidateCurrency()
		{
			sharedUnits = null;
		}

		protected override Definition LiteralLookup (string name)
		{
			var u = base.LiteralLookup (name);
			if (u == null) {
				SharedUnits.TryGetValue (name, out u);
			}
			return u;
		}
	}
}
