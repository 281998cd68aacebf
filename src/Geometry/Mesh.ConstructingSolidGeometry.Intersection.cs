/*
 * Builds the triangles of a boolean combination of two meshes and merges the coplanar result into
 * polygons. CSG finds edge–triangle and triangle–triangle intersections through caches that both
 * meshes' LineTriangleIntersection objects share, splits each mesh's triangles, and keeps pieces
 * according to the inside/outside and reverse flags. The joined pieces then go through Combine,
 * which groups polygons by plane, merges each group, and drops vertices using the neighbour map
 * from GetConnectedPolygon. TriangleTriangleOverlap settles faces lying in another triangle's
 * plane from the sign of the normals' dot product, and records the first decision for each
 * triangle.
 */
using zaldarel.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;
using static zaldarel.Extension;
using System.Threading.Tasks;

namespace zaldarel.Geometry
{
	public partial class Mesh<T> : IndexedEnumerable<Triangle<T>>, IMesh<T>
	{
		public partial class ConstructingSolidGeometry
		{
			/// <summary>
			/// Runs in three parallel phases: group by plane, merge per plane, then thin vertices.
			/// Each phase is waited on with Task.WaitAll before the next reads its output. Shared
			/// collections are locked when written, so output order follows task completion rather
			/// than input order.
			/// </summary>
			public static IEnumerable<IPolygon<T>> Combine(IEnumerable<IPolygon<T>> Polygon)
			{

				var Tasks = new List<Task>();

				// The key is the plane through a polygon's first vertex with its unnormalized
				// normal. Polygons share a group only when RayPlane<T>'s equality and hashing
				// treat their planes as equal.
				var dic = new Dictionary<RayPlane<T>, List<(IPolygon<T> polygon, T AreaSquaredWithoutHole)>>();

				foreach (var i in Polygon)
				{
					Tasks.Add(
					Task.Run(() =>
					{
						// Each input is rebuilt with its holes first merged by CombineInSamePlane;
						// the area stored beside it is read from the original polygon i.
						var p = new Polygon<T>(
					i.Vertex,
					 CombineInSamePlane(i.Hole).ToArray());

						var plane = new RayPlane<T>(i.Vertex[0], i.NormalNonNormalized);
						var AreaSquaredWithoutHole = i.AreaSquaredWithoutHole;

						// Tasks share dic, so the check and the add are locked together; otherwise
						// two tasks could both miss the key and the second Add would throw.
						lock (dic)
						{
							if (!dic.ContainsKey(plane)) dic.Add(plane, new List<(IPolygon<T> polygon, T AreaSquaredWithoutHole)> { (p, AreaSquaredWithoutHole) });
							else dic[plane].Add((p, AreaSquaredWithoutHole));
						}
					})
					);
				}

				Task.WaitAll(Tasks.ToArray());
				Tasks.Clear();

				var combineInSamePlanePolygons = new List<IPolygon<T>>();
				foreach (var i in dic)
				{
					Tasks.Add(
					Task.Run(() =>
				   {
					   // Sorts largest first, so CombineInSamePlane receives each plane's polygons
					   // in descending AreaSquaredWithoutHole, e.g. 9, 4, 1.
					   i.Value.Sort((a, b) =>
					   {
						   return b.AreaSquaredWithoutHole.CompareTo(a.AreaSquaredWithoutHole);
					   });

					   var t = new List<IPolygon<T>>();

					   foreach (var j in i.Value)
					   {
						   t.Add(j.polygon);
					   }

					   var r = CombineInSamePlane(t);

					   lock (combineInSamePlanePolygons)
					   {
						   combineInSamePlanePolygons.AddRange(r);
					   }
				   })
					);
				}

				Task.WaitAll(Tasks.ToArray());
				Tasks.Clear();


				// Maps each (polygon, vertex index) of the merged polygons to a (polygon, index)
				// pair; GetNewPolygon reads it for every vertex and for the vertex before it.
				var connectedPolygon = GetConnectedPolygon(combineInSamePlanePolygons);

				// Keeps vertex j unless the entries for vertices j-1 and j name the same polygon
				// with the index falling by one, including the wrap from 0 to Count-1. Example:
				// (Q,5) then (Q,4) drops j, (Q,0) then (Q,Count-1) drops j, and (Q,4) then (Q,5)
				// keeps it. Starting from the last vertex tests vertex 0 against its cyclic
				// predecessor.
				Func<IPolygon<T>, IPolygon<T>> GetNewPolygon = (polygon) =>
				{
					var NewVertex = new List<Vector<T>>();
					var last = connectedPolygon[(polygon, polygon.Count - 1)];
					for (int j = 0; j < polygon.Count; j++)
					{
						var now = connectedPolygon[(polygon, j)];
						if (now.polygon != last.polygon || (last.index - now.index != 1 && last.index - now.index != 1 - now.polygon.Count)) NewVertex.Add(polygon[j]);
						last = now;
					}

					return new Polygon<T>(NewVertex, null);
				};

				var newPolygons = new List<IPolygon<T>>();
				foreach (var i in combineInSamePlanePolygons)
				{
					Tasks.Add(
					Task.Run(() =>
				   {
					   var j = GetNewPolygon(i);
					   // Holes are thinned by the same rule and attached to the new outer polygon.
					   foreach (var k in i.Hole)
					   {
						   j.Hole.Add(GetNewPolygon(k));
					   }

					   lock (newPolygons)
					   {
						   newPolygons.Add(j);
					   }
				   })
					);
				}

				Task.WaitAll(Tasks.ToArray());
				return newPolygons;
			}

