/*
 * Stores a triangle mesh split into ordered groups. Shared vertices live in Vertex and index
 * triples in TriangleVertex, while SubTriangleIndex records where each group but the last ends
 * inside that one flat triple array. Set builds all three from groups of triangles by merging
 * equal vertices. SubTriangleVertex and SubTriangle slice the flat array back into groups.
 * Scaling, dividing and reversing build new meshes that are handed the same group offsets.
 */
using zaldarel.Geometry;
using zaldarel.Num;
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel.Geometry
{
    public class MeshSub<T> : Mesh<T> where T : IComparable<T>
    {
        /// <summary>
        /// Holds cumulative end offsets into TriangleVertex. Groups of 2, 3 and 1 triangles give
        /// [2, 5], so the groups cover triples 0-1, 2-4 and 5 onward.
        /// </summary>
        protected int[] SubTriangleIndex;

        /// <summary>
        /// One more than the offsets, since the last group has no stored end.
        /// </summary>
        public int SubTriangleCount => SubTriangleIndex.Length + 1;
        public (int A, int B, int C)[][] SubTriangleVertex
        {
            get
            {
                var result = new (int, int, int)[SubTriangleCount][];

                int prevNum = 0;
                for (int i = 0; i < SubTriangleIndex.Length; i++)
                {
                    int nextNum = SubTriangleIndex[i];
                    result[i] = TriangleVertex.Sub(prevNum, nextNum).ToArray();
                    prevNum = nextNum;
                }
                // The last group starts at the final offset, or at 0 when there is only one group,
                // and is requested with -1 as its end.
                result[SubTriangleIndex.Length] = TriangleVertex.Sub(prevNum, -1).ToArray();

                return result;
            }
            protected set
            {
                var list = new List<(int, int, int)>();
                // At least one group is needed. An empty array would ask for a negative array
                // length, which throws.
                SubTriangleIndex = new int[value.Length - 1];
                foreach (int i in SubTriangleIndex.Index())
                {
                    list.AddRange(value[i]);
                    // The count is recorded after adding, so it is the end of group i and the
                    // start of group i+1.
                    SubTriangleIndex[i] = list.Count;
                }
                list.AddRange(value[SubTriangleIndex.Length]);

                TriangleVertex = list.ToArray();
            }
        }

        protected void Set(IEnumerable<IEnumerable<Triangle<T>>> value)
        {
            var vertexDict = new Dictionary<Vector<T>, int>();

            int triangleCount = 0;
            // value and each group are enumerated several times (Count, ElementAt and foreach), so
            // they must yield the same items each time. At least one group is required.
            SubTriangleIndex = new int[value.Count() - 1];
            foreach (int i in SubTriangleIndex.Index())
            {
                // A null group counts as zero triangles and is skipped below, so it stays an empty
                // group.
                triangleCount += value.ElementAt(i)?.Count() ?? 0;
                SubTriangleIndex[i] = triangleCount;
            }
            triangleCount += value.ElementAt(SubTriangleIndex.Length)?.Count() ?? 0;

            TriangleVertex = new (int a, int b, int c)[triangleCount];

            // The first pass only sized the array, so triangleCount is reset and reused as the
            // write position.
            triangleCount = 0;
            foreach (var enumable in value)
            {
                if (enumable == null) continue;
                // Vertices get indices in first-seen order, keyed by Vector value equality, so a
                // point shared by triangles is stored once. For example, (p,q,r) and (q,r,s) yield
                // Vertex [p,q,r,s] and triples (0,1,2), (1,2,3).
                foreach (var triangle in enumable)
                    foreach (var v in triangle)
                        if (!vertexDict.ContainsKey(v))
                            vertexDict.Add(v, vertexDict.Count);

                foreach (var triangle in enumable)
                {
                    TriangleVertex[triangleCount] = (vertexDict[triangle.A], vertexDict[triangle.B], vertexDict[triangle.C]);
                    triangleCount++;
                }
            }

            Vertex = new Vector<T>[vertexDict.Count];
            // Dictionary values run 0 to Count-1 with no gaps, so every slot of Vertex is filled.
            foreach (var pair in vertexDict) Vertex[pair.Value] = pair.Key;
        }

        public Triangle<T>[][] SubTriangle
        {
            get
            {
                var v = SubTriangleVertex;
                var result = new Triangle<T>[v.Length][];

                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = new Triangle<T>[v[i].Length];
                    // A triangle with two equal corners is not built, and its slot keeps the
                    // element default. Each group array therefore still matches its triple count
                    // and positions.
                    for (int j = 0; j < result[i].Length; j++)
                        if (Vertex[v[i][j].A].CompareTo(Vertex[v[i][j].B]) != 0
                            && Vertex[v[i][j].B].CompareTo(Vertex[v[i][j].C]) != 0
                            && Vertex[v[i][j].C].CompareTo(Vertex[v[i][j].A]) != 0)
                            result[i][j] = new Triangle<T>(Vertex[v[i][j].A], Vertex[v[i][j].B], Vertex[v[i][j].C]);
                }
                return result;
            }
            protected set
            {
                Set(value);
            }
        }

        /// <summary>
        /// The base gets nulls, and Set then fills Vertex, TriangleVertex and the group offsets.
        /// </summary>
        public MeshSub(IEnumerable<IEnumerable<Triangle<T>>> Triangle) : base(null, null)
        {
            Set(Triangle);
        }

        public MeshSub(IEnumerable<IEnumerable<IPolygon<T>>> Polygon) : base(null, null)
        {
            // Each polygon contributes the triangles from its Triangle property, and each inner
            // sequence stays one group.
            var list = new List<List<Triangle<T>>>();
            foreach (var enumable in Polygon)
            {
                var sublist = new List<Triangle<T>>();
                foreach (var polygon in enumable)
                    sublist.AddRange(polygon.Triangle);
                list.Add(sublist);
            }
            Set(list);
        }

        public MeshSub(Vector<T>[] Vertex, (int, int, int)[] TriangleVertex, int[] SubMesh) : base(Vertex, TriangleVertex)
        {
            // SubMesh is stored as given, as an array reference, and must hold SubTriangleCount -
            // 1 end offsets into TriangleVertex.
            SubTriangleIndex = SubMesh;
        }

        static public MeshSub<T> operator *(MeshSub<T> a, in Vector<T> b)
        {
            // Scales each vertex component by component, so (1,2,3) times (2,2,0.5) is (2,4,1.5).
            // The triples are cloned, but the offset array is passed on as is.
            var n = new Vector<T>[a.Vertex.Length];
            foreach (int i in n.Index())
                n[i] = new Vector<T>(a.Vertex[i].x.Multiply(b.x), a.Vertex[i].y.Multiply(b.y), a.Vertex[i].z.Multiply(b.z));

            return new MeshSub<T>(n, (ValueTuple<int, int, int>[])a.TriangleVertex.Clone(), a.SubTriangleIndex);
        }
        static public MeshSub<T> operator /(MeshSub<T> a, in Vector<T> b)
        {
            var n = new Vector<T>[a.Vertex.Length];
            foreach (int i in n.Index())
                n[i] = new Vector<T>(a.Vertex[i].x.Divide(b.x), a.Vertex[i].y.Divide(b.y), a.Vertex[i].z.Divide(b.z));

            return new MeshSub<T>(n, (ValueTuple<int, int, int>[])a.TriangleVertex.Clone(), a.SubTriangleIndex);
        }

        public MeshSub<T> Reversed
        {
            get
            {
                // Swapping the second and third index flips each triangle's winding. Vertex and
                // SubTriangleIndex are passed to the new mesh unchanged.
                var invert = new (int, int, int)[TriangleVertex.Length];
                foreach (int i in invert.Index())
                    invert[i] = (TriangleVertex[i].Item1, TriangleVertex[i].Item3, TriangleVertex[i].Item2);

                return new MeshSub<T>(Vertex, invert, SubTriangleIndex);
            }
        }
    }
}
