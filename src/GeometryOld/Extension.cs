/*
 * Converts an ImageSharp RgbaVector pixel into a Color by copying its four channels.
 */
using zaldarel.Geometry;
using zaldarel.Geometry2D;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;

namespace zaldarel.GeometryOld
{
    public static class Extension
    {
        static Color ToColor(RgbaVector v) => new Color(v.R, v.G, v.B, v.A);
    }
}
