using System;

namespace zaldarel.Geometry
{
    public class Ray<T> where T : IComparable<T>
    {

        public Vector<T> Origin;
        public Vector<T> Direction;

        public Ray() { }
        public Ray(in Vector<T> Origin = default, in Vector<T> Direction = default)
        {
            this.Origin = Origin;
            this.Direction = Direction;
        }

        /// <summary>
        /// Uses the same 527/31 hash pattern as Vector, combining origin and then direction.
        /// </summary>
        public override int GetHashCode() => (527 + Origin.GetHashCode()) * 31 + Direction.GetHashCode();
        public static bool operator ==(Ray<T> a, Ray<T> b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Ray<T> a, Ray<T> b) => !(a == b);
    }

    public partial class RayPlane<T> : Ray<T> where T : IComparable<T>
    {

        /// <summary>
        /// Copies both endpoints to locals so they can be passed by readonly reference.
        /// </summary>
        public Vector<T>? IntersectPoint(Line<T> L)
        {
            var A = L.A;
            var B = L.B;
            return IntersectPoint(in A, in B);
        }
    }

}
