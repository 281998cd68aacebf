/*
 * Builds per-type meshes for one terrain cell of a multi-material marching-cubes grid. The outer
 * class keeps the cell's object-space corners for a given size. Each outer Build creates a fresh
 * nested MarchingCube, so its Types, cached edge points and interface triangles start empty for
 * every cell. The nested Build places the corners in world space, samples a (value, type) pair at
 * each one and groups the corners into per-type bitmasks, with air under key -1. It then emits,
 * for every key, a surface from the triangulation table plus the cube-face pieces that enclose
 * that key's corners.
 */
using zaldarel;
using zaldarel.Geometry;
using System;
using System.Collections.Generic;

namespace CALRAREX.MarchingCube
{
    public partial class MarchingCube_Terrain
    {
        partial class MarchingCube
        {
            public MarchingCube_Terrain mc_terrain;

            public MarchingCube(MarchingCube_Terrain mc_terrain)
            {
                this.mc_terrain = mc_terrain;
            }

            public Vector<float> Position { get; private set; }

            /// <summary>
            /// World-space corners, set by Build from Position plus CornersOS in the same index
            /// order.
            /// </summary>
            private Vector<float>[] CornersWS = new Vector<float>[8];

            private float[] Values = new float[8];

            /// <summary>
            /// Maps each type to a bitmask of the corners holding it, with bit i for corner i; key
            /// -1 collects the corners whose value is negative (air).
            /// </summary>
            public Dictionary<int, int> Types = new Dictionary<int, int>();

            private sbyte[,] triangulation = MCTable_Terrain.Triangulation;

            /// <summary>
            /// The solid type with the smallest non-negative corner value; it stays at type 0 if no
            /// corner is solid.
            /// </summary>
            private (float value, int type) typeNearAir = (float.MaxValue, 0);

            /// <summary>
            /// 获取Marching Cube所需的值
            /// </summary>
            /// <param name="getMCValue">返回这个空间位置的值</param>
            public void GetMCValues(Func<Vector<float>, (float, int)> getMCValue)
            {
                typeNearAir = (float.MaxValue, 0);
                for (int i = 0; i < 8; i++)
                {
                    var mcValue = getMCValue(CornersWS[i]);
                    Values[i] = mcValue.Item1;
                    if (mcValue.Item1 >= 0)
                    {
                        // Example: if corners 0 and 1 are type 5 with values ≥ 0 and the rest are
                        // air, Types becomes {5: 0b11, -1: 0b1111_1100}.
                        if (!Types.TryAdd(mcValue.Item2, ()=> 1 << i))
                            Types[mcValue.Item2] |= 1 << i;
                        if (mcValue.Item1 < typeNearAir.value) 
                            typeNearAir = (mcValue.Item1, mcValue.Item2);
                    }
                    else
                    {
                        if (!Types.TryAdd(-1, () => 1 << i))
                            Types[-1] |= 1 << i;
                    }
                }
                // With three or more keys (two solid types plus air, or three solids) the terrain
                // table is used; with fewer keys the plain table is used.
                triangulation = Types.Count > 2 ? MCTable_Terrain.Triangulation : MCTable.Triangulation;
            }

            private readonly Dictionary<sbyte, Vector<float>> MidpointOfEdges = new Dictionary<sbyte, Vector<float>>();
            /// <summary>
            /// Interface triangles from BuildMCInterface across all keys. A triangle is cancelled
            /// when another key produces the same triangle with the opposite winding, so only
            /// unmatched triangles remain for Build to merge.
            /// </summary>
            private readonly HashSet<Triangle<float>> MCInterfaces = new HashSet<Triangle<float>>();

            private Dictionary<int, Mesh<float>> Build()
            {
                var meshs = new Dictionary<int, Mesh<float>>();
                foreach (var i in Types)
                {
                    // Every key, including air, gets its own mesh built from its corner bitmask.
                    var mesh = BuildMesh(i.Value);
                    if (mesh != null)
                    {
                        meshs.Add(i.Key, mesh);
                    }
                }
                if (meshs.Count == 0)
                    return null;

                // Unmatched interface triangles are merged into the mesh of typeNearAir,
                // cancelling any of that mesh's triangles that they reverse.
                if (MCInterfaces.Count > 0)
                {
                    var mesh = meshs[typeNearAir.type];
                    var tris = new HashSet<Triangle<float>>(mesh.Triangle);
                    Absorb(tris, MCInterfaces);
                    // For each face with more than two cached edge points, triangles from the
                    // convex polygon through those points are added to the same mesh.
                    for (int i = 0; i < 6; i++)
                    {
                        var pts = new List<Vector<float>>();
                        for (int j = 0; j < 4; j++)
                        {
                            var edge = MCTable.FullCubeEdges[i, j];
                            if (MidpointOfEdges.TryGetValue(edge, out var pt))
                                pts.Add(pt);
                            if (pts.Count > 2)
                                tris.AddRange(new SimpleConvexPolygon<float>(pts).Triangle);
                        }
                    }
                    meshs[typeNearAir.type] = new Mesh<float>(tris);
                }
                return meshs;
            }