			/// <summary>
			/// The Outside/Reverse flags are handed to Polygon to choose and orient each mesh's
			/// split pieces. The two Overlap flags go to TriangleTriangleOverlap for faces coplanar
			/// with the other mesh. Each step consumes the previous one's objects, so the order
			/// below is required.
			/// </summary>
			public static Mesh<T> CSG(IMesh<T> MA, IMesh<T> MB, bool AOutside, bool AReverse, bool BOutside, bool BReverse, bool OverlapNonSameDirectionOutside, bool OverlapSameDirectionFirstMeshOutside)
			{
				var A = MA.Triangle;
				var B = MB.Triangle;

				var AConnected = GetConnectedTriangle(A);
				var BConnected = GetConnectedTriangle(B);

				// One point table, one line–line cache and one overlap table are handed to both
				// directions, so both read and write the same data. The final bool marks which
				// instance cuts the first mesh.
				var PointIntersections = new LineTriangleIntersection.Point();
				var LineLineIntersections = new LineLineIntersection();
				var TriangleTriangleOverlap = new TriangleTriangleOverlap(OverlapNonSameDirectionOutside, OverlapSameDirectionFirstMeshOutside);

				var AIntersection = new LineTriangleIntersection(AConnected, BConnected, PointIntersections, LineLineIntersections, TriangleTriangleOverlap, true);
				var BIntersection = new LineTriangleIntersection(BConnected, AConnected, PointIntersections, LineLineIntersections, TriangleTriangleOverlap, false);

				var Info = new TriangleTriangleIntersection(AConnected, BConnected, AIntersection, BIntersection, TriangleTriangleOverlap, A, B);

				var ALine2TriangleIntersection = new TriangleBreakPoint(A, B, Info, true);
				var BLine2TriangleIntersection = new TriangleBreakPoint(B, A, Info, false);

				var ATriangles = ALine2TriangleIntersection.Polygon(AOutside, AReverse);
				var BTriangles = BLine2TriangleIntersection.Polygon(BOutside, BReverse);

				var Triangles = new List<Triangle<T>>();

				// Joins ATriangles and BTriangles, merges them through Combine, and expands the
				// resulting polygons back into triangles for the new mesh.
				foreach (var i in Combine(ATriangles.Combine(BTriangles)))
					Triangles.AddRange(i.Triangle);

				return new Mesh<T>(Triangles);
			}

			public partial class LineLineIntersection
			{
				/// <summary>
				/// Keyed by the ordered line pair; a null value records that the lines do not meet,
				/// so the pair is not recomputed.
				/// </summary>
				public Dictionary<(Line<T> A, Line<T> B), IIntersection> Intersections = new Dictionary<(Line<T> A, Line<T> B), IIntersection>();

