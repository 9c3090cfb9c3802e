// Replaces part of the Praeclarum library: CompletionSource, where a completion comes from (completions sort by it).
namespace Praeclarum.UI
{
	public enum CompletionSource
	{
		Unit,
		Internal,
		UserVariable,
	}
}
