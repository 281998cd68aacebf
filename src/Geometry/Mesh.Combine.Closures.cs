/*
 * Groups the mutable state and helper methods used by Mesh combine steps. MergeClosure indexes
 * every polygon vertex through AddToHash. MergeConnected then walks polygons joined by oppositely
 * wound shared edges, using compareHash (shaped like SharedEdgeFinder.FindSharedEdge) to find
 * neighbors and connectedChain (shaped like FollowChain) to link boundary runs into closed
 * outlines. The split classes form a parent chain from LineClosure up to SplitClosure:
 * RayLineClosure gathers points to insert into toAddDic, and InsertClosure then rewrites the
 * affected polygons in SplitClosure.polygons. LineMapClosure groups polygon edges by line and
 * direction, and SortClosure orders candidates against a reference triangle plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel;
using Sequence = System.Collections.IEnumerable;
using OrderedSequence = System.Collections.Generic.IEnumerable<int>;

namespace zaldarel.Geometry
{
	public partial class Mesh<T>:
	IndexedEnumerable<Triangle<T>>, IMesh<T> where T:IComparable<T>
	{
		public partial class Combine
		{
			internal sealed partial class SharedEdgeFinder
			{
				public static readonly Mesh<T>.Combine.SharedEdgeFinder Instance = new Mesh<T>.Combine.SharedEdgeFinder();

				public SharedEdgeFinder()
				{
				}

				/// <summary>
				/// hash0 and hash1 map each polygon holding the edge's two vertices to that
				/// vertex's index. A match is another polygon where the second vertex sits just
				/// before the first, so it runs the same edge the opposite way. The returned index
				/// is that of the first vertex in the match; with no match, the default pair has a
				/// null polygon and index 0.
				/// </summary>
				internal ValueTuple<IPolygon<T>, int> FindSharedEdge(IPolygon<T> polygon, Dictionary<IPolygon<T>, int> hash0, Dictionary<IPolygon<T>, int> hash1)
				{
					foreach(var square0 in hash0)
					{
						if(square0.Key == polygon || !hash1.ContainsKey(square0.Key))
							continue;
						var diff = square0.Value - hash1[square0.Key];
						// A diff of 1 covers adjacent indices, and 1 - Count covers the wrap: in a
						// triangle, the first vertex at 0 and the second at 2 give 0 - 2 = -2 = 1
						// - 3.
						if(diff == 1 || diff == 1 - square0.Key.Count)
							return ValueTuple.Create(square0.Key, square0.Value);
					}
					return default(ValueTuple<IPolygon<T>, int>);
				}
			}


			internal sealed class MergeClosure
			{
				/// <summary>
				/// Maps each vertex to the polygons containing it and the vertex's index in each.
				/// AddToHash must fill it for every polygon before MergeConnected or FollowChain
				/// read it, since they index it directly.
				/// </summary>
				public Dictionary<Vector<T>, Dictionary<IPolygon<T>, int>> hash;

				public Func<IPolygon<T>, Dictionary<IPolygon<T>, int>, Dictionary<IPolygon<T>, int>, ValueTuple<IPolygon<T>, int>> compareHash;

				public HashSet<IPolygon<T>> polygonSet;

				public Func<IPolygon<T>, int, ValueTuple<IPolygon<T>, int>> connectedChain;

				public MergeClosure()
				{
				}

				/// <summary>
				/// Registers each vertex index of the polygon. A vertex appearing twice in one
				/// polygon throws, so only polygons without repeated vertices can be merged.
				/// </summary>
				internal void AddToHash(IPolygon<T> polygon)
				{
					foreach(var i in polygon.Index())
					{
						var vertex = polygon[i];
						if(!hash.ContainsKey(vertex))
							hash.Add(vertex, new Dictionary<IPolygon<T>, int>()
							{
								{polygon, i}
							});
						else
						if(!hash[vertex].ContainsKey(polygon))
							hash[vertex].Add(polygon, i);
						else
							throw new Exception("zaldarel Polygon Not Simplified");
					}
				}

				/// <summary>
				/// When compareHash is FindSharedEdge, this pivots around the vertex at index. Each
				/// step finds the neighbor running edge (index, index + 1) backwards, and the
				/// returned index is that same vertex in the neighbor, so the next step tests the
				/// neighbor's edge leaving it. It stops at the first polygon whose outgoing edge
				/// there has no opposite partner and returns that polygon and index.
				/// </summary>
				internal ValueTuple<IPolygon<T>, int> FollowChain(IPolygon<T> polygon, int index)
				{
					while(true)
					{
						var result = compareHash(polygon, hash[polygon[index]], hash[polygon[index + 1]]);
						var nextPolygon = result.Item1;
						var nextIndex = result.Item2;

						if(nextPolygon == null)
							break;
						polygon = nextPolygon;
						index = nextIndex;
					}
							
					return ValueTuple.Create(polygon, index);
				}




				/// <summary>
				/// Flood-fills from firstPolygon across shared edges, removing each newly reached
				/// polygon from polygonSet. It cuts each polygon's vertices into runs between
				/// shared edges, then stitches those runs into closed outlines. It returns the
				/// outlines plus the holes of every visited polygon.
				/// </summary>
				internal ValueTuple<List<IPolygon<T>>, List<IPolygon<T>>> MergeConnected(IPolygon<T> firstPolygon)
				{
					// innerPolygonQueue holds polygons still to scan and centerPointSet every
					// polygon already reached, so each polygon is scanned once.
					var innerPolygonQueue = new HashSet<IPolygon<T>>(){firstPolygon};
					var centerPointSet = new HashSet<IPolygon<T>>(){firstPolygon};
					// Keyed by (polygon, index where the run starts). The value is the run's
					// vertices and the key of the run that continues the outline, as found by
					// connectedChain.
					var polygonQueue = new Dictionary<ValueTuple<IPolygon<T>, int>, ValueTuple<List<Vector<T>>, ValueTuple<IPolygon<T>, int>>>();
					List<IPolygon<T>> positivePolys = new List<IPolygon<T>>();
					List<IPolygon<T>> positiveHoles;
					while(innerPolygonQueue.Count() != 0)
					{
						var polygon = innerPolygonQueue.First();
						innerPolygonQueue.Remove(polygon);
						// Starting from the last vertex makes the pass at i = 0 test the closing
						// edge from the last vertex to vertex 0.
						var innerHash = hash[polygon.Last()];
						positivePolys.AddRange(polygon.Hole);
						int polyVertexFirstIndex = -1;
						int polyVertexFirstIndex1 = -1;
						ValueTuple<IPolygon<T>, int> firstPolygonPair = default;
												
						for(int i = 0;i < polygon.Count;i++)
						{
							var currentHash = hash[polygon[i]];
														
							var result = compareHash(polygon, innerHash, currentHash);

							var analogyPolygon = result.Item1;
							var analogyIndex = result.Item2;
							innerHash = currentHash;
							if(analogyPolygon == null)
							{
							}
							else
							{
								if(!centerPointSet.Contains(analogyPolygon))
								{
									centerPointSet.Add(analogyPolygon);
									innerPolygonQueue.Add(analogyPolygon);
									// A newly reached neighbor missing from polygonSet makes the
									// merge throw.
									if(polygonSet.Contains(analogyPolygon))
										polygonSet.Remove(analogyPolygon);
									else
										throw new Exception("zaldarel CombinePolygon Connected Hole");
								}
														
								// polyVertexFirstIndex is the latest vertex ending a shared edge;
								// polyVertexFirstIndex1 keeps the first one for closing the
								// wrap-around run.
								if(polyVertexFirstIndex == -1)
								{
									polyVertexFirstIndex1 = i;
									firstPolygonPair =  ValueTuple.Create(analogyPolygon, analogyIndex);
								}
								else
								if(i - polyVertexFirstIndex > 1)
								{
									// Reached only when more than one vertex separates this shared
									// edge from the previous one. The vertices from the previous
									// shared vertex up to i - 1 carry boundary edges, whereas two
									// touching shared edges leave no run.
									var newPolygonVertexList = polygon.Vertex.Sub(polyVertexFirstIndex, i - 1).ToList();
									polygonQueue.Add(ValueTuple.Create(polygon, polyVertexFirstIndex),
									ValueTuple.Create(newPolygonVertexList, connectedChain(analogyPolygon, analogyIndex)));
								}


								polyVertexFirstIndex = i;
							}
						}

						if(polyVertexFirstIndex != -1)
						{
							// Builds the run that wraps past the end, from the last shared vertex
							// through the end and back to the first shared vertex. Its trailing
							// element is dropped before storing.
							var createBlackStripe = polygon.Vertex.Sub(polyVertexFirstIndex, -1).Combine(polygon.Vertex.Sub(0, polyVertexFirstIndex1)).ToList();
							if(createBlackStripe.Count > 1)
							{
								createBlackStripe.RemoveAt(createBlackStripe.Count - 1);
								var pair =  ValueTuple.Create(createBlackStripe, connectedChain(firstPolygonPair.Item1, firstPolygonPair.Item2));
								polygonQueue.Add(ValueTuple.Create(polygon, polyVertexFirstIndex), pair);
							}
						}
						else
						if(polygon.GetType() == typeof(Triangle<T>))
						{
							// A polygon with no shared edge ends the merge at once. A triangle
							// comes back alone; any other polygon is copied without holes, and its
							// holes are returned separately.
							return ValueTuple.Create(new List<IPolygon<T>>(){polygon}, new List<IPolygon<T>>());
						}
						else
						{
							positiveHoles = polygon.Hole;
							return ValueTuple.Create(new List<IPolygon<T>>(){new Polygon<T>(polygon.Vertex, (IPolygon<T>[])null)}, positiveHoles);
						}
						
					}

					// Each pass takes any remaining run and follows its continuation keys,
					// appending their vertices and removing them, until it loops back to its own
					// key. Each closed loop becomes one outline polygon.
					var result1 = new List<IPolygon<T>>();
					while(polygonQueue.Count != 0)
					{
						var keyValue = polygonQueue.First();
						polygonQueue.Remove(keyValue.Key);
						var result = keyValue.Value;
						while(result.Item2.Item1 != keyValue.Key.Item1 || result.Item2.Item2 != keyValue.Key.Item2)
						{
							var nextPolygonAndIndex = polygonQueue[result.Item2];
							polygonQueue.Remove(result.Item2);
							// The first run's list is extended in place, so the outline keeps that
							// list object.
							result.Item1.AddRange(nextPolygonAndIndex.Item1);
							result = ValueTuple.Create(result.Item1, nextPolygonAndIndex.Item2);
						}
						result1.Add(new Polygon<T>(result.Item1, (List<IPolygon<T>>)null));
					}
					
					return ValueTuple.Create(result1, positivePolys);
				}
			}
															

			internal sealed class SplitClosure
			{
				/// <summary>
				/// Maps each ray line to the polygon edges lying on it, as (polygon, start index,
				/// end index), and to the set of lines gathered for it.
				/// </summary>
				public Dictionary<RayLine<T>, ValueTuple<List<ValueTuple<IPolygon<T>, int, int>>, HashSet<Line<T>>>> rayLineDic;

				/// <summary>
				/// Holds the points to insert per polygon, each paired with the index of the edge
				/// start it follows. CollectSplitPoints fills it, and InsertSplitPoints reads it.
				/// </summary>
				public Dictionary<IPolygon<T>, List<ValueTuple<int, Vector<T>>>> toAddDic;

				public List<IPolygon<T>> polygons;

				public SplitClosure()
				{
				}
			}

			internal sealed class PolygonClosure
			{
				public IPolygon<T> polygon;

				public Mesh<T>.Combine.SplitClosure parent;

				public PolygonClosure()
				{
				}
			}

			internal sealed class IndexClosure
			{
				public int index;

				public Mesh<T>.Combine.PolygonClosure parent;

				public IndexClosure()
				{
				}
			}

			internal sealed class LineClosure
			{
				public int next;

				public Line<T> line;

				public Mesh<T>.Combine.IndexClosure parent;

				public LineClosure()
				{
				}

				/// <summary>
				/// Seeds a rayLineDic value with this edge and this line, taking the polygon and
				/// start index from the parent chain.
				/// </summary>
				internal ValueTuple<List<ValueTuple<IPolygon<T>, int, int>>, HashSet<Line<T>>> CreateRayLineEntry()
				{
					return ValueTuple.Create(new List<ValueTuple<IPolygon<T>, int, int>>()
					{
						new ValueTuple<IPolygon<T>, int, int>(parent.parent.polygon, parent.index, next)
					}, new HashSet<Line<T>>()
					{
						line
					});
				}
			}

			internal sealed class RayLineClosure
			{
				public KeyValuePair<RayLine<T>, ValueTuple<List<ValueTuple<IPolygon<T>, int, int>>, HashSet<Line<T>>>> rayLine;

				public Mesh<T>.Combine.SplitClosure parent;

				public RayLineClosure()
				{
				}

				/// <summary>
				/// Projects every line endpoint onto the ray direction. Then, for each edge on the
				/// ray, it queues every endpoint whose projection lies strictly between the edge's
				/// two end projections. For example, edge ends projecting to 0 and 4 get a point at
				/// 2 queued, but not points at 0 or 4.
				/// </summary>
				internal void CollectSplitPoints()
				{
					var dotDic = new Dictionary<Vector<T>, T>();
					foreach(var line in rayLine.Value.Item2)
					{
						for(int i = 0;i < 2;i++)
						{
							if(!dotDic.ContainsKey(line[i]))
								dotDic.Add(line[i], line[i].Dot(rayLine.Key.Direction));
						}
					}
							
					foreach(var polyTri in rayLine.Value.Item1)
					{
						var lt = dotDic[polyTri.Item1.Vertex[polyTri.Item2]];
						var rt = dotDic[polyTri.Item1.Vertex[polyTri.Item3]];
						// Ordering the two projections makes the between-test independent of edge
						// direction.
						if(lt.CompareTo(rt) > 0)
						{
							var tmp = lt;
							lt = rt;
							rt = tmp;
						}
						foreach(var vDot in dotDic)
						{
							if(lt.CompareTo(vDot.Value) < 0 && vDot.Value.CompareTo(rt) < 0)
							{
								// toAddDic is shared by all RayLineClosure instances of one
								// SplitClosure, so its updates are locked.
								lock(parent.toAddDic)
								{
									if(!parent.toAddDic.TryAdd(polyTri.Item1, () => new List<ValueTuple<int, Vector<T>>>()
									{
										ValueTuple.Create(polyTri.Item2, vDot.Key)
									}))
										parent.toAddDic[polyTri.Item1].Add(ValueTuple.Create(polyTri.Item2, vDot.Key));
								}
							}
						}
					}
				}
			}

			internal sealed partial class InsertClosure
			{
				public KeyValuePair<IPolygon<T>, List<ValueTuple<int, Vector<T>>>> entry;

				public Mesh<T>.Combine.SplitClosure parent;

				public Comparison<ValueTuple<int, Vector<T>>> comparison;

				public InsertClosure()
				{
				}

				internal void InsertSplitPoints()
				{
					// The comparison is built once from cfp and cached. Each insert at Item1 + 1
					// shifts later positions, so the final vertex order depends on this sort.
					entry.Value.Sort(comparison ?? (comparison = new Comparison<ValueTuple<int, Vector<T>>>(cfp)));
					var triangle = entry.Key;
					var oldV = new List<Vector<T>>(triangle.Vertex);
					foreach(var iv in entry.Value)
						oldV.Insert(iv.Item1 + 1, iv.Item2);
					// Replaces the polygon at its position in polygons, keeping its holes and
					// unnormalized normal.
					parent.polygons[parent.polygons.IndexOf(triangle)] = new Polygon<T>(oldV, triangle.Hole, triangle.NormalNonNormalized);
				}
			}
		}

		#region field

		private sealed class CachedDelegates
		{
			public static Func<List<ValueTuple<IPolygon<T>, int>>, List<ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int>>> selector;

			public static readonly Mesh<T>.CachedDelegates Instance = new Mesh<T>.CachedDelegates();

			public CachedDelegates()
			{
			}
		}
		#endregion

		#region method
		private sealed class LineMapClosure
		{
			/// <summary>
			/// For each line, Item1 lists (polygon, start index) for edges running from the lower
			/// to the higher vertex by CompareTo, and Item2 lists edges running the other way.
			/// </summary>
			public Dictionary<Line<T>, ValueTuple<List<ValueTuple<IPolygon<T>, int>>, List<ValueTuple<IPolygon<T>, int>>>> LineToTriangle;


			public LineMapClosure()
			{
			}

			/// <summary>
			/// Records every edge from v0 to v0 + 1 of the polygon under its line, in the list for
			/// its direction.
			/// </summary>
			internal void AddEdges(IPolygon<T> polygon)
			{
				foreach(var v0 in polygon.Index())
				{
					var v = polygon[v0];
					var wv = polygon[v0 + 1];
					var line = new Line<T>(in v, in wv);
					bool isLt = v.CompareTo(in wv) < 0;
					if(!LineToTriangle.ContainsKey(line))
					{
						if(isLt)	
							LineToTriangle.Add(line, ValueTuple.Create(new List<ValueTuple<IPolygon<T>, int>>()
							{
								ValueTuple.Create(polygon, v0)
							}, new List<ValueTuple<IPolygon<T>, int>>()));
						else
							LineToTriangle.Add(line, ValueTuple.Create(new List<ValueTuple<IPolygon<T>, int>>(), new List<ValueTuple<IPolygon<T>, int>>()
							{
								ValueTuple.Create(polygon, v0)
							}));
					}
					else
					{
						if(isLt)	
							LineToTriangle[line].Item1.Add(ValueTuple.Create(polygon, v0));
						else
							LineToTriangle[line].Item2.Add(ValueTuple.Create(polygon, v0));
					}
				}
			}
		}

		private sealed class SortClosure
		{
			public ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int> origin;

			public Func<ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int>, 
				ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int>, int, int> sort;

			

			public SortClosure()
			{
			}

			/// <summary>
			/// Items whose point lies below origin's triangle plane sort after all others. Within
			/// the same side, a is ordered by which side of b's triangle plane its point lies on,
			/// multiplied by forward to flip the direction.
			/// </summary>
			internal int Compare(ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int> a, 
				ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int> b, int forward)
			{
				if(a.Item2.IsOn(origin.Item3.Plane) < 0)
				{
					if(b.Item2.IsOn(origin.Item3.Plane) < 0)
						return a.Item2.IsOn(b.Item3.Plane) * forward;
					else
						return 1;
				}
				else
				{
					if(b.Item2.IsOn(origin.Item3.Plane) < 0)
						return -1;
					else
						return  a.Item2.IsOn(b.Item3.Plane) * forward;
				}
			}

			/// <summary>
			/// Binds forward to 1 here and to -1 in CompareBackward, so the same sort delegate
			/// gives both orders.
			/// </summary>
			internal int CompareForward(ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int> a, ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int> b)
			{
				return sort(a, b, 1);
			}

			internal int CompareBackward(ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int> a, ValueTuple<IPolygon<T>, Vector<T>, Triangle<T>, int> b)
			{
				return sort(a, b, -1);
			}
		}
		#endregion
	}

	

	
}
