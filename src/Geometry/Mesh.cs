/*
 * Holds a triangle mesh as a pool of vertex positions plus index triples into that pool, and
 * rebuilds Triangle objects on demand; Set builds the pool from loose triangles by merging equal
 * positions. Edge connectivity is found by filing every triangle or polygon edge under its Line
 * key in one of two direction buckets, ordering each bucket around the edge, and pairing the n-th
 * entries of the two buckets. A bucket mismatch throws, and IsComplete turns that into false.
 * Scaling, reversing and type conversion return new meshes, some of which share arrays with the
 * source. CombineInSamePlane groups polygons that share edges and nests the smaller ones as holes
 * of the largest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using zaldarel.Num;

namespace zaldarel.Geometry
{
	public partial class Mesh<T>: IndexedEnumerable<Triangle<T>>, IMesh<T> where T: IComparable<T>
	{
		/// <summary>
		/// Passes this mesh as the first operand and every flag unchanged to
		/// BinarySpacePartitioning.CSG.
		/// </summary>
		public Mesh<T> CSG(Mesh<T> MB, bool AOutside, bool AReverse, bool BOutside, bool BReverse, bool OverlapNonSameDirectionOutside, bool OverlapSameDirectionFirstMeshOutside)
		{
			return Mesh<T>.BinarySpacePartitioning.CSG(this, MB, AOutside, AReverse, BOutside, BReverse, OverlapNonSameDirectionOutside, OverlapSameDirectionFirstMeshOutside);
		}

		/// <summary>
		/// Both operators accept any IMesh on the right and return a concrete Mesh through Union
		/// and Except.
		/// </summary>
		public static Mesh<T> operator +(Mesh<T> A, IMesh<T> B)
		{
			return A.Union(B);
		}
		public static Mesh<T> operator -(Mesh<T> A, IMesh<T> B)
		{
			return A.Except(B);
		}

		/// <summary>
		/// Vertex pool that TriangleVertex indexes into; when built by Set each distinct position
		/// appears once and is shared by every triangle using it, whereas the array constructor
		/// keeps whatever arrays it is given.
		/// </summary>
		public Vector<T>[] Vertex { get; protected set; }
		/// <summary>
		/// Index indicate Vertex only
		/// </summary>
		public (int x, int y, int z)[] TriangleVertex { get; protected set; }

		/// <summary>
		/// Builds a fresh Triangle from the stored triple on every read with no filtering, so
		/// this[i] can differ from Triangle[i] once degenerate triples exist, because the Triangle
		/// property drops them and shifts later entries down. Writing always throws
		/// NotImplementedException.
		/// </summary>
		public override Triangle<T> this[int index]
		{
			get
			{
				var a = TriangleVertex[index];
				return new Triangle<T>(Vertex[a.x], Vertex[a.y], Vertex[a.z]);
			}
			set => throw new NotImplementedException();
		}

		/// <summary>
		/// Counts every stored triple, degenerate ones included, so it can exceed Triangle.Length.
		/// </summary>
		public override int Count
		{
			get
			{
				return TriangleVertex.Length;
			}
		}

        /// <summary>
        /// Null gives an empty mesh. Otherwise the first pass numbers each distinct position in
        /// first-seen order, and the dictionary's equality decides which positions merge: triangles
        /// (P,Q,R) and (R,Q,S) give P=0, Q=1, R=2, S=3 and triples (0,1,2) and (2,1,3). The
        /// sequence is enumerated three times, twice by foreach and once by Count(), so it must
        /// yield the same triangles each time.
        /// </summary>
        protected void Set(IEnumerable<Triangle<T>> value)
		{
			if (value == null)
			{
				Vertex = new Vector<T>[0];
				TriangleVertex = new (int, int, int)[0];
			}
			else
			{
				var VertexIndex = new Dictionary<Vector<T>, int>();
				foreach (var i in value)
					foreach (var j in i) if (!VertexIndex.ContainsKey(j)) VertexIndex.Add(j, VertexIndex.Count);
				// Inverts the map, placing each position at the index it was given, so Vertex
				// order matches first appearance.
				Vertex = new Vector<T>[VertexIndex.Count];
				foreach (var i in VertexIndex)
					Vertex[i.Value] = i.Key;
				TriangleVertex = new (int, int, int)[value.Count()];
				int a = 0;
				foreach (var i in value)
				{
					// Every corner A, B and C must have been registered by the first pass, or this
					// lookup throws KeyNotFoundException.
					TriangleVertex[a] = (VertexIndex[i.A], VertexIndex[i.B], VertexIndex[i.C]);
					a++;
				}
			}
		}

		/// <summary>
		/// Returns a new array on each read, whose indices match TriangleVertex only while no
		/// triple is degenerate. The setter replaces both arrays through Set, merging equal
		/// positions.
		/// </summary>
		public Triangle<T>[] Triangle
		{
			get
			{
				var a = new List<Triangle<T>>(TriangleVertex.Length);
				// Only equal corners are filtered out; three distinct but collinear corners are
				// kept.
				for (var b = 0; b < TriangleVertex.Length; b++)
				{
					// A triangle with two equal corners is left out.
					if (Vertex[TriangleVertex[b].x].CompareTo(Vertex[TriangleVertex[b].y]) != 0 && Vertex[TriangleVertex[b].y].CompareTo(Vertex[TriangleVertex[b].z]) != 0 && Vertex[TriangleVertex[b].z].CompareTo(Vertex[TriangleVertex[b].x]) != 0)
						a.Add(new Triangle<T>(Vertex[TriangleVertex[b].x], Vertex[TriangleVertex[b].y], Vertex[TriangleVertex[b].z]));
				}
				return a.ToArray();
			}
			protected set
			{
				Set(value);
			}
		}

		public Mesh(IEnumerable<Triangle<T>> Triangle)
		{
			Set(Triangle);
		}

		/// <summary>
		/// Flattens every polygon's triangulation into one list before Set, so a position shared by
		/// two polygons becomes one vertex.
		/// </summary>
		public Mesh(IEnumerable<IPolygon<T>> Polygon)
		{
			var a = new List<Triangle<T>>();
			foreach (var i in Polygon)
				a.AddRange(i.Triangle);
			Set(a);
		}

		/// <summary>
		/// Takes the arrays as given, without copying or merging; a null argument becomes an empty
		/// array.
		/// </summary>
		public Mesh(Vector<T>[] Vertex = null, (int, int, int)[] TriangleVertex = null)
		{
			this.Vertex = Vertex ?? new Vector<T>[0];
			this.TriangleVertex = TriangleVertex ?? new(int, int, int)[0];
		}

		/// <summary>
		/// Maps each (triangle, edge) pair to the triangle across that edge. Each of a triangle's
		/// three edges is filed under its Line key in the forward or backward list according to the
		/// tuple's flag, together with the corner off that edge, which the ordering below uses as a
		/// side test.
		/// </summary>
		public static Dictionary<(Triangle<T> a, Line<T> line), Triangle<T>> GetConnectedTriangle(Triangle<T>[] Triangle)
		{
			var TotalLineToTriangle = new Dictionary<Line<T>, (List<(Triangle<T>, Vector<T>)> forward, List<(Triangle<T>, Vector<T>)> backward)>();
			foreach (var i in Triangle)
			{
				foreach (var (Line, Forward, ThirdVertex) in new (Line<T> Line, bool Forward, Vector<T> ThirdVertex)[] { (i.AB, true, i.C), (i.BC, i.B.CompareTo(i.C) < 0, i.A), (i.CA, false, i.B) })
				{
					if (!TotalLineToTriangle.ContainsKey(Line))
					{
						if (Forward)
							TotalLineToTriangle.Add(Line, (new List<(Triangle<T>, Vector<T> ThirdVertex)>() { (i, ThirdVertex) }, new List<(Triangle<T>, Vector<T> ThirdVertex)>()));
						else
							TotalLineToTriangle.Add(Line, (new List<(Triangle<T>, Vector<T> ThirdVertex)>(), new List<(Triangle<T>, Vector<T> ThirdVertex)>() { (i, ThirdVertex) }));
					}
					else
					{
						if (Forward)
							TotalLineToTriangle[Line].forward.Add((i, ThirdVertex));
						else
							TotalLineToTriangle[Line].backward.Add((i, ThirdVertex));
					}
				}
			}//TotalLineToTriangle
			var TriangleConnectedTriangle = new Dictionary<(Triangle<T> a, Line<T> line), Triangle<T>>();
			foreach (var i in TotalLineToTriangle)
			{
				var forward = i.Value.forward;
				var backward = i.Value.backward;
				// Every edge key needs as many forward users as backward users; otherwise this
				// throws with the whole input as JSON, which IsComplete reports as false. Equal
				// counts also guarantee that forward[0] exists, since each key has at least one
				// user.
				if (forward.Count != backward.Count)
					throw new Exception($"zaldarel ConnectedTriangle Forward Count Not Equal Backward Count {Json.ToJson(Triangle)} On The Line {Json.ToJson(i)}");
				var origin = forward[0];
				// Orders entries around the shared edge relative to the first forward entry.
				// Entries whose off-edge corner gets a negative IsOn against that triangle's plane
				// come first and the rest after; within a group, a precedes b by the side of a's
				// corner against b's plane. The forward argument, 1 or -1, makes the backward list
				// run in the opposite sense, so entry j of each list faces entry j of the other.
				var sort = new Func<(Triangle<T>, Vector<T>), (Triangle<T>, Vector<T>), int, int>((a, b, forward) =>
				{
					if (a.Item2.IsOn(origin.Item1.Plane) < 0)
					{
						if (b.Item2.IsOn(origin.Item1.Plane) < 0)
							return a.Item2.IsOn(b.Item1.Plane) * forward;
						else return -1;
					}
					else
					{
						if (b.Item2.IsOn(origin.Item1.Plane) < 0)
							return 1;
						else
							return a.Item2.IsOn(b.Item1.Plane) * forward;
					}
				});
				forward.Sort((a, b) =>
				{
					return sort(a, b, 1);
				});
				backward.Sort((a, b) =>
				{
					return sort(a, b, -1);
				});
				// Links entry j of both lists in each direction; Dictionary.Add throws
				// ArgumentException if an equal (triangle, edge) key has already been linked.
				foreach (var j in i.Value.forward.Index())
				{
					TriangleConnectedTriangle.Add((backward[j].Item1, i.Key), forward[j].Item1);
					TriangleConnectedTriangle.Add((forward[j].Item1, i.Key), backward[j].Item1);
				}
			}
			return TriangleConnectedTriangle;
		}

		/// <summary>
		/// Does the same pairing for polygons, keyed by (polygon, i), where edge i joins corner i
		/// to corner i+1 and wraps from the last corner to the first. Holes are filed as polygons
		/// of their own, so a hole edge pairs under the hole's key, not under its outer polygon's.
		/// </summary>
		public static Dictionary<(IPolygon<T> a, int index), (IPolygon<T> ThisPolygon, int ThisIndex)> GetConnectedPolygon(IEnumerable<IPolygon<T>> Polygon)
		{
			var LineToTriangle = new Dictionary<Line<T>, (List<(IPolygon<T>, int)> forward, List<(IPolygon<T>, int)> backward)>();
			var categorize = new Action<IPolygon<T>>(polygon =>
			{
				for (var i = 0; i < polygon.Count; i++)
				{
					// The edge is stored from i+1 back to i, so its direction is reversed compared
					// with the triangle version.
					// The bucket follows the stored direction: forward when it runs from the smaller
					// end to the larger, for a new key and an existing one alike.
					var line = (polygon[(i + 1) % polygon.Count], polygon[i]);
					var line2 = new Line<T>(line.Item1, line.Item2);
					if (!LineToTriangle.ContainsKey(line2)) LineToTriangle.Add(line2, (new List<(IPolygon<T>, int)>(), new List<(IPolygon<T>, int)>()));
					if (line.Item1.CompareTo(line.Item2) < 0) LineToTriangle[line2].forward.Add((polygon, i));
					else LineToTriangle[line2].backward.Add((polygon, i));
				}
			});
			foreach (var i in Polygon)
			{
				categorize(i);
				foreach (var j in i.Hole)
					categorize(j);
			}
			// Needs at least three corners: with two, (index + 2) % Count wraps back to corner
			// index, which lies on the edge.
			var poly = new Func<List<(IPolygon<T> polygon, int index)>, List<(IPolygon<T> polygon, Vector<T> pointBesideLine, Triangle<T> triangle, int index)>>(forward =>
			{
				var @return = new List<(IPolygon<T> polygon, Vector<T> pointBesideLine, Triangle<T> triangle, int index)>();
				for (var i = 0; i < forward.Count; i++)
				{
					var (polygon, index) = forward[i];
					// The corner after the edge, off the shared line, and the triangle it forms with
					// the edge give the side test when sorting around a shared edge.
					@return.Add(new(polygon, polygon[(index + 2) % polygon.Count], new Triangle<T>(polygon[index], polygon[(index + 1) % polygon.Count], polygon[(index + 2) % polygon.Count]), index));
				}
				return @return;
			});
			var PolygonConnectedPolygon = new Dictionary<(IPolygon<T> a, int index), (IPolygon<T> ThisPolygon, int ThisIndex)>();
			foreach (var i in LineToTriangle)
			{
				var forward = i.Value.forward;
				var backward = i.Value.backward;
				// Wraps each polygon on the mismatched edge, with its holes, in a new Polygon<T>
				// only so it can be serialised into the exception text.
				if (forward.Count != backward.Count)
				{
					var ForwardPolygons = new List<(Polygon<T>, int)>();
					foreach (var (polygon, index) in forward)
						ForwardPolygons.Add((new Polygon<T>(polygon, polygon.Hole), index));
					var BackwardPolygons = new List<(Polygon<T>, int)>();
					foreach (var (polygon, index) in backward)
						BackwardPolygons.Add((new Polygon<T>(polygon, polygon.Hole), index));
					throw new Exception($"zaldarel ConnectedPolygon Forward Count {forward.Count} Not Equal Backward Count {backward.Count} Where Forward: {Json.ToJson(ForwardPolygons)} Where Backward: {Json.ToJson(BackwardPolygons)} On The Line {Json.ToJson(i.Key)}");
				}

				// A single pair per edge needs no ordering, so the sort and the side tests are
				// skipped.
				if (forward.Count == 1)
				{
					PolygonConnectedPolygon.Add((backward[0].Item1, backward[0].Item2), (forward[0].Item1, forward[0].Item2));
					PolygonConnectedPolygon.Add((forward[0].Item1, forward[0].Item2), (backward[0].Item1, backward[0].Item2));
					continue;
				}

				var polyForward = poly(i.Value.forward);
				var polyBackward = poly(i.Value.backward);
				var origin = polyForward[0];
				// Uses the same ordering rule as the triangle version, but the group test checks
				// the whole triangle beside the edge against the origin's plane, while the
				// within-group test still uses the single off-edge corner.
				var sort = new Func<(IPolygon<T> a, Vector<T> pointBesideLine, Triangle<T> triangle, int), (IPolygon<T> a, Vector<T> pointBesideLine, Triangle<T> triangle, int), int, int>((a, b, forward) =>
				{
					if (a.triangle.IsOn(origin.triangle.Plane) < 0)
					{
						if (b.triangle.IsOn(origin.triangle.Plane) < 0)
							return a.pointBesideLine.IsOn(b.triangle.Plane) * forward;
						else return -1;
					}
					else
					{
						if (b.triangle.IsOn(origin.triangle.Plane) < 0)
							return 1;
						else
							return a.pointBesideLine.IsOn(b.triangle.Plane) * forward;
					}
				});
				polyForward.Sort((a, b) =>
				{
					return sort(a, b, 1);
				});
				polyBackward.Sort((a, b) =>
				{
					return sort(a, b, -1);
				});
				foreach (var j in i.Value.forward.Index())
				{
					PolygonConnectedPolygon.Add((polyBackward[j].Item1, polyBackward[j].Item4), (polyForward[j].Item1, polyForward[j].Item4));
					PolygonConnectedPolygon.Add((polyForward[j].Item1, polyForward[j].Item4), (polyBackward[j].Item1, polyBackward[j].Item4));
				}
			}
			return PolygonConnectedPolygon;
		}

		/// <summary>
		/// Recomputed from the filtered Triangle array on every access, so degenerate triples are
		/// left out and each read repeats the whole pairing.
		/// </summary>
		public Dictionary<(Triangle<T> a, Line<T> line), Triangle<T>> ConnectedTriangle
		{
			get
			{
				return GetConnectedTriangle(Triangle);
			}
		}

		/// <summary>
		/// True when ConnectedTriangle builds without throwing; any exception, whether from a
		/// bucket mismatch, the comparer or a duplicate key, yields false. An empty mesh has no
		/// edges and counts as complete.
		/// </summary>
		public bool IsComplete
		{
			get
			{
				try
				{
					var a = ConnectedTriangle;
					return true;
				}
				catch (System.Exception e)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Returns true at the first triangle reporting IsCollinear; an empty mesh gives false.
		/// </summary>
		public bool HasCollinearTriangle
		{
			get
			{
				foreach (var i in this)
					if (i.IsCollinear) return true;
				return false;
			}
		}

		/// <summary>
		/// Sums the determinant of each stored triple with the zero vector b, degenerate triples
		/// included, then divides by 6, the tetrahedron factor, to give the enclosed volume of a
		/// closed mesh.
		/// </summary>
		public T Volume
		{
			get
			{
				var a = Num.Num<T>.Zero;
				Vector<T> b = Num.Num<Vector<T>>.Zero;
				foreach (var i in TriangleVertex)
					a = a.Plus(Geometry.Determinant(Vertex[i.x], Vertex[i.y], Vertex[i.z], b));
				return a.Divide(6.To<int, T>());
			}
		}

		/// <summary>
		/// Converts each position but hands the same TriangleVertex array instance to the new mesh,
		/// so the two meshes share it; the scaling operators clone it instead.
		/// </summary>
		public Mesh<ToT> To<ToT>() where ToT : IComparable<ToT>
		{
			var a = new Vector<ToT>[Vertex.Length];
			foreach (var i in Vertex.Index())
				a[i] = Vertex[i].To<ToT>();
			return new Mesh<ToT>(a, TriangleVertex);
		}

		/// <summary>
		/// Scales per axis: vertex (1, 2, 3) times b = (2, 1, 0.5) gives (2, 2, 1.5). The index
		/// triples are cloned, so the result shares no array with a.
		/// </summary>
		public static Mesh<T> operator *(Mesh<T> a, in Vector<T> b)
		{
			var x = new Vector<T>[a.Vertex.Length];
			foreach (var i in x.Index())
				x[i] = new Vector<T>(a.Vertex[i].x.Multiply(b.x), a.Vertex[i].y.Multiply(b.y), a.Vertex[i].z.Multiply(b.z));
			return new Mesh<T>(x, a.TriangleVertex.Clone() as (int, int, int)[]);
		}
		/// <summary>
		/// Divides each component by the matching component of b through Divide, and also clones
		/// the index array.
		/// </summary>
		public static Mesh<T> operator /(Mesh<T> a, in Vector<T> b)
		{
			var x = new Vector<T>[a.Vertex.Length];
			foreach (var i in x.Index())
				x[i] = new Vector<T>(a.Vertex[i].x.Divide(b.x), a.Vertex[i].y.Divide(b.y), a.Vertex[i].z.Divide(b.z));
			return new Mesh<T>(x, a.TriangleVertex.Clone() as (int, int, int)[]);
		}

		IMesh<T> IMesh<T>.Reversed => Reversed;

		/// <summary>
		/// Swapping the second and third index flips each triangle's winding, so (0, 1, 2) becomes
		/// (0, 2, 1); the Vertex array itself is shared with this mesh.
		/// </summary>
		public Mesh<T> Reversed
		{
			get
			{
				var a = new (int, int, int)[TriangleVertex.Length];
				foreach (var i in TriangleVertex.Index())
					a[i] = (TriangleVertex[i].x, TriangleVertex[i].z, TriangleVertex[i].y);
				return new Mesh<T>(Vertex, a);
			}
		}

		/// <summary>
		/// Centres the box on (x, y, z) using full extents, which are halved first: x = 1 with
		/// width 4 gives left -1 and right 3. Corner k is right when bit value 4 is set, top when 2
		/// is set and front when 1 is set, so corner 5 is right, bottom, front. The twelve triples
		/// cover six faces, two triangles each.
		/// </summary>
		public static Mesh<T> Cuboid(T x, T y, T z, T width, T height, T depth)
		{
			width = width.Divide(2.To<int, T>());
			height = height.Divide(2.To<int, T>());
			depth = depth.Divide(2.To<int, T>());
			var right = x.Plus(width);
			var top = y.Plus(height);
			var front = z.Plus(depth);
			var left = x.Minus(width);
			var bottom = y.Minus(height);
			var back = z.Minus(depth);
			return new Mesh<T>(
				new Vector<T>[]
				{
					new Vector<T>(left, bottom, back),
					new Vector<T>(left, bottom, front),
					new Vector<T>(left, top, back),
					new Vector<T>(left, top, front),
					new Vector<T>(right, bottom, back),
					new Vector<T>(right, bottom, front),
					new Vector<T>(right, top, back),
					new Vector<T>(right, top, front)
				},
				new (int, int, int)[]
				{
					(0, 1, 2), (3, 2, 1),
					(6, 5, 4), (5, 6, 7),
					(4, 1, 0), (1, 4, 5),
					(2, 3, 6), (7, 6, 3),
					(0, 2, 4), (6, 4, 2),
					(5, 3, 1), (3, 5, 7)
				});
		}

		/// <summary>
		/// Uses the same corner numbering and triples as the positioned overload, centred on the
		/// origin.
		/// </summary>
		public static Mesh<T> Cuboid(T width, T height, T depth)
		{
			width = width.Divide(2.To<int, T>());
			height = height.Divide(2.To<int, T>());
			depth = depth.Divide(2.To<int, T>());
			var negativeWidth = width.Negative();
			var negativeHeight = height.Negative();
			var negativeDepth = depth.Negative();
			return new Mesh<T>(
				new Vector<T>[]
				{
					new Vector<T>(negativeWidth, negativeHeight, negativeDepth),
					new Vector<T>(negativeWidth, negativeHeight, depth),
					new Vector<T>(negativeWidth, height, negativeDepth),
					new Vector<T>(negativeWidth, height, depth),
					new Vector<T>(width, negativeHeight, negativeDepth),
					new Vector<T>(width, negativeHeight, depth),
					new Vector<T>(width, height, negativeDepth),
					new Vector<T>(width, height, depth)
				},
				new (int, int, int)[]
				{
					(0, 1, 2), (3, 2, 1),
					(6, 5, 4), (5, 6, 7),
					(4, 1, 0), (1, 4, 5),
					(2, 3, 6), (7, 6, 3),
					(0, 2, 4), (6, 4, 2),
					(5, 3, 1), (3, 5, 7)
				});
		}

		/// <summary>
		/// Passes 0.5 as each full extent, so corners sit at plus or minus 0.25 and edges are 0.5
		/// long; a new mesh is built on every read.
		/// </summary>
		public static Mesh<T> Cube => Cuboid(0.5.To<double, T>(), 0.5.To<double, T>(), 0.5.To<double, T>());

		public partial class ConstructingSolidGeometry
		{ //wall weld Geometric solid boundary solid modeling
			/// <summary>
			/// A single chain is returned and left in the set. Otherwise the chain with the
			/// greatest AreaSquared is removed and returned, with the first of equal maxima
			/// winning; if no area exceeds zero, the result is null and the set is unchanged.
			/// </summary>
			public static List<Vector<T>> OutSideChain(HashSet<List<Vector<T>>> Chains)
			{
				if (Chains.Count == 1) return Chains.First();
				T maxArea = Num.Num<T>.Zero;
				List<Vector<T>> max = null;
				foreach (var i in Chains)
				{
					var area = Geometry.AreaSquared(i); // sign as direction
					if (area.CompareTo(maxArea) > 0)
					{
						maxArea = area;
						max = i;
					}
				}
				Chains.Remove(max);
				return max;
			}

			/// <summary>
			/// Lists of zero or one polygon come back as the same list. Otherwise the input list is
			/// consumed and polygons gain entries in their Hole lists, so the caller's objects
			/// change.
			/// </summary>
			public static List<IPolygon<T>> CombineInSamePlane(List<IPolygon<T>> polygons)
			{
				if (polygons.Count <= 1) return polygons;
				// Maps each position to the polygons and holes using it, with its index in each; a
				// polygon passing through the same position twice makes Dictionary.Add throw
				// ArgumentException.
				var hash = new Dictionary<Vector<T>, Dictionary<IPolygon<T>, int>>();
				var addHash = new Action<IPolygon<T>>(polygon =>
				{
					for (var i = 0; i < polygon.Count; i++)
					{
						if (hash.TryGetValue(polygon[i], out var polygons))
						{
							polygons.Add(polygon, i);
							hash[polygon[i]] = polygons;
						}
						else
							hash.Add(polygon[i], new() { {polygon , i }});
					}
				});
				var polygonSet = new HashSet<IPolygon<T>>();
				foreach (var i in polygons)
				{
					var polygon = i;
					polygonSet.Add(polygon);
					addHash(polygon);
					foreach (var j in polygon.Hole)
						addHash(j);
				}
				var compareHash = new Func<IPolygon<T>, Dictionary<IPolygon<T>, int>, Dictionary<IPolygon<T>, int>, (IPolygon<T>, int)>((polygon, valuePairs, valuePairs2) =>
				{
					// Two polygons share an edge when the other one contains both end vertices at
					// consecutive positions of its own, in either order.
					foreach (var (p, index) in valuePairs)
						if (p != polygon && valuePairs2.TryGetValue(p, out var index2))
						{
							if ((index + 1) % p.Count == index2)
								return (p, index2);
							if ((index2 + 1) % p.Count == index)
								return (p, index);
						}
					return (null, default);
				});
				// Looks up the neighbour across the edge from corner index to the next corner,
				// returning (null, default) when there is none.
				var connectedChain = new Func<IPolygon<T>, int, (IPolygon<T>, int)>((polygon, index) =>
				{
					var valuePairs = hash[polygon[index]];
					var valuePairs2 = hash[polygon[(index + 1) % polygon.Count]];
					var (polygon2, index2) = compareHash(polygon, valuePairs, valuePairs2);
					return (polygon2, index2);
				});
				// For each edge of the polygon and of its holes, a neighbour still in polygonSet
				// is claimed, removed from the set and returned as connected; a neighbour already
				// claimed goes to notConnected, possibly more than once.
				var combine = new Func<IPolygon<T>, (List<IPolygon<T>> connected, List<IPolygon<T>> notConnected)>(i =>
				{
					var @return = (new List<IPolygon<T>>(), new List<IPolygon<T>>());
					var polygon = i;
					for (var j = 0; j < polygon.Count; j++)
					{
						var (p, index2) = connectedChain(polygon, j);
						if (p != null)
						{
							if (polygonSet.Contains(p))
							{
								@return.Item1.Add(p);
								polygonSet.Remove(p);
							}
							else @return.Item2.Add(p);
						}
					}
					for (int j = 0; j < polygon.Hole.Count; j++)
					{
						var h = polygon.Hole[j];
						for (var k = 0; k < h.Count; k++)
						{
							var (p, index2) = connectedChain(h, k);
							if (p != null)
							{
								if (polygonSet.Contains(p))
								{
									@return.Item1.Add(p);
									polygonSet.Remove(p);
								}
								else @return.Item2.Add(p);
							}
						}
					}
					return @return;
				});
				var result = new List<IPolygon<T>>();
				// Each round seeds from the first listed polygon still unclaimed, so groups form
				// in input order, and each polygon leaves polygonSet exactly once, either as a
				// seed or as a claimed neighbour.
				while (polygonSet.Count != 0)
				{
					while (!polygonSet.Contains(polygons[0])) polygons.RemoveAt(0);
					var polygon = polygons[0];
					polygonSet.Remove(polygons[0]);
					polygons.RemoveAt(0);
					var (connected, notConnected) = combine(polygon);
					// The seed belongs to its own group.
					connected.Insert(0, polygon);
					// combine positive ones
					// get max area one and put hole there
					IPolygon<T> maxPolygon;
					// With neighbours present, the group is ranked by AreaSquared, largest first,
					// and the others are appended to the largest one's Hole list, so the seed
					// itself may become a hole.
					if (connected.Count == 1)
					{
						maxPolygon = connected[0];
					}
					else
					{
						var polys = new List<(IPolygon<T> polygon, T area)>();
						foreach (var i in connected)
							polys.Add(new(i, Geometry.AreaSquared(i)));
						polys.Sort((a, b) => b.area.CompareTo(a.area));
						maxPolygon = polys[0].polygon;
						for (int i = 1; i < polys.Count; i++)
							maxPolygon.Hole.Add(polys[i].polygon);
					}
					// Follows already-claimed neighbours, each once, until none remain, and adds
					// what they connect as holes.
					var followed = new HashSet<IPolygon<T>> { polygon };
					while (notConnected.Count != 0)
					{
						polygon = notConnected[0];
						notConnected.RemoveAt(0);
						// Skipping polygons already followed keeps this loop finite when
						// neighbours point back at each other.
						if (!followed.Add(polygon)) continue;
						var (Connected, NotConnected) = combine(polygon);
						notConnected.AddRange(NotConnected);
						maxPolygon.Hole.AddRange(Connected);
					}
					// The group's largest polygon stands for the whole group; any holes it already
					// had stay ahead of the added ones.
					result.Add(maxPolygon);
				}
				return result;
			}
		}
	}
}
