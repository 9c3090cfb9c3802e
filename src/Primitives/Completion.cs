using Praeclarum.UI;

namespace Calca
{
    /// <summary>
    /// A completion for a given text.
    /// </summary>
    public class Completion
    {
        /// <summary>
        /// The completion text.
        /// </summary>
        public string Text;

        /// <summary>
        /// The completion source.
        /// </summary>
        public CompletionSource Source;
    }
}