            private Mesh<float> BuildMesh(int mcIndex)
            {
                var mcTriangles = new HashSet<Triangle<float>>();
                // All eight corners belong to this key, so the result is the closed cube: two
                // triangles per face, split along the diagonal from the face's first corner to its
                // third.
                if (mcIndex == 0b_1111_1111)//全为空 （+ 全满） 
                {
                    for (int i = 0; i < 6; i++)
                    {
                        mcTriangles.Add(new Triangle<float>(in mc_terrain.CornersOS[MCTable.FullCubeCorners[i, 0]], in mc_terrain.CornersOS[MCTable.FullCubeCorners[i, 1]], in mc_terrain.CornersOS[MCTable.FullCubeCorners[i, 2]]));
                        mcTriangles.Add(new Triangle<float>(in mc_terrain.CornersOS[MCTable.FullCubeCorners[i, 0]], in mc_terrain.CornersOS[MCTable.FullCubeCorners[i, 2]], in mc_terrain.CornersOS[MCTable.FullCubeCorners[i, 3]]));
                    }
                    return new Mesh<float>(mcTriangles);
                }
                // The surface triangles are added first; splitEdge returns a bitmask of the cube
                // edges they cross, which the face pass below reads.
                BuildMCInterface(mcTriangles, mcIndex, out var splitEdge);
                for (int i = 0; i < 6; i++)
                {
                    var corners = new sbyte[4];
                    var edges = new sbyte[4];

                    var edgesCount = 0;
                    for (int j = 0; j < 4; j++)
                    {
                        // corners[j] keeps face corner j only if that corner belongs to this key,
                        // and edges[j] keeps face edge j only if the surface crosses it; -1 marks
                        // an absent entry.
                        if ((1 << MCTable.FullCubeCorners[i, j] & mcIndex) > 0)
                            corners[j] = MCTable.FullCubeCorners[i, j];
                        else corners[j] = -1;

                        if ((splitEdge & (1 << MCTable.FullCubeEdges[i, j])) > 0)
                        {
                            edgesCount++;
                            edges[j] = MCTable.FullCubeEdges[i, j];
                        }
                        else edges[j] = -1;
                    }
                    // With at most two crossed edges, the key's part of the face is one convex
                    // polygon, taken in the order corner j then edge j. This relies on the tables
                    // listing each face edge after its corner along the face outline.
                    if (edgesCount <= 2)
                    {
                        var pts = new List<Vector<float>>();
                        for (int j = 0; j < 4; j++)
                        {
                            if (corners[j] != -1) 
                                pts.Add(mc_terrain.CornersOS[corners[j]]);
                            if (edges[j] != -1) 
                                pts.Add(MidpointOfEdges[edges[j]]);
                        }
                        mcTriangles.AddRange(new SimpleConvexPolygon<float>(pts).Triangle);
                    }
                    else
                    {
                        // In the other cases, such as four crossed edges with the key's corners on
                        // a face diagonal, each of the two corners gets its own triangle with two
                        // crossing points. A set corners[0] selects the 0–2 diagonal; otherwise
                        // the 1–3 diagonal is used.
                        if (corners[0] != -1)
                        {
                            mcTriangles.Add(new Triangle<float>(in mc_terrain.CornersOS[corners[0]], MidpointOfEdges[edges[0]], MidpointOfEdges[edges[3]]));
                            mcTriangles.Add(new Triangle<float>(in mc_terrain.CornersOS[corners[2]], MidpointOfEdges[edges[2]], MidpointOfEdges[edges[1]]));
                        }
                        else
                        {
                            mcTriangles.Add(new Triangle<float>(in mc_terrain.CornersOS[corners[1]], MidpointOfEdges[edges[1]], MidpointOfEdges[edges[0]]));
                            mcTriangles.Add(new Triangle<float>(in mc_terrain.CornersOS[corners[3]], MidpointOfEdges[edges[3]], MidpointOfEdges[edges[2]]));
                        }
                    }
                }
                return new Mesh<float>(mcTriangles);
            }
            /// <summary>
            /// Sets the corners in world space from position, reads their values and builds the
            /// meshes in object space; null for a cell of one type unless ifBuildFullCube.
            /// </summary>
            public Dictionary<int, Mesh<float>> Build(in Vector<float> position, Func<Vector<float>, (float, int)> getMCValue, bool ifBuildFullCube)
            {
                Position = position;
                for (int i = 0; i < 8; i++) CornersWS[i] = position + mc_terrain.CornersOS[i];
                GetMCValues(getMCValue);
                // A cell whose eight corners all share one key has no surface, and it is skipped
                // unless a full cube is requested.
                if (Types.Count == 1 && !ifBuildFullCube) return null;
                return Build();
            }

