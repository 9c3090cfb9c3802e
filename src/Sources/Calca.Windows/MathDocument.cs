/*
 * Holds one document's MathText, its file path and an unsaved-changes flag, and keeps undo and
 * redo as stacks of whole-text snapshots. Commit pushes the text recorded at the previous commit
 * or restore, then records Math's current text in currentText. Undo and Redo move snapshots
 * between the stacks through Restore. InitializeUndo should run once the text is loaded; otherwise
 * currentText is still null when the first Commit pushes it. Changes are announced by property
 * name through PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace Calca.Windows
{
  // A Calca document: its MathText, its file, whether it has unsaved changes, and undo/redo of text snapshots.
  class MathDocument : INotifyPropertyChanged
  {
    class Snapshot
    {
      public string Text;
      public string Message;
    }

    readonly Stack<Snapshot> undoStack = new Stack<Snapshot>();
    readonly Stack<Snapshot> redoStack = new Stack<Snapshot>();
    string currentText;

    public MathText Math { get; private set; }
    public string Path { get; private set; }
    public bool HasUnsavedChanges { get; private set; }

    public event PropertyChangedEventHandler PropertyChanged;

    public MathDocument()
    {
      try
      {
        // UnitIndex is static, so all documents share the unit definitions read from the
        // resources. If reading throws, the error is swallowed and UnitIndex stays null, so the
        // next new document tries again.
        if (MathText.UnitIndex == null)
        {
          MathText.UnitIndex = MathText.ReadDefinitions(new StringReader(Properties.Resources.Units));
        }
      }
      catch (Exception)
      {
      }
      Math = new MathText();
      Math.NumberPrecision = Properties.Settings.Default.Precision;
      Math.SetText(MathText.NewDocHeader(CultureInfo.CurrentUICulture));
    }

    public string Title
    {
      get { return Path != null ? System.IO.Path.GetFileNameWithoutExtension(Path) : "Untitled"; }
    }

    public bool CanUndo { get { return undoStack.Count > 0; } }
    public string UndoMessage { get { return CanUndo ? undoStack.Peek().Message : ""; } }
    public bool CanRedo { get { return redoStack.Count > 0; } }
    public string RedoMessage { get { return CanRedo ? redoStack.Peek().Message : ""; } }

    public void InitializeUndo()
    {
      undoStack.Clear();
      redoStack.Clear();
      currentText = Math.TextData;
      OnPropertyChanged("CanUndo");
    }

    // Records the text of Math as a change that can be undone
    public void Commit(string message)
    {
      // The snapshot holds the text from before this change, labelled with the message of the
      // change that an undo would reverse.
      undoStack.Push(new Snapshot { Text = currentText, Message = message });
      // A new edit discards the redo history.
      redoStack.Clear();
      currentText = Math.TextData;
      HasUnsavedChanges = true;
      OnPropertyChanged("HasUnsavedChanges");
    }

    public void Undo()
    {
      Restore(undoStack, redoStack);
    }

    public void Redo()
    {
      Restore(redoStack, undoStack);
    }

    void Restore(Stack<Snapshot> from, Stack<Snapshot> to)
    {
      if (from.Count == 0)
      {
        return;
      }
      var snapshot = from.Pop();
      // The current text goes onto the opposite stack under the same message, so an Undo followed
      // by a Redo returns to the same text.
      to.Push(new Snapshot { Text = currentText, Message = snapshot.Message });
      currentText = snapshot.Text;
      Math.SetText(currentText);
      HasUnsavedChanges = true;
      OnPropertyChanged("HasUnsavedChanges");
    }

    public void Open(string path)
    {
      var text = File.ReadAllText(path, Encoding.UTF8);
      Math.SetText(text);
      var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
      // Only .md and .markdown, in any letter case, turn on Markdown formatting; every other
      // extension opens as plain text.
      Math.FormattingMode = extension == ".md" || extension == ".markdown" ? FormattingMode.Markdown : FormattingMode.PlainText;
      Path = path;
      HasUnsavedChanges = false;
      OnPropertyChanged("Path");
    }

    public void Save()
    {
      Save(Path);
    }

    public void Save(string path)
    {
      // UTF8Encoding(false) writes the file without a byte order mark.
      File.WriteAllText(path, Math.TextData, new UTF8Encoding(false));
      Path = path;
      HasUnsavedChanges = false;
      OnPropertyChanged("Path");
    }

    void OnPropertyChanged(string name)
    {
      var handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }
  }
}
