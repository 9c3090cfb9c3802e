// Replaces part of the Praeclarum library: Log, messages and errors written to the console's streams.
using System;

namespace Praeclarum
{
	public static class Log
	{
		public static void Error (Exception ex)
		{
			Console.Error.WriteLine ("ERROR: " + ex);
		}

		public static void Error (string message, Exception ex)
		{
			Console.Error.WriteLine ("ERROR: " + message + ": " + ex);
		}

		public static void Info (string message)
		{
			Console.WriteLine (message);
		}
	}
}
