/*
 * Provides a generic 2D vector whose arithmetic goes through the Num extension methods, so T can
 * be any comparable numeric type, plus quadrilateral and triangle classes that keep their vertices
 * as such vectors. Vector<T> orders values by x, then y, and the shapes pass their vertices to
 * MinIndex to choose which one becomes A. Direction90 and Rotation90 meet Vector<T> here: a
 * direction converts to a unit axis vector, a vector snaps back to its dominant axis, and a
 * quarter turn rotates a vector by reading its components along inverse-rotated directions.
 */
using System;
using System.Collections.Generic;
using zaldarel.Num;
using Geo = zaldarel.Geometry;
using System.Collections;
using System.Linq;
using IndexType = System.Int32;

namespace zaldarel.Geometry2D
{
	public readonly partial struct Vector<T> : IIndexedEnumerable<T>, IComparable<Vector<T>> where T : IComparable<T>
	{
		public readonly T x;
		public readonly T y;

		public Vector(T x = default, T y = default)
		{
			this.x = x;
			this.y = y;
		}

		/// <summary>
		/// Takes the first two items in order, sets missing ones to default and ignores any extras,
		/// so [5] gives (5, default) and [1, 2, 3] gives (1, 2). The array and List conversions use
		/// this constructor.
		/// </summary>
		public Vector(IEnumerable<T> enumable)
		{
			using var En = enumable.GetEnumerator();
			x = En.MoveNext() ? En.Current : default;
			y = En.MoveNext() ? En.Current : default;
		}

		public override int GetHashCode()
		{
			var hash = 527;

			unchecked
			{
				hash = (hash + x.GetHashCode()) * 31;
				hash = hash + y.GetHashCode();
			}

			return hash;
		}
		public Vector<T> Normalized => this / Length;
		/// <summary>
		/// The z of (b-a)x(c-a) is zero.
		/// </summary>
		public bool IsCollinear(in Vector<T> b, in Vector<T> c) => b.x.Minus(x).Multiply(c.y.Minus(y)).CompareTo(b.y.Minus(y).Multiply(c.x.Minus(x))) == 0;
		public T Length
		{
			get => LengthSquared.Sqrt();
		}
		public T LengthSquared
		{
			get => x.Multiply(x).Plus( y.Multiply(y));
		}
		public T Dot(in Vector<T> b) => x.Multiply(b.x).Plus(y.Multiply(b.y));

		public Vector<T> Cross(in Vector<T> b) => new Vector<T>(x.Multiply(b.y), y.Multiply(b.x));

		/// <summary>
		/// Makes a clockwise quarter turn: (1, 0) becomes (0, -1) and (0, 1) becomes (1, 0).
		/// Rotated uses this as its sine axis.
		/// </summary>
		public Vector<T> Vertical => new Vector<T>(y,x.Negative());
		
		public T Radian(in Vector<T> b) => Math.Acos(Dot(in b).Divide(Length).Divide(b.Length).To<T, double>()).To<double, T>();
		public T Angle(in Vector<T> b) => Radian(in b).Multiply((180 / Math.PI).To<double, T>());
			
		
		/// <summary>
		/// 直角坐標系 x 指右 , y 指上
		/// DirectionRadian 回傳值 0~2PI,由 x 軸正向逆時針量起
		/// </summary>
		public T DirectionRadian => y.CompareTo(Num<T>.Zero) >= 0 ? Radian(Right) : Radian(Left).Plus(Math.PI.To<double, T>());

		/// <summary>
		/// DirectionRadian measures from Left and adds π when y is below zero, so (0, -1) gives 90
		/// + 180 = 270 and (1, -1) gives 135 + 180 = 315.
		/// </summary>
		public T DirectionAngle => DirectionRadian.Multiply((180 / Math.PI).To<double, T>());

		/// <param name="angle">旋轉幅度,單位是度,+-360是一圈,+是順時,-是逆時</param>
		public Vector<T> Rotated(T angle)
		{
			var radian = angle.To<T, double>() * Math.PI / 180d;
			// Normalizes first, so the result has unit length instead of the input's length: (2,
			// 0) rotated by 90 gives (1, 0)·cos + (0, -1)·sin, which is about (0, -1).
			var a = Normalized;
			var cos = Math.Cos(radian).To<double, T>();
			var sin = Math.Sin(radian).To<double, T>();
			var v = a.Vertical;
			
			return new Vector<T>(a[0].Multiply(cos).Plus(v[0].Multiply(sin)), a[1].Multiply(cos).Plus(v[1].Multiply(sin)));
		}

	

		public override string ToString() => Json.ToJson(this);

		public Vector<ToT> To<ToT>() where ToT : IComparable<ToT>
			=> new Vector<ToT>(x.To<T, ToT>(), y.To<T, ToT>());

		#region IIndexedEnumerable<T>
		public int Count => 2;

		public IEnumerator<T> GetEnumerator()
		{
			return new IndexedEnumerator<Vector<T>, T>(this);
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return new IndexedEnumerator<Vector<T>, T>(this);
		}

		public T this[IndexType index]
		{
			get => index switch
			{
				0 => x,
				1 => y,
				_ => throw new IndexOutOfRangeException()
			};
		}
		#endregion
		public static Vector<T> operator +(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Plus(b.x), a.y.Plus(b.y));
		public static Vector<T> operator -(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Minus(b.x), a.y.Minus(b.y));
		public static Vector<T> operator *(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Multiply(b.x), a.y.Multiply(b.y));
		public static Vector<T> operator /(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Divide(b.x), a.y.Divide(b.y));
		public static Vector<T> operator %(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Mod(b.x), a.y.Mod(b.y));

		public static Vector<T> operator +(in Vector<T> a, T b) => new Vector<T>(a.x.Plus(b), a.y.Plus(b));
		public static Vector<T> operator -(in Vector<T> a, T b) => new Vector<T>(a.x.Minus(b), a.y.Minus(b));
		public static Vector<T> operator *(in Vector<T> a, T b) => new Vector<T>(a.x.Multiply(b), a.y.Multiply(b));
		public static Vector<T> operator *(in Vector<T> a, double b) => new Vector<T>(a.x.Multiply(b), a.y.Multiply(b));
		public static Vector<T> operator /(in Vector<T> a, T b) => new Vector<T>(a.x.Divide(b), a.y.Divide(b));

		public static Vector<T> operator %(in Vector<T> a, T b) => new Vector<T>(a.x.Mod(b), a.y.Mod(b));


		public static Vector<T> operator -(in Vector<T> a) => new Vector<T>(a.x.Negative(), a.y.Negative());

		public Vector<T> Abs => new Vector<T>(x.Abs(), y.Abs());
		public Vector<T> Sqrt => new Vector<T>(x.Sqrt(), y.Sqrt());

		/// <summary>
		/// Orders x first and looks at y only when the x values tie, so (1, 9) &lt; (2, 0) and (1,
		/// 2) &lt; (1, 3). It returns T's own CompareTo result without clamping it to a sign.
		/// </summary>
		public int CompareTo(in Vector<T> b)
		{
			foreach (var i in Count.Range())
				if (this[i].CompareTo(b[i]) is var i1 && i1 != 0)
					return i1;

			return 0;
		}
		int IComparable<Vector<T>>.CompareTo(Vector<T> b) => CompareTo(b);
		/// <summary>
		/// These test for exactly 1 or -1, so they assume T's CompareTo returns only -1, 0 or 1, as
		/// int and float do.
		/// </summary>
		public static bool operator >(in Vector<T> a, in Vector<T> b) => a.CompareTo(in b) == 1;
		public static bool operator <(in Vector<T> a, in Vector<T> b) => a.CompareTo(in b) == -1;
		public static bool operator >=(in Vector<T> a, in Vector<T> b) => !(a.CompareTo(in b) == -1);
		public static bool operator <=(in Vector<T> a, in Vector<T> b) => !(a.CompareTo(in b) == 1);

		/// <summary>
		/// Equality needs the same runtime type and a CompareTo of zero, so == and != follow the
		/// same x-then-y comparison.
		/// </summary>
		public override bool Equals(object o)
		{
			if (o is null || GetType() != o.GetType()) return false;

			return CompareTo((Vector<T>)o)==0;
		}
		public static bool operator ==(in Vector<T> a, in Vector<T> b) => a.Equals(b);
		public static bool operator !=(in Vector<T> a, in Vector<T> b) => !a.Equals(b);

		
		public static implicit operator Vector<T>(in (T, T)            a) => new Vector<T>(a.Item1, a.Item2);
		public static explicit operator Geo.Vector<T>    (in Vector<T> a) => new Geo.Vector<T>(a.x, a.y);
		public static implicit operator Vector<T>        (T[]          a) => new Vector<T>(a);
		public static implicit operator Vector<T>        (List<T>      a) => new Vector<T>(a);
		
		#region Zero, One
		public static Vector<T> Zero { get; } = new Vector<T>(Num<T>.Zero, Num<T>.Zero);
		public static Vector<T> One { get; } = new Vector<T>(Num<T>.One, Num<T>.One);
		#endregion

		#region Left, Right, Up, Down
		/// <summary>
		///  直角坐標系 x 指右 , y 指上 , z 從螢幕指向你
		/// </summary>
		public static Vector<T> Left { get; }  = new Vector<T>(Num<T>.One.Negative(), Num<T>.Zero);
		public static Vector<T> Right { get;  }= new Vector<T>(Num<T>.One, Num<T>.Zero);
		public static Vector<T> Down { get; } = new Vector<T>(Num<T>.Zero, Num<T>.One.Negative());
		public static Vector<T> Up { get; } = new Vector<T>(Num<T>.Zero, Num<T>.One);
		#endregion
		
		/// <summary>
		/// Reads the signed component along a direction, with Left and Down negated, so (3, -2)
		/// gives 2 for Down and -3 for Left.
		/// </summary>
		public T this[Direction90 dir] =>
			dir.Value switch
			{
				0   => Num<T>.Negative(x),
				1   => x,
				2   => Num<T>.Negative(y),
				3   => y,
				_ => throw new ArgumentOutOfRangeException(nameof(dir)),
			};

		public static implicit operator Vector<T>(in Direction90 a)
			=> a.Value switch
			{
				0   => Left,
				1   => Right,
				2   => Down,
				3   => Up,
				_ => throw new ArgumentOutOfRangeException(),
			};

		/// <summary>
		/// Snaps to the axis whose absolute component MaxIndex picks, then uses that component's
		/// sign: (-3, 2) gives Left and (1, -4) gives Down. A zero vector throws.
		/// </summary>
		public static explicit operator Direction90(in Vector<T> v)
		{
			var l = new[] {Num<T>.Abs(v.x), Num<T>.Abs(v.y)};
			var maxi = l.MaxIndex();
			var s = v[maxi].CompareTo(Num<T>.Zero);
			if(s == 0) throw new ArgumentOutOfRangeException("Zero Vector No Direction");
			return (maxi switch
			{
				0   => s > 0 ? Direction90.Right : Direction90.Left,
				1   => s > 0 ? Direction90.Up : Direction90.Down,
			});
		}

		/// <summary>
		/// For Rot90 the inverse Rot270 sends Right to Up and Up to Left, so the result is (b.y,
		/// -b.x) and Right goes to Down, the same as Rotation90 * Direction90. For Rot180 the
		/// result is (-x, -y).
		/// </summary>
		public static Vector<T> operator *(Rotation90 a, Vector<T> b)
		{
			// a 是 把 right 轉去哪了,但我要的是把 b 轉到 right
			var a2 = a.Inversed;
			return new Vector<T>(b[a2 * Direction90.Right], b[a2 * Direction90.Up]);
		}

		/// <summary>
		/// Moves lhs toward rhs by at most clampedDelta and never past it: from 0 with a delta of
		/// 3, a target of 10 gives 3, a target of 2 gives 2 and a target of -10 gives -3. Equal
		/// ends take the second branch and stay put when clampedDelta is not negative.
		/// </summary>
		internal static T0 ol<T0>(T0 lhs, T0 rhs, T0 clampedDelta) where T0 : IComparable<T0>
		{
			var s = rhs.Minus(lhs);

			// clamped Move
			return s.CompareTo(Num<T0>.Zero) > 0
				?   lhs.Plus(new[] {s, clampedDelta}.Min())
				:   lhs.Minus(new[] {s.Negative(), clampedDelta}.Min());
		}
	}