            /// <summary>
            /// The point on edge in object space: the zero crossing t = v0 / (v0 - v1) when exactly
            /// one end is air (value below 0), else the midpoint.
            /// </summary>
            private Vector<float> Interp(sbyte edge, int mcIndex)
            {
                int c0 = MCTable.EdgeCorners[edge, 0], c1 = MCTable.EdgeCorners[edge, 1];
                float v0 = Values[c0], v1 = Values[c1];
                // Example: v0 = 0.3 and v1 = -0.1 give t = 0.3 / 0.4 = 0.75, a point three
                // quarters of the way from c0 to c1.
                var t = (v0 < 0) != (v1 < 0) ? v0 / (v0 - v1) : 0.5f;
                return mc_terrain.CornersOS[c0] + (mc_terrain.CornersOS[c1] - mc_terrain.CornersOS[c0]) * t;
            }

            /// <summary>
            /// 获取中点
            /// </summary>
            private Vector<float> GetMiddlePoint(sbyte edge, int mcIndex)
            {
                // Caching per edge makes every key's mesh, and the face caps in Build, use the
                // same point for a shared edge.
                if (!MidpointOfEdges.TryGetValue(edge, out var point))
                    MidpointOfEdges[edge] = point = Interp(edge, mcIndex);
                return point;
            }

            /// <summary>
            /// 构建Marching Cube的表面
            /// </summary>
            private void BuildMCInterface(HashSet<Triangle<float>> mcTriangles, int mcIndex, out int splitEdge)
            {
                splitEdge = 0;
                // A table row holds up to five triangles as edge triples and can end early with
                // -1.
                for (int i = 0; i < 15; i += 3)
                {
                    var first = triangulation[mcIndex, i];
                    if (first == -1) return;
                    var second = triangulation[mcIndex, i + 1];
                    var third = triangulation[mcIndex, i + 2];
                    // Each table entry is an edge index, used here as a bit position in splitEdge.
                    splitEdge |= 1 << first | 1 << second | 1 << third;
                    var a = GetMiddlePoint(first, mcIndex);
                    var b = GetMiddlePoint(second, mcIndex);
                    var c = GetMiddlePoint(third, mcIndex);
                    // The mesh receives the triangle wound a, c, b, while MCInterfaces stores it
                    // wound a, b, c.
                    var tri = new Triangle<float>(in a, in c, in b);
                    if (mcTriangles != null)
                        mcTriangles.Add(tri);
                    if (MCInterfaces.Contains(tri)) //原来有反的三角形就抵消
                        MCInterfaces.Remove(tri);
                    else MCInterfaces.Add(new Triangle<float>(in a, in b, in c));
                }
            }
            //合并两组三角形（交集合并）
            internal static void Absorb(HashSet<Triangle<float>> origin, IEnumerable<Triangle<float>> toadd)
            {
                foreach (var tri in toadd)
                {
                    // Merges by winding: an incoming triangle removes its reverse if origin holds
                    // it, and is added otherwise; adding t to a set that holds t.Reversed leaves
                    // neither.
                    var reverse = tri.Reversed;
                    if (origin.Contains(reverse))
                        origin.Remove(reverse);
                    else origin.Add(tri);
                }
            }
        }

        private float Size;

        /// <summary>
        /// Corner positions relative to the cell origin, shared by every nested MarchingCube built
        /// from this instance.
        /// </summary>
        private Vector<float>[] CornersOS;

        static public void InitiateCubeVertex(ref Vector<float>[] cornersOS, float size)
        {
            //Top [0 : 3]
            //Bottom [4 : 7]
            cornersOS = new Vector<float>[]
            {
                new Vector<float>(0, 0, size),
                new Vector<float>(size, 0, size),
                new Vector<float>(size, 0, 0),
                new Vector<float>(0, 0, 0),
                new Vector<float>(0, size, size),
                new Vector<float>(size, size, size),
                new Vector<float>(size, size, 0),
                new Vector<float>(0, size, 0),
            };
        }
        public MarchingCube_Terrain(float size)
        {
            Size = size;
            InitiateCubeVertex(ref CornersOS, size);
        }

        public Dictionary<int, Mesh<float>> Build(in Vector<float> position, Func<Vector<float>,(float,int)> getMCValue, bool ifBuildFullCube = false)
        {
            // A new nested cube per call keeps per-cell state from carrying over between calls.
            return new MarchingCube(this).Build(in position, getMCValue, ifBuildFullCube);
        }
    }
}
