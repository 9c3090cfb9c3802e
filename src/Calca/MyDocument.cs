/*
 * Backs one Calca document window. It holds a MathText model of the text, wires that model to the
 * nib's editor, plots pane and web preview, and reads and writes the text as UTF-8. The
 * constructor builds the model before the nib loads. WindowControllerDidLoadNib then configures
 * the window, layout and editor and subscribes to model events, so each later text change
 * refreshes the plot views and reloads the HTML preview. Font scale and number precision persist
 * in user defaults, and font changes restyle every open MyDocument because the text style is
 * shared.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Foundation;
using AppKit;
using CoreGraphics;
using WebKit;
using Praeclarum;
using Praeclarum.UI;
using Praeclarum.AppKit;
using ObjCRuntime;

namespace Calca.Mac
{
	[Register ("MyDocument")]
	public class MyDocument : NSDocument
	{
		/// <summary>
		/// The editor is asked whether it responds to this selector, so the completion setter is
		/// only called where the running AppKit provides it.
		/// </summary>
		static readonly Selector setAutomaticTextCompletionEnabledSel = new Selector ("setAutomaticTextCompletionEnabled:");

		/// <summary>
		/// Created once the nib loads; precision and font actions ask it to redraw the text.
		/// </summary>
		TextEditorDelegate editorDelegate;
		/// <summary>
		/// Null until the user toggles the plots pane, then records whether they left it hidden,
		/// which UpdatePlots respects.
		/// </summary>
		bool? preferPlotsHidden;
		const bool plotsEnabled = true;
		
		public MathText Math { get; private set; }
		
		/// <summary>
		/// Used when AppKit instantiates the registered class from a native handle.
		/// </summary>
		public MyDocument (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		void Initialize ()
		{
			try {
				// The unit index is static, so units.txt is read from the bundle resources once
				// and shared by all documents; a missing or unreadable file is swallowed and the
				// document still opens.
				if (MathText.UnitIndex == null) {
					using (var r = new StreamReader (Path.Combine (NSBundle.MainBundle.ResourcePath, "units.txt")))
						MathText.UnitIndex = MathText.ReadDefinitions (r);
				}
			}
			catch (Exception) {
			}
			Math = new MathText ();
			try {
				var nf = NSUserDefaults.StandardUserDefaults.IntForKey ("NumberPrecision");
				// IntForKey yields 0 for an unset key, so any stored precision below 2 falls back
				// to 4.
				if (nf < 2) nf = 4;
				Math.NumberPrecision = (int)nf;
			}
			catch (Exception) {
			}
			// New documents start with a culture-specific header; ReadFromData replaces it when a
			// file is opened.
			Math.SetText (MathText.NewDocHeader (AppDelegate.CurrentCulture));
		}

		NSAttributedString FormatText ()
		{
			// Wraps the raw text so the model can apply its styling, then hands back the styled
			// string for the text storage.
			var t = new Praeclarum.NSMutableAttributedStringWrapper (Math.TextData);
			Math.Format (t);
			return t.AttributedText;
		}

		public override void WindowControllerDidLoadNib (NSWindowController windowController)
		{
			base.WindowControllerDidLoadNib (windowController);
			// Only printed, so a setup failure does not stop the window from loading.
			try {
				InitializeWindowController (windowController);
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}
		/// <summary>
		/// Each section has its own catch, so one failing section leaves later ones running. Text
		/// setup creates editorDelegate before the parsing section, which needs it in UpdatePlots.
		/// </summary>
		void InitializeWindowController (NSWindowController windowController)
		{
			#region Window
			
			try {
				// Without cascading, the restored frame is not offset from its saved position.
				windowController.ShouldCascadeWindows = false;
				var w = windowController.Window;
				// The autosave name is the file path, so each saved file reopens with its own
				// frame, while all untitled documents share "Untitled".
				var wn = FileUrl != null ? FileUrl.Path : "Untitled";
				w.SetFrameUsingName (wn);
				w.FrameAutosaveName = wn;
			}
			catch (Exception ex) {
				Log.Error (ex);
			}
			
			#endregion

			#region Layout
			
			try {
				split.Delegate = new SplitDel ();
				// Plots start hidden, which records the divider position; UpdatePlots shows them
				// again once the document has plots.
				HidePlots ();
				InitWebPreview ();
			}
			catch (Exception ex) {
				Log.Error (ex);
			}
			
			#endregion

			#region Text
			
			try {
				var nf = NSUserDefaults.StandardUserDefaults.FloatForKey ("FontScale");
				// FloatForKey yields 0 when unset, so any stored scale under 0.001 becomes 1.
				if (nf < 0.001) nf = 1;
				TextStyle.Current = new MacTextStyle (nf);
				
			}
			catch (Exception ex) {
				Log.Error (ex);
			}
			
			try {
				// Ligatures and automatic substitutions are turned off so the text the model
				// parses is the text as typed.
				textEditor.TurnOffLigatures (this);
				textEditor.AutomaticDashSubstitutionEnabled = false;
				textEditor.AutomaticDataDetectionEnabled = false;
				textEditor.AutomaticLinkDetectionEnabled = false;
				textEditor.AutomaticQuoteSubstitutionEnabled = false;
				textEditor.AutomaticSpellingCorrectionEnabled = false;
				if (textEditor.RespondsToSelector (setAutomaticTextCompletionEnabledSel)) {
					textEditor.AutomaticTextCompletionEnabled = true;
				}
				textEditor.AutomaticTextReplacementEnabled = false;
				textEditor.ContinuousSpellCheckingEnabled = true;
				textEditor.Font = NSFont.FromFontName (TextStyle.FontName, TextStyle.FontSize);
				// 22 points of horizontal and 11 of vertical padding around the text.
				textEditor.TextContainerInset = new CGSize (22, 11);
				textEditor.TextStorage.SetString (FormatText ());
				Math.Editor = textEditor;
				
				editorDelegate = new TextEditorDelegate (Math);
				textEditor.Delegate = editorDelegate;

				textEditor.PlotSelected     += HandlePlotSelected;
			}
			catch (Exception ex) {
				Log.Error (ex);
			}

			#endregion

			#region Expression Parsing
			
			try {
				// Shows results for the loaded text before any edit happens.
				UpdatePlots ();
				UpdateWebPreview ();
			}
			catch (Exception ex) {
				Log.Error (ex);
			}

			#endregion

			#region Text Change
			
			try {
				// Subscribed after the first refresh, so later model text changes keep plots and
				// preview current.
				Math.TextChanged += HandleTextChanged;
				Math.Searcher.SearchBegan += HandleSearchBegan;
				Math.Searcher.SearchEnded += HandleSearchEnded;
			}
			catch (Exception ex) {
				Log.Error (ex);
			}

			#endregion
		}

		/// <summary>
		/// Exported on the class, so every document of this type autosaves in place.
		/// </summary>
		[Export("autosavesInPlace")]
		public static bool GetAutosavesInPlace ()
		{
			return true;
		}

		void HandleTextChanged (object sender, TextChangedEventArgs e)
		{
			try {
				UpdatePlots ();
				UpdateWebPreview ();
			}
			catch (Exception ex) {
				Log.Error (ex);
			}
		}

		#region Actions
		
		[Export ("validateMenuItem:")]
		bool ValidateMenuItem (NSMenuItem item)
		{
			try {
				// Renames the plots item to match the pane's visibility; every item stays enabled
				// because the method returns true.
				if (item.Action.Name == "togglePlots:") {
					if (actionViewContainer.Hidden) {
						item.Title = "Show Plots";
					} else {
						item.Title = "Hide Plots";
					}
				}
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
			return true;
		}
		
		[Export ("togglePlots:")]
		void TogglePlots (NSObject sender)
		{
			try {
				if (actionViewContainer.Hidden) {
					ShowPlots ();
				} else {
					HidePlots ();
				}
				// Stored after the toggle, so a choice to hide survives later edits that add
				// plots.
				preferPlotsHidden = actionViewContainer.Hidden;
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}
		
		void HidePlots ()
		{
			if (actionViewContainer.Hidden) return;
			// The first subview's width is the divider position ShowPlots restores.
			previousDividerPosition = split.Subviews[0].Frame.Width;
			actionViewContainer.Hidden = true;
			split.AdjustSubviews ();
		}
		
		void ShowPlots ()
		{
			if (!actionViewContainer.Hidden) return;
			actionViewContainer.Hidden = false;
			// With no recorded position the divider goes at two thirds: a 900-point split gives
			// 600. It is then capped at 32 points from the right, so a stored 880 becomes 868.
			if (previousDividerPosition <= 0) {
				previousDividerPosition = split.Frame.Width * 0.666f;
			}
			if (previousDividerPosition > split.Frame.Width - 32) {
				previousDividerPosition = split.Frame.Width - 32;
			}
			// Divider 0 sits between the editor and the plots pane.
			split.SetPositionOfDivider (previousDividerPosition, 0);
			split.AdjustSubviews ();
		}

		[Export ("normalizeFontSize:")]
		public void NormalizeFontSize (Foundation.NSObject sender)
		{
			try {
				TextStyle.Current = new MacTextStyle (1.0f);
				SaveFontSize ();
				UpdateTextStyle ();
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("increaseFontSize:")]
		public void IncreaseFontSize (Foundation.NSObject sender)
		{
			try {
				// Each step multiplies the scale by 1.1546, so 1.0 becomes 1.1546 and then about
				// 1.333; decreasing divides by the same factor.
				TextStyle.Current = new MacTextStyle (TextStyle.Current.FontScale * 1.1546f);
				SaveFontSize ();
				UpdateTextStyle ();
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("decreaseFontSize:")]
		public void DecreaseFontSize (Foundation.NSObject sender)
		{
			try {
				TextStyle.Current = new MacTextStyle (TextStyle.Current.FontScale / 1.1546f);
				SaveFontSize ();
				UpdateTextStyle ();
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("increaseNumberPrecision:")]
		public void IncreaseNumberPrecision (Foundation.NSObject sender)
		{
			try {
				// Forcing evaluation and redrawing all text makes existing results show the new
				// number of digits.
				Math.NumberPrecision++;
				SaveNumberPrecision ();
				Math.ForceEval ();
				editorDelegate.UpdateAllText ();
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("decreaseNumberPrecision:")]
		public void DecreaseNumberPrecision (Foundation.NSObject sender)
		{
			try {
				Math.NumberPrecision--;
				SaveNumberPrecision ();
				Math.ForceEval ();
				editorDelegate.UpdateAllText ();
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("selectExpression:")]
		public void SelectExpression (Foundation.NSObject sender)
		{
			try {
				Math.SelectExpression (textEditor);
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("indent:")]
		public void Indent (Foundation.NSObject sender)
		{
			try {
				Math.Indent (textEditor, textEditor.SelectedRange.ToStringRange ());
				Math.EvalIfNeeded();
			} 
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("unindent:")]
		public void Unindent (Foundation.NSObject sender)
		{
			try {
				Math.Unindent (textEditor, textEditor.SelectedRange.ToStringRange ());
				Math.EvalIfNeeded();
			} 
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		[Export ("toggleComment:")]
		public void ToggleComment (Foundation.NSObject sender)
		{
			try {
				Math.ToggleComment (textEditor, textEditor.SelectedRange.ToStringRange ());
				Math.EvalIfNeeded();
			} 
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}
		
		[Export ("insertTherefore:")]
		void InsertTherefore (NSObject sender)
		{
			try {
				// Goes through the ITextEditor view of the editor to get the selected range in the
				// form GetBlocksInRange takes.
				var selBlocks = Math.GetBlocksInRange (((ITextEditor)textEditor).SelectedRange).ToList ();
				// When the selection lies in a single block that already has calculations, nothing
				// is inserted.
				if (selBlocks.Count == 1 && selBlocks[0].NumCalculations > 0) {
					return;
				}
				textEditor.InsertText (new NSString (" => "));
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}

		void SaveFontSize ()
		{
			var ud = NSUserDefaults.StandardUserDefaults;
			ud.SetFloat (TextStyle.Current.FontScale, "FontScale");
			// Writes the defaults at once instead of waiting for a later save.
			ud.Synchronize ();
		}

		void SaveNumberPrecision ()
		{
			var ud = NSUserDefaults.StandardUserDefaults;
			ud.SetInt (Math.NumberPrecision, "NumberPrecision");
			ud.Synchronize ();
		}

		/// <summary>
		/// Returns when there is no document controller; otherwise each open MyDocument invalidates
		/// formatting, restyles its text and redraws every plot view.
		/// </summary>
		void UpdateTextStyle ()
		{
			var dctrl = NSDocumentController.SharedDocumentController;
			if (dctrl == null) return;
			var docs = dctrl.Documents.OfType<MyDocument>();
			foreach (var doc in docs) {
				doc.Math.InvalidateFormatting ();
				doc.editorDelegate.UpdateFormatting ();
				foreach (var plot in doc.plotViews) {
					plot.SetNeedsDisplayInRect (plot.Bounds);
				}
			}
		}

		public bool PreventSelectionChanges { get; private set; }

		void HandlePlotSelected (PlotExpression plot)
		{
			// Selects only the view whose Plot equals the given plot, deselects the rest, and
			// scrolls the selected one into view.
			foreach (var p in plotViews) {
				p.IsSelected = (p.Plot == plot);
				if (p.IsSelected) {
					CGRect r = p.Frame;
					actionView.ScrollRectToVisible (r);
				}
			}
		}

		#endregion

		#region Plots

		/// <summary>
		/// Holds the plot views shown in the actions view, kept in step with Math.Plots by
		/// UpdatePlots.
		/// </summary>
		readonly List<PlotView> plotViews = new List<PlotView>();

		void UpdatePlots ()
		{
			var plots = Math.Plots.ToList ();
			// With no plots, every view is removed and the list cleared; the pane itself is not
			// hidden here.
			if (plots.Count <= 0) {
				foreach (var p in plotViews) {
					p.RemoveFromSuperview ();
				}
				plotViews.Clear ();
				return;
			}

			var plotWidth = actionView.Bounds.Width;
			// MergeInto gets a match test based on SameAs and callbacks that create a view for a
			// new plot, update a matched view and remove a leftover one.
			plotViews.MergeInto (plots,
			                     (pv, p) => p.SameAs (pv.Plot),
			                     p => {
				// The height follows the golden ratio: a 400-point width gives about 247.2.
				var frame = new CGRect (0, 0, plotWidth, plotWidth / 1.618034f);
				var pv = new PlotView (p, 1000, frame);
				pv.Menu = plotMenu;
				actionView.AddSubview (pv);
				return pv;
			},
			(pv, p) => {
				pv.UpdatePlot (p);
			},
			(pv) => {
				pv.RemoveFromSuperview ();
			});

			// The pane is shown unless the user last toggled it hidden.
			if (!preferPlotsHidden.HasValue || !preferPlotsHidden.Value) {
				ShowPlots ();
			}
			actionView.LayoutPlots (plotViews);
			editorDelegate.SelectPlot (true);
		}

		#endregion

		#region Web Preview

		string GetHtml ()
		{
			var actions = Math.UIActions;
			var name = FileUrl != null ? Path.GetFileNameWithoutExtension (FileUrl.Path) : "Untitled";
			// The checkbox picks interactive or static export; the title is the file name without
			// extension, or "Untitled".
			if (interactiveCheck.State == NSCellStateValue.On) {
				return Math.ExportInteractiveHtml (name);
			}
			else {
				return Math.ExportHtml (name, true);
			}
		}

		void InitWebPreview ()
		{
			interactiveCheck.Activated += (sender, e) => {
				try {
					UpdateWebPreview ();
				}
				catch (Exception ex) {
					Log.Error (ex);
				}
			};
			// JavaScript alerts from the preview appear as a sheet on its window with one OK
			// button.
			webPreview.UIRunJavaScriptAlertPanelMessage += (sender, e) => {
				try {
					var a = new NSAlert ();
					a.AddButton ("OK");
					a.MessageText = e.WithMessage;
					a.RunSheetModal (webPreview.Window);
				}
				catch (Exception ex) {
					Log.Error (ex);
				}
			};
		}
		
		void UpdateWebPreview ()
		{
			// Reloads the whole preview from a fresh HTML string with no base URL.
			webPreview.MainFrame.LoadHtmlString (GetHtml (), null);
		}

		[Action ("ExportWebPreview:")]
		void ExportWebPreview (NSObject sender)
		{
			try {
				var html = GetHtml ();
				// Writes the HTML to the console only; nothing is saved.
				Console.WriteLine (html);
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
			}
		}
		
		[Export ("exportHTML:")]
		void ExportHtml (NSObject sender)
		{
			var html = "";
			// HTML is built before the panel opens; on failure the exception text, prefixed
			// "Error: ", becomes the content.
			try {
				html = GetHtml ();
			}
			catch (Exception ex) {
				html = "Error: " + ex;
			}
			var save = new NSSavePanel ();
			save.Title = "Export HTML";
			save.ExtensionHidden = false;
			save.AllowedFileTypes = new string[] {"html"};
			save.AllowsOtherFileTypes = false;
			save.NameFieldStringValue = FileUrl != null ? Path.GetFileName (FileUrl.Path) : "Untitled";
			save.BeginSheet (WindowForSheet, (r)  => { 
				// A result of 1 is the panel's OK response; cancelling writes nothing.
				if (r == 1) {
					try {
						File.WriteAllText (save.Url.Path, html, Encoding.UTF8);
					}
					catch (Exception ex) {
						Console.WriteLine (ex);
					}
				}
			});
		}

		#endregion

		#region File Read/Write

		/// <summary>
		/// The document's bytes are its text as UTF-8. On failure it returns null and reports an
		/// NSError with domain "Calca", code 1.
		/// </summary>
		public override NSData GetAsData (string typeName, out NSError outError)
		{
			try {
				outError = null;
				return NSData.FromString (Math.TextData, NSStringEncoding.UTF8);
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
				outError = new NSError (new NSString ("Calca"), 1);
				return null;
			}
		}

		/// <summary>
		/// Replaces the text, picks Markdown formatting only for the Markdown type identifier and
		/// plain text otherwise, then evaluates. Any failure returns false with the same "Calca"
		/// error.
		/// </summary>
		public override bool ReadFromData (NSData data, string typeName, out NSError outError)
		{
			outError = null;
			try {
				var s = NSString.FromData (data, NSStringEncoding.UTF8);
				try {
					Math.SetText (s);
					Math.FormattingMode = typeName == "net.daringfireball.markdown" ? FormattingMode.Markdown : FormattingMode.PlainText;
					Math.EvalIfNeeded ();
				}
				catch (Exception) {
					throw;
				}
			}
			catch (Exception ex) {
				Console.WriteLine (ex);
				outError = new NSError (new NSString ("Calca"), 1);
				return false;
			}
			return true;
		}

		public override string WindowNibName {
			get {
				return "MyDocument";
			}
		}

		#endregion

		/// <summary>
		/// Hides the split view's divider whenever its second subview, the plots pane, is hidden.
		/// </summary>
		class SplitDel : NSSplitViewDelegate {

			public override bool ShouldHideDivider (NSSplitView splitView, nint dividerIndex)
			{
				try {
					return splitView.Subviews[1].Hidden;
				}
				catch (Exception ex) {
					Console.WriteLine (ex);
					return false;
				}
			}
		}

		/// <summary>
		/// -1 marks that no divider position is recorded yet, which makes ShowPlots fall back to
		/// two thirds of the width.
		/// </summary>
		nfloat previousDividerPosition = -1;

		[Outlet]
		ActionsView actionView { get; set; }

		[Outlet]
		NSScrollView actionViewContainer { get; set; }

		[Outlet]
		NSButton interactiveCheck { get; set; }

		[Outlet]
		NSMenu plotMenu { get; set; }

		[Outlet]
		NSProgressIndicator progress { get; set; }

		[Outlet]
		NSSplitView split { get; set; }

		[Outlet]
		Editor textEditor { get; set; }

		[Outlet]
		WebView webPreview { get; set; }

		[Outlet]
		NSPopUpButton webStyle { get; set; }

		/// <summary>
		/// Disposes each outlet that is set and nulls it, so the released object is no longer
		/// referenced.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (actionView != null) {
				actionView.Dispose ();
				actionView = null;
			}
			if (actionViewContainer != null) {
				actionViewContainer.Dispose ();
				actionViewContainer = null;
			}
			if (plotMenu != null) {
				plotMenu.Dispose ();
				plotMenu = null;
			}
			if (progress != null) {
				progress.Dispose ();
				progress = null;
			}
			if (split != null) {
				split.Dispose ();
				split = null;
			}
			if (textEditor != null) {
				textEditor.Dispose ();
				textEditor = null;
			}
			if (webPreview != null) {
				webPreview.Dispose ();
				webPreview = null;
			}
			if (webStyle != null) {
				webStyle.Dispose ();
				webStyle = null;
			}
			if (interactiveCheck != null) {
				interactiveCheck.Dispose ();
				interactiveCheck = null;
			}
		}

		void HandleSearchBegan (object sender, EventArgs e)
		{
			// Marshalled so the progress indicator, an AppKit view, is only touched on the main
			// thread, whichever thread raises the search events.
			BeginInvokeOnMainThread (() => {
				progress.StartAnimation(this);
			});
		}

		void HandleSearchEnded (object sender, EventArgs e)
		{
			BeginInvokeOnMainThread (() => {
				progress.StopAnimation(this);
			});
		}
	}
}
