/*
 * Loads the shipped units file into MathText's static unit index before each evaluation, then
 * checks unit conversions and that every bundled help document evaluates. Evaluate also resets the
 * currency state, so each call starts from the shipped definitions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Calca.Tests
{
	// The units index and the unit cache are static: these tests must not run beside others that touch them.
	[CollectionDefinition ("Shipped data files", DisableParallelization = true)]
	public class DataFilesCollection
	{
	}

	[Collection ("Shipped data files")]
	public class DataFilesTests
	{
		static string ResourcePath (string name)
		{
			// Files are looked up in a Resources folder beside the test assembly.
			return Path.Combine (AppContext.BaseDirectory, "Resources", name);
		}

		static string Evaluate (string text)
		{
			using (var reader = new StreamReader (ResourcePath ("units.txt"))) {
				// Each call reads units.txt again and replaces the static index.
				MathText.UnitIndex = MathText.ReadDefinitions (reader);
			}
			UnitEnvironment.InvalidateCurrency ();
			var math = new MathText ();
			math.SetText (text);
			math.ForceEval ();
			return math.TextData;
		}

		[Fact]
		public void ShippedUnitsConvert ()
		{
			var text = Evaluate ("10 km in m =>\n3 ft in cm =>\n2 hr in mins =>\n");

			Assert.Equal ("10 km in m => 10,000 m\n3 ft in cm => 91.44 cm\n2 hr in mins => 120 mins\n", text);
		}

		[Theory]
		[InlineData ("Calca Introduction.txt")]
		[InlineData ("Calca Examples.txt")]
		[InlineData ("Calca Reference.txt")]
		[InlineData ("Calca Plots.txt")]
		public void ShippedHelpDocumentEvaluatesWithoutErrors (string name)
		{
			// Drop the shipped answers, so that a calculation that no longer evaluates shows as an empty answer.
			var lines = File.ReadAllText (ResourcePath (name)).Split ('\n');
			// A line with a backtick is kept whole; on other lines everything from the first "=>"
			// to the end is cut to a bare "=>", so "2 + 2 => 4" becomes "2 + 2 =>".
			var text = Evaluate (string.Join ("\n", lines.Select (line => line.Contains ("`") ? line : Regex.Replace (line, "=>.*", "=>"))));

			var calculations = text.Split ('\n').Where (line => line.Contains ("=>") && !line.Contains ("`")).ToList ();
			Assert.NotEmpty (calculations);
			Assert.All (calculations, line => {
				var answer = line.Substring (line.LastIndexOf ("=>") + 2).Trim ();
				// An answer that is empty or starts with '#' fails the test, and the message names
				// the document and line.
				Assert.False (answer.Length == 0 || answer.StartsWith ("#"), name + ": " + line);
			});
		}
	}
}
