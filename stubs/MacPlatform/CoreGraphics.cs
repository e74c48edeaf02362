// Stand-in for the macOS platform: CoreGraphics geometry (points, sizes, rectangles).
using System.Runtime.InteropServices;

namespace CoreGraphics
{
	/// <summary>
	/// Holds NFloat coordinates, and ToString writes them in braces, such as {1, 2}.
	/// </summary>
	public struct CGPoint
	{
		public CGPoint(NFloat x, NFloat y) { X = x; Y = y; }
		public NFloat X { get; set; }
		public NFloat Y { get; set; }
		public override string ToString() => $"{{{X}, {Y}}}";
	}

	public struct CGSize
	{
		public CGSize(NFloat width, NFloat height) { Width = width; Height = height; }
		internal NFloat Width;
		internal NFloat Height;
	}

	public struct CGRect
	{
		internal CGRect(NFloat x, NFloat y, NFloat width, NFloat height) { X = x; Y = y; Width = width; Height = height; }
		public NFloat X { get; }
		public NFloat Y { get; }
		public NFloat Width { get; }
		internal NFloat Height { get; }
		public NFloat Left => X;
		public NFloat Top => Y;
		public CGPoint Location => new CGPoint(X, Y);
		public override string ToString() => $"{{{X}, {Y}, {Width}, {Height}}}";
	}
}
