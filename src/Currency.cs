/*
 * Keeps a table of currency definitions for the calculator, each currency expressed in US dollars
 * using rates parsed from JSON-like text. The constructor registers fixed name aliases that point
 * at currency-code variables, then parses SavedData so that the lower-case codes get values.
 * UpdateWithFixer rewrites those values under a lock. Update restores text saved in settings and,
 * when the last refresh is at least seven days old, starts a background download. That download's
 * success callback writes the text and time back into settings and clears the cached unit table.
 * Shared holds the most recently constructed instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using Praeclarum;

namespace Calca
{
	public class CurrencyData
	{
		/// <summary>
		/// Created on first read, and assigning null also builds a fresh instance, so a reader of
		/// Shared is never handed null.
		/// </summary>
		static CurrencyData shared = null;
		public static CurrencyData Shared {
			get {
				if (shared == null) {
					shared = new CurrencyData ();
				}
				return shared;
			}
			set {
				shared = value ?? new CurrencyData ();
			}
		}

		static readonly TimeSpan UpdateInterval = TimeSpan.FromDays (7);

		public static void Update (ISettings settings)
		{
			var now = DateTime.UtcNow;

			// Text saved in settings takes precedence over the built-in SavedData: it is installed
			// first, and a new instance is built whose constructor parses it.
			if (!string.IsNullOrEmpty (settings.CurrencyData)) {
				SavedData = settings.CurrencyData;
				Shared = new CurrencyData ();
			}

			// Example: a stored update time eight days back gives eight days, which meets the
			// seven-day interval and starts a download, while six days back skips it. The callback
			// runs on a worker thread only after a successful download and parse, so a failed
			// attempt leaves the stored time as it was and the next call tries again.
			if (now - settings.CurrencyUpdateTime >= UpdateInterval) {
				Shared.BeginUpdate (() => {
					settings.CurrencyUpdateTime = now;
					settings.CurrencyData = SavedData;
					// Clearing the cached unit table makes the next SharedUnits read pick up the
					// rewritten definitions.
					UnitEnvironment.InvalidateCurrency ();
					Log.Info ("Currency data updated");
				});
			}
		}

		/// <summary>
		/// Maps every accepted name to its definition. It is read and rewritten from different
		/// threads, so UpdateWithFixer and Definitions lock on it.
		/// </summary>
		readonly Dictionary<string, Definition> cdefs;

		/// <summary>
		/// Matches a quoted three-character code followed by a colon and a number. For example,
		/// "EUR": 0.89 yields code EUR and text 0.89. A four-letter key such as base never matches,
		/// and a sign or exponent is not captured.
		/// </summary>
		readonly Regex re = new Regex ("\"(\\w\\w\\w)\":\\s*([\\d\\.]+)");

		/// <summary>
		/// Variables named by lower-case currency codes. Their values come from the parsed rates,
		/// so the aliases below resolve to a number only once a rate for that code has been parsed.
		/// </summary>
		static readonly VariableExpression Usd = new VariableExpression ("usd");
		static readonly VariableExpression Cad = new VariableExpression ("cad");
		static readonly VariableExpression Eur = new VariableExpression ("eur");
		static readonly VariableExpression Gbp = new VariableExpression ("gbp");
		static readonly VariableExpression Jpy = new VariableExpression ("jpy");
		static readonly VariableExpression Aud = new VariableExpression ("aud");
		static readonly VariableExpression Cny = new VariableExpression ("cny");
		static readonly VariableExpression Inr = new VariableExpression ("inr");
		static readonly VariableExpression Rub = new VariableExpression ("rub");
		static readonly VariableExpression Brl = new VariableExpression ("brl");
		static readonly VariableExpression Sek = new VariableExpression ("sek");

		/// <summary>
		/// Public map from spoken names, codes and symbols to the calculator's currency variables.
		/// It is separate from the per-instance table that the constructor builds.
		/// </summary>
		public static readonly Dictionary<string, VariableExpression> CurrencySymbols = new Dictionary<string, VariableExpression> {
			{ "usd", VariableExpression.Dollar },
			{ "USD", VariableExpression.Dollar },
			{ "dollar", VariableExpression.Dollar },
			{ "dollars", VariableExpression.Dollar },
			{ "usa", VariableExpression.Dollar },
			{ "cent", VariableExpression.Cent },
			{ "cents", VariableExpression.Cent },
			{ "gbp", VariableExpression.Gbp },
			{ "GBP", VariableExpression.Gbp },
			{ "pound sterling", VariableExpression.Gbp },
			{ "pounds sterling", VariableExpression.Gbp },
			{ "united kingdom", VariableExpression.Gbp },
			{ "uk", VariableExpression.Gbp },
			{ "britain", VariableExpression.Gbp },
			{ "eur", VariableExpression.Euro },
			{ "EUR", VariableExpression.Euro },
			{ "euro", VariableExpression.Euro },
			{ "euros", VariableExpression.Euro },
			{ "europe", VariableExpression.Euro },
			{ "jpy", VariableExpression.Yen },
			{ "JPY", VariableExpression.Yen },
			{ "yen", VariableExpression.Yen },
			{ "japan", VariableExpression.Yen },
			{ "inr", VariableExpression.Rupee },
			{ "INR", VariableExpression.Rupee },
			{ "\u20A8", VariableExpression.Rupee },
			{ "Rs", VariableExpression.Rupee },
			{ "rs", VariableExpression.Rupee },
			{ "india", VariableExpression.Rupee },
			{ "RUB", VariableExpression.Ruble },
			{ "PP", VariableExpression.Ruble },
			{ "RR", VariableExpression.Ruble },
			{ "pp", VariableExpression.Ruble },
			{ "rr", VariableExpression.Ruble },
			{ "ruble", VariableExpression.Ruble },
			{ "rubles", VariableExpression.Ruble },
			{ "rouble", VariableExpression.Ruble },
			{ "roubles", VariableExpression.Ruble },
			{ "руб", VariableExpression.Ruble },
			{ "рубль", VariableExpression.Ruble },
			{ "рубли", VariableExpression.Ruble },
			{ "russia", VariableExpression.Ruble },
			{ "brl", VariableExpression.Real },
			{ "BRL", VariableExpression.Real },
			{ "R$", VariableExpression.Real },
			{ "r$", VariableExpression.Real },
			{ "real", VariableExpression.Real },
			{ "reals", VariableExpression.Real },
			{ "brazil", VariableExpression.Real },
		};

		/// <summary>
		/// Constructing any instance makes it the shared one. Dictionary.Add throws on a repeated
		/// key, so every alias registered here must be distinct. The rate entries written later use
		/// the indexer and may replace these entries.
		/// </summary>
		public CurrencyData ()
		{
			Shared = this;

			cdefs = new Dictionary<string, Definition> ();

			// The dollar symbol variable and the word aliases point at the usd variable rather
			// than at a number, so they follow whatever value usd later receives.
			cdefs.Add (VariableExpression.Dollar.Name, new Definition (VariableExpression.Dollar, Usd));
			cdefs.Add ("usd", new Definition ("usd", Usd));
			cdefs.Add ("USD", new Definition ("USD", Usd));
			cdefs.Add ("dollar", new Definition ("dollar", Usd));
			cdefs.Add ("dollars", new Definition ("dollars", Usd));
			cdefs.Add ("usa", new Definition ("usa", Usd));

			// A cent is a hundredth of the dollar variable, so 250 cents evaluates to 2.5 dollars.
			var cent = VariableExpression.Dollar / ValueExpression.Hundred;
			cdefs.Add (VariableExpression.Cent.Name, new Definition (VariableExpression.Cent, cent));
			cdefs.Add ("cent", new Definition ("cent", cent));
			cdefs.Add ("cents", new Definition ("cents", cent));

			cdefs.Add (VariableExpression.Gbp.Name, new Definition (VariableExpression.Gbp, Gbp));
			cdefs.Add ("pound sterling", new Definition ("pound sterling", Gbp));
			cdefs.Add ("pounds sterling", new Definition ("pounds sterling", Gbp));
			cdefs.Add ("united kingdom", new Definition ("united kingdom", Gbp));
			cdefs.Add ("uk", new Definition ("uk", Gbp));
			cdefs.Add ("britain", new Definition ("britain", Gbp));

			cdefs.Add ("canada", new Definition ("canada", Cad));
			cdefs.Add ("c$", new Definition ("c$", Cad));
			cdefs.Add ("cad$", new Definition ("cad$", Cad));
			cdefs.Add ("canadian", new Definition ("canadian", Cad));

			cdefs.Add (VariableExpression.Euro.Name, new Definition (VariableExpression.Euro, Eur));
			cdefs.Add ("euro", new Definition ("euro", Eur));
			cdefs.Add ("euros", new Definition ("euros", Eur));
			cdefs.Add ("europe", new Definition ("europe", Eur));

			cdefs.Add (VariableExpression.Yen.Name, new Definition (VariableExpression.Yen, Jpy));
			cdefs.Add ("yen", new Definition ("yen", Jpy));
			cdefs.Add ("\u5186", new Definition ("\u5186", Jpy));
			cdefs.Add ("\u5713", new Definition ("\u5713", Jpy));
			cdefs.Add ("japan", new Definition ("japan", Jpy));

			cdefs.Add ("a$", new Definition ("a$", Aud));
			cdefs.Add ("aud$", new Definition ("aud$", Aud));
			cdefs.Add ("australia", new Definition ("australia", Aud));

			cdefs.Add ("yuan", new Definition ("yuan", Cny));
			cdefs.Add ("rmb", new Definition ("rmb", Cny));
			cdefs.Add ("renminbi", new Definition ("renminbi", Cny));
			cdefs.Add ("cn\u00a5", new Definition ("cn\u00a5", Cny));
			cdefs.Add ("cn\u5143", new Definition ("cn\u5143", Cny));
			cdefs.Add ("\u5143", new Definition ("\u5143", Cny));
			cdefs.Add ("china", new Definition ("china", Cny));

			cdefs.Add (VariableExpression.Rupee.Name, new Definition (VariableExpression.Rupee, Inr));
			cdefs.Add ("\u20A8", new Definition ("\u20A8", Inr));
			cdefs.Add ("rs", new Definition ("rs", Inr));
			cdefs.Add ("Rs", new Definition ("Rs", Inr));
			cdefs.Add ("india", new Definition ("india", Inr));

			cdefs.Add ("PP", new Definition ("PP", Rub));
			cdefs.Add ("RR", new Definition ("RR", Rub));
			cdefs.Add ("pp", new Definition ("pp", Rub));
			cdefs.Add ("rr", new Definition ("rr", Rub));
			cdefs.Add ("ruble", new Definition ("ruble", Rub));
			cdefs.Add ("rubles", new Definition ("rubles", Rub));
			cdefs.Add ("rouble", new Definition ("rouble", Rub));
			cdefs.Add ("roubles", new Definition ("roubles", Rub));
			cdefs.Add ("руб", new Definition ("руб", Rub));
			cdefs.Add ("рубль", new Definition ("рубль", Rub));
			cdefs.Add ("рубли", new Definition ("рубли", Rub));
			cdefs.Add ("russia", new Definition ("russia", Rub));

			cdefs.Add ("R$", new Definition ("R$", Brl));
			cdefs.Add ("r$", new Definition ("r$", Brl));
			cdefs.Add ("real", new Definition ("real", Brl));
			cdefs.Add ("reals", new Definition ("reals", Brl));
			cdefs.Add ("brazil", new Definition ("brazil", Brl));

			cdefs.Add ("kr", new Definition ("kr", Sek));
			cdefs.Add ("krona", new Definition ("krona", Sek));
			cdefs.Add ("kronor", new Definition ("kronor", Sek));

			// Runs after every alias is in place, so the parsed codes overwrite entries such as
			// usd and USD added above.
			UpdateWithFixer (SavedData);
		}

		/// <summary>
		/// Does nothing for null or empty text, leaving the existing rates and SavedData as they
		/// are. All rates are collected first and then applied in one pass under the lock. If the
		/// text repeats a code, the last value wins. Double.Parse throws on a match such as 1.2.3,
		/// which the pattern also accepts, and in that case nothing is applied.
		/// </summary>
		void UpdateWithFixer (string data)
		{
			if (string.IsNullOrEmpty (data)) return;

			var rates = new Dictionary<string, double> ();
			foreach (Match m in re.Matches (data)) {
				var code = m.Groups [1].Value.ToUpperInvariant ();
				var rateString = m.Groups [2].Value;
				var rate = Double.Parse (rateString, NumberStyles.Float, CultureInfo.InvariantCulture);
				rates [code] = rate;
			}
			lock (cdefs) {
				foreach (var k in rates) {
					var upper = k.Key;
					var lower = upper.ToLowerInvariant ();
					var rate = k.Value;
					// Each rate is units of that currency per dollar, so the currency is the
					// dollar divided by the rate. With a rate of 0.9, eur = usd / 0.9, and 1 eur
					// evaluates to about 1.11 usd.
					Expression e = Usd / new ValueExpression (rate, 10, true, 2);
					cdefs [lower] = new Definition (lower, e);
					// The upper-case code is only an alias for the lower-case variable, so both
					// follow the same rate.
					cdefs [upper] = new Definition (upper, new VariableExpression (lower));
				}
			}
			// Recorded only after a successful parse, so the callback in Update stores text that
			// is known to parse.
			SavedData = data;
		}

		/// <summary>
		/// Runs the download and the parse on a thread-pool thread and returns at once. Any
		/// exception, whether from the network or from parsing, is discarded, so onUpdated runs
		/// only when both succeed.
		/// </summary>
		void BeginUpdate (Action onUpdated)
		{
			ThreadPool.QueueUserWorkItem (_ => {
				try {
					var data = new WebClient ().DownloadString (FixerUrl);
					UpdateWithFixer (data);
					onUpdated ();
				}
				catch (Exception) {
				}
			});
		}

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while a background
		/// update rewrites the table.
		/// </summary>
		public IEnumerable<Definition> Definitions {
			get {
				lock (cdefs) {
					return cdefs.Values.ToList ();
				}
			}
		}

		/// <summary>
		/// The environment variable, when set, replaces the default download source.
		/// </summary>
		static string FixerUrl { get { return Environment.GetEnvironmentVariable ("CALCA_CURRENCY_URL") ?? @"https://currency-rates.example/library/currencies.json?base=USD"; } }
		/// <summary>
		/// Built-in rate text in the shape the regex expects, with USD at 1. It is used until
		/// settings or a download supply newer text.
		/// </summary>
		public static string SavedData = @"{""base"":""USD"",""rates"":{""USD"":1,""AED"":3.672949293193318,""AUD"":1.4505360730732675,""BGN"":1.7509125648648864,""BRL"":5.209797206812504,""CAD"":1.352084768430227,""CHF"":0.9624045669896512,""CLP"":778.684579960389,""CNY"":7.101394802209683,""COP"":3686.999066608501,""CZK"":23.817696637013718,""DKK"":6.6772382360871365,""EGP"":16.007198401231143,""EUR"":0.8957691925267767,""GBP"":0.7970500528951707,""HKD"":7.75074774333346,""HRK"":6.793199141136498,""HUF"":309.28025751572744,""IDR"":14327.546372627443,""ILS"":3.4733289201771114,""INR"":75.05702108371948,""JPY"":108.70747223787329,""KRW"":1219.8599644021322,""KZT"":401.80924863775897,""LTL"":2.952739217402287,""LVL"":0.6048896457143267,""MXN"":21.76620424075051,""MYR"":4.274495032511942,""NGN"":387.5107272839651,""NOK"":9.552277537960459,""NZD"":1.5719629617354272,""PEN"":3.396986094974824,""PKR"":165.4989434402374,""PHP"":50.16048780007148,""PLN"":3.9283742953655585,""QAR"":3.640997206095888,""RON"":4.329895669762146,""RUB"":68.72247995492489,""SAR"":3.753530002445449,""SEK"":9.337576890588062,""SGD"":1.4005933575131297,""THB"":31.55973571225743,""TRY"":6.701323678135796,""TWD"":29.953494350831587,""TZS"":2314.999845927699,""VND"":23265.494109869673,""ZAR"":17.158446342081714}}";
	}
}
