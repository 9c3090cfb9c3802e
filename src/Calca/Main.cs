/*
 * Starts the Cocoa app by initializing AppKit, then running its main loop.
 */
using Foundation;
using AppKit;

namespace Calca.Mac
{
	static class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();
			NSApplication.Main (args);
		}
	}
}
