/*
 * Keeps a triangle's three corners in the canonical rotation described on _A. From them it builds
 * its edges, normal, plane, and the coplanarity and shared-edge tests. Every write, whether
 * through a property, the indexer or a constructor, goes through Assign.
 */
using System.Collections.Generic;

namespace zaldarel.Geometry {
	public partial class Triangle<T> : Geometry<Triangle<T> ,T> ,IPolygon<T> where T: System.IComparable<T> {
		/// <summary>
		/// Vertices are always kept rotated so the smallest one, by zaldarel.MinIndex, is first;
		/// winding order is never changed, so two triangles with the same corners and winding get
		/// the same fields.
		/// </summary>
		protected Vector<T> _A;
		/// <summary>
		/// Because Assign re-rotates, after t.A = v reading t.A returns v only if v is the smallest
		/// corner; otherwise v ends up in B or C.
		/// </summary>
		public Vector<T> A { get => _A; set => Assign(value, _B, _C); }
		protected Vector<T> _B;
		public Vector<T> B { get => _B; set => Assign(_A, value, _C); }
		protected Vector<T> _C;
		public Vector<T> C { get => _C; set => Assign(_A, _B, value); }

		public Line<T> AB { get => new(in _A, in _B); }
		public Line<T> BC { get => new(in _B, in _C); }
		public Line<T> CA { get => new(in _C, in _A); }
		public Line<T>[] Line { get => new Line<T>[] { AB, BC, CA }; }

		public override int Count => 3;
		/// <summary>
		/// index % Count keeps the sign, so negative indices such as -1 or -2 fall to the default
		/// branch and reach A.
		/// </summary>
		public override Vector<T> this[int index] { get => (index % Count) switch { 1 => B, 2 => C, _ => A }; set { switch ((index % Count)) { case 1: B = value; break; case 2: C = value; break; default: A = value; break; } } }

		/// <summary>
		/// Rotating instead of sorting keeps the winding. Example: case 1 moves B to the front as
		/// (B, C, A).
		/// </summary>
		protected void Assign(Vector<T> A,Vector<T> B,Vector<T> C) {
			switch (zaldarel.MinIndex(new Vector<T>[] { A, B, C })) {
				case 0:_A=A;_B=B;_C=C;break;
				case 1:_A=B;_B=C;_C=A;break;
				default:_A=C;_B=A;_C=B;break;
			}
			// Resets HashCode so that no value computed from the old corners is kept.
			HashCode = null;
		}
		public Triangle(in Vector<T> A= default,in Vector<T> B= default,in Vector<T> C= default){
			Assign(A,B,C);
		}
		/// <summary>
		/// Swapping B and C reverses the winding. A is still the smallest corner, so Assign keeps
		/// it first.
		/// </summary>
		public Triangle<T> Reversed { get => new(in _A, in _C, in _B); }

		public Vector<T> Normal => NormalNonNormalized.Normalized;
		/// <summary>
		/// (B-A)x(C-A): right-hand winding, twice the area long.
		/// </summary>
		public Vector<T> NormalNonNormalized => (_B - _A).Cross(_C - _A);

		/// <summary>
		/// Missing corners become default, and extra items are ignored.
		/// </summary>
		public Triangle(IEnumerable<Vector<T>> enumable) {
			using IEnumerator<Vector<T>> iterator = enumable.GetEnumerator();
			var A = iterator.MoveNext() ? iterator.Current : default;
			var B = iterator.MoveNext() ? iterator.Current : default;
			var C = iterator.MoveNext() ? iterator.Current : default;
			Assign(A,B,C);
		}

		Vector<T>[] IPolygon<T>.Vertex => new Vector<T>[] { A, B, C };
		List<IPolygon<T>> IPolygon<T>.Hole => new();
		T IPolygon<T>.AreaSquaredWithoutHole => Geometry.AreaSquared(this);
		public T AreaSquared => Geometry.AreaSquared(this);
		Triangle<T>[] IPolygon<T>.Triangle => new Triangle<T>[] { this };
		IPolygon<T> IPolygon<T>.Reversed => Reversed;
		IPolygon<T> IPolygon<T>.Simplified => new Triangle<T>((IEnumerable<Vector<T>>)this);
		public bool IsCollinear => Geometry.IsCollinear(in _A, in _B, in _C);

		public RayPlane<T> Plane => new(A, NormalNonNormalized);
		/// <summary>
		/// Computes the plane's offset Origin·Direction once, then requires every corner to lie on
		/// its Center side.
		/// </summary>
		public bool IsCoplanar(Triangle<T> a) {
			var Plane = a.Plane;
			var Origin = Plane.Origin.Dot(Plane.Direction);
			return A.IsOn(Plane,Origin) == PlaneSide.Center && B.IsOn(Plane,Origin) == PlaneSide.Center && C.IsOn(Plane,Origin) == PlaneSide.Center;
		}
		/// <summary>
		/// Each check matches an edge of a with an edge of this triangle running the opposite way,
		/// as two neighbours with the same winding share an edge. The nine cases cover every
		/// pairing of edges.
		/// </summary>
		public bool IsConnected(Triangle<T> a) {
			if (a.A.Equals(A) && a.B.Equals(C)) return true;
			if (a.A.Equals(B) && a.B.Equals(A)) return true;
			if (a.A.Equals(C) && a.B.Equals(B)) return true;
			if (a.B.Equals(A) && a.C.Equals(C)) return true;
			if (a.B.Equals(B) && a.C.Equals(A)) return true;
			if (a.B.Equals(C) && a.C.Equals(B)) return true;
			if (a.C.Equals(A) && a.A.Equals(C)) return true;
			if (a.C.Equals(B) && a.A.Equals(A)) return true;
			if (a.C.Equals(C) && a.A.Equals(B)) return true;

			return false;
		}
		/// <summary>
		/// Returns the first edge of this triangle equal to one of B's edges by Line's ==, or null
		/// if none matches. Here B is the parameter, not the property.
		/// </summary>
		public Line<T> Intersect(Triangle<T> B) {
			foreach (var line in Line) foreach (var q in B.Line) if (line == q) return line; return null;
		}
		public static Triangle<T> operator -(Triangle<T> a) => a.Reversed;
	}
}
