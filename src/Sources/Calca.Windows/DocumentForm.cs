/*
 * Hosts one math document in a rich-text canvas and routes the menu, toolbar, drag-and-drop and
 * print commands to it. An edit flows one way: canvas_TextChanged pushes the canvas text into
 * doc.Math, commits an undo step and evaluates. When the math text changes, Math_TextChanged
 * formats it, converts it to RTF, writes it back into the canvas and rebuilds the plot controls in
 * the side panel. Setup and Destroy attach and detach the document's handlers whenever the
 * document is swapped, and AskToSave runs before any in-window replace or close. Window size, font
 * scale and precision persist in application settings, and one Stopwatch is shared across both
 * text-change handlers to time a full edit cycle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Praeclarum;

namespace Calca.Windows
{
  public partial class DocumentForm : Form
  {
    /// <summary>
    /// Used as the form's initial caption and as the message-box title; UpdateChrome later replaces
    /// the caption with the document name plus a fixed suffix.
    /// </summary>
    const string AppTitle = "Calca";
    const string TrialPasteMessage = "This is a trial version of Calca that cannot paste. Please go to http://www.notebook-calc.example and buy the full version to enable pasting.";

    /// <summary>
    /// Current document; it stays null until Setup first runs from Load, which is why Destroy and
    /// AskToSave test for null.
    /// </summary>
    MathDocument doc;
    /// <summary>
    /// dpi is the measured horizontal DPI; dpiScale is its ratio to the 96 DPI baseline, so 144 DPI
    /// gives 1.5.
    /// </summary>
    float dpi;
    float dpiScale;
    /// <summary>
    /// Character offset where the next printed page starts; BeginPrint resets it and each PrintPage
    /// call advances it.
    /// </summary>
    int nextPageStart;

    public DocumentForm()
    {
      // Set this default first so it applies to auto-scale down below:
      Font = SystemFonts.MessageBoxFont;

      InitializeComponent();

      // Measured once at construction and never refreshed, so every DpiScale call uses this value.
      dpi = GetDpi();
      dpiScale = dpi / 96.0f;

      OnDpiChanged();

      var size = Properties.Settings.Default.WindowSize;
      // A stored size under 8x8 in both dimensions (such as an empty default) counts as unset and
      // falls back to 800 logical pixels, which is 1200 at dpiScale 1.5.
      if (size.Width < 8 && size.Height < 8)
      {
        size = new Size(DpiScale(800), DpiScale(800));
      }
      Size = size;

      // Files dropped onto the text area go through the same handler as files dropped onto the
      // form.
      canvas.DragDrop += DocumentForm_DragDrop;
    }

    void OnDpiChanged()
    {
      // Toolbar icons are 16 logical pixels, so they become 24 at 144 DPI.
      toolStrip.ImageScalingSize = new Size(DpiScale(16), DpiScale(16));
      canvas.Margin = new Padding(DpiScale(0));
    }

    int DpiScale(int x)
    {
      // Math.Round rounds halves to even by default, so at dpiScale 1.25 an input of 10 gives 12.5
      // and returns 12, not 13.
      return (int)Math.Round(dpiScale * x);
    }

    float GetDpi()
    {
      try
      {
        using (Graphics g = CreateGraphics())
        {
          return g.DpiX;
        }
      }
      catch
      {
        // If a Graphics cannot be created, 96 is assumed, which makes dpiScale 1.
        return 96.0f;
      }
    }

    void DocumentForm_Load(object sender, EventArgs e)
    {
      // Fonts must be set before the document loads, because Setup calls SetupEditor, which reads
      // TextStyle.Current; loading is cleared last so resizes during startup are not saved.
      InitializeFonts();
      LoadInitialDocument();
      loading = false;
    }

    void LoadInitialDocument()
    {
      string path = null;
      // On the first run the introduction text is written to the temp folder and opened, and any
      // command-line file is ignored.
      if (Properties.Settings.Default.RunCount == 1)
      {
        path = SaveCannedDoc("Calca Introduction", Properties.Resources.Introduction);
      }

      string[] args = Environment.GetCommandLineArgs();
      if (path == null && args.Length > 1)
      {
        // args[0] is the executable, so args[1] is the first file argument; OpenDoc passes the
        // path here when it starts a new window.
        path = Path.GetFullPath(args[1]);
      }
      try
      {
        if (path != null)
        {
          // A missing file is created with a new-document header, so the path opens as an empty
          // document under that name.
          if (!File.Exists(path))
          {
            File.WriteAllText(path, MathText.NewDocHeader(System.Globalization.CultureInfo.CurrentUICulture));
          }
          Open(path, false);
        }
        else
        {
          Setup(new MathDocument());
        }
      }
      catch (Exception ex)
      {
        // Any failure still leaves the form with a usable empty document before the error is
        // shown.
        Setup(new MathDocument());
        MessageBox.Show("Could not open " + path + ": " + ex.Message, AppTitle);
      }
    }

    void Setup(MathDocument doc)
    {
      // Detaches the previous document's handlers so its events no longer update this form.
      Destroy();

      this.doc = doc;

      canvas.Math = doc.Math;
      doc.InitializeUndo();

      // Precision is a global setting applied to each document when it is set up.
      doc.Math.NumberPrecision = Properties.Settings.Default.Precision;

      doc.PropertyChanged += HandleDocumentPropertyChanged;
      doc.Math.TextChanged += Math_TextChanged;
      doc.Math.Searcher.ResultFound += Searcher_ResultFound;

      // SetupEditor clears the canvas inside BeginUpdating, so canvas_TextChanged ignores that
      // clear; evaluation errors are then swallowed so a faulty file still opens.
      UpdateChrome();

      SetupEditor();

      try
      {
        doc.Math.ForceEval();
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Plot visibility has no separate flag; it is the panel's own Visible state.
    /// </summary>
    bool ArePlotsVisible { get { return actionsPanel.Visible; } }

    void Destroy()
    {
      if (doc == null)
      {
        return;
      }

      canvas.Math = null;

      doc.PropertyChanged -= HandleDocumentPropertyChanged;
      doc.Math.TextChanged -= Math_TextChanged;
      doc.Math.Searcher.ResultFound -= Searcher_ResultFound;
    }

    void Searcher_ResultFound(string query, int index, string value)
    {
      // BeginInvoke queues the work onto the form's UI thread, whatever thread raised the event.
      BeginInvoke((Action)(() =>
        {
          var text = canvas.Text;
          // index must point at a '?' in the current text; for text "x = ?" with index 4 and value
          // "12", the single character is replaced to give "x = 12".
          if (index < 0 || index >= text.Length)
          {
            return;
          }
          if (text[index] != '?')
          {
            // User changed the text since search was performed
            return;
          }

          // Wrap the replace into the undo stack. I'd like to auto-add spaces and parens
          // but better not to tempt fate
          canvas.Replace(new StringReplacement(value, new StringRange(index, 1)));
        }));
    }

    void UpdateChrome()
    {
      string title;
      if (doc.Path != null)
      {
        title = Path.GetFileName(doc.Path);
      }
      else
      {
        title = "Untitled";
      }
      Text = title + " - Calca";

      // A never-saved document is always saveable, even with no changes.
      if (doc.HasUnsavedChanges || doc.Path == null)
      {
        toolStripFileSave.Enabled = true;
        saveToolStripMenuItem.Enabled = true;
      }
      else
      {
        toolStripFileSave.Enabled = false;
        saveToolStripMenuItem.Enabled = false;
      }

      var plotsVisible = this.ArePlotsVisible;
      toolStripViewPlots.Checked = plotsVisible;
      mainMenuPlots.Checked = plotsVisible;

      // The label carries the document's undo message, e.g. "Undo Typing" after a canvas edit; the
      // menu item mirrors the toolbar text.
      if (doc.CanUndo)
      {
        toolStripEditUndo.Enabled = true;
        toolStripEditUndo.Text = "Undo " + doc.UndoMessage;
        mainMenuUndo.Enabled = true;
        mainMenuUndo.Text = toolStripEditUndo.Text;
      }
      else
      {
        toolStripEditUndo.Enabled = false;
        toolStripEditUndo.Text = "Undo";
        mainMenuUndo.Enabled = false;
        mainMenuUndo.Text = toolStripEditUndo.Text;
      }

      if (doc.CanRedo)
      {
        toolStripEditRedo.Enabled = true;
        toolStripEditRedo.Text = "Redo " + doc.RedoMessage;
        mainMenuRedo.Enabled = true;
        mainMenuRedo.Text = toolStripEditRedo.Text;
      }
      else
      {
        toolStripEditRedo.Enabled = false;
        toolStripEditRedo.Text = "Redo";
        mainMenuRedo.Enabled = false;
        mainMenuRedo.Text = toolStripEditRedo.Text;
      }
    }

    /// <summary>
    /// Any property change refreshes the whole chrome, including title, save state and undo/redo
    /// labels.
    /// </summary>
    void HandleDocumentPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      UpdateChrome();
    }

    // File
    void HandleFileNew(object sender, EventArgs e)
    {
      // Proceeds after a successful save or "No"; Cancel, including cancelling the Save As dialog,
      // keeps the current document.
      DialogResult result = AskToSave();
      if (result != DialogResult.Cancel)
      {
        var doc = new MathDocument();
        Setup(doc);
      }
    }

    DialogResult RegisteredSaveAs()
    {
      // The dialog is prefilled with the current name and folder, or with the title plus the
      // native extension for an untitled document.
      if (doc.Path != null)
      {
        saveDialog.FileName = Path.GetFileName(doc.Path); ;
        saveDialog.InitialDirectory = Path.GetDirectoryName(doc.Path);
      }
      else
      {
        saveDialog.FileName = doc.Title + ".calca";
      }

      DialogResult result = saveDialog.ShowDialog();
      if (result == DialogResult.OK)
      {
        doc.Save(saveDialog.FileName);
        mru.Add(doc.Path);
        UpdateChrome();
      }
      return result;
    }

    DialogResult RegisteredSave()
    {
      // A document with no path falls through to Save As, so this can still return Cancel.
      if (String.IsNullOrEmpty(doc.Path))
      {
        return RegisteredSaveAs();
      }

      doc.Save();
      mru.Add(doc.Path);
      return DialogResult.OK;
    }

    DialogResult Save()
    {
      return RegisteredSave();
    }

    DialogResult SaveAs()
    {
      return RegisteredSaveAs();
    }

    /// <summary>
    /// Returns Cancel only when the user cancels the prompt or the save; "Yes" returns the save's
    /// result, while "No" and a document without unsaved changes both return OK.
    /// </summary>
    DialogResult AskToSave()
    {
      if (doc != null && doc.HasUnsavedChanges)
      {
        DialogResult result = MessageBox.Show("Do you want to save changes to " + doc.Title + "?", AppTitle, MessageBoxButtons.YesNoCancel);
        if (result == DialogResult.Cancel)
        {
          return result;
        }
        if (result == DialogResult.Yes)
        {
          return Save();
        }
        return DialogResult.OK;
      }
      return DialogResult.OK;
    }

    void HandleSave(object sender, EventArgs e)
    {
      Save();
    }

    void HandleSaveAs(object sender, EventArgs e)
    {
      SaveAs();
    }

    void HandleClosing(object sender, FormClosingEventArgs e)
    {
      DialogResult result = AskToSave();
      if (result == DialogResult.Cancel)
      {
        // Closing is stopped only on Cancel; "No" closes and discards changes.
        e.Cancel = true;
      }
    }

    DialogResult Open(bool inNewWindow)
    {
      DialogResult result = DialogResult.OK;

      // A new window leaves this document in place, so no save prompt is needed.
      if (!inNewWindow)
      {
        result = AskToSave();
        if (result != DialogResult.OK)
        {
          return result;
        }
      }

      result = openDialog.ShowDialog();
      if (result == DialogResult.OK)
      {
        OpenDoc(openDialog.FileName, inNewWindow);
      }
      return result;
    }

    DialogResult OpenMultiple(string[] paths)
    {
      DialogResult result = DialogResult.OK;
      // Paths that do not exist are dropped; the first remaining path replaces this window's
      // document and the rest each open in a new window.
      var finalPaths =
        paths.Select(p => new {Path = p, FullPath = Path.GetFullPath(p)})
             .Where(c => File.Exists(c.Path))
             .Select(c => c.Path)
             .ToList();
      var first = finalPaths.FirstOrDefault();
      if (first != null)
      {
        result = Open(first, false);
        // If the save prompt for the first file is cancelled, none of the other files are opened.
        if (result == DialogResult.Cancel)
        {
          return result;
        }
      }

      foreach (var path in finalPaths.Skip(1))
      {
        Open(path, true);
      }

      return DialogResult.OK;
    }

    DialogResult Open(string path, bool inNewWindow)
    {
      DialogResult result = DialogResult.OK;

      if (!inNewWindow)
      {
        result = AskToSave();
        if (result != DialogResult.OK)
        {
          return result;
        }
      }

      OpenDoc(path, inNewWindow);
      return DialogResult.OK;
    }

    void OpenDoc(string path, bool inNewWindow)
    {
      // Reopening the current path does nothing; the comparison is an exact string match, so a
      // differently cased or relative path counts as a different file.
      if (doc != null && doc.Path == path)
      {
        return;
      }

      // The path is recorded as recent before it is opened, so it stays in the list even if
      // opening fails.
      mru.Add(path);

      var assem = System.Reflection.Assembly.GetCallingAssembly();
      var location = assem.Location;
      // A new window is a new process of this program with the path quoted as its only argument;
      // if the assembly location is missing on disk, the file opens in this window instead.
      if (inNewWindow && File.Exists(location))
      {
        var info = new ProcessStartInfo(location);
        info.Arguments = "\"" + path + "\"";
        Process.Start(info);
        return;
      }
      {
        // This local shadows the field; Setup assigns the field.
        var doc = new MathDocument();
        doc.Open(path);
        Setup(doc);
      }
    }

    void HandleOpen(object sender, EventArgs e)
    {
      Open(false);
    }

    void HandleOpenInNewWindow(object sender, EventArgs e)
    {
      Open(true);
    }

    void DocumentForm_DragEnter(object sender, DragEventArgs e)
    {
      // Every drag is accepted as a copy; the drop handler filters out anything that is not a file
      // drop.
      e.Effect = DragDropEffects.Copy;
    }

    void DocumentForm_DragDrop(object sender, DragEventArgs e)
    {
      var data = e.Data;
      var formats = data.GetFormats(true);
      if (formats.Contains("FileDrop"))
      {
        var o = data.GetData("FileDrop");
        var paths = o as string[];
        if (paths != null)
        {
          OpenMultiple(paths);
        }
      }
    }

    void HandlePrint(object sender, EventArgs e)
    {
      // The document name is set before the dialog, and printing happens only when the dialog
      // returns OK.
      printDocument.DocumentName = doc.Title;
      var result = printDialog.ShowDialog(this);
      if (result != DialogResult.OK)
      {
        return;
      }
      printDocument.Print();
    }

    private void HandlePrintPreview_Click(object sender, EventArgs e)
    {
      printDocument.PrintController = null; // Mono keeps the last Print's controller, and its preview would print
      printPreviewDialog.ShowDialog(this);
    }

    void HandlePageSetup(object sender, EventArgs e)
    {
      pageSetupDialog.ShowDialog();
    }

    void printDocument_BeginPrint(object sender, PrintEventArgs e)
    {
      nextPageStart = 0;
    }

    void printDocument_PrintPage(object sender, PrintPageEventArgs e)
    {
      // canvas.Print returns the offset after the last character that fit; with 5000 characters
      // and a first page ending at 2100, HasMorePages is true and the next page starts at 2100.
      nextPageStart = canvas.Print(nextPageStart, canvas.TextLength, e);
      if (nextPageStart < canvas.TextLength)
      {
        e.HasMorePages = true;
      }
      else
      {
        e.HasMorePages = false;
      }
    }

    void HandleFileExit(object sender, EventArgs e)
    {
      Close();
    }

    // Edit
    private void mainMenu_MenuActivate(object sender, EventArgs e)
    {
      // The Recent submenu is rebuilt from the list on every menu activation, replacing the
      // design-time entry; each item's Tag holds its path for HandleMru, and the submenu is
      // disabled when the list is empty.
      var entries = mru.Files.Select(f => (ToolStripItem)new ToolStripMenuItem(f, null, HandleMru) {Tag = f});
      mainMenuFileOpenRecent.DropDownItems.Clear();
      mainMenuFileOpenRecent.DropDownItems.AddRange(entries.ToArray());
      mainMenuFileOpenRecent.Enabled = mainMenuFileOpenRecent.DropDownItems.Count > 0;
    }

    void HandleMru(object sender, EventArgs e)
    {
      var item = sender as ToolStripItem;
      if (item == null)
      {
        return;
      }

      var path = item.Tag as string;
      if (path.IsBlank())
      {
        return;
      }

      try
      {
        // A recent file that no longer exists is removed from the list instead of opened.
        if (File.Exists(path))
        {
          Open(path, false);
        }
        else
        {
          mru.Remove(path);
        }
      }
      catch (Exception)
      {
        throw;
      }
    }

    void HandleUndo(object sender, EventArgs e)
    {
      doc.Undo();
      // Evaluation is forced so results match the restored text.
      doc.Math.ForceEval();
    }

    void HandleRedo(object sender, EventArgs e)
    {
      doc.Redo();
      doc.Math.ForceEval();
    }

    void HandleSelectAll(object sender, EventArgs e)
    {
      canvas.SelectAll();
    }

    void HandleCut(object sender, EventArgs e)
    {
      // Does nothing when the selection is empty.
      if (canvas.SelectedRange.Length <= 0)
      {
        return;
      }

      canvas.Cut();
    }

    void HandleCopy(object sender, EventArgs e)
    {
      if (canvas.SelectedRange.Length <= 0)
      {
        return;
      }

      canvas.Copy();
    }

    void HandlePaste(object sender, EventArgs e)
    {
      canvas.Paste();
    }

    void HandleDelete(object sender, EventArgs e)
    { }

    // Editor
    void SetupEditor()
    {
      // Caret reset to the start with nothing selected before the canvas is cleared.
      canvas.SelectionStart = 0;
      canvas.SelectionLength = 0;

      var attrs = TextStyle.Current;
      // Reset RTF saves all the RTF codes, use it to set our character format
      // Run-ins can then be sure which font they are in
      try
      {
        canvas.BeginUpdating();
        canvas.Text = "";
        // The base size is the code font size times the scale, e.g. 13 x 1.1546 is about 15 points
        // after one increase.
        canvas.Font = new Font(TextStyle.FontName, TextStyle.FontSize * attrs.FontScale);
      }
      finally
      {
        canvas.EndUpdating();
      }
    }

    /// <summary>
    /// State for hiding the mouse pointer while typing: where the pointer was when typing started,
    /// and whether Hide has been called without a matching Show.
    /// </summary>
    Point captureMousePosition;
    bool cursorHidden;

    void canvas_TextChanged(object sender, EventArgs e)
    {
      var editor = (Canvas)sender;
      // Programmatic updates made inside BeginUpdating are skipped, so only user edits reach the
      // document.
      if (editor.IsUpdating)
      {
        return;
      }
      // The first keystroke captures the mouse and hides the pointer, and only when capture
      // actually succeeds; the recorded position lets MouseMove detect real movement.
      if (!this.Capture)
      {
        captureMousePosition = Control.MousePosition;
        this.Capture = true;
        if (this.Capture)
        {
          Cursor.Hide();
          cursorHidden = true;
        }
      }
      // Each edit becomes a "Typing" undo step, and the stopwatch starts here so Math_TextChanged
      // can report evaluation time; evaluation errors are swallowed.
      doc.Math.SetText(editor.Text);
      doc.Commit("Typing");
      sw.Reset();
      sw.Start();
      try
      {
        doc.Math.EvalIfNeeded();
      }
      catch (Exception)
      {
      }
    }

    void Math_TextChanged(object sender, System.EventArgs e)
    {
      var math = (MathText)sender;

      // Stopping the stopwatch started by canvas_TextChanged gives the calculation time; each
      // later stage is then timed separately and summed into T for the hidden debug label.
      sw.Stop();
      string msg = "Calc: " + sw.ElapsedMilliseconds;
      var total = sw.ElapsedMilliseconds;

      sw.Reset();
      sw.Start();
      var attrView = new AttributedTextProvider(math.TextData);
      math.Format(attrView);
      sw.Stop();
      msg += ", Attr: " + sw.ElapsedMilliseconds;
      total += sw.ElapsedMilliseconds;

      sw.Reset();
      sw.Start();
      var rtf = attrView.Rtf(TextStyle.Current);
      sw.Stop();
      msg += ", RTF: " + sw.ElapsedMilliseconds;
      total += sw.ElapsedMilliseconds;

      sw.Reset();
      sw.Start();
      // The canvas is given both the RTF and the plain text of the formatted document.
      canvas.UpdateText(rtf, attrView.Text);
      sw.Stop();
      msg += ", Editor: " + sw.ElapsedMilliseconds;
      total += sw.ElapsedMilliseconds;

      sw.Reset();
      sw.Start();
      int prevPlotCount = plotControls.Count;
      UpdatePlots();
      // The panel is shown automatically only when the plot count grows while it is hidden, so a
      // panel the user closed stays closed until a new plot appears.
      if (plotControls.Count > prevPlotCount && !ArePlotsVisible)
      {
        ShowPlots(true);
      }
      sw.Stop();
      msg += ", Plot: " + sw.ElapsedMilliseconds;
      total += sw.ElapsedMilliseconds;

      msg += ", T: " + total;

      debug.Text = msg;
    }

    void mainMenuAbout_Click(object sender, EventArgs e)
    {
      var about = new AboutForm();
      about.ShowDialog(this);
    }

    void mainMenuHelpIntroduction_Click(object sender, EventArgs e)
    {
      OpenCannedDoc("Calca Introduction", Properties.Resources.Introduction);
    }

    void mainMenuHelpExamples_Click(object sender, EventArgs e)
    {
      OpenCannedDoc("Calca Examples", Properties.Resources.Examples);
    }

    void mainMenuHelpReference_Click(object sender, EventArgs e)
    {
      OpenCannedDoc("Calca Reference", Properties.Resources.Reference);
    }

    void mainMenuHelpPlots_Click(object sender, EventArgs e)
    {
      OpenCannedDoc("Calca Plots", Properties.Resources.Plots);
    }

    string SaveCannedDoc(string name, string contents)
    {
      try
      {
        string tempDir = Path.GetTempPath();
        // The content is written to the temp folder as name plus the native extension, overwriting
        // any earlier copy; null is returned on failure.
        string filename = name + ".calca";
        string path = Path.Combine(tempDir, filename);
        File.WriteAllText(path, contents);
        return path;
      }
      catch (Exception)
      {
        return null;
      }
    }

    void OpenCannedDoc(string name, string contents)
    {
      try
      {
        var canned = SaveCannedDoc(name, contents);
        // Help documents always open in a new window, and failures are ignored.
        Open(canned, true);
      }
      catch (Exception)
      { }
    }

    void mainMenuHelpCalcaWebsite_Click(object sender, EventArgs e)
    {
      OpenUrl("http://www.notebook-calc.example");
    }

    public static void OpenUrl(string url)
    {
      // On Unix the URL is handed to xdg-open; elsewhere the URL itself is the start target.
      ProcessStartInfo info = Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", url) : new ProcessStartInfo(url);
      Process.Start(info);
    }

    void InitializeFonts()
    {
      TextStyle.FontName = "Consolas";
      TextStyle.FontSize = 13;
      TextStyle.DefaultDefinitionFontName = "Consolas Bold";
      TextStyle.BodyFontName = "Arial";
      TextStyle.BodyFontSize = 13;
      TextStyle.Heading4FontSize = 13;
      TextStyle.HeadingFontName = "Arial Bold";
      TextStyle.Heading1FontSize = 24;
      TextStyle.Heading2FontSize = 18;
      TextStyle.Heading3FontSize = 14;
      TextStyle.BoldFontName = "Arial Bold";
      TextStyle.ItalicBodyFontName = "Arial Italic";
      TextStyle.ItalicCodeFontName = "Consolas Italic";

      var pfn = TextStyle.FontName;
      // If the preferred monospace family is not installed, a fallback family is used and its bold
      // and italic names are derived by suffix.
      if (FontFamily.Families.FirstOrDefault(x => x.Name == pfn) == null)
      {
        // Default monospace font
        TextStyle.FontName = "Courier New";
        TextStyle.DefaultDefinitionFontName = TextStyle.FontName + " Bold";
        TextStyle.ItalicCodeFontName = TextStyle.FontName + " Italic";
      }

      // The saved font scale becomes the style used by SetupEditor and by RTF generation.
      float fontScale = Properties.Settings.Default.FontScale;
      TextStyle.Current = new TextStyle(fontScale);
    }

    void HandleIncreaseFontSize(object sender, EventArgs e)
    {
      // Each step multiplies the scale by 1.1546, so two steps from 1 give about 1.333; decrease
      // divides by the same factor and there is no limit. The new scale is saved, and forcing
      // evaluation re-renders with the new style.
      TextStyle.Current = new TextStyle(TextStyle.Current.FontScale * 1.1546f);
      SaveFontSize();
      doc.Math.ForceEval();
    }

    void HandleDecreaseFontSize(object sender, EventArgs e)
    {
      TextStyle.Current = new TextStyle(TextStyle.Current.FontScale / 1.1546f);
      SaveFontSize();
      doc.Math.ForceEval();
    }

    void mainMenuNormalFontSize_Click(object sender, EventArgs e)
    {
      // Resets the scale to 1.
      TextStyle.Current = new TextStyle(1);
      SaveFontSize();
      doc.Math.ForceEval();
    }

    void SaveFontSize()
    {
      Properties.Settings.Default.FontScale = TextStyle.Current.FontScale;
      Properties.Settings.Default.Save();
    }

    void HandleIncreasePrecision(object sender, EventArgs e)
    {
      // Adjusts precision by one with no bounds here; the value is saved globally and read by
      // every later Setup.
      doc.Math.NumberPrecision = (doc.Math.NumberPrecision + 1);
      SavePrecision();
      doc.Math.ForceEval();
    }

    void HandleDecreasePrecision(object sender, EventArgs e)
    {
      doc.Math.NumberPrecision = (doc.Math.NumberPrecision - 1);
      SavePrecision();
      doc.Math.ForceEval();
    }

    void SavePrecision()
    {
      Properties.Settings.Default.Precision = doc.Math.NumberPrecision;
      Properties.Settings.Default.Save();
    }

    /// <summary>
    /// True until Load finishes; while it is set, DocumentForm_Resize does not save the window
    /// size.
    /// </summary>
    bool loading = true;
    MostRecentlyUsed mru = new MostRecentlyUsed();
    Stopwatch sw = new Stopwatch();
    List<PlotControl> plotControls = new List<PlotControl>();

    void UpdatePlots()
    {
      // Reconciles the controls with the document's plots: missing controls are added at the end,
      // extras are disposed from the end, and plots are reassigned by index. For example, 3
      // controls and 1 plot leave the first control showing that plot.
      var actions = doc.Math.Plots.ToList();
      if (actions.Count == 0)
      {
        // With no plots, every control is disposed and layout is skipped.
        foreach (var p in plotControls)
        {
          actionsPanel.Controls.Remove(p);
          p.Dispose();
        }
        plotControls.Clear();
        return;
      }

      while (plotControls.Count < actions.Count)
      {
        var plot = new PlotControl();
        plotControls.Add(plot);
        actionsPanel.Controls.Add(plot);
      }
      while (plotControls.Count > actions.Count)
      {
        var index = plotControls.Count - 1;
        var c = plotControls[index];
        plotControls.RemoveAt(index);
        actionsPanel.Controls.Remove(c);
        c.Dispose();
      }

      for (int i = 0; i < actions.Count; ++i)
      {
        plotControls[i].Plot = actions[i];
      }

      LayoutPlots();
    }

    void LayoutPlots()
    {
      int padding = DpiScale(10);
      int y = padding;
      int actionsPadding = DpiScale(5);
      // Plots fill the panel width less side padding and the scrollbar, with height at width /
      // 1.618. On a 600 px panel at dpiScale 1 with a 17 px scrollbar, width is 573 and height
      // 354.
      int width = actionsPanel.Width - 2 * actionsPadding - SystemInformation.VerticalScrollBarWidth;
      int height = (int)(width / 1.618);
      int x = actionsPadding;
      foreach (var plot in plotControls)
      {
        plot.Location = new Point(x, y);
        plot.Size = new Size(width, height);
        plot.DpiScale = dpiScale;
        try
        {
          plot.InvalidatePlotDrawing();
          plot.Invalidate();
        }
        catch (Exception)
        {
        }
        // Plots stack vertically with a 10-logical-pixel gap.
        y += height + padding;
      }
      actionsPanel.PerformLayout();
    }

    void canvas_LinkClicked(object sender, LinkClickedEventArgs e)
    {
      Uri uri;
      // Only absolute http, https and mailto links are opened; anything else is ignored.
      if (!Uri.TryCreate(e.LinkText, UriKind.Absolute, out uri) || !IsWebLink(uri))
      {
        return;
      }
      OpenUrl(uri.AbsoluteUri);
    }

    static bool IsWebLink(Uri uri)
    {
      return uri.Scheme == Uri.UriSchemeHttp
        || uri.Scheme == Uri.UriSchemeHttps
        || uri.Scheme == Uri.UriSchemeMailto;
    }

    void DocumentForm_Resize(object sender, EventArgs e)
    {
      if (!this.loading)
      {
        // Only the normal-state size is saved, so maximized or minimized sizes never replace it;
        // settings are written on every resize event.
        if (this.WindowState == FormWindowState.Normal)
        {
          Properties.Settings.Default.WindowSize = this.Size;
          Properties.Settings.Default.Save();
        }
      }
    }

    void DocumentForm_MouseMove(object sender, MouseEventArgs e)
    {
      // The event gives client coordinates, so they are converted to screen coordinates to compare
      // with the position recorded at capture; any movement restores the pointer and releases
      // capture.
      var screenPos = PointToScreen(e.Location);
      if (captureMousePosition.X != screenPos.X || captureMousePosition.Y != screenPos.Y)
      {
        ShowCursor();
        this.Capture = false;
      }
    }

    void DocumentForm_Deactivate(object sender, EventArgs e)
    {
      // Switching away restores the pointer so it is not left hidden.
      ShowCursor();
    }

    // Shows the cursor that typing hid; Show and Hide calls must pair up
    void ShowCursor()
    {
      if (cursorHidden)
      {
        Cursor.Show();
        cursorHidden = false;
      }
    }

    void OpenPurchase()
    {
      OpenUrl("http://www.notebook-calc.example/store/windows");
    }

    void mainMenuPurchase_Click(object sender, EventArgs e)
    {
      OpenPurchase();
    }

    void actionsPanel_SizeChanged(object sender, EventArgs e)
    {
      // Dragging the splitter resizes the panel, so plots are laid out again at the new width.
      LayoutPlots();
    }

    void toolStripViewPlots_Click(object sender, EventArgs e)
    {
      var visible = !ArePlotsVisible;
      ShowPlots(visible);
    }

    void ShowPlots(bool visible)
    {
      // The splitter and panel are always shown or hidden together.
      splitter1.Visible = visible;
      actionsPanel.Visible = visible;
    }
  }
}
