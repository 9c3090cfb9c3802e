// Replaces part of the Praeclarum library: its AppKit helpers. A rich text over an NSMutableAttributedString, text
// attributes as AppKit attributes, the range / colour / rectangle conversions, and MergeInto for lists of views.
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Praeclarum.Graphics;

namespace Praeclarum
{
	public class NSMutableAttributedStringWrapper : IRichText
	{
		public NSMutableAttributedString AttributedText { get; private set; }

		public NSMutableAttributedStringWrapper (string text) : this (new NSMutableAttributedString (text))
		{
		}

		public NSMutableAttributedStringWrapper (NSMutableAttributedString attributedText)
		{
			AttributedText = attributedText;
		}

		public void AddAttributes (IRichTextAttributes attributes, StringRange range)
		{
			var r = range.FitIn ((int)AttributedText.Length);
			if (r.Length > 0)
				AttributedText.AddAttributes (((NativeStringAttributesWrapper)attributes).Attributes, r.ToNSRange ());
		}
	}

	// Text attributes kept as the AppKit attributes that show them
	public class NativeStringAttributesWrapper : IRichTextAttributes
	{
		string fontName;
		float fontSize;
		UnderlineStyle underlineStyle;
		Color underlineColor;
		Color foregroundColor;
		Color backgroundColor;
		string link;

		public string ClassName { get; private set; }
		public NSMutableDictionary Attributes { get; private set; }

		public NativeStringAttributesWrapper (string className)
		{
			ClassName = className;
			Attributes = new NSMutableDictionary ();
		}

		public string FontName {
			get { return fontName; }
			set { fontName = value; SetFont (); }
		}

		public float FontSize {
			get { return fontSize; }
			set { fontSize = value; SetFont (); }
		}

		void SetFont ()
		{
			if (fontName != null && fontSize > 0)
				Attributes[NSStringAttributeKey.Font] = NSFont.FromFontName (fontName, fontSize);
		}

		public UnderlineStyle UnderlineStyle {
			get { return underlineStyle; }
			set {
				underlineStyle = value;
				Attributes[NSStringAttributeKey.UnderlineStyle] = NSNumber.FromInt32 (value == UnderlineStyle.Thick ? 2 : value == UnderlineStyle.Single ? 1 : 0);
			}
		}

		public Color UnderlineColor {
			get { return underlineColor; }
			set { underlineColor = value; Attributes[NSStringAttributeKey.UnderlineColor] = value.GetNSColor (); }
		}

		public Color ForegroundColor {
			get { return foregroundColor; }
			set { foregroundColor = value; Attributes[NSStringAttributeKey.ForegroundColor] = value.GetNSColor (); }
		}

		public Color BackgroundColor {
			get { return backgroundColor; }
			set { backgroundColor = value; Attributes[NSStringAttributeKey.BackgroundColor] = value.GetNSColor (); }
		}

		public string Link {
			get { return link; }
			set { link = value; Attributes[NSStringAttributeKey.Link] = (NSString)value; }
		}
	}

	public static class CTStringAttributesWrapper
	{
		public static readonly NSString ForegroundColorAttributeName = NSStringAttributeKey.ForegroundColor;
		public static readonly NSString BackgroundColorAttributeName = NSStringAttributeKey.BackgroundColor;
	}

	public static class AppKitConversions
	{
		public static StringRange ToStringRange (this NSRange range)
		{
			return new StringRange ((int)range.Location, (int)range.Length);
		}

		public static NSRange ToNSRange (this StringRange range)
		{
			return new NSRange (range.Location, range.Length);
		}

		public static NSColor GetNSColor (this Color color)
		{
			return NSColor.FromRgba (color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
		}

		public static Color GetColor (this NSColor color)
		{
			var c = color.UsingColorSpace (NSColorSpace.DeviceRGBColorSpace);
			return Color.FromArgb (ToByte (c.AlphaComponent), ToByte (c.RedComponent), ToByte (c.GreenComponent), ToByte (c.BlueComponent));
		}

		static int ToByte (nfloat component)
		{
			return (int)Math.Round ((double)component * 255);
		}

		public static RectangleF ToRectangleF (this CGRect rect)
		{
			return new RectangleF ((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
		}
	}
}

namespace Praeclarum.AppKit
{
	public static class ListMerge
	{
		// Makes the list follow items, in their order: an element that matches an item is kept and updated with
		// it, an item that none matches gets a new element, and the elements that match no item are removed
		public static void MergeInto<T, TItem> (this List<T> list, IEnumerable<TItem> items, Func<T, TItem, bool> match, Func<TItem, T> create, Action<T, TItem> update, Action<T> remove)
		{
			var old = list.ToList ();
			list.Clear ();
			foreach (var item in items) {
				var i = old.FindIndex (x => match (x, item));
				if (i >= 0) {
					var e = old[i];
					old.RemoveAt (i);
					update (e, item);
					list.Add (e);
				} else {
					list.Add (create (item));
				}
			}
			foreach (var e in old)
				remove (e);
		}
	}
}
