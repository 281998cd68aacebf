/*
 * Stores a polygon as an ordered vertex array and splits it into a triangle fan from its first
 * vertex, which covers it because it is convex.
 */
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel.Geometry{
	public partial class SimpleConvexPolygon<T>: IndexedEnumerable<Vector<T>>,IPolygon<T> where T: System.IComparable<T> {
		private Vector<T>[] _Vertex;
		public Vector<T>[] Vertex => _Vertex;
		public List<IPolygon<T>> Hole => new();
		public override int Count => Vertex.Count();
		public override Vector<T> this[int index] {
			// Wraps around in both directions. Example: with 5 vertices, index -1 becomes 4 and 7
			// becomes 2.
			get { index%=Count; if (index<0) index+=Count; return Vertex[index]; }
			set { index%=Count; if (index<0) index+=Count; Vertex[index]=value; }
		}
		public Vector<T> Normal => NormalNonNormalized.Normalized;
		public Vector<T> NormalNonNormalized => Geometry.NewellNormal(Vertex);
		public T AreaSquaredWithoutHole=> Geometry.AreaSquared(Vertex);
		public IPolygon<T> Reversed => new SimpleConvexPolygon<T>(_Vertex.ToList().Reversed());
		public IPolygon<T> Simplified => this;

		public RayPlane<T> Plane => new(Vertex[0], NormalNonNormalized);
		/// <summary>
		/// Null or fewer than three vertices leave an empty array, so Count is 0. The indexer then
		/// divides by zero, and Plane's Vertex[0] throws.
		/// </summary>
		public SimpleConvexPolygon(IEnumerable<Vector<T>> vertex){
			if ((vertex?.Count()?? 0) < 3) { 
				_Vertex = new Vector<T>[0];
			}else _Vertex = vertex.ToArray();
		}

		/// <summary>
		/// n vertices give n-2 triangles. Example: four vertices give (V0,V1,V2) and (V0,V2,V3).
		/// </summary>
		public virtual Triangle<T>[] Triangle {
			get {
				if (Count<3) return new Triangle<T>[0];
				var l = new Triangle<T>[Count-2];
				var current=Vertex[1];
				for (int i = 2; i < Count; i++) {
					l[i-2]=new(in Vertex[0],in current,in Vertex[i]);
					current=Vertex[i];
				}
				return l;
			}
		}
	}
}
