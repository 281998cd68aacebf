/*
 * Gives shapes that are ordered sequences of Vector points value comparison, equality and a cached
 * hash built from those points. The self-referencing TGeometry parameter lets each shape compare
 * only against its own kind. Subclasses supply Count and the indexer. Any subclass that changes
 * its points must reset HashCode to null, as Line does in Assign.
 */
using System;
using System.Linq;
using System.Reflection.Emit;

namespace zaldarel.Geometry
{
    public abstract class Geometry<TGeometry, T> : IndexedEnumerable<Vector<T>>, System.IComparable<TGeometry>
     where TGeometry : Geometry<TGeometry, T>
     where T : IComparable<T>
    {
        public virtual int CompareTo(TGeometry o)
        {
            // The cast makes this use the overloaded == below, which is true for a null o, so null
            // sorts before every geometry.
            if ((Geometry<TGeometry, T>)o == null) return 1;

            var e1 = GetEnumerator();
            var e2 = o.GetEnumerator();

            // Shapes with fewer points come first. Only equal counts fall through to the
            // point-by-point comparison, which uses Vector's x-then-y-then-z order.
            int order = Count.CompareTo(o.Count);

            if (order != 0) return order;

            while (e1.MoveNext() && e2.MoveNext())
            {
                var v1 = e1.Current;
                var v2 = e2.Current;
                order = v1.CompareTo(v2);
                if (order != 0) return order;
            }

            return this.Count().CompareTo(o.Count());
        }
        public override bool Equals(object o)
        {
            if (o == null || GetType() != o.GetType())
                return false;
            else if (base.Equals(o))
                return true;

            var e1 = GetEnumerator();
            var e2 = ((TGeometry)o).GetEnumerator();

            while (e1.MoveNext() && e2.MoveNext())
                if (!e1.Current.Equals(e2.Current)) return false;

            return this.Count().Equals(((TGeometry)o).Count());
        }


        /// <summary>
        /// Null means not yet computed, and the first GetHashCode fills it. For example, two points
        /// hashing to h1 and h2 give (17*31 + h1)*31 + h2.
        /// </summary>
        protected int? HashCode = null;
        public override int GetHashCode()
        {
            if (HashCode == null)
            {
                HashCode = 17;
                foreach (var v in this)
                    HashCode = HashCode * 31 + v.GetHashCode();
            }
            return HashCode.Value;
        }
        public static bool operator ==(Geometry<TGeometry, T> a, Geometry<TGeometry, T> b) =>
           a is null ? b is null : a.Equals(b);
        public static bool operator !=(Geometry<TGeometry, T> a, Geometry<TGeometry, T> b) => !(a == b);
    }
    /// <summary>
    /// Result of an intersection: a Vector&lt;T&gt; or a Line&lt;T&gt;.
    /// </summary>
    public interface IIntersection { }
    /// <summary>
    /// Side of a plane, as the int that Vector.IsOn returns.
    /// </summary>
    public static class PlaneSide
    {
        public const int Negative = -1, Center = 0, Positive = 1;
    }
}
