namespace Calca.Windows
{
  partial class DocumentForm
  {
    System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.Windows.Forms.MenuStrip mainMenu;
      System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
      System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
      System.Windows.Forms.ToolStripMenuItem selectAllToolStripMenuItem;
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DocumentForm));
      this.mainMenuFile = new System.Windows.Forms.ToolStripMenuItem();
      this.newToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuFileOpenInNewWindow = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuFileOpenRecent = new System.Windows.Forms.ToolStripMenuItem();
      this.farfToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripSeparator();
      this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem6 = new System.Windows.Forms.ToolStripSeparator();
      this.mainMenuPrint = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuPrintPreview = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuPageSetup = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
      this.mainMenuEdit = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuUndo = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuRedo = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
      this.mainMenuCut = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuCopy = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuPaste = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
      this.mainMenuView = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuPlots = new System.Windows.Forms.ToolStripMenuItem();
      this.formatToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuIncreaseFontSize = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuDecreaseFontSize = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuNormalFontSize = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripSeparator();
      this.mainMenuIncreasePrecision = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuDecreasePrecision = new System.Windows.Forms.ToolStripMenuItem();
      this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuHelpIntroduction = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuHelpExamples = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuHelpPlots = new System.Windows.Forms.ToolStripMenuItem();
      this.mainMenuHelpReference = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
      this.mainMenuHelpCalcaWebsite = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripSeparator();
      this.mainMenuAbout = new System.Windows.Forms.ToolStripMenuItem();
      this.nothingContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.saveDialog = new System.Windows.Forms.SaveFileDialog();
      this.openDialog = new System.Windows.Forms.OpenFileDialog();
      this.toolStrip = new System.Windows.Forms.ToolStrip();
      this.toolStripFileNew = new System.Windows.Forms.ToolStripButton();
      this.toolStripFileOpen = new System.Windows.Forms.ToolStripButton();
      this.toolStripFileSave = new System.Windows.Forms.ToolStripButton();
      this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
      this.toolStripEditUndo = new System.Windows.Forms.ToolStripButton();
      this.toolStripEditRedo = new System.Windows.Forms.ToolStripButton();
      this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
      this.toolStripViewPlots = new System.Windows.Forms.ToolStripButton();
      this.debug = new System.Windows.Forms.Label();
      this.printDialog = new System.Windows.Forms.PrintDialog();
      this.printDocument = new System.Drawing.Printing.PrintDocument();
      this.pageSetupDialog = new System.Windows.Forms.PageSetupDialog();
      this.printPreviewDialog = new System.Windows.Forms.PrintPreviewDialog();
      this.actionsPanel = new System.Windows.Forms.Panel();
      this.splitter1 = new System.Windows.Forms.Splitter();
      this.canvas = new Canvas();
      mainMenu = new System.Windows.Forms.MenuStrip();
      openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      selectAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      mainMenu.SuspendLayout();
      this.toolStrip.SuspendLayout();
      this.SuspendLayout();
      //
      // mainMenu
      //
      mainMenu.BackColor = System.Drawing.SystemColors.Control;
      mainMenu.ImageScalingSize = new System.Drawing.Size(32, 32);
      mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.mainMenuFile,
        this.mainMenuEdit,
        this.mainMenuView,
        this.formatToolStripMenuItem,
        this.helpToolStripMenuItem});
      mainMenu.Location = new System.Drawing.Point(0, 0);
      mainMenu.Name = "mainMenu";
      mainMenu.Padding = new System.Windows.Forms.Padding(12, 4, 0, 4);
      mainMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
      mainMenu.Size = new System.Drawing.Size(1336, 44);
      mainMenu.TabIndex = 0;
      mainMenu.Text = "Main Menu";
      mainMenu.MenuActivate += new System.EventHandler(this.mainMenu_MenuActivate);
      //
      // mainMenuFile
      //
      this.mainMenuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.newToolStripMenuItem,
        openToolStripMenuItem,
        this.mainMenuFileOpenInNewWindow,
        this.mainMenuFileOpenRecent,
        this.toolStripMenuItem8,
        this.saveToolStripMenuItem,
        this.saveAsToolStripMenuItem,
        this.toolStripMenuItem6,
        this.mainMenuPrint,
        this.mainMenuPrintPreview,
        this.mainMenuPageSetup,
        this.toolStripMenuItem1,
        exitToolStripMenuItem});
      this.mainMenuFile.Name = "mainMenuFile";
      this.mainMenuFile.Size = new System.Drawing.Size(64, 36);
      this.mainMenuFile.Text = "&File";
      //
      // newToolStripMenuItem
      //
      this.newToolStripMenuItem.Image = Properties.Resources.NewDocumentHS;
      this.newToolStripMenuItem.Name = "newToolStripMenuItem";
      this.newToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N;
      this.newToolStripMenuItem.Size = new System.Drawing.Size(495, 38);
      this.newToolStripMenuItem.Text = "&New";
      this.newToolStripMenuItem.Click += new System.EventHandler(this.HandleFileNew);
      //
      // openToolStripMenuItem
      //
      openToolStripMenuItem.Image = Properties.Resources.openHS;
      openToolStripMenuItem.Name = "openToolStripMenuItem";
      openToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O;
      openToolStripMenuItem.Size = new System.Drawing.Size(495, 38);
      openToolStripMenuItem.Text = "&Open...";
      openToolStripMenuItem.Click += new System.EventHandler(this.HandleOpen);
      //
      // mainMenuFileOpenInNewWindow
      //
      this.mainMenuFileOpenInNewWindow.Name = "mainMenuFileOpenInNewWindow";
      this.mainMenuFileOpenInNewWindow.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.O;
      this.mainMenuFileOpenInNewWindow.Size = new System.Drawing.Size(495, 38);
      this.mainMenuFileOpenInNewWindow.Text = "Open in New Window...";
      this.mainMenuFileOpenInNewWindow.Click += new System.EventHandler(this.HandleOpenInNewWindow);
      //
      // mainMenuFileOpenRecent
      //
      this.mainMenuFileOpenRecent.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.farfToolStripMenuItem});
      this.mainMenuFileOpenRecent.Name = "mainMenuFileOpenRecent";
      this.mainMenuFileOpenRecent.Size = new System.Drawing.Size(495, 38);
      this.mainMenuFileOpenRecent.Text = "Open &Recent";
      //
      // farfToolStripMenuItem
      //
      this.farfToolStripMenuItem.Name = "farfToolStripMenuItem";
      this.farfToolStripMenuItem.Size = new System.Drawing.Size(150, 38);
      this.farfToolStripMenuItem.Text = "farf";
      //
      // toolStripMenuItem8
      //
      this.toolStripMenuItem8.Name = "toolStripMenuItem8";
      this.toolStripMenuItem8.Size = new System.Drawing.Size(492, 6);
      //
      // saveToolStripMenuItem
      //
      this.saveToolStripMenuItem.Image = Properties.Resources.saveHS;
      this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
      this.saveToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S;
      this.saveToolStripMenuItem.Size = new System.Drawing.Size(495, 38);
      this.saveToolStripMenuItem.Text = "&Save";
      this.saveToolStripMenuItem.Click += new System.EventHandler(this.HandleSave);
      //
      // saveAsToolStripMenuItem
      //
      this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
      this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(495, 38);
      this.saveAsToolStripMenuItem.Text = "Save &As...";
      this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.HandleSaveAs);
      //
      // toolStripMenuItem6
      //
      this.toolStripMenuItem6.Name = "toolStripMenuItem6";
      this.toolStripMenuItem6.Size = new System.Drawing.Size(492, 6);
      //
      // mainMenuPrint
      //
      this.mainMenuPrint.Image = Properties.Resources.PrintHS;
      this.mainMenuPrint.Name = "mainMenuPrint";
      this.mainMenuPrint.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.P;
      this.mainMenuPrint.Size = new System.Drawing.Size(495, 38);
      this.mainMenuPrint.Text = "&Print...";
      this.mainMenuPrint.Click += new System.EventHandler(this.HandlePrint);
      //
      // mainMenuPrintPreview
      //
      this.mainMenuPrintPreview.Name = "mainMenuPrintPreview";
      this.mainMenuPrintPreview.Size = new System.Drawing.Size(495, 38);
      this.mainMenuPrintPreview.Text = "Print Pre&view...";
      this.mainMenuPrintPreview.Click += new System.EventHandler(this.HandlePrintPreview_Click);
      //
      // mainMenuPageSetup
      //
      this.mainMenuPageSetup.Name = "mainMenuPageSetup";
      this.mainMenuPageSetup.Size = new System.Drawing.Size(495, 38);
      this.mainMenuPageSetup.Text = "Pa&ge Setup...";
      this.mainMenuPageSetup.Click += new System.EventHandler(this.HandlePageSetup);
      //
      // toolStripMenuItem1
      //
      this.toolStripMenuItem1.Name = "toolStripMenuItem1";
      this.toolStripMenuItem1.Size = new System.Drawing.Size(492, 6);
      //
      // exitToolStripMenuItem
      //
      exitToolStripMenuItem.Name = "exitToolStripMenuItem";
      exitToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4;
      exitToolStripMenuItem.Size = new System.Drawing.Size(495, 38);
      exitToolStripMenuItem.Text = "E&xit";
      exitToolStripMenuItem.Click += new System.EventHandler(this.HandleFileExit);
      //
      // mainMenuEdit
      //
      this.mainMenuEdit.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.mainMenuUndo,
        this.mainMenuRedo,
        this.toolStripMenuItem2,
        this.mainMenuCut,
        this.mainMenuCopy,
        this.mainMenuPaste,
        this.toolStripMenuItem3,
        selectAllToolStripMenuItem});
      this.mainMenuEdit.Name = "mainMenuEdit";
      this.mainMenuEdit.Size = new System.Drawing.Size(67, 36);
      this.mainMenuEdit.Text = "&Edit";
      //
      // mainMenuUndo
      //
      this.mainMenuUndo.Image = Properties.Resources.Edit_UndoHS;
      this.mainMenuUndo.Name = "mainMenuUndo";
      this.mainMenuUndo.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Z;
      this.mainMenuUndo.Size = new System.Drawing.Size(295, 38);
      this.mainMenuUndo.Text = "&Undo";
      this.mainMenuUndo.Click += new System.EventHandler(this.HandleUndo);
      //
      // mainMenuRedo
      //
      this.mainMenuRedo.Image = Properties.Resources.Edit_RedoHS;
      this.mainMenuRedo.Name = "mainMenuRedo";
      this.mainMenuRedo.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Y;
      this.mainMenuRedo.Size = new System.Drawing.Size(295, 38);
      this.mainMenuRedo.Text = "&Redo";
      this.mainMenuRedo.Click += new System.EventHandler(this.HandleRedo);
      //
      // toolStripMenuItem2
      //
      this.toolStripMenuItem2.Name = "toolStripMenuItem2";
      this.toolStripMenuItem2.Size = new System.Drawing.Size(292, 6);
      //
      // mainMenuCut
      //
      this.mainMenuCut.Image = Properties.Resources.CutHS;
      this.mainMenuCut.Name = "mainMenuCut";
      this.mainMenuCut.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.X;
      this.mainMenuCut.Size = new System.Drawing.Size(295, 38);
      this.mainMenuCut.Text = "Cu&t";
      this.mainMenuCut.Click += new System.EventHandler(this.HandleCut);
      //
      // mainMenuCopy
      //
      this.mainMenuCopy.Image = Properties.Resources.CopyHS;
      this.mainMenuCopy.Name = "mainMenuCopy";
      this.mainMenuCopy.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C;
      this.mainMenuCopy.Size = new System.Drawing.Size(295, 38);
      this.mainMenuCopy.Text = "&Copy";
      this.mainMenuCopy.Click += new System.EventHandler(this.HandleCopy);
      //
      // mainMenuPaste
      //
      this.mainMenuPaste.Image = Properties.Resources.PasteHS;
      this.mainMenuPaste.Name = "mainMenuPaste";
      this.mainMenuPaste.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.V;
      this.mainMenuPaste.Size = new System.Drawing.Size(295, 38);
      this.mainMenuPaste.Text = "&Paste";
      this.mainMenuPaste.Click += new System.EventHandler(this.HandlePaste);
      //
      // toolStripMenuItem3
      //
      this.toolStripMenuItem3.Name = "toolStripMenuItem3";
      this.toolStripMenuItem3.Size = new System.Drawing.Size(292, 6);
      //
      // selectAllToolStripMenuItem
      //
      selectAllToolStripMenuItem.Name = "selectAllToolStripMenuItem";
      selectAllToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.A;
      selectAllToolStripMenuItem.Size = new System.Drawing.Size(295, 38);
      selectAllToolStripMenuItem.Text = "Select &All";
      selectAllToolStripMenuItem.Click += new System.EventHandler(this.HandleSelectAll);
      //
      // mainMenuView
      //
      this.mainMenuView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.mainMenuPlots});
      this.mainMenuView.Name = "mainMenuView";
      this.mainMenuView.Size = new System.Drawing.Size(78, 36);
      this.mainMenuView.Text = "&View";
      //
      // mainMenuPlots
      //
      this.mainMenuPlots.Image = Properties.Resources.View_Plot;
      this.mainMenuPlots.Name = "mainMenuPlots";
      this.mainMenuPlots.Size = new System.Drawing.Size(165, 38);
      this.mainMenuPlots.Text = "&Plots";
      this.mainMenuPlots.Click += new System.EventHandler(this.toolStripViewPlots_Click);
      //
      // formatToolStripMenuItem
      //
      this.formatToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.mainMenuIncreaseFontSize,
        this.mainMenuDecreaseFontSize,
        this.mainMenuNormalFontSize,
        this.toolStripMenuItem7,
        this.mainMenuIncreasePrecision,
        this.mainMenuDecreasePrecision});
      this.formatToolStripMenuItem.Name = "formatToolStripMenuItem";
      this.formatToolStripMenuItem.Size = new System.Drawing.Size(102, 36);
      this.formatToolStripMenuItem.Text = "&Format";
      //
      // mainMenuIncreaseFontSize
      //
      this.mainMenuIncreaseFontSize.Image = Properties.Resources.IncreaseFontSize;
      this.mainMenuIncreaseFontSize.Name = "mainMenuIncreaseFontSize";
      this.mainMenuIncreaseFontSize.ShortcutKeyDisplayString = "Ctrl +";
      this.mainMenuIncreaseFontSize.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Oemplus;
      this.mainMenuIncreaseFontSize.Size = new System.Drawing.Size(388, 38);
      this.mainMenuIncreaseFontSize.Text = "&Increase Font Size";
      this.mainMenuIncreaseFontSize.Click += new System.EventHandler(this.HandleIncreaseFontSize);
      //
      // mainMenuDecreaseFontSize
      //
      this.mainMenuDecreaseFontSize.Image = Properties.Resources.DecreaseFontSize;
      this.mainMenuDecreaseFontSize.Name = "mainMenuDecreaseFontSize";
      this.mainMenuDecreaseFontSize.ShortcutKeyDisplayString = "Ctrl -";
      this.mainMenuDecreaseFontSize.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.OemMinus;
      this.mainMenuDecreaseFontSize.Size = new System.Drawing.Size(388, 38);
      this.mainMenuDecreaseFontSize.Text = "&Decrease Font Size";
      this.mainMenuDecreaseFontSize.Click += new System.EventHandler(this.HandleDecreaseFontSize);
      //
      // mainMenuNormalFontSize
      //
      this.mainMenuNormalFontSize.Name = "mainMenuNormalFontSize";
      this.mainMenuNormalFontSize.ShortcutKeyDisplayString = "Ctrl 0";
      this.mainMenuNormalFontSize.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.D0;
      this.mainMenuNormalFontSize.Size = new System.Drawing.Size(388, 38);
      this.mainMenuNormalFontSize.Text = "&Normal Font Size";
      this.mainMenuNormalFontSize.Click += new System.EventHandler(this.mainMenuNormalFontSize_Click);
      //
      // toolStripMenuItem7
      //
      this.toolStripMenuItem7.Name = "toolStripMenuItem7";
      this.toolStripMenuItem7.Size = new System.Drawing.Size(385, 6);
      //
      // mainMenuIncreasePrecision
      //
      this.mainMenuIncreasePrecision.Image = Properties.Resources.IncreaseDecimalsHL;
      this.mainMenuIncreasePrecision.Name = "mainMenuIncreasePrecision";
      this.mainMenuIncreasePrecision.ShortcutKeyDisplayString = "Ctrl >";
      this.mainMenuIncreasePrecision.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.OemPeriod;
      this.mainMenuIncreasePrecision.Size = new System.Drawing.Size(388, 38);
      this.mainMenuIncreasePrecision.Text = "Increase &Precision";
      this.mainMenuIncreasePrecision.Click += new System.EventHandler(this.HandleIncreasePrecision);
      //
      // mainMenuDecreasePrecision
      //
      this.mainMenuDecreasePrecision.Image = Properties.Resources.DecreaseDecimalsHL;
      this.mainMenuDecreasePrecision.Name = "mainMenuDecreasePrecision";
      this.mainMenuDecreasePrecision.ShortcutKeyDisplayString = "Ctrl <";
      this.mainMenuDecreasePrecision.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Oemcomma;
      this.mainMenuDecreasePrecision.Size = new System.Drawing.Size(388, 38);
      this.mainMenuDecreasePrecision.Text = "Decrease P&recision";
      this.mainMenuDecreasePrecision.Click += new System.EventHandler(this.HandleDecreasePrecision);
      //
      // helpToolStripMenuItem
      //
      this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.mainMenuHelpIntroduction,
        this.mainMenuHelpExamples,
        this.mainMenuHelpPlots,
        this.mainMenuHelpReference,
        this.toolStripMenuItem4,
        this.mainMenuHelpCalcaWebsite,
        this.toolStripMenuItem5,
        this.mainMenuAbout});
      this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
      this.helpToolStripMenuItem.Size = new System.Drawing.Size(77, 36);
      this.helpToolStripMenuItem.Text = "&Help";
      //
      // mainMenuHelpIntroduction
      //
      this.mainMenuHelpIntroduction.Image = Properties.Resources.DocumentHS;
      this.mainMenuHelpIntroduction.Name = "mainMenuHelpIntroduction";
      this.mainMenuHelpIntroduction.Size = new System.Drawing.Size(277, 38);
      this.mainMenuHelpIntroduction.Text = "&Introduction";
      this.mainMenuHelpIntroduction.Click += new System.EventHandler(this.mainMenuHelpIntroduction_Click);
      //
      // mainMenuHelpExamples
      //
      this.mainMenuHelpExamples.Image = Properties.Resources.DocumentHS;
      this.mainMenuHelpExamples.Name = "mainMenuHelpExamples";
      this.mainMenuHelpExamples.Size = new System.Drawing.Size(277, 38);
      this.mainMenuHelpExamples.Text = "&Examples";
      this.mainMenuHelpExamples.Click += new System.EventHandler(this.mainMenuHelpExamples_Click);
      //
      // mainMenuHelpPlots
      //
      this.mainMenuHelpPlots.Image = Properties.Resources.DocumentHS;
      this.mainMenuHelpPlots.Name = "mainMenuHelpPlots";
      this.mainMenuHelpPlots.Size = new System.Drawing.Size(277, 38);
      this.mainMenuHelpPlots.Text = "&Plots";
      this.mainMenuHelpPlots.Click += new System.EventHandler(this.mainMenuHelpPlots_Click);
      //
      // mainMenuHelpReference
      //
      this.mainMenuHelpReference.Image = Properties.Resources.DocumentHS;
      this.mainMenuHelpReference.Name = "mainMenuHelpReference";
      this.mainMenuHelpReference.Size = new System.Drawing.Size(277, 38);
      this.mainMenuHelpReference.Text = "&Reference";
      this.mainMenuHelpReference.Click += new System.EventHandler(this.mainMenuHelpReference_Click);
      //
      // toolStripMenuItem4
      //
      this.toolStripMenuItem4.Name = "toolStripMenuItem4";
      this.toolStripMenuItem4.Size = new System.Drawing.Size(274, 6);
      //
      // mainMenuHelpCalcaWebsite
      //
      this.mainMenuHelpCalcaWebsite.Image = Properties.Resources.OpenWeb;
      this.mainMenuHelpCalcaWebsite.Name = "mainMenuHelpCalcaWebsite";
      this.mainMenuHelpCalcaWebsite.Size = new System.Drawing.Size(277, 38);
      this.mainMenuHelpCalcaWebsite.Text = "&Calca Website...";
      this.mainMenuHelpCalcaWebsite.Click += new System.EventHandler(this.mainMenuHelpCalcaWebsite_Click);
      //
      // toolStripMenuItem5
      //
      this.toolStripMenuItem5.Name = "toolStripMenuItem5";
      this.toolStripMenuItem5.Size = new System.Drawing.Size(274, 6);
      //
      // mainMenuAbout
      //
      this.mainMenuAbout.Name = "mainMenuAbout";
      this.mainMenuAbout.Size = new System.Drawing.Size(277, 38);
      this.mainMenuAbout.Text = "&About...";
      this.mainMenuAbout.Click += new System.EventHandler(this.mainMenuAbout_Click);
      //
      // nothingContextMenu
      //
      this.nothingContextMenu.ImageScalingSize = new System.Drawing.Size(32, 32);
      this.nothingContextMenu.Name = "nothingContextMenu";
      this.nothingContextMenu.Size = new System.Drawing.Size(61, 4);
      //
      // saveDialog
      //
      this.saveDialog.Filter = "Calca Document (*.calca)|*.calca|Markdown (*.md, *.mdown, *.markdown)|*.md;*.mdown;*.markdown|Text Document (*.txt, *.text)|*.txt;*.text";
      this.saveDialog.Title = "Save Calculation";
      //
      // openDialog
      //
      this.openDialog.Filter = "Markdown (*.md, *.mdown, *.markdown)|*.md;*.mdown;*.markdown|Text Documents (*.txt, *.text)|*.txt;*.text|All Calca Documents (*.calca, *.txt, *.md)|*.calca;*.txt;*.text;*.md;*.mdown;*.markdown";
      this.openDialog.FilterIndex = 3;
      //
      // toolStrip
      //
      this.toolStrip.BackColor = System.Drawing.SystemColors.Control;
      this.toolStrip.CanOverflow = false;
      this.toolStrip.GripMargin = new System.Windows.Forms.Padding(4, 0, 8, 2);
      this.toolStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
      this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.toolStripFileNew,
        this.toolStripFileOpen,
        this.toolStripFileSave,
        this.toolStripSeparator2,
        this.toolStripEditUndo,
        this.toolStripEditRedo,
        this.toolStripSeparator1,
        this.toolStripViewPlots});
      this.toolStrip.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
      this.toolStrip.Location = new System.Drawing.Point(0, 44);
      this.toolStrip.Name = "toolStrip";
      this.toolStrip.Padding = new System.Windows.Forms.Padding(2, 8, 4, 8);
      this.toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
      this.toolStrip.Size = new System.Drawing.Size(1336, 55);
      this.toolStrip.Stretch = true;
      this.toolStrip.TabIndex = 2;
      this.toolStrip.Text = "toolStrip1";
      //
      // toolStripFileNew
      //
      this.toolStripFileNew.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.toolStripFileNew.Image = Properties.Resources.NewDocumentHS;
      this.toolStripFileNew.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.toolStripFileNew.Margin = new System.Windows.Forms.Padding(0, 1, 8, 2);
      this.toolStripFileNew.Name = "toolStripFileNew";
      this.toolStripFileNew.Size = new System.Drawing.Size(36, 36);
      this.toolStripFileNew.Text = "New";
      this.toolStripFileNew.Click += new System.EventHandler(this.HandleFileNew);
      //
      // toolStripFileOpen
      //
      this.toolStripFileOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.toolStripFileOpen.Image = Properties.Resources.openHS;
      this.toolStripFileOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.toolStripFileOpen.Margin = new System.Windows.Forms.Padding(0, 1, 8, 2);
      this.toolStripFileOpen.Name = "toolStripFileOpen";
      this.toolStripFileOpen.Size = new System.Drawing.Size(36, 36);
      this.toolStripFileOpen.Text = "Open";
      this.toolStripFileOpen.Click += new System.EventHandler(this.HandleOpen);
      //
      // toolStripFileSave
      //
      this.toolStripFileSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.toolStripFileSave.Image = Properties.Resources.saveHS;
      this.toolStripFileSave.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.toolStripFileSave.Margin = new System.Windows.Forms.Padding(0, 1, 8, 2);
      this.toolStripFileSave.Name = "toolStripFileSave";
      this.toolStripFileSave.Size = new System.Drawing.Size(36, 36);
      this.toolStripFileSave.Text = "Save";
      this.toolStripFileSave.Click += new System.EventHandler(this.HandleSave);
      //
      // toolStripSeparator2
      //
      this.toolStripSeparator2.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
      this.toolStripSeparator2.Name = "toolStripSeparator2";
      this.toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
      //
      // toolStripEditUndo
      //
      this.toolStripEditUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.toolStripEditUndo.Image = Properties.Resources.Edit_UndoHS;
      this.toolStripEditUndo.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.toolStripEditUndo.Margin = new System.Windows.Forms.Padding(0, 1, 8, 2);
      this.toolStripEditUndo.Name = "toolStripEditUndo";
      this.toolStripEditUndo.Size = new System.Drawing.Size(36, 36);
      this.toolStripEditUndo.Text = "Undo";
      this.toolStripEditUndo.Click += new System.EventHandler(this.HandleUndo);
      //
      // toolStripEditRedo
      //
      this.toolStripEditRedo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.toolStripEditRedo.Image = Properties.Resources.Edit_RedoHS;
      this.toolStripEditRedo.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.toolStripEditRedo.Margin = new System.Windows.Forms.Padding(0, 1, 8, 2);
      this.toolStripEditRedo.Name = "toolStripEditRedo";
      this.toolStripEditRedo.Size = new System.Drawing.Size(36, 36);
      this.toolStripEditRedo.Text = "Redo";
      this.toolStripEditRedo.Click += new System.EventHandler(this.HandleRedo);
      //
      // toolStripSeparator1
      //
      this.toolStripSeparator1.Margin = new System.Windows.Forms.Padding(0, 1, 8, 2);
      this.toolStripSeparator1.Name = "toolStripSeparator1";
      this.toolStripSeparator1.Size = new System.Drawing.Size(6, 36);
      //
      // toolStripViewPlots
      //
      this.toolStripViewPlots.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.toolStripViewPlots.Image = Properties.Resources.View_Plot;
      this.toolStripViewPlots.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.toolStripViewPlots.Margin = new System.Windows.Forms.Padding(0, 1, 8, 2);
      this.toolStripViewPlots.Name = "toolStripViewPlots";
      this.toolStripViewPlots.Size = new System.Drawing.Size(36, 36);
      this.toolStripViewPlots.Text = "Plots";
      this.toolStripViewPlots.Click += new System.EventHandler(this.toolStripViewPlots_Click);
      //
      // debug
      //
      this.debug.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
      this.debug.BackColor = System.Drawing.Color.LightGoldenrodYellow;
      this.debug.Location = new System.Drawing.Point(838, 17);
      this.debug.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
      this.debug.Name = "debug";
      this.debug.Padding = new System.Windows.Forms.Padding(8);
      this.debug.Size = new System.Drawing.Size(474, 52);
      this.debug.TabIndex = 3;
      this.debug.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      this.debug.Visible = false;
      //
      // printDialog
      //
      this.printDialog.Document = this.printDocument;
      this.printDialog.UseEXDialog = true;
      //
      // printDocument
      //
      this.printDocument.BeginPrint += new System.Drawing.Printing.PrintEventHandler(this.printDocument_BeginPrint);
      this.printDocument.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.printDocument_PrintPage);
      //
      // pageSetupDialog
      //
      this.pageSetupDialog.Document = this.printDocument;
      //
      // printPreviewDialog
      //
      this.printPreviewDialog.AutoScrollMargin = new System.Drawing.Size(0, 0);
      this.printPreviewDialog.AutoScrollMinSize = new System.Drawing.Size(0, 0);
      this.printPreviewDialog.ClientSize = new System.Drawing.Size(400, 300);
      this.printPreviewDialog.Document = this.printDocument;
      this.printPreviewDialog.Enabled = true;
      this.printPreviewDialog.Icon = ((System.Drawing.Icon)(resources.GetObject("printPreviewDialog.Icon")));
      this.printPreviewDialog.MainMenuStrip = mainMenu;
      this.printPreviewDialog.Name = "printPreviewDialog";
      this.printPreviewDialog.UseAntiAlias = true;
      this.printPreviewDialog.Visible = false;
      //
      // actionsPanel
      //
      this.actionsPanel.AutoScroll = true;
      this.actionsPanel.BackColor = System.Drawing.Color.FromArgb(242, 242, 242);
      this.actionsPanel.Dock = System.Windows.Forms.DockStyle.Right;
      this.actionsPanel.Location = new System.Drawing.Point(736, 99);
      this.actionsPanel.Margin = new System.Windows.Forms.Padding(4);
      this.actionsPanel.Name = "actionsPanel";
      this.actionsPanel.Size = new System.Drawing.Size(600, 1307);
      this.actionsPanel.TabIndex = 4;
      this.actionsPanel.Visible = false;
      this.actionsPanel.SizeChanged += new System.EventHandler(this.actionsPanel_SizeChanged);
      //
      // splitter1
      //
      this.splitter1.BackColor = System.Drawing.SystemColors.ControlLight;
      this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
      this.splitter1.Location = new System.Drawing.Point(726, 99);
      this.splitter1.Margin = new System.Windows.Forms.Padding(4);
      this.splitter1.Name = "splitter1";
      this.splitter1.Size = new System.Drawing.Size(10, 1307);
      this.splitter1.TabIndex = 5;
      this.splitter1.TabStop = false;
      this.splitter1.Visible = false;
      //
      // canvas
      //
      this.canvas.AcceptsTab = true;
      this.canvas.AllowDrop = true;
      this.canvas.AutoWordSelection = true;
      this.canvas.BackColor = System.Drawing.Color.White;
      this.canvas.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.canvas.Dock = System.Windows.Forms.DockStyle.Fill;
      this.canvas.Location = new System.Drawing.Point(0, 99);
      this.canvas.Margin = new System.Windows.Forms.Padding(0);
      this.canvas.Name = "canvas";
      this.canvas.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.ForcedVertical;
      this.canvas.ShowSelectionMargin = true;
      this.canvas.Size = new System.Drawing.Size(726, 1307);
      this.canvas.TabIndex = 1;
      this.canvas.Text = "";
      this.canvas.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.canvas_LinkClicked);
      this.canvas.TextChanged += new System.EventHandler(this.canvas_TextChanged);
      //
      // DocumentForm
      //
      this.AllowDrop = true;
      this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(1336, 1406);
      this.Controls.Add(this.canvas);
      this.Controls.Add(this.splitter1);
      this.Controls.Add(this.actionsPanel);
      this.Controls.Add(this.debug);
      this.Controls.Add(this.toolStrip);
      this.Controls.Add(mainMenu);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MainMenuStrip = mainMenu;
      this.Margin = new System.Windows.Forms.Padding(6);
      this.MinimumSize = new System.Drawing.Size(604, 367);
      this.Name = "DocumentForm";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
      this.Text = AppTitle;
      this.Deactivate += new System.EventHandler(this.DocumentForm_Deactivate);
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HandleClosing);
      this.Load += new System.EventHandler(this.DocumentForm_Load);
      this.DragDrop += new System.Windows.Forms.DragEventHandler(this.DocumentForm_DragDrop);
      this.DragEnter += new System.Windows.Forms.DragEventHandler(this.DocumentForm_DragEnter);
      this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.DocumentForm_MouseMove);
      this.Resize += new System.EventHandler(this.DocumentForm_Resize);
      mainMenu.ResumeLayout(false);
      mainMenu.PerformLayout();
      this.toolStrip.ResumeLayout(false);
      this.toolStrip.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    System.Windows.Forms.ToolStripMenuItem mainMenuFile;
    System.Windows.Forms.ToolStripMenuItem newToolStripMenuItem;
    System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
    System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
    Canvas canvas;
    System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
    System.Windows.Forms.ContextMenuStrip nothingContextMenu;
    System.Windows.Forms.ToolStripMenuItem mainMenuEdit;
    System.Windows.Forms.ToolStripMenuItem mainMenuUndo;
    System.Windows.Forms.ToolStripMenuItem mainMenuRedo;
    System.Windows.Forms.SaveFileDialog saveDialog;
    System.Windows.Forms.OpenFileDialog openDialog;
    System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
    System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
    System.Windows.Forms.ToolStrip toolStrip;
    System.Windows.Forms.ToolStripButton toolStripFileNew;
    System.Windows.Forms.ToolStripButton toolStripFileOpen;
    System.Windows.Forms.ToolStripButton toolStripFileSave;
    System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
    System.Windows.Forms.ToolStripButton toolStripEditUndo;
    System.Windows.Forms.ToolStripButton toolStripEditRedo;
    System.Windows.Forms.ToolStripMenuItem mainMenuHelpIntroduction;
    System.Windows.Forms.ToolStripMenuItem mainMenuHelpExamples;
    System.Windows.Forms.ToolStripMenuItem mainMenuHelpReference;
    System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
    System.Windows.Forms.ToolStripMenuItem mainMenuAbout;
    System.Windows.Forms.Label debug;
    System.Windows.Forms.ToolStripSeparator toolStripMenuItem5;
    System.Windows.Forms.ToolStripMenuItem mainMenuHelpCalcaWebsite;
    System.Windows.Forms.ToolStripMenuItem mainMenuFileOpenInNewWindow;
    System.Windows.Forms.ToolStripMenuItem mainMenuCut;
    System.Windows.Forms.ToolStripMenuItem mainMenuCopy;
    System.Windows.Forms.ToolStripMenuItem mainMenuPaste;
    System.Windows.Forms.ToolStripMenuItem formatToolStripMenuItem;
    System.Windows.Forms.ToolStripMenuItem mainMenuIncreaseFontSize;
    System.Windows.Forms.ToolStripMenuItem mainMenuDecreaseFontSize;
    System.Windows.Forms.ToolStripMenuItem mainMenuNormalFontSize;
    System.Windows.Forms.ToolStripSeparator toolStripMenuItem6;
    System.Windows.Forms.ToolStripMenuItem mainMenuPrint;
    System.Windows.Forms.PrintDialog printDialog;
    System.Drawing.Printing.PrintDocument printDocument;
    System.Windows.Forms.PageSetupDialog pageSetupDialog;
    System.Windows.Forms.ToolStripMenuItem mainMenuPrintPreview;
    System.Windows.Forms.PrintPreviewDialog printPreviewDialog;
    System.Windows.Forms.ToolStripMenuItem mainMenuPageSetup;
    System.Windows.Forms.ToolStripSeparator toolStripMenuItem7;
    System.Windows.Forms.ToolStripMenuItem mainMenuIncreasePrecision;
    System.Windows.Forms.ToolStripMenuItem mainMenuDecreasePrecision;
    System.Windows.Forms.ToolStripMenuItem mainMenuFileOpenRecent;
    System.Windows.Forms.ToolStripSeparator toolStripMenuItem8;
    System.Windows.Forms.ToolStripMenuItem farfToolStripMenuItem;
    System.Windows.Forms.Panel actionsPanel;
    System.Windows.Forms.Splitter splitter1;
    System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    System.Windows.Forms.ToolStripMenuItem mainMenuView;
    System.Windows.Forms.ToolStripMenuItem mainMenuPlots;
    System.Windows.Forms.ToolStripButton toolStripViewPlots;
    System.Windows.Forms.ToolStripMenuItem mainMenuHelpPlots;
    System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
  }
}