	public partial class Quadrilateral<T> : Geometry<Quadrilateral<T>, T>, IPolygon<T> where T : IComparable<T>
	{
		#region Point
		/// <summary>
		/// Vertices in cyclic order, written through Assign, which rotates them so that the index
		/// MinIndex returns becomes _A.
		/// </summary>
		protected Vector<T>	_A, _B, _C, _D;

		public Vector<T> A
		{
			get => _A;
			// Setting a vertex runs Assign again on all four, so the new point may end up under a
			// different letter.
			set => Assign(value, _B, _C, _D);
		}
		public Vector<T> B
		{
			get => _B;
			set => Assign(_A, value, _C, _D);
		}
		public Vector<T> C
		{
			get => _C;
			set => Assign(_A, _B, value, _D);
		}
		public Vector<T> D
		{
			get => _D;
			set => Assign(_A, _B, _C, value);
		}
		#endregion
		#region Line
		public Line<T>  AB => new Line<T>(_A, _B);
		public Line<T>  BC => new Line<T>(_B, _C);
		public Line<T>  CD => new Line<T>(_C, _D);
		public Line<T>  DA => new Line<T>(_D, _A);

		public Line<T>[] Line => new[] {AB, BC, CD, DA};

		#endregion
		public override  int   Count => 4;

