// Replaces part of Xamarin.Mac's AppKit (stand-in of the Apple APIs): the application, its windows and documents.
// NSApplication.Main does the host's part: it creates the class registered as "AppDelegate" (with the outlets its
// MainMenu nib would make), calls DidFinishLaunching, opens the files named on the command line, and then takes
// the user's actions from standard input, one a line:
//   open FILE          open a document             save [FILE]     save the document (markdown if FILE ends in .md)
//   type TEXT          type at the cursor (\n for Return, \t for Tab, \\ for \), through insertText:replacementRange:
//   select START LENGTH   select characters        menu ACTION     choose the menu item of ACTION, e.g. menu indent:
//   print              write the text of the front window
// NSDocumentController creates the class registered as "MyDocument" and loads its window as the nib would: it
// creates each [Outlet] and then calls WindowControllerDidLoadNib. No drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching (NSNotification notification)
		{
		}
	}

	public class NSApplication : NSResponder
	{
		static Thread mainThread;

		public static NSApplication SharedApplication { get; private set; }

		public NSApplicationDelegate Delegate { get; set; }
		public NSWindow KeyWindow { get; internal set; }

		// A new application: no windows, no documents, nothing to run, the user's defaults read again
		public static void Init ()
		{
			mainThread = Thread.CurrentThread;
			NSRunLoop.Main = new NSRunLoop ();
			SharedApplication = new NSApplication ();
			NSDocumentController.SharedDocumentController = new NSDocumentController ();
			NSUserDefaults.ResetStandardUserDefaults ();
			MonoDevelop.MacInterop.Carbon.Reset ();
			Runtime.Start ();
		}

		public static void EnsureUIThread ()
		{
			if (Thread.CurrentThread != mainThread)
				throw new InvalidOperationException ("AppKit is called from a thread other than the main thread");
		}

		public static void Main (string[] args)
		{
			var app = SharedApplication;
			app.Delegate = (NSApplicationDelegate)Activator.CreateInstance (Runtime.GetRegisteredType ("AppDelegate"), true);
			Nib.LoadOutlets (app.Delegate);
			app.Delegate.DidFinishLaunching (NSNotification.FromName ("NSApplicationDidFinishLaunchingNotification", app));
			var dc = NSDocumentController.SharedDocumentController;
			NSError error;
			foreach (var file in args) {
				if (dc.OpenDocument (NSUrl.FromFilename (file), true, out error) == null)
					Console.Error.WriteLine ("Could not open " + file + ": " + error);
			}
			if (dc.Documents.Length == 0)
				dc.OpenUntitledDocument (true, out error);
			RunLoop ();
			app.Run (Console.In);
			NSUserDefaults.ResetStandardUserDefaults ();
		}

		static void RunLoop ()
		{
			NSRunLoop.Main.RunUntil (NSDate.FromTimeIntervalSinceNow (1));
		}

		/// <summary>
		/// Does nothing in this stub, unlike AppKit, which makes the application active and brings
		/// it to the front.
		/// </summary>
		public void ActivateIgnoringOtherApps (bool flag)
		{
		}

		// The first object of the responder chain that has the action: the key window's first responder, the
		// window, its document, the application's delegate, the document controller
		public NSObject TargetForAction (Selector theAction)
		{
			// Only these objects are asked here. AppKit also asks the first responder's
			// superviews, the window's delegate and controller, and the application itself.
			var chain = new List<NSObject> ();
			if (KeyWindow != null) {
				chain.Add (KeyWindow.FirstResponder);
				chain.Add (KeyWindow);
				if (KeyWindow.WindowController != null)
					chain.Add (KeyWindow.WindowController.Document);
			}
			chain.Add (Delegate);
			chain.Add (NSDocumentController.SharedDocumentController);
			return chain.FirstOrDefault (o => o != null && o.RespondsToSelector (theAction));
		}

		public bool SendAction (Selector theAction, NSObject theTarget, NSObject sender)
		{
			var target = theTarget ?? TargetForAction (theAction);
			if (target == null)
				return false;
			var m = Runtime.FindMethod (target.GetType (), theAction.Name);
			m.Invoke (m.IsStatic ? null : target, m.GetParameters ().Length == 0 ? null : new object[] { sender });
			return true;
		}

		// The user's actions, one a line, until the input ends
		void Run (TextReader input)
		{
			string line;
			while ((line = input.ReadLine ()) != null) {
				var space = line.IndexOf (' ');
				var command = space < 0 ? line.Trim () : line.Substring (0, space);
				var argument = space < 0 ? "" : line.Substring (space + 1);
				try {
					Perform (command, argument);
				} catch (Exception ex) {
					Console.Error.WriteLine (command + ": " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
				}
				RunLoop ();
			}
		}

		void Perform (string command, string argument)
		{
			var dc = NSDocumentController.SharedDocumentController;
			var textView = KeyWindow != null ? KeyWindow.FirstResponder as NSTextView : null;
			NSError error;
			switch (command) {
			case "":
				break;
			case "open":
				if (dc.OpenDocument (NSUrl.FromFilename (argument), true, out error) == null)
					throw new IOException ("could not open " + argument + ": " + error);
				break;
			case "save":
				var doc = KeyWindow != null && KeyWindow.WindowController != null ? KeyWindow.WindowController.Document : null;
				if (doc == null)
					throw new InvalidOperationException ("no document is in front");
				var url = argument.Length > 0 ? NSUrl.FromFilename (argument) : doc.FileUrl;
				if (url == null)
					throw new InvalidOperationException ("the document has no file yet: save FILE");
				if (!doc.WriteToUrl (url, dc.TypeForUrl (url, out error), out error))
					throw new IOException ("could not save " + url.Path + ": " + error);
				doc.FileUrl = url;
				break;
			case "type":
				if (textView == null)
					throw new InvalidOperationException ("no text is in front");
				var text = argument.Replace ("\\\\", "\0").Replace ("\\n", "\n").Replace ("\\t", "\t").Replace ("\0", "\\");
				// each piece goes to the method that the text view exports for the selector, as AppKit sends it
				var insertText = Runtime.FindMethod (textView.GetType (), "insertText:replacementRange:");
				var chars = StringInfo.GetTextElementEnumerator (text);
				while (chars.MoveNext ())
					insertText.Invoke (textView, new object[] { new NSString ((string)chars.Current), new NSRange (NSRange.NotFound, 0) });
				break;
			case "select":
				if (textView == null)
					throw new InvalidOperationException ("no text is in front");
				var n = argument.Split (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select (int.Parse).ToArray ();
				textView.SetSelectedRange (new NSRange (n[0], n.Length > 1 ? n[1] : 0));
				break;
			case "menu":
				var action = new Selector (argument.Trim ());
				var target = TargetForAction (action);
				if (target == null)
					throw new InvalidOperationException ("no one does " + action.Name);
				var item = new NSMenuItem (action.Name) { Action = action };
				var validate = new Selector ("validateMenuItem:");
				if (target.RespondsToSelector (validate)) {
					var m = Runtime.FindMethod (target.GetType (), validate.Name);
					if (!(bool)m.Invoke (target, new object[] { item }))
						throw new InvalidOperationException (action.Name + " is disabled");
				}
				SendAction (action, target, item);
				break;
			case "print":
				if (textView == null)
					throw new InvalidOperationException ("no text is in front");
				Console.WriteLine (textView.Value);
				break;
			default:
				throw new InvalidOperationException ("unknown action (open, save, type, select, menu, print)");
			}
		}
	}

	public enum NSWindowLevel : long
	{
		Normal = 0,
		Floating = 3,
	}

	public class NSWindow : NSResponder
	{
		public NSWindow ()
		{
			Initialize ();
		}

		public NSWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		public NSWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
			Frame = new CGRect (0, 0, 900, 600);
			ContentView = new NSView (new CGRect (0, 0, 900, 600)) { window = this };
		}

		public CGRect Frame { get; set; }
		public NSView ContentView { get; private set; }
		public string Title { get; set; }
		public bool IsVisible { get; private set; }
		public NSWindowLevel Level { get; set; }
		public NSResponder FirstResponder { get; private set; }
		public NSWindowController WindowController { get; internal set; }

		// The frame is kept in the user's defaults under its autosave name
		string frameAutosaveName;
		public string FrameAutosaveName {
			get { return frameAutosaveName; }
			set {
				frameAutosaveName = value;
				NSUserDefaults.StandardUserDefaults.SetString (string.Format (CultureInfo.InvariantCulture, "{0} {1} {2} {3}",
					Frame.X, Frame.Y, Frame.Width, Frame.Height), "NSWindow Frame " + value);
			}
		}

		public bool SetFrameUsingName (string name)
		{
			var s = NSUserDefaults.StandardUserDefaults.StringForKey ("NSWindow Frame " + name);
			if (s == null)
				return false;
			var f = s.Split (' ').Select (x => double.Parse (x, CultureInfo.InvariantCulture)).ToArray ();
			Frame = new CGRect ((nfloat)f[0], (nfloat)f[1], (nfloat)f[2], (nfloat)f[3]);
			return true;
		}

		// Centred on a 1440 by 900 screen
		public void Center ()
		{
			// AppKit centres on the window's own screen, a little above the middle. This stub uses
			// a fixed screen size and the exact middle.
			Frame = new CGRect ((1440 - Frame.Width) / 2, (900 - Frame.Height) / 2, Frame.Width, Frame.Height);
		}

		public void MakeKeyAndOrderFront (NSObject sender)
		{
			IsVisible = true;
			NSApplication.SharedApplication.KeyWindow = this;
		}

		public bool MakeFirstResponder (NSResponder aResponder)
		{
			// Always accepts and returns true in this stub. AppKit first asks the current first
			// responder to resign and the new one to accept, and returns false if either refuses.
			FirstResponder = aResponder;
			return true;
		}
	}

	public class NSWindowController : NSResponder
	{
		public NSWindowController (NSWindow window)
		{
			Window = window;
			window.WindowController = this;
		}

		public NSWindow Window { get; private set; }
		public NSDocument Document { get; internal set; }
		public bool ShouldCascadeWindows { get; set; }
	}

	public class NSDocument : NSObject
	{
		readonly List<NSWindowController> windowControllers = new List<NSWindowController> ();

		public NSDocument ()
		{
		}

		public NSDocument (IntPtr handle) : base (handle)
		{
		}

		public NSUrl FileUrl { get; set; }
		public string FileType { get; set; }
		public NSUndoManager UndoManager { get; } = new NSUndoManager ();

		public NSWindow WindowForSheet {
			get { return windowControllers.Count > 0 ? windowControllers[0].Window : null; }
		}

		public virtual string WindowNibName { get { return null; } }

		public virtual void WindowControllerDidLoadNib (NSWindowController windowController)
		{
		}

		public virtual NSData GetAsData (string typeName, out NSError outError)
		{
			outError = new NSError (new NSString ("NSCocoaErrorDomain"), 0);
			return null;
		}

		public virtual bool ReadFromData (NSData data, string typeName, out NSError outError)
		{
			outError = new NSError (new NSString ("NSCocoaErrorDomain"), 0);
			return false;
		}

		public bool ReadFromUrl (NSUrl url, string typeName, out NSError outError)
		{
			byte[] bytes;
			try {
				bytes = File.ReadAllBytes (url.Path);
			} catch (Exception) {
				outError = new NSError (new NSString ("NSCocoaErrorDomain"), 260);
				return false;
			}
			return ReadFromData (NSData.FromArray (bytes), typeName, out outError);
		}

		public bool WriteToUrl (NSUrl url, string typeName, out NSError outError)
		{
			var data = GetAsData (typeName, out outError);
			if (data == null)
				return false;
			File.WriteAllBytes (url.Path, data.ToArray ());
			return true;
		}

		// Loads the window of WindowNibName: the nib's objects are this document's outlets
		public void MakeWindowControllers ()
		{
			var window = new NSWindow ();
			var controller = new NSWindowController (window) { Document = this };
			windowControllers.Add (controller);
			Nib.LoadOutlets (this);
			Nib.Arrange (this, window);
			WindowControllerDidLoadNib (controller);
		}

		public void ShowWindows ()
		{
			foreach (var c in windowControllers)
				c.Window.MakeKeyAndOrderFront (this);
		}
	}

	public class NSDocumentController : NSObject
	{
		const string PlainTextType = "public.plain-text";
		const string MarkdownType = "net.daringfireball.markdown";
		// The document class of Info.plist
		const string DocumentClassName = "MyDocument";

		readonly List<NSDocument> documents = new List<NSDocument> ();

		public static NSDocumentController SharedDocumentController { get; internal set; }

		public NSDocument[] Documents { get { return documents.ToArray (); } }

		[Export ("newDocument:")]
		public void NewDocument (NSObject sender)
		{
			NSError error;
			if (OpenUntitledDocument (true, out error) == null)
				Console.Error.WriteLine ("Could not make a document: " + error);
		}

		public NSObject OpenUntitledDocument (bool displayDocument, out NSError outError)
		{
			outError = null;
			var doc = MakeDocument ();
			doc.FileType = PlainTextType;
			AddDocument (doc, displayDocument);
			return doc;
		}

		public NSDocument OpenDocument (NSUrl url, bool displayDocument, out NSError outError)
		{
			var open = documents.FirstOrDefault (d => d.FileUrl != null && d.FileUrl.Path == url.Path);
			if (open != null) {
				outError = null;
				if (displayDocument)
					open.ShowWindows ();
				return open;
			}
			var doc = MakeDocument ();
			var type = TypeForUrl (url, out outError);
			if (!doc.ReadFromUrl (url, type, out outError))
				return null;
			doc.FileUrl = url;
			doc.FileType = type;
			AddDocument (doc, displayDocument);
			return doc;
		}

		// The document type of a file, by its extension
		public string TypeForUrl (NSUrl url, out NSError outError)
		{
			outError = null;
			var ext = Path.GetExtension (url.Path).ToLowerInvariant ();
			return ext == ".md" || ext == ".markdown" || ext == ".mdown" ? MarkdownType : PlainTextType;
		}

		NSDocument MakeDocument ()
		{
			var type = Runtime.GetRegisteredType (DocumentClassName);
			return (NSDocument)Activator.CreateInstance (type, NSObject.AllocHandle ());
		}

		void AddDocument (NSDocument doc, bool display)
		{
			documents.Add (doc);
			if (display) {
				doc.MakeWindowControllers ();
				doc.ShowWindows ();
			}
		}
	}

	// What loading a nib does: the objects it holds are made (as unarchived, with initWithCoder:) and connected to
	// the owner's [Outlet]s; the views go into the window: a text view in a scroll view, the custom views into the
	// scroll views that hold nothing yet, the scroll views into the split view, the rest into the content view.
	static class Nib
	{
		public static void LoadOutlets (NSObject owner)
		{
			foreach (var p in Runtime.GetOutlets (owner.GetType ())) {
				if (p.GetValue (owner) != null)
					continue;
				var o = Create (p.PropertyType);
				p.SetValue (owner, o);
				LoadOutlets (o);
				var w = o as NSWindow;
				if (w != null)
					Arrange (o, w);
			}
		}

		static NSObject Create (Type type)
		{
			var withCoder = type.GetConstructor (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof (NSCoder) }, null);
			if (withCoder != null)
				return (NSObject)withCoder.Invoke (new object[] { new NSCoder () });
			return (NSObject)Activator.CreateInstance (type, true);
		}

		public static void Arrange (NSObject owner, NSWindow window)
		{
			var views = Runtime.GetOutlets (owner.GetType ()).Select (p => p.GetValue (owner)).OfType<NSView> ().ToList ();
			var textViews = views.OfType<NSTextView> ().ToList ();
			var scrollViews = views.OfType<NSScrollView> ().ToList ();
			var customViews = views.Where (v => v.GetType ().Assembly != typeof (NSView).Assembly && !(v is NSTextView)).ToList ();
			var split = views.OfType<NSSplitView> ().FirstOrDefault ();
			var top = new List<NSView> ();

			foreach (var tv in textViews) {
				var sv = new NSScrollView ();
				sv.DocumentView = tv;
				top.Add (sv);
			}
			foreach (var sv in scrollViews) {
				if (sv.DocumentView == null && customViews.Count > 0) {
					sv.DocumentView = customViews[0];
					customViews.RemoveAt (0);
				}
				top.Add (sv);
			}
			var content = window.ContentView;
			if (split != null) {
				foreach (var v in top)
					split.AddSubview (v);
				top.Clear ();
				top.Add (split);
			}
			top.AddRange (views.Where (v => v.Superview == null && !top.Contains (v) && v != split));
			foreach (var v in top) {
				v.Frame = content.Bounds;
				content.AddSubview (v);
			}
			if (split != null) {
				foreach (var v in split.Subviews)
					v.Frame = new CGRect (0, 0, split.Frame.Width / split.Subviews.Length, split.Frame.Height);
				split.AdjustSubviews ();
			}
			foreach (var sv in split != null ? split.Subviews.OfType<NSScrollView> () : scrollViews) {
				if (sv.DocumentView != null)
					sv.DocumentView.Frame = new CGRect (0, 0, sv.ContentSize.Width, sv.DocumentView is NSTextView ? sv.ContentSize.Height : 0);
			}
			if (textViews.Count > 0)
				window.MakeFirstResponder (textViews[0]);
		}
	}
}