				public IIntersection this[Line<T> A, Line<T> B]
				{
					get
					{
						// Swapping into CompareTo order makes (A,B) and (B,A) share one entry; t
						// and s below then belong to the swapped lines.
						if (A.CompareTo(B) > 0) (A, B) = (B, A);
						if (Intersections.ContainsKey((A, B))) return Intersections[(A, B)];
						else
						{
							var I = A.Intersect(B, out var t, out var s, true);
							IIntersection r;
							// Intersect yields null, a point or a line. A point keeps each line's
							// parameter in Position so callers can find where it lies on either
							// line.
							if (I == null) r = null;
							else if (I is Vector<T> p) r = new PointIntersection(p, new Dictionary<Line<T>, T> { { A, t }, { B, s } });
							else r = new LineIntersection(I as Line<T>, A, B);

							Intersections.Add((A, B), r);

							return r;
						}
					}
				}

				public class PointIntersection : IIntersection
				{
					public Vector<T> P;
					public Dictionary<Line<T>, T> Position;

					public PointIntersection(in Vector<T> P, Dictionary<Line<T>, T> Position)
					{
						this.P = P;
						this.Position = Position;
					}
				}
				public partial class LineIntersection : IIntersection
				{
					public Line<T> L;
					public Dictionary<(Vector<T> AorB, Line<T> A), T> Position;
				}
			}

			public class TriangleTriangleOverlap
			{
				public bool OverlapNonSameDirectionOutside;
				public bool OverlapSameDirectionFirstMeshOutside;
				/// <summary>
				/// Caches same-direction per ordered (A,B), so (A,B) and (B,A) are computed
				/// separately.
				/// </summary>
				public Dictionary<(Triangle<T> A, Triangle<T> B), bool> Overlap = new Dictionary<(Triangle<T> A, Triangle<T> B), bool>();

				/// <summary>
				/// Entries are added only when absent, so each keeps the first classification made
				/// for that triangle.
				/// </summary>
				public Dictionary<Triangle<T>, bool> AOutside = new Dictionary<Triangle<T>, bool>();
				public Dictionary<Triangle<T>, bool> BOutside = new Dictionary<Triangle<T>, bool>();

				public TriangleTriangleOverlap(bool OverlapNonSameDirectionOutside, bool OverlapSameDirectionFirstMeshOutside)
				{
					this.OverlapNonSameDirectionOutside = OverlapNonSameDirectionOutside;
					this.OverlapSameDirectionFirstMeshOutside = OverlapSameDirectionFirstMeshOutside;
				}

				public bool this[Triangle<T> A, Triangle<T> B, bool FirstMesh]
				{
					get
					{
						bool DirectionSame;

						if (Overlap.ContainsKey((A, B))) DirectionSame = Overlap[(A, B)];
						else
						{
							var AN = A.NormalNonNormalized;
							var BN = B.NormalNonNormalized;

							// Only a strictly positive dot product counts as the same direction; a
							// zero dot, as for perpendicular normals, counts as opposite. Example:
							// (0,0,1)·(0,0,-1) = -1 gives opposite, so Outside =
							// OverlapNonSameDirectionOutside.
							DirectionSame = AN.Dot(BN).CompareTo(Num.Num<T>.Zero) > 0;
							Overlap.Add((A, B), DirectionSame);
						}

						bool Outside;

						// For same-direction faces, the first and second mesh get opposite
						// answers, so exactly one of a coincident pair is outside.
						if (!DirectionSame) Outside = OverlapNonSameDirectionOutside;
						else if (FirstMesh) Outside = OverlapSameDirectionFirstMeshOutside;
						else Outside = !OverlapSameDirectionFirstMeshOutside;

						// FirstMesh true records the first index argument in AOutside, and false
						// records the second in BOutside. In IsCut the first slot always holds the
						// first mesh's triangle, so each triangle is recorded in the table for its
						// own mesh.
						var F = FirstMesh ? AOutside : BOutside;
						var f = FirstMesh ? A : B;

						if (!F.ContainsKey(f)) F.Add(f, Outside);

						return Outside;
					}
				}
			}

