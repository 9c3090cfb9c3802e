// Replaces part of the Praeclarum library: StringRange, a run of characters in a text (start and length).
using System;

namespace Praeclarum
{
	public struct StringRange
	{
		public int Location { get; set; }
		public int Length { get; set; }

		public int End => Location + Length;

		public StringRange (int location, int length)
		{
			Location = location;
			Length = length;
		}

		public StringRange Offset (int offset)
		{
			return new StringRange (Location + offset, Length);
		}

		public StringRange WithLength (int length)
		{
			return new StringRange (Location, length);
		}

		// Ranges intersect when they share a character; an empty range (a caret) intersects a range it lies in or touches.
		public bool Intersects (StringRange other)
		{
			if (Length == 0 || other.Length == 0)
				return Location <= other.End && other.Location <= End;
			return Location < other.End && other.Location < End;
		}

		public bool Contains (StringRange other)
		{
			return Location <= other.Location && other.End <= End;
		}

		public string Substring (string text)
		{
			return text.Substring (Location, Length);
		}

		// Whether the characters of text in this range end with suffix
		public bool EndsWith (string suffix, string text)
		{
			return Length >= suffix.Length && Substring (text).EndsWith (suffix, StringComparison.Ordinal);
		}

		// This range clamped into a text of the given length
		public StringRange FitIn (int length)
		{
			var location = Math.Min (Math.Max (Location, 0), length);
			var end = Math.Min (Math.Max (End, location), length);
			return new StringRange (location, end - location);
		}
	}
}
