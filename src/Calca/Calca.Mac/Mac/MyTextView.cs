/*
 * Gives the shared text style a native attribute wrapper and a dark-appearance flag, read each
 * time a style is constructed.
 */
using System;
using Foundation;
using AppKit;
using Praeclarum;
using Praeclarum.Graphics;

namespace Calca.Mac
{
	public class MacTextStyle : TextStyle
	{
		public MacTextStyle (float scale, string codeFontName = null, string boldCodeFontName = null) : base (scale, codeFontName, boldCodeFontName, n => new NativeStringAttributesWrapper (n), false, IsDarkAppearance)
		{
		}

		public static bool IsDarkAppearance
		{
			get {
				try {
					// Light system text (red above 0.5 in device RGB) means a dark appearance; any
					// error falls back to light.
					return NSColor.Text.UsingColorSpace (NSColorSpace.DeviceRGBColorSpace).RedComponent > 0.5f;
				} catch (Exception ex) {
					Log.Error ("Failed to determin dark mode", ex);
					return false;
				}
			}
		}
	}
}
