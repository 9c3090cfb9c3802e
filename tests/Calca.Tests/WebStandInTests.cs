using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Praeclarum;
using Praeclarum.UI;
using Xunit;

namespace Calca.Tests
{
	// The URL variables, the currency data and the unit cache are process-wide: these tests must not run beside others.
	[CollectionDefinition ("Web stand-ins", DisableParallelization = true)]
	public class WebStandInCollection
	{
	}

	[Collection ("Web stand-ins")]
	public class WebStandInTests
	{
		// Starts stubs/Servers/name on a free loopback port; url is the address it prints once it listens.
		static Process StartStandIn (string name, out string url)
		{
			var dir = AppContext.BaseDirectory;
			// Walks up from the output folder until it finds stubs/Servers.
			while (!File.Exists (Path.Combine (dir, "stubs", "Servers", name)))
				dir = Path.GetDirectoryName (dir);
			var info = new ProcessStartInfo ("python3") { RedirectStandardOutput = true };
			info.ArgumentList.Add (Path.Combine (dir, "stubs", "Servers", name));
			// Port 0 lets the system pick a free port.
			info.ArgumentList.Add ("0");
			var process = Process.Start (info);
			// ReadLine blocks until the server prints its address, so it is listening once this
			// returns.
			url = process.StandardOutput.ReadLine ();
			return process;
		}

		// Plays the front-end's editor: a replacement becomes the document's new text, evaluated again.
		class Editor : ITextEditor
		{
			public MathText Math;
			public readonly ManualResetEventSlim Replaced = new ManualResetEventSlim ();
			public StringRange SelectedRange { get; set; }

			public void Modify (Action action)
			{
				// There is no UI thread here, so the change runs at once on the caller's thread.
				action ();
			}

			public void ReplaceText (StringRange range, string text)
			{
				// The replacement is applied to the text, then the whole text is evaluated again
				// so the answers below see it.
				Math.SetText (Math.TextData.Remove (range.Location, range.Length).Insert (range.Location, text));
				Math.ForceEval ();
				Replaced.Set ();
			}
		}

		class Settings : ISettings
		{
			public readonly ManualResetEventSlim Saved = new ManualResetEventSlim ();
			string currencyData;

			public string CurrencyData {
				get { return currencyData; }
				set {
					currencyData = value;
					// Lets the test wait until the refresh has stored its data.
					Saved.Set ();
				}
			}

			public DateTime CurrencyUpdateTime { get; set; }
		}

		static string Answer (string text)
		{
			var math = new MathText ();
			math.SetText (text);
			math.ForceEval ();
			// The answer is what follows the original text. For "$10 in eur =>" that is "8€".
			return math.TextData.Substring (text.Length).Trim ();
		}

		// The text once the search's answer has replaced its '?'
		static string Searched (string text)
		{
			var math = new MathText ();
			var editor = new Editor { Math = math };
			math.Editor = editor;
			math.SetText (text);
			math.ForceEval ();
			// The search answers on another thread; the test waits up to 10 seconds for the
			// replacement.
			Assert.True (editor.Replaced.Wait (TimeSpan.FromSeconds (10)));
			return math.TextData;
		}

		[Fact]
		public void QuestionMarkGetsTheSearchAnswer ()
		{
			string url;
			using (var server = StartStandIn ("search_server.py", out url)) {
				try {
					Environment.SetEnvironmentVariable ("CALCA_SEARCH_URL", url);
					// The answer above grows its block: the '?' is found at its offset after that
					Assert.Equal ("x = 1 => 1\ngravity on mars = 3.721 m/s^2 #googled\ngravity on mars * 2 => 7.442 m/s^2",
						Searched ("x = 1 =>\ngravity on mars = ?\ngravity on mars * 2 =>"));
					// A document with decimal commas gets the answer in its own number format
					Assert.Equal ("@de-DE\n\nlight time to the moon = 1.281,7 ms #googled", Searched ("@de-DE\n\nlight time to the moon = ?"));
				}
				finally {
					Environment.SetEnvironmentVariable ("CALCA_SEARCH_URL", null);
					server.Kill ();
				}
			}
		}

		[Fact]
		public void CurrencyRefreshUsesTheServedRates ()
		{
			// Kept so the shipped rates can be put back after the test.
			var builtIn = CurrencyData.SavedData;
			string url;
			using (var server = StartStandIn ("rates_server.py", out url)) {
				try {
					Environment.SetEnvironmentVariable ("CALCA_CURRENCY_URL", url);
					var settings = new Settings ();
					CurrencyData.Update (settings);

					Assert.True (settings.Saved.Wait (TimeSpan.FromSeconds (10)));
					// A rate of 0.8 makes $10 come to 8€.
					Assert.Contains ("\"EUR\": 0.8", settings.CurrencyData);
					Assert.True (settings.CurrencyUpdateTime > DateTime.UtcNow.AddMinutes (-1));
					// The refresh clears the unit cache just after it saves the data.
					var deadline = DateTime.UtcNow.AddSeconds (10);
					string answer;
					// Polls every 50 ms, for up to 10 seconds, until the cleared cache yields the
					// served rate.
					while ((answer = Answer ("$10 in eur =>")) != "8€" && DateTime.UtcNow < deadline)
						Thread.Sleep (50);
					Assert.Equal ("8€", answer);
				}
				finally {
					Environment.SetEnvironmentVariable ("CALCA_CURRENCY_URL", null);
					server.Kill ();
					// Puts the shipped rates back and clears the unit cache, so later tests
					// convert with them.
					CurrencyData.SavedData = builtIn;
					new CurrencyData ();
					UnitEnvironment.InvalidateCurrency ();
				}
			}
		}
	}
}