		public Vector<T>[] Vertex => new[] {A, B, C, D};

		/// <summary>
		/// The index is taken modulo Count, so 5 reads B, but a negative index leaves a negative
		/// remainder, so -1 reads A and a write through it changes nothing.
		/// </summary>
		public override Vector<T> this[int index]
		{
			get
			{
				switch (index % Count)
				{
					case 0 : return A;
					case 1 : return B;
					case 2 : return C;
					case 3 : return D;
				}
				return A;
			}
			set
			{
				switch (index % Count)
				{
					case 0: A = value; break;
					case 1: B = value; break;
					case 2: C = value; break;
					case 3: D = value; break;
				}
			}
		}

		protected void Assign(Vector<T> A, Vector<T> B, Vector<T> C, Vector<T> D)
		{
			// Rotates without reversing: for (5, 5), (0, 0), (1, 0), (0, 1), an index of 1 stores
			// (0, 0), (1, 0), (0, 1), (5, 5). This keeps the winding, so the same cycle listed
			// from different starts is stored the same way.
			switch (zaldarel.MinIndex(new[] {A, B, C, D}))
			{
				case 0 :
					this._A = A;
					this._B = B;
					this._C = C;
					this._D = D;
					break;
				case 1 :
					this._A = B;
					this._B = C;
					this._C = D;
					this._D = A;
					break;
				case 2 :
					this._A = C;
					this._B = D;
					this._C = A;
					this._D = B;
					break;
				case 3 :
					this._A = D;
					this._B = A;
					this._C = B;
					this._D = C;
					break;
			}

			HashCode = null;
		}

