/*
 * Holds two private helpers over ImageSharp RgbaVector pixels: one copies the four channels into a
 * Color, and the other measures how far apart two colours are.
 */
using zaldarel.Color;

namespace zaldarel.Geometry
{
	public static class ExtensionOld
	{
		static Color.Color ToColor(SixLabors.ImageSharp.PixelFormats.RgbaVector v)
		{
			return new Color.Color(v.R, v.G, v.B, v.A);
		}

		/// <summary>
		/// Returns the squared RGBA distance with no square root taken; channel gaps of 0.1 in R
		/// and G alone give 0.02.
		/// </summary>
		static double ColorDifference(SixLabors.ImageSharp.PixelFormats.RgbaVector a, SixLabors.ImageSharp.PixelFormats.RgbaVector b)
		{
			return new Geometry4D.Vector<float>(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A).LengthSquared;
		}
	}
}
