/*
 * Supports mesh boolean operations in two parts. TriangleGrouper walks each split triangle of a
 * TriangleBreakPoint and joins triangles across shared edges. Single-chain triangles gather into
 * connected unknown groups, while multi-chain triangles route their neighbours into the shared
 * Outside or Inside group; each unknown group is then asked to classify itself. Polygon flattens
 * all groups back into polygons. The static helpers index polygons by vertex and find the
 * neighbour across an edge, and SplitPolygonSet uses them to walk a connected polygon set and
 * stitch its unshared boundary edges into outlines plus collected holes.
 */
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel.Geometry {
    public partial class Mesh<T> where T : IComparable<T> {
        public partial class ConstructingSolidGeometry {
            public partial class TriangleBreakPoint {
                /// <summary>
                /// Triangle data type
                /// </summary>
                public enum Port {
                    /// <summary>
                    /// Already Breaked by Previous Triangle
                    /// </summary>
                    Break = 0,
                    /// <summary>
                    /// A port whose side is not decided yet; in single-chain triangles it links
                    /// neighbours like any other non-Break port.
                    /// </summary>
                    Unknow = 1,
                    /// <summary>
                    /// Outside of another Mesh
                    /// </summary>
                    Outside = 2,
                    /// <summary>
                    /// Inside of another Mesh
                    /// </summary>
                    Inside = 3
                }

                /// <summary>
                /// Group Triangle by Data Type
                /// </summary>
                public partial class TriangleGrouper {
                    /// <summary>
                    /// Already Breaked Triangle, It's a Data Type Keeper
                    /// </summary>
                    private HashSet<SplittedTriangle> Known = new HashSet<SplittedTriangle>();
                    /// <summary>
                    /// Triangle -> Port Grouper
                    /// </summary>
                    private Dictionary<(Triangle<T> triangle, Line<T> line), Group> Port = new Dictionary<(Triangle<T>, Line<T>), Group>();
                    /// <summary>
                    /// Outside Triangle
                    /// </summary>
                    private Group Outside = new Group();
                    /// <summary>
                    /// Inside Triangle
                    /// </summary>
                    private Group Inside = new Group();
                    /// <summary>
                    /// Unknow Triangle
                    /// </summary>
                    private HashSet<Group> Unknow = new HashSet<Group>();
                    /// <summary>
                    /// Ports pair up in either visiting order. The first triangle of a shared edge
                    /// registers (itself, edge) in Port; the neighbour, found through
                    /// ConnectedTriangle, later finds that entry, removes it and combines groups.
                    /// Break ports join nothing and only clear the neighbour's pending entry.
                    /// </summary>
                    public TriangleGrouper(TriangleBreakPoint triangleBreakPoint) {
                        foreach (var FirstTriangle in triangleBreakPoint.T) {
                            (var SplitTriangle, var Ports) = triangleBreakPoint[FirstTriangle].Split;
                            // A triangle whose split left one edge chain is not classified yet, so
                            // it joins an unknown group shared with every neighbour reached
                            // through a non-Break port.
                            if (SplitTriangle.EdgeChain.Count == 1) {
                                Group SameMeshPort = null;
                                foreach (KeyValuePair<Line<T>, Port> port in Ports) {
                                    var SecondTriangle = triangleBreakPoint.ConnectedTriangle[(FirstTriangle, port.Key)];
                                    switch (port.Value) {
                                        case TriangleBreakPoint.Port.Break: {
                                            PortRemovewWithoutCombine(SecondTriangle, port.Key);
                                            continue; // goto next loop
                                        }
                                        default: {
                                            // The group is created lazily, so every port of this
                                            // triangle that registers first shares one group.
                                            if (!Port.ContainsKey((SecondTriangle, port.Key))) {
                                                if (SameMeshPort == null) {
                                                    SameMeshPort = new Group();
                                                    Unknow.Add(SameMeshPort);
                                                }
                                                PortAdd(FirstTriangle, port.Key, SameMeshPort);
                                            } else {
                                                // The neighbour registered first; its group and the
                                                // current one go to Combine, and the result is used
                                                // for the rest of this triangle. SameMeshPort may
                                                // still be null here when no earlier port created
                                                // it.
                                                var PortGroup = Port[(SecondTriangle, port.Key)];
                                                PortRemove(SecondTriangle, port.Key);
                                                SameMeshPort = Combine(SameMeshPort, PortGroup);
                                            }
                                            break;
                                        }
                                    }
                                }
                                // If no port produced a group, e.g. every port was Break, the
                                // triangle still gets its own group so it is classified later.
                                if (SameMeshPort == null) {
                                    SameMeshPort = new Group();
                                    Unknow.Add(SameMeshPort);
                                }
                                SameMeshPort.Triangle.Add(SplitTriangle);
                            } else {
                                // A triangle split into several chains joins no group itself. It
                                // steers each neighbour across an Outside or Inside port into the
                                // matching shared group, while a port marked Unknow leaves
                                // portOutsideInside null.
                                Known.Add(SplitTriangle);
                                foreach (KeyValuePair<Line<T>, Port> port in Ports) {
                                    var SecondTriangle = triangleBreakPoint.ConnectedTriangle[(FirstTriangle, port.Key)];
                                    Group portOutsideInside = null;
                                    switch (port.Value) {
                                        case TriangleBreakPoint.Port.Outside: {
                                            portOutsideInside = Outside;
                                            break;
                                        }
                                        case TriangleBreakPoint.Port.Inside: {
                                            portOutsideInside = Inside;
                                            break;
                                        }
                                        case TriangleBreakPoint.Port.Break: {
                                            PortRemovewWithoutCombine(SecondTriangle, port.Key);
                                            continue; // goto next loop
                                        }
                                    }
                                    // Same pairing as in the single-chain branch, with the shared
                                    // Outside or Inside group in place of a per-triangle group.
                                    if (!Port.ContainsKey((SecondTriangle, port.Key))) {
                                        PortAdd(FirstTriangle, port.Key, portOutsideInside);
                                    } else {
                                        var PortGroup = Port[(SecondTriangle, port.Key)];
                                        PortRemove(SecondTriangle, port.Key);
                                        portOutsideInside = Combine(portOutsideInside, PortGroup);
                                    }
                                }
                            }
                        }
                        // Identify in the triangles in unknown group by outside or inside, and for each group
                        foreach (var item in Unknow) {
                            // Runs only after every port is paired, so each group is complete. The
                            // intersections passed belong to the mesh being split: A-line-B when
                            // SplitFirstMesh is set, otherwise B-line-A.
                            item.IdentityOutsideInside(
                                triangleBreakPoint.TriangleTriangleIntersection.ALineBTriangleIntersections.TriangleTriangleOverlap,
                                triangleBreakPoint.SplitFirstMesh,
                                triangleBreakPoint.SplitFirstMesh ? triangleBreakPoint.TriangleTriangleIntersection.ALineBTriangleIntersections
                                : triangleBreakPoint.TriangleTriangleIntersection.BLineATriangleIntersections,
                                triangleBreakPoint.cutTriangles
                                );
                        }
                    }
                    /// <summary>
                    /// Tidy up combined mesh
                    /// </summary>
                    /// <param name="Outside">Up Outise</param>
                    /// <param name="Reverse">Reverse All Triangle</param>
                    public HashSet<Polygon<T>> Polygon(bool Outside, bool Reverse) {
                        // A HashSet, so equal polygons produced by different triangles are kept
                        // once.
                        var polygons = new HashSet<Polygon<T>>();
                        foreach (var triangle in this.Outside.Triangle) {
                            // The group's side is stored on the triangle's first edge chain just
                            // before its polygons are produced; unknown-group and Known triangles
                            // get no such write here.
                            triangle.EdgeChain.First().OutSide = true;
                            polygons.AddRange(triangle.Polygons(Outside, Reverse));
                        }
                        foreach (var triangle in Inside.Triangle) {
                            triangle.EdgeChain.First().OutSide = false;
                            polygons.AddRange(triangle.Polygons(Outside, Reverse));
                        }
                        foreach (var item in Unknow) {
                            foreach (var triangle in item.Triangle)
                                polygons.AddRange(triangle.Polygons(Outside, Reverse));
                        }
                        foreach (var triangle in Known) {
                            polygons.AddRange(triangle.Polygons(Outside, Reverse));
                        }
                        return polygons;
                    }
                    /// <summary>
                    /// Triangle Grouper for data type
                    /// </summary>
                    public class Group {
                        public HashSet<SplittedTriangle> Triangle = new HashSet<SplittedTriangle>();
                        public HashSet<(Triangle<T>, Line<T>)> Port = new HashSet<(Triangle<T>, Line<T>)>();
                        public Group() { }
                        public Group(SplittedTriangle Triangle) {
                            this.Triangle.Add(Triangle);
                        }
                    }
                }
            }
            /// <summary>
            /// Find the other polygon sharing the edge between two vertex hashes
            /// </summary>
            /// <param name="polygon">Origin Polygon</param>
            /// <param name="hash0">Polygons at the edge start</param>
            /// <param name="hash1">Polygons at the edge end</param>
            /// <returns>Connected Polygon and index, or null</returns>
            private static (IPolygon<T>, int) CompareHash(IPolygon<T> polygon, Dictionary<IPolygon<T>, int> hash0, Dictionary<IPolygon<T>, int> hash1) {
                // A match is another polygon holding both vertices with the start vertex one index
                // after the end vertex, i.e. walking the edge the other way. E.g. in a 4-vertex
                // neighbour, start 2 and end 1 gives 1; start 0 and end 3 gives -3 = 1 - 4. The
                // returned index is the start vertex's position there.
                foreach (var item in hash0) {
                    if (item.Key == polygon || !hash1.ContainsKey(item.Key)) continue;
                    var difference = item.Value - hash1[item.Key];
                    if (difference == 1 || difference == 1 - item.Key.Count)
                        return (item.Key, item.Value);
                }
                return (null, 0);
            }
            /// <summary>
            /// Record the index of every vertex of a polygon
            /// </summary>
            /// <param name="hash">Shared Index Hash</param>
            /// <param name="polygon">Polygon to record</param>
            private static void AddPolygonHash(Dictionary<Vector<T>, Dictionary<IPolygon<T>, int>> hash, IPolygon<T> polygon) {
                // A vertex maps to each polygon using it with its index there. A polygon listing
                // the same vertex twice throws, so there is at most one index per polygon and
                // vertex, which CompareHash relies on.
                foreach (var index in polygon.Index()) {
                    var vertex = polygon[index];
                    if (!hash.ContainsKey(vertex))
                        hash.Add(vertex, new Dictionary<IPolygon<T>, int> { { polygon, index } });
                    else if (!hash[vertex].ContainsKey(polygon))
                        hash[vertex].Add(polygon, index);
                    else
                        throw new Exception("zaldarel Polygon Not Simplified");
                }
            }
            /// <summary>
            /// Follow connected polygons until the last one of the chain
            /// </summary>
            /// <param name="hash">Shared Index Hash</param>
            /// <param name="compareHash">Find Connected Polygon and return index</param>
            /// <param name="polygon">Start Polygon</param>
            /// <param name="index">Start Index</param>
            /// <returns>Last Polygon and index of the chain</returns>
            private static (IPolygon<T>, int) ConnectedChain(
                Dictionary<Vector<T>, Dictionary<IPolygon<T>, int>> hash,
                Func<IPolygon<T>, Dictionary<IPolygon<T>, int>, Dictionary<IPolygon<T>, int>, (IPolygon<T>, int)> compareHash,
                IPolygon<T> polygon,
                int index) {
                // Crosses the edge from polygon[index] to polygon[index + 1] into the neighbour,
                // repeating from the neighbour's index until an edge has no neighbour.
                while (true) {
                    var (adjPolygon, adjIndex) = compareHash(polygon, hash[polygon[index]], hash[polygon[index + 1]]);
                    if (adjPolygon == null) break;
                    polygon = adjPolygon;
                    index = adjIndex;
                }
                return (polygon, index);
            }
            /// <summary>
            /// Get Hole Polygon and Cut Polygons
            /// </summary>
            /// <param name="firstPolygon">Origin Polygon</param>
            /// <param name="hash">Shared Index Hash</param>
            /// <param name="compareHash">Find Connected Polygon and return index</param>
            /// <param name="polygonSet">Hole Set</param>
            /// <param name="connectedChain">Find Connected Polygon and return index</param>
            /// <returns>Cut Polygons and Hole Polygons</returns>
            private (List<IPolygon<T>> Cut, List<IPolygon<T>> Hole) SplitPolygonSet(
                IPolygon<T> firstPolygon,
                Dictionary<Vector<T>, Dictionary<IPolygon<T>, int>> hash,
                Func<IPolygon<T>, Dictionary<IPolygon<T>, int>, Dictionary<IPolygon<T>, int>, (IPolygon<T>, int)> compareHash,
                HashSet<IPolygon<T>> polygonSet,
                Func<IPolygon<T>, int, (IPolygon<T>, int)> connectedChain) {
                // Breadth-first walk over edge-connected polygons: polygonHistory marks polygons
                // already queued so each is processed once, and remainPolygon is the queue.
                var polygonHistory = new HashSet<IPolygon<T>> { firstPolygon };
                var remainPolygon = new HashSet<IPolygon<T>> { firstPolygon };
                // Maps (polygon, start of a boundary run) to the run's vertices and the key of the
                // run expected to follow it, found through connectedChain.
                var joinCut = new Dictionary<(IPolygon<T>, int), (List<Vector<T>>, (IPolygon<T>, int))>();
                var holes = new List<IPolygon<T>>();
                while (remainPolygon.Count() != 0) {
                    var polygon = remainPolygon.First();
                    remainPolygon.Remove(polygon);
                    // Starting from the last vertex makes the first iteration test the closing
                    // edge back to vertex 0.
                    var previousHash = hash[polygon.Last()];
                    // Add New Hole
                    holes.AddRange(polygon.Hole);
                    // cutBegin is where the latest shared edge ended, -1 until one is found.
                    // cutEnd and cutIncoming remember the first shared edge so the run wrapping
                    // past vertex 0 can be closed after the loop.
                    var cutBegin = -1;
                    var cutEnd = -1;
                    var cutIncoming = default((IPolygon<T>, int));
                    for (var index = 0; index < polygon.Count; index++) {
                        var nextHash = hash[polygon[index]];
                        var (adjPolygon, adjIndex) = compareHash(polygon, previousHash, nextHash);
                        //Connected polygons can have multiple region
                        previousHash = nextHash;
                        if (adjPolygon == null) continue;
                        // Each newly reached polygon must still be in polygonSet or the exception
                        // fires; it is removed, so the caller's set loses every polygon merged
                        // here.
                        if (!polygonHistory.Contains(adjPolygon)) {
                            polygonHistory.Add(adjPolygon);
                            remainPolygon.Add(adjPolygon);
                            if (!polygonSet.Contains(adjPolygon))
                                throw new Exception("zaldarel CombinePolygon Connected Hole");
                            else
                                polygonSet.Remove(adjPolygon);
                        }
                        // A run is recorded only when an unshared edge lies between two shared
                        // ones. E.g. shared edges ending at 2 and 3 leave nothing, while 2 and 5
                        // record the vertices Sub takes from 2 to 4.
                        if (cutBegin == -1) {
                            cutEnd = index;
                            cutIncoming = (adjPolygon, adjIndex);
                        } else if (index - cutBegin > 1) {
                            var segment = polygon.Vertex.Sub(cutBegin, index - 1).ToList();
                            joinCut.Add((polygon, cutBegin), (segment, connectedChain(adjPolygon, adjIndex)));
                        }
                        cutBegin = index;
                    }
                    // No shared edge at all: the polygon comes back alone, its vertices in a new
                    // hole-free polygon, and holes is reset to this polygon's own holes.
                    if (cutBegin == -1) {
                        holes = polygon.Hole;
                        return (new List<IPolygon<T>>() { new Polygon<T>(polygon.Vertex, (IPolygon<T>[])null) }, holes);
                    }
                    // Closes the run that wraps from the last shared edge past vertex 0 to the
                    // first. Its final element is dropped, and a run of one vertex or fewer is
                    // skipped.
                    var cut = polygon.Vertex.Sub(cutBegin, -1).Combine(polygon.Vertex.Sub(0, cutEnd)).ToList();
                    if (cut.Count <= 1) continue;
                    cut.RemoveAt(cut.Count - 1);
                    joinCut.Add((polygon, cutBegin), (cut, connectedChain(cutIncoming.Item1, cutIncoming.Item2)));
                }
                var result = new List<IPolygon<T>>();
                // Starting from any run, next keys are followed and their vertices appended until
                // the chain returns to the start, giving one outline per cycle. Each next key must
                // be in joinCut, or the indexer throws.
                while (joinCut.Count != 0) {
                    var first = joinCut.First();
                    var self = first.Key;
                    var (line, next) = first.Value;
                    joinCut.Remove(self);
                    while (next != self) {
                        var add = joinCut[next];
                        joinCut.Remove(next);
                        line.AddRange(add.Item1);
                        next = add.Item2;
                    }
                    // Outlines are built without holes; the holes gathered during the walk are
                    // returned beside them.
                    result.Add(new Polygon<T>(line, (List<IPolygon<T>>)null));
                }
                return (result, holes);
            }
        }
    }
}