		public Quadrilateral(in Vector<T> A, in Vector<T> B, in Vector<T> C, in Vector<T> D) { Assign(A, B, C, D); }

		public Quadrilateral(IEnumerable<Vector<T>> enumable)
		{
			using var En = enumable.GetEnumerator();
			var A = En.MoveNext() ? En.Current : default;
			var B = En.MoveNext() ? En.Current : default;
			var C = En.MoveNext() ? En.Current : default;
			var D = En.MoveNext() ? En.Current : default;
			Assign(A, B, C, D);
		}

		/// <summary>
		/// Keeps _A first and walks the other way round, which flips the winding.
		/// </summary>
		public Quadrilateral<T> Reversed => new Quadrilateral<T>(_A, _D, _C, _B);
		IPolygon<T>        IPolygon<T>.Reversed => Reversed;

		public static Quadrilateral<T> operator -(Quadrilateral<T> a) => a.Reversed;

		public bool IsConvex
		{
			get
			{
				// For consecutive vertices a, b, c this gives the z of (b - a) × (c - b), which is
				// positive for a left turn at b and negative for a right turn.
				Func<Vector<T>, Vector<T>, Vector<T>, T> 區分凹凸 = (a, b, c) =>
					((b.x.Minus(a.x)).Multiply(c.y.Minus(b.y))).Minus(
					 b.y.Minus(a.y).Multiply(c.x.Minus(b.x)));
				var v1 = 區分凹凸(A, B, C);
				var v2 = 區分凹凸(B, C, D);
				var v3 = 區分凹凸(C, D, A);
				var v4 = 區分凹凸(D, A, B);

				// The shape counts as convex when all four turns share a sign, and a zero passes
				// either test, so collinear or repeated points still count. The square (0, 0), (1,
				// 0), (1, 1), (0, 1) gives 1 at every corner.
				if (v1.CompareTo(Num<T>.Zero) >= 0 && v2.CompareTo(Num<T>.Zero) >= 0 && v3.CompareTo(Num<T>.Zero) >= 0 && v4.CompareTo(Num<T>.Zero) >= 0 ||
					v1.CompareTo(Num<T>.Zero) <= 0 && v2.CompareTo(Num<T>.Zero) <= 0 && v3.CompareTo(Num<T>.Zero) <= 0 && v4.CompareTo(Num<T>.Zero) <= 0)
				{
					
					return true;
				}

				return false;
			}
		}
	}

