/*
 * Serves as the base for 2D shapes viewed as ordered sequences of Vector points, giving
 * comparison, equality and a cached hash over those points. TGeometry is the derived type itself,
 * so CompareTo and the cast in Equals work on the concrete shape. Subclasses that change their
 * points must set HashCode back to null, as Line's Assign does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel.Geometry2D
{
	public abstract class Geometry<TGeometry, T> : IndexedEnumerable<Vector<T>>, IComparable<TGeometry>
		where TGeometry : Geometry<TGeometry, T>
		where T : IComparable<T>
	{
		/// <summary>
		/// Stays null until GetHashCode computes it.
		/// </summary>
		protected Int32? HashCode = null;

		public virtual Int32 CompareTo(TGeometry o)
		{
			// A null other makes this compare as greater.
			if (o == default(TGeometry)) return 1;
			var aE = this.GetEnumerator();
			var bE = o.GetEnumerator();
			// A shape with fewer points orders first; for equal counts, the first unequal point
			// decides.
			var compare = this.Count.CompareTo(o.Count);
			if (compare != 0) return compare;
			while (aE.MoveNext() && bE.MoveNext())
			{
				var a = aE.Current;
				var b = bE.Current;
				if ((compare = a.CompareTo(b)) != 0) return compare;
			}
			return Enumerable.Count(this).CompareTo(Enumerable.Count(o));
		}

		public override Boolean Equals(Object? o)
		{
			if (o == null || this.GetType() != o.GetType()) return false;
			if (base.Equals(o)) return true;
			var aE = this.GetEnumerator();
			var bE = ((TGeometry)o).GetEnumerator();
			while (aE.MoveNext() && bE.MoveNext()) if (!aE.Current.Equals(bE.Current)) return false;
			return Enumerable.Count(this).Equals(Enumerable.Count((TGeometry)o));
		}

		public static Boolean operator ==(Geometry<TGeometry, T>? a, Geometry<TGeometry, T>? b)
		{
			// Two nulls are equal, and a single null is unequal because Equals rejects null.
			return (object?)a != null ? a.Equals(b) : (object?)b != null ? b.Equals(a) : true;
		}

		public static Boolean operator !=(Geometry<TGeometry, T>? a, Geometry<TGeometry, T>? b)
		{
			return !(a == b);
		}

		public override Int32 GetHashCode()
		{
			if (!this.HashCode.HasValue)
			{
				this.HashCode = 17;
				foreach (var pos in this)
				{
					// Starts from seed 17, then sets hash = hash * 31 + point hash in enumeration
					// order; one point with hash h gives 527 + h.
					this.HashCode = this.HashCode * 31 + pos.GetHashCode();
				}
			}
			return this.HashCode.GetValueOrDefault();
		}
	}
}