			public partial class LineTriangleIntersection
			{
				public Dictionary<(Triangle<T> triangle, Line<T> line), Triangle<T>> AConnected;
				public Dictionary<(Triangle<T> triangle, Line<T> line), Triangle<T>> BConnected;
				public Point PointIntersections;
				public LineLineIntersection LineLineIntersections;
				public TriangleTriangleOverlap TriangleTriangleOverlap;
				public Dictionary<(Triangle<T> triangle, Line<T> Line, Triangle<T> Another), IIntersection> Intersection = new Dictionary<(Triangle<T> triangle, Line<T> Line, Triangle<T> Another), IIntersection>();
				/// <summary>
				/// CSG sets this true for A's instance and false for B's.
				/// </summary>
				public bool M1BeCutByM2;
				public class Point
				{
					public Dictionary<(Line<T> line, Triangle<T> triangle), IIntersection> Intersections = new Dictionary<(Line<T> line, Triangle<T> triangle), IIntersection>();
				}
				public LineTriangleIntersection(Dictionary<(Triangle<T> triangle, Line<T> line), Triangle<T>> AConnected, Dictionary<(Triangle<T> triangle, Line<T> line), Triangle<T>> BConnected, Point PointIntersections, LineLineIntersection LineLineIntersections, TriangleTriangleOverlap TriangleTriangleOverlap, bool M1BeCutByM2)
				{
					this.AConnected = AConnected;
					this.BConnected = BConnected;
					this.PointIntersections = PointIntersections;
					this.LineLineIntersections = LineLineIntersections;
					this.TriangleTriangleOverlap = TriangleTriangleOverlap;
					this.M1BeCutByM2 = M1BeCutByM2;
				}

				/// <summary>
				/// AL's endpoints are removed from the vertex sets of A and A2, and First takes a
				/// remaining vertex of each. The method returns true when those vertices lie on
				/// opposite sides of B's plane, e.g. signs 1 and -1. A vertex exactly on the plane
				/// is replaced by 1 or -1 from the overlap rule, so coplanar faces follow
				/// TriangleTriangleOverlap's flags.
				/// </summary>
				public bool IsCut(Triangle<T> A, Triangle<T> A2, Line<T> AL, Triangle<T> B, bool M1BeCutByM2)
				{
					var ABC = new HashSet<Vector<T>> { A.A, A.B, A.C };
					foreach (var i in AL) ABC.Remove(i);

					var ASign = ABC.First().IsOn(B.Plane);

					if (ASign == 0)
					{
						// The argument order keeps the first mesh's triangle in the first slot.
						if (M1BeCutByM2) ASign = TriangleTriangleOverlap[A, B, true] ? 1 : -1;
						else ASign = TriangleTriangleOverlap[B, A, false] ? 1 : -1;
					}

					var A2BC = new HashSet<Vector<T>> { A2.A, A2.B, A2.C };
					foreach (var i in AL) A2BC.Remove(i);



					var A2Sign = A2BC.First().IsOn(B.Plane);

					if (A2Sign == 0)
					{
						if (M1BeCutByM2) A2Sign = TriangleTriangleOverlap[A2, B, true] ? 1 : -1;
						else A2Sign = TriangleTriangleOverlap[B, A2, false] ? 1 : -1;
					}

					return ASign != A2Sign;
				}

				/// <summary>
				/// Returns a vertex of a not on L. If the set is empty, First throws
				/// InvalidOperationException.
				/// </summary>
				public Vector<T> AnotherPoint(Triangle<T> a, Line<T> L)
				{
					var ABC = new HashSet<Vector<T>> { a.A, a.B, a.C };
					foreach (var i in L) ABC.Remove(i);
					return ABC.First();
				}

