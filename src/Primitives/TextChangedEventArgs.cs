using System;

namespace Calca
{
    /// <summary>
    /// Event arguments for a text change.
    /// </summary>
    public class TextChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Set when the user text changes.
        /// </summary>
        public bool TextChanged { get; set; }

        /// <summary>
        /// True when the formatting changed.
        /// </summary>
        public bool FormattingChanged { get; set; }
    }

    /// <summary>
    /// Handles a text change.
    /// </summary>
    public delegate void TextChangedEventHandler (object sender, TextChangedEventArgs e);
}
