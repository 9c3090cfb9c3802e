// Replaces part of the Praeclarum library: ITextEditor, the editor view the document changes through.
using System;

namespace Praeclarum.UI
{
	public interface ITextEditor
	{
		// Runs the change on the UI thread
		void Modify (Action action);
		StringRange SelectedRange { get; set; }
		void ReplaceText (StringRange range, string text);
	}
}
