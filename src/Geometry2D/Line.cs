using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel.Geometry2D
{
	public partial class Line<T> : Geometry<Line<T>, T> where T : IComparable<T>
	{
		protected Vector<T> _A;
		public Vector<T> A
		{
			get
			{
				return this._A;
			}
			// Setting A may land the value in B once the pair is reordered.
			set
			{
				this.Assign(value, this._B);
			}
		}
		protected Vector<T> _B;
		public Vector<T> B
		{
			get
			{
				return this._B;
			}
			set
			{
				this.Assign(this._A, value);
			}
		}
		public override Int32 Count
		{
			get
			{
				return 2;
			}
		}
		public override Vector<T> this[Int32 index]
		{
			get
			{
				return index switch
				{
					0 => this.A,
					1 => this.B,
					_ => throw new IndexOutOfRangeException(),
				};
			}
			set
			{
				switch (index)
				{
					case 0:
						this.A = value;
						break;
					case 1:
						this.B = value;
						break;
					default:
						throw new IndexOutOfRangeException();
				}
			}
		}
		/// <summary>
		/// Keeps the smaller point in _A, so the segments A to B and B to A are equal and hash the
		/// same.
		/// </summary>
		protected void Assign(in Vector<T> A, in Vector<T> B)
		{
			if (A.CompareTo(B) < 0)
			{
				this._A = A;
				this._B = B;
			}
			else
			{
				this._A = B;
				this._B = A;
			}
			// Clears the cached hash because the points changed.
			this.HashCode = null;
		}

		public Line(in Vector<T> A = default, in Vector<T> B = default)
		{
			this.Assign(A, B);
		}

		/// <summary>
		/// Missing points fall back to default, and any points after the second are ignored.
		/// </summary>
		public Line(IEnumerable<Vector<T>> enumable)
		{
			var enumerator = enumable.GetEnumerator();
			var A = enumerator.MoveNext() ? enumerator.Current : default;
			var B = enumerator.MoveNext() ? enumerator.Current : default;
			this.Assign(A, B);
		}

		public Vector<T>? Intersect(Line<T> L, bool LineSegment = true)
		{
			T t, u;
			return this.Intersect(L, out t, out u, LineSegment);
		}

		public override string ToString()
		{
			return Json.ToJson(this, true);
		}
	}
}
