// Replaces part of the Praeclarum library: Color, RectangleF and IView of Praeclarum.Graphics.
namespace Praeclarum.Graphics
{
	public struct Color
	{
		public int A { get; }
		public int R { get; }
		public int G { get; }
		public int B { get; }

		Color (int a, int r, int g, int b)
		{
			A = a;
			R = r;
			G = g;
			B = b;
		}

		public static Color FromArgb (int a, int r, int g, int b)
		{
			return new Color (a, r, g, b);
		}
	}

	public struct RectangleF
	{
		public float X { get; }
		public float Y { get; }
		public float Width { get; }
		public float Height { get; }

		public RectangleF (float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}
	}

	public interface IView
	{
		Color BackgroundColor { get; set; }
		RectangleF Bounds { get; }
	}
}
