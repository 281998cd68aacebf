/*
 * Builds a triangulated sphere, or an axis-scaled ellipsoid, by subdividing an icosahedron. Each
 * constructor sets the radius and the per-axis EllipsoidFactor, creates empty lists and calls
 * Create once. Create works on unit-sphere points and stores scaled copies in vertices, so each
 * index refers to the same point in both lists. Mesh then turns the index triples into Triangle
 * objects. Level n yields 20 * 4^n faces and 10 * 4^n + 2 vertices, so level 1 gives 80 faces and
 * 42 vertices.
 */
using System;
using System.Collections.Generic;

using zaldarel.Num;

namespace zaldarel.Geometry
{
	public partial class IcoSphere<T> where T : IComparable<T>
	{
		private T radius;
		/// <summary>
		/// Multiplies x, y and z after the radius is applied; One keeps the shape a sphere.
		/// </summary>
		private Vector<T> EllipsoidFactor;
		private List<Vector<T>> vertices;
		private List<int[]> faces;
		/// <summary>
		/// Maps an ordered pair of vertex indices to the index of their shared midpoint.
		/// </summary>
		private Dictionary<(int, int), int> middlePointIndexBuffer;

		public T Radius => this.radius;
		public List<Vector<T>> Vertices => this.vertices;
		public List<int[]> Faces => this.faces;
		public Mesh<T> Mesh
		{
			get
			{
				var set = new Triangle<T>[this.faces.Count];
				for (int i = 0; i < this.faces.Count; i++)
				{
					set[i] = new Triangle<T>(this.vertices[this.faces[i][0]], this.vertices[this.faces[i][1]], this.vertices[this.faces[i][2]]);
				}
				return new Mesh<T>(set);
			}
		}

		public IcoSphere(T radius, int recursionLevel = 0)
		{
			this.radius = radius;
			EllipsoidFactor = Vector<T>.One;
			vertices = new List<Vector<T>>();
			faces = new List<int[]>();
			middlePointIndexBuffer = new Dictionary<(int, int), int>();
			Create(recursionLevel);
		}

		public IcoSphere(Vector<T> radius3, int recursionLevel = 0)
		{
			// x gives the radius and the other axes become ratios to it, so (2, 4, 6) yields
			// radius 2 and factor (1, 2, 3).
			radius = radius3.x;
			EllipsoidFactor = new Vector<T>(
				Num.Num<T>.One,
				radius3.y.Divide(radius3.x),
				radius3.z.Divide(radius3.x)
			);
			vertices = new List<Vector<T>>();
			faces = new List<int[]>();
			middlePointIndexBuffer = new Dictionary<(int, int), int>();
			Create(recursionLevel);
		}

		/// <summary>
		/// A unit-sphere position scaled by radius, then by EllipsoidFactor per axis.
		/// </summary>
		private Vector<T> Scaled(in Vector<T> unit) => unit * radius * EllipsoidFactor;
		/// <summary>
		/// 12 base vertices on the sphere, then each level splits every face into four; the
		/// midpoints are cached by their unordered end pair so neighbours share them.
		/// </summary>
		private void Create(int recursionLevel)
		{
			var unit = new List<Vector<T>>();
			// This is the golden ratio, about 1.618. The points (0, plus or minus 1, plus or minus
			// t) and their cyclic shifts are the icosahedron corners, which are normalised onto
			// the unit sphere.
			var t = ((1 + Math.Sqrt(5)) / 2).To<double, T>();
			var one = Num<T>.One;
			var zero = Num<T>.Zero;
			foreach (var v in new Vector<T>[] {
				new(one.Negative(), t, zero), new(one, t, zero), new(one.Negative(), t.Negative(), zero), new(one, t.Negative(), zero),
				new(zero, one.Negative(), t), new(zero, one, t), new(zero, one.Negative(), t.Negative()), new(zero, one, t.Negative()),
				new(t, zero, one.Negative()), new(t, zero, one), new(t.Negative(), zero, one.Negative()), new(t.Negative(), zero, one) })
				unit.Add(v.Normalized);
			foreach (var v in unit) vertices.Add(Scaled(v));
			faces = GetBaseFaces();
			int Middle(int a, int b)
			{
				// Ordering the pair makes edge (a, b) of one face and edge (b, a) of its neighbour
				// hit the same entry, so no duplicate midpoint is added.
				var key = a < b ? (a, b) : (b, a);
				if (middlePointIndexBuffer.TryGetValue(key, out var i)) return i;
				// The midpoint is averaged and normalised in unit space and only then scaled, so
				// on an ellipsoid the new points land on the ellipsoid surface.
				unit.Add(((unit[a] + unit[b]) * 0.5).Normalized);
				vertices.Add(Scaled(unit[unit.Count - 1]));
				middlePointIndexBuffer.Add(key, i = vertices.Count - 1);
				return i;
			}
			for (int level = 0; level < recursionLevel; level++)
			{
				var next = new List<int[]>();
				foreach (var f in faces)
				{
					int ab = Middle(f[0], f[1]), bc = Middle(f[1], f[2]), ca = Middle(f[2], f[0]);
					// Each face becomes its three corner triangles plus the middle one. faces is
					// replaced only after the whole level has been split.
					next.Add(new[] { f[0], ab, ca });
					next.Add(new[] { f[1], bc, ab });
					next.Add(new[] { f[2], ca, bc });
					next.Add(new[] { ab, bc, ca });
				}
				faces = next;
			}
		}

		private List<int[]> GetBaseFaces()
		{
			List<int[]> set = new List<int[]>();
			// Lists twenty faces over the 12 base vertex indices.
			set.Add(new[] { 0, 11, 5 });
			set.Add(new[] { 0, 5, 1 });
			set.Add(new[] { 0, 1, 7 });
			set.Add(new[] { 0, 7, 10 });
			set.Add(new[] { 0, 10, 11 });
			set.Add(new[] { 1, 5, 9 });
			set.Add(new[] { 5, 11, 4 });
			set.Add(new[] { 11, 10, 2 });
			set.Add(new[] { 10, 7, 6 });
			set.Add(new[] { 7, 1, 8 });
			set.Add(new[] { 3, 9, 4 });
			set.Add(new[] { 3, 4, 2 });
			set.Add(new[] { 3, 2, 6 });
			set.Add(new[] { 3, 6, 8 });
			set.Add(new[] { 3, 8, 9 });
			set.Add(new[] { 4, 9, 5 });
			set.Add(new[] { 2, 4, 11 });
			set.Add(new[] { 6, 2, 10 });
			set.Add(new[] { 8, 6, 7 });
			set.Add(new[] { 9, 8, 1 });
			return set;
		}
	}
}
