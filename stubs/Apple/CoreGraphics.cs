// Replaces part of Xamarin.Mac's CoreGraphics (stand-in of the Apple APIs): the geometry the Mac front-end uses.
namespace CoreGraphics
{
	public struct CGSize
	{
		public nfloat Width;
		public nfloat Height;

		public CGSize (nfloat width, nfloat height)
		{
			Width = width;
			Height = height;
		}
	}

	public struct CGRect
	{
		public nfloat X;
		public nfloat Y;
		public nfloat Width;
		public nfloat Height;

		public CGRect (nfloat x, nfloat y, nfloat width, nfloat height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public CGSize Size { get { return new CGSize (Width, Height); } }

		public bool Contains (CGRect rect)
		{
			return X <= rect.X && Y <= rect.Y && rect.X + rect.Width <= X + Width && rect.Y + rect.Height <= Y + Height;
		}
	}
}