				/// <summary>
				/// Takes the far vertices of B and B2 off BL and finds their side of A's and A2's
				/// planes, resolving zeros by the overlap rule. The result then depends on which
				/// side of A's plane A2's far vertex lies.
				/// </summary>
				public bool IsCut(Triangle<T> A, Triangle<T> A2, Line<T> AL, Triangle<T> B, Triangle<T> B2, Line<T> BL, bool M1BeCutByM2)
				{
					var AP = AnotherPoint(A, AL);
					var A2P = AnotherPoint(A2, AL);
					var BP = AnotherPoint(B, BL);
					var B2P = AnotherPoint(B2, BL);


					var ABSign = BP.IsOn(A.Plane);
					if (ABSign == 0)
					{
						if (M1BeCutByM2) ABSign = TriangleTriangleOverlap[A, B, false] ? 1 : -1;
						else ABSign = TriangleTriangleOverlap[B, A, true] ? 1 : -1;
					}

					var AB2Sign = B2P.IsOn(A.Plane);
					if (AB2Sign == 0)
					{
						if (M1BeCutByM2) AB2Sign = TriangleTriangleOverlap[A, B2, false] ? 1 : -1;
						else AB2Sign = TriangleTriangleOverlap[B2, A, true] ? 1 : -1;
					}

					var A2BSign = BP.IsOn(A2.Plane);
					if (A2BSign == 0)
					{
						if (M1BeCutByM2) A2BSign = TriangleTriangleOverlap[A2, B, false] ? 1 : -1;
						else A2BSign = TriangleTriangleOverlap[B, A2, true] ? 1 : -1;
					}

					var A2B2Sign = B2P.IsOn(A2.Plane);
					if (A2B2Sign == 0)
					{
						if (M1BeCutByM2) A2B2Sign = TriangleTriangleOverlap[A2, B2, false] ? 1 : -1;
						else A2B2Sign = TriangleTriangleOverlap[B2, A2, true] ? 1 : -1;
					}


					// Counts how many of B and B2 lie on that side of both planes; exactly one
					// means a cut. Example: with A2P above, B at (1,1) and B2 at (1,-1) give a
					// count of 1 and true, while both at (1,1) give 2 and false. When A2P lies on
					// A's plane, the negative branch is used.
					if (A2P.IsOn(A.Plane) > 0)
					{
						return (ABSign == 1 && A2BSign == 1 ? 1 : 0) + (AB2Sign == 1 && A2B2Sign == 1 ? 1 : 0) == 1;
					}
					else
					{
						return (ABSign == -1 && A2BSign == -1 ? 1 : 0) + (AB2Sign == -1 && A2B2Sign == -1 ? 1 : 0) == 1;
					}
				}

				public class OverlapIntersection : IIntersection
				{

				}
				public class PointIntersection : IIntersection
				{
					public Vector<T> P;
					public bool? AOutside;
					public T t;

					/// <summary>
					/// AOutside is null when both determinants have the same sign, zero included;
					/// otherwise it is true when ADet &lt; 0 or BDet &gt; 0. Examples: (-2,3) →
					/// true, (2,-3) → false, (0,5) → true, (0,-1) → false.
					/// </summary>
					public PointIntersection(in Vector<T> P, T t, T ADet, T BDet)
					{
						this.P = P;
						this.t = t;

						var a = ADet.CompareTo(Num.Num<T>.Zero);
						var b = BDet.CompareTo(Num.Num<T>.Zero);
						if (a == b) AOutside = null;
						else AOutside = (a < 0 || b > 0);
					}

					public PointIntersection(in Vector<T> P, T t, bool? AOutside = default)
					{
						this.P = P;
						this.t = t;
						this.AOutside = AOutside;
					}
				}
				public class LineIntersection : IIntersection
				{
					public bool IsCut;
					public List<(Vector<T> v, T t)> Intersection;
					/// <summary>
					/// Rebuilt on each read. Only entries with t exactly 0 or 1, the line's
					/// endpoints, become points, with AOutside left null.
					/// </summary>
					public List<PointIntersection> PointIntersection
					{
						get
						{
							var TAnother = new List<PointIntersection>();
							foreach (var (v, t) in Intersection)
							{
								if (t.CompareTo(Num.Num<T>.Zero) == 0) TAnother.Add(new PointIntersection(v, Num.Num<T>.Zero));
								else if (t.CompareTo(Num.Num<T>.One) == 0) TAnother.Add(new PointIntersection(v, Num.Num<T>.One));
							}

							return TAnother;
						}
					}

					public LineIntersection(in Vector<T> iA, T tA)
					{
						IsCut = false;
						Intersection = new List<(Vector<T> v, T t)> { (iA, tA) };
					}
					/// <summary>
					/// Equal parameters collapse to one entry and force IsCut false whatever was
					/// passed, e.g. tA = tB = 0.5 keeps one point.
					/// </summary>
					public LineIntersection(bool IsCut,
						in Vector<T> iA, T tA,
						in Vector<T> iB, T tB)
					{
						this.IsCut = IsCut;
						if (tA.CompareTo(tB) == 0)
						{
							Intersection = new List<(Vector<T> v, T t)> { (iA, tA) };

							this.IsCut = false;
						}
						else Intersection = new List<(Vector<T> v, T t)> { (iA, tA), (iB, tB) };
					}
				}
			}
			public partial class TriangleTriangleIntersection
			{
				public Dictionary<(Triangle<T> triangle, Line<T> line), Triangle<T>> ConnectedTriangleA;
				public Dictionary<(Triangle<T> triangle, Line<T> line), Triangle<T>> ConnectedTriangleB;
				public LineTriangleIntersection ALineBTriangleIntersections;
				public LineTriangleIntersection BLineATriangleIntersections;
				public TriangleTriangleOverlap TriangleTriangleOverlap;

