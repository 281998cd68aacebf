/*
 * Represents a two-point 2D line or segment whose endpoints are always kept ordered by Vector
 * CompareTo, and finds where it crosses another line. Every write, whether through A, B, the
 * indexer or a constructor, goes through Assign, which sorts the pair and clears the cached hash.
 * Intersect solves both lines in parametric form and can reject points that fall outside either
 * segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel.Num;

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
		/// The smaller endpoint becomes _A, so setting A to a point beyond B swaps them, and the
		/// new value is then read back from B. Resetting HashCode keeps the cached hash from
		/// Geometry in step with the endpoints.
		/// </summary>
		protected void Assign(Vector<T> A, Vector<T> B)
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
			this.HashCode = null;
		}

		public Line(in Vector<T> A = default, in Vector<T> B = default)
		{
			this.Assign(A, B);
		}

		public Line(IEnumerable<Vector<T>> enumable)
		{
			using var enumerator = enumable.GetEnumerator();
			// Takes the first two items; any missing item becomes default.
			var A = enumerator.MoveNext() ? enumerator.Current : default;
			var B = enumerator.MoveNext() ? enumerator.Current : default;
			this.Assign(A, B);
		}

		/// <summary>
		/// t is the fraction along this line and u along L; null when parallel, or when
		/// LineSegment and t or u is outside 0..1.
		/// </summary>
		public Vector<T>? Intersect(Line<T> L, out T t, out T u, bool LineSegment = true)
		{
			t = u = Num<T>.Zero;
			// de is the cross product of the two direction vectors. Zero means the lines are
			// parallel or collinear, and both cases return null with t and u left at zero.
			var de = L.B.y.Minus(L.A.y).Multiply(B.x.Minus(A.x)).Minus(L.B.x.Minus(L.A.x).Multiply(B.y.Minus(A.y)));
			if (de.CompareTo(Num<T>.Zero) == 0) return null;
			var numeA = L.B.x.Minus(L.A.x).Multiply(A.y.Minus(L.A.y)).Minus(L.B.y.Minus(L.A.y).Multiply(A.x.Minus(L.A.x)));
			var numeB = B.x.Minus(A.x).Multiply(A.y.Minus(L.A.y)).Minus(B.y.Minus(A.y).Multiply(A.x.Minus(L.A.x)));
			// For example, this (0, 0)-(2, 2) and L (0, 2)-(2, 0) give de = -8, numeA = -4 and
			// numeB = -4, so t = u = 0.5 and the point is (1, 1). Because endpoints are sorted, t
			// is measured from the smaller endpoint.
			t = numeA.Divide(de);
			u = numeB.Divide(de);
			// t and u stay set even when the segment test rejects the point.
			if (LineSegment && (t.CompareTo(Num<T>.Zero) < 0 || t.CompareTo(Num<T>.One) > 0 || u.CompareTo(Num<T>.Zero) < 0 || u.CompareTo(Num<T>.One) > 0))
				return null;
			return new Vector<T>(t.Multiply(B.x.Minus(A.x)).Plus(A.x), t.Multiply(B.y.Minus(A.y)).Plus(A.y));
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
