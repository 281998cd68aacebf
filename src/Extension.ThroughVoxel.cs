// Another version that nothing calls, kept out of the build (see README): written against an
// older Ray API.
using System.Collections.Generic;
using zaldarel.Geometry;
using Vector3D = zaldarel.Geometry.Vector<int>;

namespace zaldarel
{
    public static partial class Extension
    {
        /// <summary>
        /// Steps a ray from Start toward End across the three axis-aligned planes, with at most 100
        /// steps. It stops early when the next start point is NaN.
        /// </summary>
        public static IEnumerable<Vector3D> ThroughVoxel(this Vector<float> Start, Vector<float> End)
        {
            var ray = new Ray<float>(Start, End - Start);
            var planes = new Vector<float>[] { new Vector<float>(1, 0, 0), new Vector<float>(0, 1, 0), new Vector<float>(0, 0, 1) }.To(v => new Plane3D(v, ray.Start));
            var CurPos = new Vector<float>(0, 0, 0);
            for (int i = 0; i < 100 && (CurPos - End).Length > 1; i++)
            {
                var rayPlane = planes.Min(p => new RayPlane<float>(ray, p));
                var nextRay = new Ray<float>(rayPlane.CurPos, ray.Direction);
                if (nextRay.Start.isNaN)
                    yield break;
                foreach (var v in planes)
                    v.Position = nextRay.Start;
            }
        }
    }
}
