/*
 * Acts as the Cocoa application delegate that starts the app, manages a global quick-entry hot key
 * and opens prepared text as new untitled documents. DidFinishLaunching creates Settings.Shared
 * over the standard user defaults, counts the run, updates currency data, loads the stored hot
 * key, installs the Carbon press handler and then registers the key. A hot key press is sent to
 * the main thread, where a short timer shows the quick entry window. Menu actions read bundled
 * text files or build currency text, and all of them go through OpenUntitledWithText. Changing the
 * enabled flag or the key always unregisters the old key first and registers again afterwards.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using Praeclarum.Graphics;
using Praeclarum.UI;
using CoreGraphics;
using Praeclarum;
using System.Timers;
using MonoDevelop.MacInterop;

namespace Calca.Mac
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Assigned in DidFinishLaunching and null before then.
		/// </summary>
		public static AppDelegate Shared;

		/// <summary>
		/// Default Cmd+Shift+C, replaced at launch when a stored code parses.
		/// </summary>
		HotKeyCode quickEntryKey = new HotKeyCode {
			Key = VirtualKeycode.C,
			Modifiers = HotKeyModifiers.cmdKey | HotKeyModifiers.shiftKey,
		};
		/// <summary>
		/// Keeps the delegate handed to native code referenced by this instance, so the garbage
		/// collector cannot reclaim it while Carbon may still call it.
		/// </summary>
		EventDelegate hotKeyPressedDel;
		/// <summary>
		/// Zero means no key is registered; UninstallHotKey checks this and InstallHotKey leaves it
		/// zero when quick entry is disabled.
		/// </summary>
		IntPtr quickEntryRegisteredHotKey = IntPtr.Zero;
		const int kCGUtilityWindowLevel = 19;
		/// <summary>
		/// Event kind paired with the keyboard event class when the press handler is installed.
		/// </summary>
		const uint kEventHotKeyPressed = 5;

		[Outlet]
		NSWindow preferencesWindow { get; set; }

		[Outlet]
		QuickEntryWindow quickEntry { get; set; }

		/// <summary>
		/// Each outlet is null-checked and then cleared, so a second call does nothing.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (preferencesWindow != null) {
				preferencesWindow.Dispose ();
				preferencesWindow = null;
			}
			if (quickEntry != null) {
				quickEntry.Dispose ();
				quickEntry = null;
			}
		}

		/// <summary>
		/// Text form is the key and modifiers as two unsigned decimals separated by a space, and
		/// ToString and Parse round-trip it. For example, Key 8 with Modifiers 256 gives "8 256".
		/// </summary>
		public class HotKeyCode
		{
			public VirtualKeycode Key;
			public HotKeyModifiers Modifiers;

			/// <summary>
			/// Repeated spaces are dropped, and parts after the second are ignored. A null string,
			/// fewer than two parts or non-numeric parts throw, and DidFinishLaunching catches
			/// that.
			/// </summary>
			public static HotKeyCode Parse (string s)
			{
				var parts = s.Split (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				return new HotKeyCode {
					Key = (VirtualKeycode)uint.Parse (parts[0]),
					Modifiers = (HotKeyModifiers)uint.Parse (parts[1]),
				};
			}

			public override string ToString ()
			{
				return string.Format ("{0} {1}", (uint)Key, (uint)Modifiers);
			}
		}

		/// <summary>
		/// Settings.Shared must exist before anything below reads it. RunCount goes up before the
		/// FirstRun check, so the first launch moves it from 0 to 1 and opens the introduction.
		/// </summary>
		public override void DidFinishLaunching (NSNotification notification)
		{
			Shared = this;

			Settings.Shared = new Settings (NSUserDefaults.StandardUserDefaults);
			Settings.Shared.RunCount++;

			CurrencyData.Update (Settings.Shared);

			// Any parse failure, including no stored value, keeps the current key.
			try {
				quickEntryKey = HotKeyCode.Parse (Settings.Shared.QuickEntryHotKeyCode);
			} catch (Exception) {
			}

			InstallHotKeyPressHandler ();
			InstallHotKey ();

			if (Settings.Shared.FirstRun) {
				OpenIntroduction (this);
			}
		}

		public bool OpeningBlank { get; private set; }

		/// <summary>
		/// When the quick entry window is visible, the new document is seeded with its text. If
		/// that throws, it falls back to an empty document.
		/// </summary>
		[Export ("newDocument:")]
		public void NewDocument (NSObject sender)
		{
			try {
				var dc = NSDocumentController.SharedDocumentController;
				if (quickEntry.IsVisible) {
					try {
						NSApplication.SharedApplication.ActivateIgnoringOtherApps (true);
						OpenUntitledWithText (quickEntry.InputText);
						return;
					} catch (Exception ex) {
						Console.WriteLine (ex);
						dc.NewDocument (sender);
					}
				} else {
					dc.NewDocument (sender);
				}
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		/// <summary>
		/// Every time the menu opens, another item is appended holding an MView, and id keeps the
		/// titles distinct ("more1", "more2", …). Items pile up across openings.
		/// </summary>
		class StatusMenuDelegate : NSMenuDelegate
		{
			int id = 1;

			public override void MenuWillHighlightItem (NSMenu menu, NSMenuItem item)
			{
			}
			public override void MenuWillOpen (NSMenu menu)
			{
				try {
					Update (menu);
				} catch (Exception ex) {
					Console.WriteLine (ex);
				}
			}

			void Update (NSMenu menu)
			{
				var mitem = new NSMenuItem ("more" + (id++).ToString ());
				var mview = new MView (new CGRect (0, 0, 320, 40));
				mview.TextColor = NSColor.Red;
				mview.Value = "More stuff!";
				mview.SelectAll (this);
				mitem.View = mview;

				menu.AddItem (mitem);
			}

		}
		/// <summary>
		/// Takes first responder as soon as it is placed in a window.
		/// </summary>
		class MView : NSTextView
		{
			public MView (CGRect frame) : base (frame)
			{

			}
			public override void ViewDidMoveToWindow ()
			{
				base.ViewDidMoveToWindow ();

				try {
					if (Window != null) {
						Window.MakeFirstResponder (this);
					}
				} catch (Exception ex) {
					Console.WriteLine (ex);
				}
			}
		}

		/// <summary>
		/// The setter unregisters the current key, stores the flag and registers again.
		/// InstallHotKey reads this flag, so disabling leaves nothing registered.
		/// </summary>
		public bool QuickEntryEnabled {
			get { return !Settings.Shared.QuickEntryHotKeyDisabled; }
			set {
				UninstallHotKey ();
				Settings.Shared.QuickEntryHotKeyDisabled = !value;
				InstallHotKey ();
			}
		}

		/// <summary>
		/// The new key is saved in its ToString form, so the next launch's Parse restores it.
		/// </summary>
		public HotKeyCode QuickEntryKey {
			get { return quickEntryKey; }
			set {
				UninstallHotKey ();
				quickEntryKey = value;
				Settings.Shared.QuickEntryHotKeyCode = quickEntryKey.ToString ();
				InstallHotKey ();
			}
		}

		/// <summary>
		/// Installed once at launch. Every hot key press for the application reaches HotKeyPressed.
		/// </summary>
		void InstallHotKeyPressHandler()
		{
			hotKeyPressedDel = HotKeyPressed;
			var callResult = MonoDevelop.MacInterop.Carbon.InstallApplicationEventHandler(
				hotKeyPressedDel,
				new MonoDevelop.MacInterop.CarbonEventTypeSpec (
					MonoDevelop.MacInterop.CarbonEventClass.Keyboard, 
					kEventHotKeyPressed));
			Console.WriteLine("Application HotKeyPressed EventHandler = {0}", callResult);
		}

		/// <summary>
		/// Resetting the handle to zero makes repeated calls harmless.
		/// </summary>
		void UninstallHotKey()
		{
			if (quickEntryRegisteredHotKey == IntPtr.Zero) return;

			MonoDevelop.MacInterop.Carbon.UnregisterEventHotKey(quickEntryRegisteredHotKey);
			Console.WriteLine("Unregistered EventHotKey = {0}", quickEntryRegisteredHotKey);
			quickEntryRegisteredHotKey = IntPtr.Zero;
		}

		/// <summary>
		/// Registers against the application event target with a fixed signature and id, and keeps
		/// the returned handle so UninstallHotKey can release it.
		/// </summary>
		void InstallHotKey ()
		{
			if (!QuickEntryEnabled)
				return;
			Console.WriteLine("Quick Entry Key = {0}", quickEntryKey);
			var registeredHotKeyID = new EventHotKeyID {
				signature = new OSType ("CALC"),
				id = 669,
			};
			quickEntryRegisteredHotKey = MonoDevelop.MacInterop.Carbon.RegisterEventHotKey(
				quickEntryKey.Key,
				quickEntryKey.Modifiers,
				registeredHotKeyID,
				MonoDevelop.MacInterop.Carbon.GetApplicationEventTarget()
			);
			Console.WriteLine("Registered EventHotKey = {0}", quickEntryRegisteredHotKey);
		}

		/// <summary>
		/// Runs from Carbon event dispatch. The UI work goes to the main thread and then to a
		/// one-shot timer of about 0.0333 s, and the event is reported as Handled.
		/// </summary>
		CarbonEventHandlerStatus HotKeyPressed(IntPtr callRef, IntPtr eventRef, IntPtr userData)
		{
			BeginInvokeOnMainThread (() => {
				NSTimer.CreateScheduledTimer (0.0333, (timer) => {
					try {
						ShowQuickEntry (this);
					} catch (Exception ex) {
						Console.WriteLine ("Failed to HandleHotKeyPressed: " + ex);
					}
				});
			});
			return CarbonEventHandlerStatus.Handled;
		}

		/// <summary>
		/// Each step has its own guard. A failure to center the window or set its level stops
		/// before the window is shown.
		/// </summary>
		[Export ("showQuickEntry:")]
		void ShowQuickEntry (NSObject sender)
		{
			try {
				quickEntry.Center ();
			} catch (Exception ex) {
				Console.WriteLine ("Failed to ShowQuickEntry Center " + ex);
				return;
			}
			try {
				quickEntry.Level = (NSWindowLevel)kCGUtilityWindowLevel;
			} catch (Exception ex) {
				Console.WriteLine ("Failed to ShowQuickEntry Level " + ex);
				return;
			}
			try {
				quickEntry.MakeKeyAndOrderFront (this);
			} catch (Exception ex) {
				Console.WriteLine ("Failed to ShowQuickEntry MakeKey " + ex);
			}
		}

		/// <summary>
		/// The statusMenu field keeps the menu referenced, and its delegate appends items each time
		/// it opens.
		/// </summary>
		void CreateStatusItem ()
		{
			statusMenu = new NSMenu ();
			statusMenu.AddItem (new NSMenuItem ("Hello"));
			statusMenu.Delegate = new StatusMenuDelegate ();
			var statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem (NSStatusItemLength.Variable);
			statusItem.Title = "Calca";
			statusItem.HighlightMode = true;
			statusItem.Menu = statusMenu;
		}

		NSMenu statusMenu;

		/// <summary>
		/// Like the handlers below, it opens a bundled text file as an untitled document and logs
		/// any error.
		/// </summary>
		[Export ("openIntroduction:")]
		public void OpenIntroduction (NSObject sender)
		{
			try {
				OpenBundleDoc ("Calca Introduction.txt");
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("openPlots:")]
		public void OpenPlots (NSObject sender)
		{
			try {
				OpenBundleDoc ("Calca Plots.txt");
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("openExamples:")]
		public void OpenExamples (NSObject sender)
		{
			try {
				OpenBundleDoc ("Calca Examples.txt");
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("openReference:")]
		public void OpenReference (NSObject sender)
		{
			try {
				OpenBundleDoc ("Calca Reference.txt");
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("openUnits:")]
		public void OpenUnits (NSObject sender)
		{
			try {
				OpenBundleDoc ("units.txt");
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		/// <summary>
		/// Builds a document from the current currency definitions under an explanatory header,
		/// formatted with the current culture, and opens it untitled.
		/// </summary>
		[Export ("openCurrencies:")]
		public void OpenCurrencies (NSObject sender)
		{
			try {
				var p = MathBlockEx.GetCode (CurrencyData.Shared.Definitions, "Currencies",
					"This file represents everything Calca knows about currencies. " +
					"It is automatically updated from Yahoo when Calca starts. (Thanks Yahoo!)\n\n" +
					"You can convert between currencies by typing:\n\n" +
					"    $10 in € =>\n\n" +
					"Try it with all the other currencies listed below.", System.Globalization.CultureInfo.CurrentCulture);
				OpenUntitledWithText (p);
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		/// <summary>
		/// Looks the resource up in the main bundle with an empty extension, so name must already
		/// include it. A missing file throws, and the error is logged.
		/// </summary>
		void OpenBundleDoc (string name)
		{
			try {
				var s = System.IO.File.ReadAllText (NSBundle.MainBundle.PathForResource (name, ""));
				OpenUntitledWithText (s);
			} catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		/// <summary>
		/// Quietly does nothing unless the controller yields a MyDocument whose editor is an
		/// Editor. It then inserts the text, gives it to the model, evaluates, puts the caret at
		/// the start and clears undo, so the seeded text cannot be undone.
		/// </summary>
		void OpenUntitledWithText (string t)
		{
			var dc = NSDocumentController.SharedDocumentController;
			if (dc == null)
				return;
			NSError error;
			var d = dc.OpenUntitledDocument (true, out error) as MyDocument;
			if (d == null)
				return;
			var e = d.Math.Editor as Editor;
			if (e == null)
				return;
			e.Replace (new NSRange (0, 0), t);
			d.Math.SetText (t);
			d.Math.EvalIfNeeded ();
			e.SelectedRange = new NSRange (0, 0);
			d.UndoManager.RemoveAllActions ();
		}

		/// <summary>
		/// First tries the full locale id with '_' turned into '-' ("en_US" → "en-US"), then the
		/// part before the first '_' ("en"). An id without '_' makes Substring throw, which ends in
		/// the invariant culture.
		/// </summary>
		public static System.Globalization.CultureInfo CurrentCulture {
			get {
				var ci = default (System.Globalization.CultureInfo);

				//
				// Get the full local id
				//
				var localeId = NSLocale.CurrentLocale.LocaleIdentifier;

				try {
					ci = System.Globalization.CultureInfo.GetCultureInfo (localeId.Replace ('_', '-'));
				}
				catch (Exception) {
					ci = null;
				}

				//
				// Get the short language form
				//
				if (ci == null) {
					try {
						ci = System.Globalization.CultureInfo.GetCultureInfo (localeId.Substring (0, localeId.IndexOf ('_')));
					}
					catch (Exception) {
						ci = null;
					}
				}
				if (ci == null) {
					ci = System.Globalization.CultureInfo.InvariantCulture;
				}
				return ci;
			}
		}
	}
}
