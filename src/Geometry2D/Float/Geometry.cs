/*
 * Base for shapes made of an ordered run of vectors, giving them ordering, equality, hashing and a
 * null-aware ==, all computed from the vertices read by enumeration. The type parameter is the
 * concrete shape, so comparisons take that shape directly. The hash is cached in HashCode, which
 * Line, Quadrilateral and Triangle reset to null in their Assign methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel.Geometry2D.Float
{
    public abstract class Geometry<TGeometry> : IndexedEnumerable<Vector>, IComparable<TGeometry>
        where TGeometry : Geometry<TGeometry>
    {
        protected int? HashCode = null;

        protected Geometry() { }

        public virtual int CompareTo(TGeometry o)
        {
            if (o == null) return 1;

            IEnumerator<Vector> itr0 = GetEnumerator(),
                itr1 = o.GetEnumerator();

            // Shapes with fewer vertices sort first; equal counts fall through to a lexicographic
            // comparison, vertex by vertex.
            int rtn = Count.CompareTo(o.Count);

            if(rtn != 0)
                return rtn;

            while(itr0.MoveNext() && itr1.MoveNext())
                if ((rtn = itr0.Current.CompareTo(itr1.Current)) != 0)
                    return rtn;

            return Enumerable.Count<Vector>(this).CompareTo(Enumerable.Count<Vector>(o));
        }

        public override bool Equals(object o)
        {
            if (o == null || this.GetType() != o.GetType())
                return false;
            
            if(base.Equals(o))
                return true;

            IEnumerator<Vector> itr0 = GetEnumerator(),
                itr1 = ((TGeometry)o).GetEnumerator();

            while (itr0.MoveNext() && itr1.MoveNext())
                if (!itr0.Current.Equals(itr1.Current))
                    return false;

            return Enumerable.Count<Vector>(this).Equals(Enumerable.Count<Vector>((TGeometry)o));
        }

        public override int GetHashCode()
        {
            if(HashCode == null)
            {
                // Example for vertices with hashes h0 and h1: ((17·31 + h0)·31 + h1).
                HashCode = 17;

                foreach(Vector i in this)
                    HashCode = HashCode * 31 + i.GetHashCode();
            }

            return (int)HashCode;
        }

        /// <summary>
        /// Two nulls are equal; a single null defers to the non-null side's Equals, which returns
        /// false for null.
        /// </summary>
        public static bool operator ==(Geometry<TGeometry> a, Geometry<TGeometry> b)
            => a is object ? a.Equals(b) : b is object ? b.Equals(a) : true;

        public static bool operator !=(Geometry<TGeometry> a, Geometry<TGeometry> b)
            => !(a == b);
    }
}
