/*
 * Looks up the numeric answer to a query on a web search page in the background, caches it, and
 * rewrites the page's markup as a short expression string with abbreviated units. Search records
 * the caller's index for the query. It then answers from the cache, or inserts a null placeholder
 * and queues PerformSearch on the thread pool. The worker downloads the page and passes it through
 * ParseValue's chain of extractors. OnValue then stores the result and raises ResultFound with the
 * latest index for that query. A failed download removes the placeholder, so a later Search for
 * the same query starts again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;

namespace Calca {
    public class Searcher {

        /// <summary>
        /// Maps each query to its raw, not yet localized result. A null value means a search for
        /// that query is queued or running. This map has its own lock, separate from the one on
        /// indices.
        /// </summary>
        Dictionary<string, string> values = new Dictionary<string, string> ();
        /// <summary>
        /// Holds the latest index the caller passed for each query. Every Search overwrites it, so
        /// ResultFound reports the most recent one.
        /// </summary>
        Dictionary<string, int> indices = new Dictionary<string, int> ();

        /// <summary>
        /// Replaces ',' with the group separator and '.' with the decimal separator in a single
        /// regex pass, so no replaced character is replaced a second time. With group "." and
        /// decimal ",", "1,234.5" becomes "1.234,5". Two plain Replace calls in a row would give
        /// "1,234,5" instead.
        /// </summary>
        public string GetFormattedNumber(string r, IFormatProvider provider)
        {
            if (r == null) {
                throw new ArgumentNullException ("r");
            }
            if (provider == null) {
                throw new ArgumentNullException ("provider");
            }
            System.Globalization.NumberFormatInfo nf = (System.Globalization.NumberFormatInfo)provider.GetFormat (typeof(System.Globalization.NumberFormatInfo));
            r = Regex.Replace (r, "[,.]", m => m.Value == "," ? nf.NumberGroupSeparator : nf.NumberDecimalSeparator);
            return r;
        }

        /// <summary>
        /// Raised on the worker thread with the query, its latest index (or -1) and the result
        /// before localization.
        /// </summary>
        public event Action<string, int, string> ResultFound;

        /// <summary>
        /// Returns null while the answer is unknown, so callers learn of the answer through
        /// ResultFound and call again. Once the result is cached, it comes back localized with the
        /// given provider.
        /// </summary>
        public string Search (string query, int index, IFormatProvider provider)
        {
            string formattedResult = null;
            bool startSearch = false;

            lock (indices) {
                indices[query] = index;
            }

            // The lookup and the placeholder insert happen under one lock. As a result, concurrent
            // calls for the same query start at most one search at a time.
            lock (values) {
                if (values.TryGetValue (query, out formattedResult)) {
                    if (formattedResult == null)
                        return null;
                    return GetFormattedNumber (formattedResult, provider);
                }
                else {
                    values.Add (query, null);
                    startSearch = true;
                }
            }

            // This runs outside the lock, and it only schedules work and returns at once.
            if(startSearch)
                PerformSearch (query);
            return null;
        }

        public event EventHandler SearchBegan;
        public event EventHandler SearchEnded;

        /// <summary>
        /// The result is stored before ResultFound is raised, so a handler that calls Search gets
        /// the cached value instead of starting a new search.
        /// </summary>
        void OnValue (string query, string value)
        {
            lock (values) {
                values [query] = value;
            }
            // The delegate is copied into a local, so an unsubscribe on another thread between the
            // null check and the call cannot leave it null.
            var handler = ResultFound;
            if (handler != null) {
                int index = -1;
                lock (indices) {
                    if (!indices.TryGetValue (query, out index)) {
                        index = -1;
                    }
                }
                handler (query, index, value);
            }
        }

		void PerformSearch (string query)
		{

			// SearchBegan and SearchEnded are both raised on the pool thread. SearchEnded sits in
			// the finally block, so it follows success and failure alike.
			ThreadPool.QueueUserWorkItem (new WaitCallback (state => {
                
				try {
					
                    var handler = this.SearchBegan;
                    if (handler != null)
                        handler (this, EventArgs.Empty);

					var esc = Uri.EscapeDataString(query);

					// The CALCA_SEARCH_URL environment variable can replace the base address. The
					// query is percent-escaped so that it stays one q parameter; for example,
					// "2+2" is sent as "2%2B2".
					var url = string.Format ((Environment.GetEnvironmentVariable ("CALCA_SEARCH_URL") ?? "https://www.google.com/search") + "?client=safari&rls=en&q={0}&ie=UTF-8&oe=UTF-8", esc);
                    var req = (HttpWebRequest)WebRequest.Create(url);
					req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
					req.UserAgent = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_8_3) AppleWebKit/536.28.10 (KHTML, like Gecko) Version/6.0.3 Safari/536.28.10";
					req.AutomaticDecompression = DecompressionMethods.GZip;
					// A request that gets no response within ten seconds throws, and the catch
					// block below handles it.
					req.Timeout = 10 * 1000;
					req.KeepAlive = false;

					string html;
					// The body is always decoded as UTF-8, after any gzip decompression.
					using (var resp = req.GetResponse ()) {
						using (var sreader = new StreamReader (resp.GetResponseStream (), Encoding.UTF8)) {
							html = sreader.ReadToEnd ();
						}
					}

					var formattedResult = ParseValue (html);

                    OnValue (query, formattedResult);

				} catch (Exception ex) {
                    // This catches any exception, including one thrown by a SearchBegan or
                    // ResultFound handler. It logs the exception and removes the placeholder, or
                    // the value just stored, so the next Search retries.
                    Console.WriteLine(ex);
					lock (values) {
						values.Remove(query);
					}
				} finally {
                    var handler = this.SearchEnded;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
				}
			}));
		}
        
        /// <summary>
        /// A result containing either character is taken to still hold markup and is discarded.
        /// </summary>
        static readonly char[] HtmlChars = new char[] { '<', '>' };
        static readonly char[] Numbers = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
        /// <summary>
        /// Drops an uncertainty after a number, so "9.81 ± 0.02 m" becomes "9.81 m".
        /// </summary>
        Regex precision = new Regex(@"(\d)\s+±\s+[0-9.]+\s+");
        /// <summary>
        /// Joins adjacent unit words with '*', so "kg m" becomes "kg*m" and "m^2 s" becomes
        /// "m^2*s".
        /// </summary>
        Regex fixUnits = new Regex(@"([a-zA-Z]+(\^\d+)?)\s+([a-zA-Z])");
        /// <summary>
        /// Rewrites negative exponents as division: "m s^-1" becomes "m/s", and negExp turns "m
        /// s^-2" into "m/s^2".
        /// </summary>
        Regex negOne = new Regex(@"\s*(\w+)\^\-1");
        Regex negExp = new Regex(@"\s*(\w+)\^\-(\d+)");
        /// <summary>
        /// Turns space-separated digit groups into commas, so "1 234 567" becomes "1,234,567".
        /// </summary>
        Regex normGrouping = new Regex(@"\s(\d\d\d)");
        Regex fraction = new Regex(@"(\d+)<sup>(\d+)</sup>&#8260;<sub>(\d+)</sub>");
        
        /// <summary>
        /// Tries each extractor in turn and keeps the first non-null result. ParseVkBk is tried
        /// last, after any result still holding markup has been thrown away. If nothing is found,
        /// the result is a line starting with '#'. Otherwise unit and currency names are shortened,
        /// a parenthetical tail is dropped, and " #googled" is appended.
        /// </summary>
        string ParseValue (string source)
        {
            string v = ParseMathValue(source);
            if (v == null)
                v = ParseVkAns(source);
            if (v == null)
                v = ParseDataTts(source);
            if (v == null)
                v = ParseDataValue(source);
            if (v == null)
                v = ParseKpdAns(source);
            if (v == null)
                v = ParseKrableSpan(source);
            if (v == null)
                v = ParseAnswerValue(source);
            if (v == null)
                v = ParseUnitsValue(source);
            if (v == null)
                v = ParseCalcValue(source);
            if (v == null)
                v = ParseStatsValue(source);
            // ParseVkBk runs after this check, so its result is never filtered for markup.
            if (v != null && v.IndexOfAny(HtmlChars) >= 0)
                v = null;
            if (v == null)
                v = ParseVkBk(source);
            if (v == null)
                v = "# Google doesn't know";
            else {
                // The order of these replacements matters. "milliseconds" must come before
                // "seconds", which must come before "second"; otherwise "milliseconds" would end
                // up as "millis". In the same way, "U.S. Dollars" precedes "U.S. Dollar" so that
                // no stray "s" is left behind.
                v = v.Replace ("kilometers", "km")
                    .Replace ("kilograms", "kg")
                    .Replace ("coulombs", "C")
                    .Replace ("'", " ft")
                    .Replace ("miles", "mi")
                    .Replace ("feet", "ft")
                    .Replace ("inches", "in")
                    .Replace ("meters", "m")
                    .Replace ("milliseconds", "ms")
                    .Replace ("seconds", "s")
                    .Replace ("second", "s")
                    .Replace (" million", "e6")
                    .Replace (" billion", "e9")
                    .Replace (" trillion", "e12")
                    .Replace (" Trillion", "e12")
                    .Replace ("degrees Fahrenheit", "°F")
                    .Replace ("degrees Celsius", "°C")
                    .Replace ("British Pound Sterling", "£")
                    .Replace ("Chinese Yuan", "¥")
                    .Replace ("Euro", "€")
                    .Replace ("Indian Rupee", "₹")
                    .Replace ("Japanese Yen", "¥")
                    .Replace ("U.S. Dollars", "US Dollar")
                    .Replace ("U.S. Dollar", "US Dollar")
                    .Replace ("U.S. dollar", "US Dollar")
                    .Replace ("U.S. dollars", "US Dollar")
                    .Replace ("US$", "US Dollar")
                    .Replace ("US Dollars", "US Dollar")
                    .Replace ("USD", "US Dollar")
                    .Replace ("US fluid ounces", "oz")
                    .Replace ("\u200E", " ")
                    .Trim ();

                // Cuts everything from the first '(' onward, so "3.1 km (approx)" becomes "3.1
                // km".
                var p = v.IndexOf ('(');
                if (p >= 0) {
                    v = v.Substring (0, p).Trim ();
                }

                // 9 and 15 are the lengths of "US Dollar" and "Canadian Dollar". For example,
                // "12.50 US Dollar" becomes "$12.50". A string that does not start with a digit
                // keeps its words.
                if (v.EndsWith("US Dollar") && char.IsDigit(v[0])) {
                    v = "$" + v.Substring (0, v.Length - 9).TrimEnd();
                } else if (v.EndsWith("Canadian Dollar") && char.IsDigit(v[0])) {
                    v = "$" + v.Substring (0, v.Length - 15).TrimEnd();
                }

                v = precision.Replace (v, "$1 ");
                v = fixUnits.Replace (v, "$1*$3");
                // Applies to the whole string, for example turning "1.2E6" into "1.2e6".
                v = v.Replace ('E', 'e');
                v += " #googled";
            }
            return v;
        }

        /// <summary>
        /// Wraps the fragment in a root element, so that several siblings or bare text parse as one
        /// XML document. It turns &lt;sup&gt; into '^', so "m&lt;sup&gt;2&lt;/sup&gt;" reads "m^2".
        /// Only text nodes are kept. Any parse error stops reading and returns the text gathered so
        /// far.
        /// </summary>
        static string StripHtml(string html)
        {
            var text = new StringBuilder ();
            var richHtml = "<html>" + html + "</html>";
            richHtml = richHtml.Replace ("<sup>", "^");
            richHtml = richHtml.Replace ("</sup>", "");
            try {
                var r = new XmlTextReader (new StringReader (richHtml));
                while (r.Read ()) {
                    if (r.NodeType == XmlNodeType.Text) {
                        text.Append (r.Value);
                    }
                }
            } catch (Exception) {
            }
            return text.ToString ();
        }

        string ParseVkBk (string source)
        {
			// The content runs from the first '>' after the marker to the first "</span>" after
			// it, so a nested span ends the content early.
			var i = source.IndexOf ("<span class=\"vk_bk");
			if (i >= 0) {
				var start = source.IndexOf (">", i);
				var end = source.IndexOf ("</span>", i);
				if (start >= 0 && end >= 0 && start < end) {
					return StripHtml (source.Substring (start+1, end-start-1).Trim()).Trim();
				}
			}
			return null;
        }

        string ParseVkAns (string source)
        {
            // The same rule applies as in ParseVkBk, but the content ends at the first "</div>"
            // after the marker.
            var i = source.IndexOf ("<div class=\"vk_ans");
            if (i >= 0) {
                var start = source.IndexOf (">", i);
                var end = source.IndexOf ("</div>", i);
                if (start >= 0 && end >= 0 && start < end) {
                    return StripHtml (source.Substring (start+1, end-start-1).Trim()).Trim();
                }
            }
            return null;
        }
        
        string ParseDataTts (string source)
        {
            var i = source.IndexOf ("data-tts-text=\"");
            if (i >= 0) {
                // 15 is the length of the marker text, and the value runs to the next double
                // quote.
                var start = i + 15;
                var end = source.IndexOf ("\"", start);
                if (start >= 0 && end >= 0 && start < end) {
                    return StripHtml (source.Substring (start, end - start).Trim()).Trim();
                }
            }
            return null;
        }
        
        string ParseDataValue (string source)
        {
            var i = source.IndexOf ("data-value=\"");
            if (i >= 0) {
                // 12 is the length of the marker text, and the value runs to the next double
                // quote.
                var start = i + 12;
                var end = source.IndexOf ("\"", start);
                if (start >= 0 && end >= 0 && start < end) {
                    return StripHtml (source.Substring (start, end - start).Trim()).Trim();
                }
            }
            return null;
        }
        
        string ParseKrableSpan (string source)
        {
            var i = source.IndexOf ("span class=\"krable");
            if (i >= 0) {
                // Takes the content of the first div after the marker, up to the next "</div".
                var di = source.IndexOf ("<div", i);
                if (di < 0)
                    return null;
                var start = source.IndexOf (">", di);
                var end = source.IndexOf ("</div", start);
                if (start >= 0 && end >= 0 && start < end) {
                    return StripHtml (source.Substring (start+1, end-start-1).Trim()).Trim();
                }
            }
            return null;
        }
        
        string ParseKpdAns (string source)
        {
            var i = source.IndexOf ("<div class=\"kpd-ans");
            if (i >= 0) {
                var start = source.IndexOf (">", i);
                var end = source.IndexOf ("</div>", i);
                if (start >= 0 && end >= 0 && start < end) {
                    return StripHtml (source.Substring (start+1, end-start-1).Trim()).Trim();
                }
            }
            return null;
        }
        
        string ParseAnswerValue (string source)
        {
            var i = source.IndexOf ("answer_predicate");
            if (i >= 0) {
                var start = source.IndexOf (">", i);
                var end = source.IndexOf ("</div>", i);
                if (start >= 0 && end >= 0 && start < end) {
                    // The content is returned without StripHtml, so any markup left in it is
                    // rejected later by the HtmlChars check in ParseValue.
                    return source.Substring (start+1, end-start-1).Trim();
                }
            }
            return null;
        }

        string ParseCalcValue (string source)
        {
            var i = source.IndexOf ("id=\"cwos\"");
            if (i >= 0) {
                var start = source.IndexOf (">", i);
                var end = source.IndexOf ("</span>", i);
                if (start >= 0 && end >= 0 && start < end) {
                    // Returned raw as well; ParseValue's HtmlChars check rejects it if it still
                    // holds tags.
                    return source.Substring (start+1, end-start-1).Trim();
                }
            }
            return null;
        }

        string ParseStatsValue (string source)
        {
            var i = source.IndexOf ("class=st");
            if (i >= 0) {
                // Starts at the first digit after the marker, which skips any leading words, and
                // ends at the next closing tag.
                var start = source.IndexOfAny (Numbers, i);
                if (start >= 0) {
                    var end = source.IndexOf ("</", start);
                    if (end >= 0) {
                        var s = StripHtml (source.Substring (start, end-start).Trim()).Trim();
                        if (s.Length <= 0)
                            return null;
                        return s;
                    }
                }
            }
            return null;
        }

        string ParseUnitsValue (string source)
        {
            var i = source.IndexOf ("rhs_div");
            if (i >= 0) {
                var j = source.IndexOf ("value=\"", i);
                if (j >= 0) {
                    var k = source.IndexOf ("\"", j + 7);
                    if (k >= 0) {
                        // 7 is the length of the marker text value=".
                        return source.Substring (j + 7, k - j - 7).Trim();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts the heading's class attribute with or without quotes. Only the text after the
        /// first '=' inside the heading is kept, so "2 + 2 = &lt;b&gt;4&lt;/b&gt;" yields "4". If
        /// the heading has no '=', the result is null.
        /// </summary>
        string ParseMathValue (string source)
        {
            var i = source.IndexOf ("<h2 class=\"r\"");
            if (i < 0)
                i = source.IndexOf ("<h2 class=r");
            if (i >= 0) {
                var start = source.IndexOf (">", i);
                var end = source.IndexOf ("</h2>", i);
                if (start >= 0 && end >= 0 && start < end) {
                    var eq = source.IndexOf ("=", start);
                    if (eq >= 0 && eq < end) {

                        var s = source.Substring (eq+1, end-eq-1).Trim();

                        // This has to run before the <sup> tags are replaced, or the fraction
                        // pattern could no longer match. For example,
                        // "1<sup>1</sup>&#8260;<sub>2</sub>" becomes "1 + 1/2".
                        s = fraction.Replace (s, "$1 + $2/$3");

                        // Once sup is turned into '^', "6.02 &#215; 10<sup>23</sup>" reads "6.02
                        // &#215; 10^23" and then becomes "6.02e23".
                        s = s.Replace ("<b>", "")
                            .Replace ("</b>", "")
                            .Replace ("</sup>", "")
                            .Replace ("<sup>", "^")
                            .Replace (" &#215; 10^", "e")
                            ;
                            
                        s = normGrouping.Replace (s, ",$1");
                        s = negOne.Replace (s, "/$1");
                        s = negExp.Replace (s, "/$1^$2");
                        s = s.Trim ();
                        return s;
                    }
                }
            }
            return null;
        }

    }
}