	public partial class Triangle<T> : Geometry<Triangle<T>, T> , IPolygon<T> where T : IComparable<T>
	{
		#region Point
		protected Vector<T> _A, _B, _C;

		public Vector<T> A
		{
			get => _A;
			set => Assign(value, _B, _C);
		}
		public Vector<T> B
		{
			get => _B;
			set => Assign(_A, value, _C);
		}
		public Vector<T> C
		{
			get => _C;
			set => Assign(_A, _B, value);
		}
		#endregion
		#region Line
		public Line<T> AB => new Line<T>(_A, _B);
		public Line<T> BC => new Line<T>(_B, _C);
		public Line<T> CA => new Line<T>(_C, _A);

		public Line<T>[] Line => new[] {AB, BC, CA};

		#endregion
		public override  int   Count => 3;

		public Vector<T>[] Vertex => new[] {A, B, C};

		public override Vector<T> this[int index]
		{
			get
			{
				switch (index % Count)
				{
					case 0 : return A;
					case 1 : return B;
					case 2 : return C;
				}
				return A;
			}
			set
			{
				switch (index % Count)
				{
					case 0: A = value; break;
					case 1: B = value; break;
					case 2: C = value; break;
				}
			}
		}

		/// <summary>
		/// Works like the quadrilateral's Assign for three vertices: the index MinIndex returns
		/// becomes _A and the cyclic order is kept.
		/// </summary>
		protected void Assign(Vector<T> A, Vector<T> B, Vector<T> C)
		{
			switch (zaldarel.MinIndex(new[] {A, B, C}))
			{
				case 0 :
					this._A = A;
					this._B = B;
					this._C = C;
					break;
				case 1 :
					this._A = B;
					this._B = C;
					this._C = A;
					break;
				case 2 :
					this._A = C;
					this._B = A;
					this._C = B;
					break;
			}

			HashCode = null;
		}

		public Triangle(in Vector<T> A, in Vector<T> B, in Vector<T> C) { Assign(A, B, C); }

		public Triangle(IEnumerable<Vector<T>> enumable)
		{
			using var En = enumable.GetEnumerator();
			var A = En.MoveNext() ? En.Current : default;
			var B = En.MoveNext() ? En.Current : default;
			var C = En.MoveNext() ? En.Current : default;
			Assign(A,B,C);
		}

		public Triangle<T> Reversed => new Triangle<T>(_A, _C, _B);
		IPolygon<T>        IPolygon<T>.Reversed => Reversed;
		public static Triangle<T> operator -(Triangle<T> a) => a.Reversed;

		public bool IsCollinear  => _A.IsCollinear(_B, _C);
		/// <summary>
		/// True when a has an edge running the opposite way to one of this triangle's edges: a.A ==
		/// A with a.B == C means a goes from A to C where this goes from C to A. Two neighbours
		/// wound the same way share an edge like this; an edge shared in the same direction does
		/// not count.
		/// </summary>
		public bool IsConnected(Triangle<T> a)
		{
			if (a.A.Equals(A) && a.B.Equals(C) ||
				a.A.Equals(B) && a.B.Equals(A) ||
				a.A.Equals(C) && a.B.Equals(B) ||
				a.B.Equals(A) && a.C.Equals(C) ||
				a.B.Equals(B) && a.C.Equals(A) ||
				a.B.Equals(C) && a.C.Equals(B) ||
				a.C.Equals(A) && a.A.Equals(C) ||
				a.C.Equals(B) && a.A.Equals(A) ||
				a.C.Equals(C) && a.A.Equals(B))
				return true;
			return false;
		}

		/// <summary>
		/// Returns the first of this triangle's edges that equals one of B's edges by
		/// Line&lt;T&gt;'s ==, or default(Line&lt;T&gt;) when none does.
		/// </summary>
		public Line<T> Intersect(Triangle<T> B)
		{
			foreach (var thisLine in Line)
				foreach (var thatLine in B.Line)
					if(thisLine==thatLine)
						return thisLine;

			return default;
		}
	}
}
