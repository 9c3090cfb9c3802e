using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppKit;
using Calca.Mac;
using Foundation;
using ObjCRuntime;
using Xunit;

// The Mac front-end keeps its state in statics (the application, the defaults, the text style): one test at a time
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Calca.Mac.Tests
{
	// Runs the Mac front-end as its start command does, in a folder of its own (its defaults and the files it saves)
	public class App : IDisposable
	{
		/// <summary>
		/// Each test gets a new App, and with it a folder of its own, so no test sees another's
		/// defaults or saved files.
		/// </summary>
		public readonly string Folder = Path.Combine (Path.GetTempPath (), "calca-mac-" + Guid.NewGuid ().ToString ("N"));
		readonly string oldDirectory = Environment.CurrentDirectory;

		public App ()
		{
			Directory.CreateDirectory (Folder);
			// RunAgain writes the defaults under this config folder, so a new App starts with no
			// defaults at all.
			Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", Path.Combine (Folder, "config"));
			// Relative paths in the tests, such as notes.md and Untitled.html, resolve inside the
			// test folder.
			Environment.CurrentDirectory = Folder;
		}

		public void Dispose ()
		{
			// The working directory is put back before the folder is deleted, so later code does
			// not run in a folder that no longer exists.
			Environment.CurrentDirectory = oldDirectory;
			Directory.Delete (Folder, true);
		}

		// Starts the program with the files and the user's actions (one a line); returns what it wrote
		public string Run (string[] files, params string[] actions)
		{
			var oldIn = Console.In;
			var oldOut = Console.Out;
			var output = new StringWriter ();
			// Every action ends with a newline, the last one included. With no actions, the
			// program reads one empty line.
			Console.SetIn (new StringReader (string.Join ("\n", actions) + "\n"));
			Console.SetOut (output);
			try {
				// The entry point gets the files as its argument array. The console streams are
				// put back even when the program throws.
				typeof (MyDocument).Assembly.EntryPoint.Invoke (null, new object[] { files });
			} finally {
				Console.SetIn (oldIn);
				Console.SetOut (oldOut);
			}
			return output.ToString ();
		}

		// A run past the first, so that the Introduction does not open
		public string RunAgain (string[] files, params string[] actions)
		{
			var defaults = Path.Combine (Folder, "config", "Calca.Mac");
			Directory.CreateDirectory (defaults);
			// A RunCount of 1 marks this run as past the first. The defaults file is rewritten
			// whole, so any other saved setting is dropped.
			File.WriteAllText (Path.Combine (defaults, "NSUserDefaults.json"), "{\"RunCount\":\"1\"}");
			return Run (files, actions);
		}

		public static NSTextView Text {
			// The cast throws when the focus is not on a text view.
			get { return (NSTextView)NSApplication.SharedApplication.KeyWindow.FirstResponder; }
		}

		public static MyDocument Document {
			get { return (MyDocument)NSApplication.SharedApplication.KeyWindow.WindowController.Document; }
		}

		public static MyDocument[] Documents {
			get { return NSDocumentController.SharedDocumentController.Documents.Cast<MyDocument> ().ToArray (); }
		}

		public static void Menu (string action)
		{
			NSApplication.SharedApplication.SendAction (new Selector (action), null, null);
			// Runs the main loop for a second so the action's effects have happened before the
			// test looks.
			NSRunLoop.Main.RunUntil (NSDate.FromTimeIntervalSinceNow (1));
		}

		public static void Type (string text)
		{
			// Inserts one character at a time, as typing would.
			foreach (var c in text)
				Text.InsertText (new NSString (c.ToString ()));
		}

		// The views of a type in the front window
		public static List<T> Views<T> () where T : NSView
		{
			var found = new List<T> ();
			var todo = new Stack<NSView> ();
			// Walks depth first with a stack, so the views come back in no particular order.
			todo.Push (NSApplication.SharedApplication.KeyWindow.ContentView);
			while (todo.Count > 0) {
				var v = todo.Pop ();
				if (v is T)
					found.Add ((T)v);
				foreach (var s in v.Subviews)
					todo.Push (s);
			}
			return found;
		}

		public static NSObject Attribute (NSAttributedString text, int index, NSString key)
		{
			NSRange r;
			return text.GetAttributes (index, out r)[key];
		}

		public static NSObject TemporaryAttribute (int index, NSString key)
		{
			NSRange r;
			return Text.LayoutManager.GetTemporaryAttributes ((nuint)index, out r)[key];
		}

		public static string Resource (string name)
		{
			return File.ReadAllText (Path.Combine (AppContext.BaseDirectory, "Resources", name));
		}
	}
}