				public Dictionary<Triangle<T>, HashSet<Triangle<T>>> ABeCut;
				public Dictionary<Triangle<T>, HashSet<Triangle<T>>> BBeCut;
				public Dictionary<Line<T>, List<(T t, Vector<T> p)>> ALineBeCut;
				public Dictionary<Line<T>, List<(T t, Vector<T> p)>> BLineBeCut;


				/// <summary>
				/// Cache per ordered (A,B); a null value means the triangles do not intersect.
				/// </summary>
				public Dictionary<(Triangle<T> A, Triangle<T> B), Intersection> Intersections;

				public Intersection this[Triangle<T> A, Triangle<T> B]
				{
					get
					{
						// Each edge of A is tested against B, and each edge of B against A,
						// through the collector. This fills AInfo and BInfo and the Point and Line
						// sets; the result is cached before it is returned.
						var collector = new IntersectionCollector();
						if (Intersections.ContainsKey((A, B))) return Intersections[(A, B)];
						else
						{
							collector.LineOverlap = false;
							collector.Line = new HashSet<Line<T>>();
							collector.Point = new HashSet<Vector<T>>();

							collector.AddPoint = collector.AddPointInfo;

							Action<Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? Above)>>, Line<T>, LineTriangleIntersection.IIntersection> NewParameter = collector.AddIntersectionInfo;

							var AInfo = new Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? Above)>>();
							var BInfo = new Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? Above)>>();

							foreach (var i in A.Line)
								NewParameter(AInfo, i, ALineBTriangleIntersections[A, i, B]);

							foreach (var i in B.Line)
								NewParameter(BInfo, i, BLineATriangleIntersections[B, i, A]);

							if (collector.Point.Count == 0 && collector.Line.Count == 0)
							{
								Intersections.Add((A, B), null);
								return null;
							}
							else
							{
								// When an overlapping segment was found, points at its endpoints
								// are dropped because the segment already holds them.
								if (collector.LineOverlap)
								{
									foreach (var i in collector.Line)
									{
										collector.Point.Remove(i.A);
										collector.Point.Remove(i.B);
									}
								}
								else if (collector.Point.Count == 2)
								{
									// Without overlap, exactly two points become the crossing
									// segment; any other count stays as points.
									collector.Line.Add(new Line<T>(collector.Point.First(), collector.Point.Last()));
									collector.Point.Clear();
								}

								var t = new Intersection(A, B, ConnectedTriangleA, ConnectedTriangleB, AInfo, BInfo, collector.Line, collector.Point);

								Intersections.Add((A, B), t);
								return t;
							}
						}
					}
				}
				/// <summary>
				/// Grows chains greedily: takes the first part, absorbs every part TryAdd accepts
				/// until a pass adds nothing, and keeps the chain if it holds more than one
				/// element. chainPart is consumed in place. A leading part with Chain.Count 1 ends
				/// the loop, leaving it and all later parts in chainPart unreturned.
				/// </summary>
				private List<Intersection.SplitChain> ConnectFullChain(List<Intersection.SplitChain> chainPart)
				{
					var chain = new List<Intersection.SplitChain>();

					while (chainPart.Count != 0)
					{
						var a = chainPart[0];
						if (a.Chain.Count == 1)
						{
							break;
						}
						chainPart.RemoveAt(0);

						var contains = true;
						while (contains)
						{
							contains = false;
							// The ToArray snapshot lets parts be removed from chainPart during the
							// pass.
							foreach (var i in chainPart.ToArray())
							{
								if (a.TryAdd(i))
								{
									contains = true;
									chainPart.Remove(i);
								}
							}
						}

						if (a.Chain.Count > 1) chain.Add(a);
					}

					return chain;
				}
			}
		}
	}
}
