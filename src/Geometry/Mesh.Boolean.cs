using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zaldarel.Num;


namespace zaldarel.Geometry
{
    public partial class Mesh<T>
    {
        public partial class BinarySpacePartitioning
        {
            public IEnumerable<IPolygon<T>> GetPolygonWithoutOptimization(IPolygon<T> Full, IPolygon<T> Left, bool Outside)
            {
                // BeCut[Full] selects a shortcut. With 1 the whole piece goes to the outside
                // subtree, with -1 to the inside subtree, and with 0 to the overlap subtree. Any
                // other value means the piece straddles this node's Cut plane and falls through to
                // be split.
                switch (BeCut[Full])
                {
                    case 1:
                        // A null subtree is a leaf. On the outside side the piece survives only
                        // when Outside is requested, and otherwise an empty sequence is returned.
                        return OutsideBSP?.GetPolygon(Full, Left, Outside) ??
                               (Outside ? new[] { Left } : new IPolygon<T>[0]);
                    case -1:
                        // This mirrors the outside case. At an inside leaf the piece survives only
                        // when Outside is false.
                        return InsideBSP?.GetPolygon(Full, Left, Outside) ??
                               (Outside ? new IPolygon<T>[0] : new[] { Left });
                    case 0:
                        return OverlapBSP.GetPolygon(Full, Left, Outside);
                }
                // The code treats a as the part on the outside side of Cut and b as the part on
                // the inside side. Either can be null when nothing lies on that side, and a null
                // side contributes nothing.
                var (a, b) = Left.SplitByPlane_Lite(Cut);

                var outsidePart = a != null
                    ? OutsideBSP?.GetPolygon(Full, a, Outside) ?? (Outside ? new[] { a } : new IPolygon<T>[0])
                    : new IPolygon<T>[0];
                var insidePart = b != null
                    ? InsideBSP?.GetPolygon(Full, b, Outside) ?? (Outside ? new IPolygon<T>[0] : new[] { b })
                    : new IPolygon<T>[0];

                // Both halves are computed before they are joined. Full is passed down unchanged
                // so deeper nodes can still look up BeCut for the original triangle.
                return outsidePart.Combine(insidePart);
            }

            public void GetPolygons(List<IPolygon<T>> Polygon, IPolygon<T>[] a, bool Outside, bool Reverse)
            {
                var l = new List<Task>();
                // IsOn is compared against this value. 1 keeps triangles wholly outside and -1
                // keeps triangles wholly inside, while 0 marks a triangle that must be cut
                // further.
                var hope = Outside ? 1 : -1;
                int isOut;
                if (Reverse)
                {
                    foreach (var i in a)
                        if ((isOut = IsOn(i)) == 0)
                        {
                            // Only triangles that touch the partition are clipped, and each runs
                            // in its own task. The other triangle in this mesh's BSP also calls
                            // GetPolygons on the same Polygon list at the same time, so every add
                            // is made under lock(Polygon).
                            l.Add(Task.Run((() =>
                            {
                                var p = GetPolygonWithoutOptimization(i, i, Outside);
                                lock (Polygon)
                                {
                                    foreach (var j in p)
                                    {
                                        // With Reverse set, every surviving piece is flipped. This
                                        // is how a difference turns one mesh's kept part inside
                                        // out.
                                        Polygon.Add(j.Reversed);
                                    }
                                }
                            })));
                        }
                        else if (isOut == hope)
                        {
                            // Whole triangles are added from the loop thread while clip tasks may
                            // already be writing, so this add needs the lock as well.
                            lock (Polygon)
                            {
                                Polygon.Add(i.Reversed);
                            }
                        }
                }
                else
                {
                    foreach (var i in a)
                    {
                        if ((isOut = IsOn(i)) == 0)
                        {
                            l.Add(Task.Run((() =>
                            {
                                var p = GetPolygonWithoutOptimization(i, i, Outside);
                                lock (Polygon)
                                {
                                    Polygon.AddRange(p);
                                }
                            })));
                        }
                        else if (isOut == hope)
                        {
                            lock (Polygon)
                            {
                                Polygon.Add(i);
                            }
                        }
                    }
                }

                // All clip tasks must finish before returning, because the caller reads Polygon
                // next. The order of the added pieces is not deterministic.
                Task.WaitAll(l.ToArray());
            }

            /// <param name="OverlapNonSameDirectionOutside">重叠且法向不一致的默认行为:不在A上</param>
            /// <param name="OverlapSameDirectionFirstMeshOutside">重叠且法向一致的默认行为:在A上</param>
            public static Mesh<T> CSG(IMesh<T> MA, IMesh<T> MB,
                bool AOutside, bool AReverse,
                bool BOutside, bool BReverse,
                bool OverlapNonSameDirectionOutside, bool OverlapSameDirectionFirstMeshOutside)
            {
                {
                    BinarySpacePartitioning aBSP = null, bBSP = null;
                    var TA = MA.Triangle;
                    var TB = MB.Triangle;
                    var l = new List<Task>();
                    var Polygon = new List<IPolygon<T>>();

                    l.Add(Task.Run(() =>
                        {
                            // Each BSP is built from its own mesh and clips against a fresh List
                            // copy of the other mesh's triangles. The two tasks share only the
                            // Polygon result list.
                            aBSP = new BinarySpacePartitioning(TA, new List<IPolygon<T>>(TB),
                                OverlapNonSameDirectionOutside, OverlapSameDirectionFirstMeshOutside);
                            var a = TA;
                            aBSP.GetPolygons(Polygon, a, AOutside, AReverse);
                        }
                    ));

                    l.Add(Task.Run(() =>
                        {
                            bBSP = new BinarySpacePartitioning(TB, new List<IPolygon<T>>(TA),
                                OverlapNonSameDirectionOutside, !OverlapSameDirectionFirstMeshOutside);
                            var b = TB;
                            bBSP.GetPolygons(Polygon, b, BOutside, BReverse);
                        }
                    ));

                    // Both meshes must finish clipping before merging, since o0Combine needs every
                    // piece at once.
                    Task.WaitAll(l.ToArray());
                    l.Clear();
                    // This step merges adjoining coplanar pieces into larger polygons with holes,
                    // then the loop below splits them back into triangles.
                    Polygon = Combine.o0Combine(Polygon);

                    {
                        var triangles = new List<Triangle<T>>();
                        Parallel.ForEach(Polygon, i =>
                        {
                            // A Triangle is added as it is. Any other polygon is expanded through
                            // its Triangle property.
                            if (i is Triangle<T> t)
                            {
                                lock (triangles)
                                {
                                    triangles.Add(t);
                                }
                            }
                            else
                            {
                                var a = i.Triangle;
                                lock (triangles)
                                {
                                    triangles.AddRange(a);
                                }
                            }
                        });
                        {
                            var m = new Mesh<T>(triangles);
                            foreach (var i in triangles)
                            {
                                try
                                {
                                    // A RayPlane is built from each output triangle only to check
                                    // it. A failure is rethrown with the triangle as JSON, its
                                    // squared area, and how that area compares with zero.
                                    var _ = new RayPlane<T>(i[0], i.NormalNonNormalized);
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("jyghgg " + Json.ToJson(i) + " " + i.AreaSquared() + " " +
                                                        i.AreaSquared()
                                                            .CompareTo(Num<T>.Zero));
                                }
                            }

                            return m;
                        }
                    }
                }
            }
        }
        #region 多边形融合
        public partial class Combine
        {
            /// <summary>
            /// The input must already be ordered with the largest polygon first, as
            /// CombineInSamePlane and ZlmCombine do. Lists of 0 or 1 polygons are returned
            /// unchanged. This method changes the list it is given, removing entries, and may also
            /// edit Hole lists.
            /// </summary>
            public static List<IPolygon<T>> CombineOrderedPolygonInSamePlane(List<IPolygon<T>> polygons)
            {
                if (polygons.Count <= 1)
                {
                    return polygons;
                }

                // This maps each vertex position to every polygon or hole that uses it, together
                // with the vertex index there. A polygon that repeats a vertex would make Add
                // throw on the duplicate key.
                var hash = new Dictionary<Vector<T>, Dictionary<IPolygon<T>, int>>();
                var polygonSet = new HashSet<IPolygon<T>>();

                void addToHash(IPolygon<T> polygon)
                {
                    foreach (var i in polygon.Index())
                    {
                        var v = polygon[i];
                        // The first owner of a vertex creates the inner dictionary, and later
                        // owners are added to it.
                        if (!hash.TryAdd(v, () => new Dictionary<IPolygon<T>, int> { { polygon, i } }))
                        {
                            hash[v].Add(polygon, i);
                        }
                    }
                }

                foreach (var i in polygons)
                {
                    var j = i;
                    polygonSet.Add(j);
                    addToHash(j);
                    // Holes are indexed too, so a shared vertex can also link a polygon to a hole.
                    foreach (var k in j.Hole)
                    {
                        addToHash(k);
                    }
                }

                (IPolygon<T> ThisPolygon, int ThisIndex) compareHash(IPolygon<T> polygon,
                    Dictionary<IPolygon<T>, int> FullPolygon, Dictionary<IPolygon<T>, int> HolePolygon)
                {
                    var f = FullPolygon.ToList();
                    var h = HolePolygon.ToList();
                    f.AddRange(h);
                    // The comparer returns (a.Count - b.Count) * holeFix. It is nonzero only when
                    // exactly one side is the queried polygon. If all entries are other polygons,
                    // every comparison is 0, and f[0] is then whichever entry the unstable sort
                    // leaves first.
                    f.Sort(((a, b) =>
                    {
                        var fix = a.Key.Count - b.Key.Count;
                        var holeFix = (b.Key == polygon ? 1 : 0) - (a.Key == polygon ? 1 : 0);
                        var order = fix * holeFix;
                        return order;
                    }));
                    var j = f[0];
                    return (j.Key, j.Value);
                }

                (IPolygon<T> ThisPolygon, int ThisIndex) connectedChain(IPolygon<T> polygon, int thisIndex)
                {
                    // This is the set of owners of the vertex at thisIndex. When more than one
                    // polygon shares it, the choice is delegated to compareHash.
                    var p = hash[polygon[thisIndex]];
                    if (p.Count > 1)
                    {
                        var a = compareHash(polygon, p, polygon.HoleHash[thisIndex]);
                        return a;
                    }

                    var i = polygon.HoleHash[thisIndex];
                    while (i.Count == 1)
                    {
                        var j = i.ToList()[0];
                        var k = j.Key;
                        j.Key.Hole.Remove(polygon);
                        foreach (var l in polygon.Index())
                        {
                            var v = polygon[l];
                            hash[v].Remove(polygon);
                            if (hash[v].Count == 0)
                            {
                                hash.Remove(v);
                            }

                            hash[v].Add(j.Key, j.Value);
                            i.Remove(j.Key);
                            j = i.ToList()[0];
                            var newPolygon = compareHash(k, hash[v], k.HoleHash[j.Value]);
                        }
                    }

                    return compareHash(polygon, p, i);
                }

                (List<IPolygon<T>> full, List<IPolygon<T>> other) findFull(IPolygon<T> polygon)
                {
                    var full = new List<IPolygon<T>>();
                    var other = new List<IPolygon<T>>();
                    foreach (var i in polygon.Index())
                    {
                        // A vertex whose chain does not lead into one of this polygon's holes
                        // counts the polygon as a full outline.
                        if (!polygon.Hole.Contains(connectedChain(polygon, i).ThisPolygon))
                        {
                            full.Add(polygon);
                        }
                        else
                        {
                            if (other.Count == 0)
                            {
                                full.Add(polygon);
                                continue;
                            }

                            if (other.Contains(connectedChain(polygon, i).ThisPolygon))
                            {
                                full.Add(polygon);
                            }
                            else
                            {
                                other.Add(polygon);
                            }
                        }
                    }

                    return (full, other);
                }

                var re = new List<IPolygon<T>>();
                while (polygonSet.Count != 0)
                {
                    // Polygons consumed earlier, through a merge, are gone from polygonSet, so
                    // stale entries at the head of the list are dropped.
                    while (!polygonSet.Contains(polygons[0]))
                    {
                        polygons.RemoveAt(0);
                    }

                    var polygon = polygons[0];
                    polygonSet.Remove(polygons[0]);
                    polygons.RemoveAt(0);
                    var (full, other) = findFull(polygon);
                    IPolygon<T> result;
                    // When overlaps split the outline into several full parts, the one with the
                    // largest squared area becomes the base and the rest become its holes. For
                    // example, with squared areas 9 and 4, the part of 9 is kept and the part of 4
                    // is cut out.
                    if (full.Count == 1)
                    {
                        result = full[0];
                    }
                    else
                    {
                        //重叠导致分离，此时取最大的多边形作为基础多边形，其余的挖空
                        var fl = new List<(IPolygon<T>, T)>();
                        foreach (var j in full)
                        {
                            fl.Add((j, j.AreaSquared()));
                        }

                        // The sort is descending by squared area, which avoids taking square
                        // roots.
                        fl.Sort(((a, b) => b.Item2.CompareTo(a.Item2)));
                        result = fl[0].Item1;
                        for (var j = 1; j < fl.Count; j++)
                        {
                            result.Hole.Add(fl[j].Item1);
                        }
                    }

                    // Parts that were not classified are walked again. Their full parts become
                    // holes of result, and any further parts are queued.
                    while (other.Count != 0)
                    {
                        polygon = other[0];
                        other.RemoveAt(0);
                        var (newFull, newOther) = findFull(polygon);
                        other.AddRange(newOther);
                        result.Hole.AddRange(newFull);
                    }

                    re.Add(result);
                }


                return re;
            }

            /// <summary>
            /// This sorts by outer area, ignoring holes, in descending order. That meets the
            /// ordering precondition of CombineOrderedPolygonInSamePlane.
            /// </summary>
            public static List<IPolygon<T>> CombineInSamePlane(List<IPolygon<T>> polygons)
            {
                var sortByArea = new List<(IPolygon<T> Polygon, T Area)>();
                foreach (var i in polygons)
                {
                    sortByArea.Add((i, i.AreaSquaredWithoutHole));
                }

                sortByArea.Sort(((a, b) => b.Area.CompareTo(a.Area)));
                var order = new List<IPolygon<T>>();
                foreach (var i in sortByArea)
                {
                    order.Add(i.Polygon);
                }

                var re = CombineOrderedPolygonInSamePlane(order);
                return re;
            }

            /// <summary>
            /// 实现融合多边形的预处理，将多边形本身的断点对齐（不增删点）
            /// 此处的断点指的是 共享的点 ，而非可见的点
            /// </summary>
            public static void AlignBreakPoint(List<IPolygon<T>> polygons)
            {
                var l = new List<Task>();

                // The key is a directed edge line. An edge that matches an existing key in reverse
                // is logged in HoleLine instead, so opposite-running shared edges meet under one
                // key.
                var rayLineDic = new
                    Dictionary<RayLine<T>,
                        (List<(IPolygon<T> Polygon, int VertexIndex, int LineIndex)> LinePolygon, HashSet<Line<T>>
                            HoleLine)>();
                {
                    foreach (var p in polygons)
                    {
                        l.Add(Task.Run(() =>
                        {
                            foreach (var i in p.Index())
                            {
                                var pa = p[i];
                                var pb = p.PointAtNext(i);
                                var r = new RayLine<T>(in pa, pb - pa, in pb);
                                // This tries to register the edge as a new forward key, and ok2
                                // tries to match it as the reverse of an existing key. If both
                                // fail, the line already exists and the edge is appended to its
                                // list.
                                var ok1 = r.TryAddTo(rayLineDic, (p, i, i), (_, __, ___) => { });
                                var ok2 = r.Reverse.TryAddTo(rayLineDic, value => { value.HoleLine.Add(p.GetLine(i)); },
                                    (_, __, ___) => { });

                                if (!(ok1 || ok2))
                                {
                                    var (_, List, __) = r.Replace(rayLineDic);
                                    // Many polygon tasks append to the same LinePolygon list, so
                                    // this add is locked on that list.
                                    lock (List)
                                    {
                                        {
                                            List.Add((p, i, i));
                                        }
                                    }
                                }
                            }
                        }));
                    }

                    Task.WaitAll(l.ToArray());
                    l.Clear();
                }

                var toAddDic = new Dictionary<IPolygon<T>, List<(int, Vector<T>)>>();

                {
                    foreach (var rl in rayLineDic)
                    {
                        // Only lines shared by more than one reversed edge can have breakpoints
                        // missing on one side.
                        if (rl.Value.HoleLine.Count <= 1)
                        {
                            continue;
                        }

                        l.Add(Task.Run((() =>
                        {
                            foreach (var i in rl.Value.LinePolygon)
                            {
                                foreach (var j in rl.Value.LinePolygon)
                                {
                                    if (i.Polygon == j.Polygon)
                                    {
                                        continue;
                                    }

                                    // When VertexIndex equals LineIndex, only the start vertex of
                                    // j's edge is considered. Otherwise both ends are, and each is
                                    // queued for insertion into i's edge unless that edge is
                                    // already a known hole line.
                                    if (j.VertexIndex == j.LineIndex)
                                    {
                                        if (!rl.Value.HoleLine.Contains(new Line<T>(j.Polygon[j.VertexIndex],
                                            j.Polygon[j.VertexIndex + 1])))
                                        {
                                            lock (toAddDic)
                                            {
                                                if (!toAddDic.TryAdd(i.Polygon,
                                                    () => new List<(int, Vector<T>)> { (i.LineIndex, j.Polygon[j.VertexIndex]) }))
                                                {
                                                    toAddDic[i.Polygon].Add((i.LineIndex, j.Polygon[j.VertexIndex]));
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!rl.Value.HoleLine.Contains(new Line<T>(j.Polygon[j.LineIndex],
                                            j.Polygon[j.LineIndex + 1])))
                                        {
                                            lock (toAddDic)
                                            {
                                                if (!toAddDic.TryAdd(i.Polygon,
                                                    () => new List<(int, Vector<T>)> { (i.LineIndex, j.Polygon[j.LineIndex + 1]) }))
                                                {
                                                    toAddDic[i.Polygon].Add((i.LineIndex, j.Polygon[j.LineIndex + 1]));
                                                }
                                            }
                                        }

                                        if (!rl.Value.HoleLine.Contains(new Line<T>(j.Polygon[j.VertexIndex],
                                            j.Polygon[j.VertexIndex + 1])))
                                        {
                                            lock (toAddDic)
                                            {
                                                if (!toAddDic.TryAdd(i.Polygon,
                                                    () => new List<(int, Vector<T>)> { (i.LineIndex, j.Polygon[j.VertexIndex]) }))
                                                {
                                                    toAddDic[i.Polygon].Add((i.LineIndex, j.Polygon[j.VertexIndex]));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        })));
                    }

                    Task.WaitAll(l.ToArray());
                    l.Clear();
                }
                {
                    foreach (var i in toAddDic)
                    {
                        l.Add(Task.Run((() =>
                        {
                            // Insertions are sorted in descending order of edge index * 10 +
                            // Adjust(point). Inserting at higher indices first keeps lower indices
                            // valid. For example, edge 3 (30 + adjust) is inserted before edge 1
                            // (10 + adjust). Each polygon is handled by one task, so its vertex
                            // list is not shared.
                            i.Value.Sort(
                                (ab, cd) => -((int)(ab.Item1 * 10 + Adjust(ab.Item2)))
                                    .CompareTo((int)(cd.Item1 * 10 + Adjust(cd.Item2))));
                            foreach (var j in i.Value)
                            {
                                i.Key.InsertVertex(j.Item1, j.Item2);
                            }
                        })));
                    }
                }
                Task.WaitAll(l.ToArray());
            }

            /// <summary>
            /// 假定若干多边形处于共面且连边
            /// 利用射线投影，融合相邻边
            /// </summary>
            public static List<IPolygon<T>> ZlmCombine(List<IPolygon<T>> Polygon)
            {
                // Shared edges must carry the same breakpoints before coplanar merging, so that
                // matching vertices hash alike.
                AlignBreakPoint(Polygon);

                //将平行的面合并到一起
                {
                    var l = new List<Task>();
                    var dic = new
                        Dictionary<RayPlane<T>, List<(IPolygon<T> Polygon, T)>>();
                    {
                        foreach (var i in Polygon)
                        {
                            l.Add(Task.Run(() =>
                            {
                                IPolygon<T> addPolygon;
                                // A Triangle has no holes and is kept as it is. Any other polygon
                                // is rebuilt with its holes merged first.
                                if (i.GetType() == typeof(Triangle<T>))
                                {
                                    addPolygon = i;
                                }
                                else
                                {
                                    addPolygon = new Polygon<T>(i.Vertex,
                                        CombineOrderedPolygonInSamePlane(i.Hole).ToArray()
                                    );
                                }

                                // Polygons are grouped by RayPlane, built from the first vertex
                                // and the unnormalized normal. Only polygons whose planes compare
                                // equal are merged together.
                                var rp = new RayPlane<T>(in i.Vertex[0], i.NormalNonNormalized);
                                var area = i.AreaSquaredWithoutHole;
                                lock (dic)
                                {
                                    if (!dic.ContainsKey(rp))
                                    {
                                        dic.Add(rp, new List<(IPolygon<T> Polygon, T)> { (addPolygon, area) });
                                    }
                                    else
                                    {
                                        dic[rp].Add((addPolygon, area));
                                    }
                                }
                            }));
                        }
                        Task.WaitAll(l.ToArray());
                        l.Clear();
                    }

                    var newPolygons = new List<IPolygon<T>>();

                    {
                        foreach (var i in dic)
                        {
                            l.Add(Task.Run(() =>
                            {
                                // Each plane group is sorted by descending outer area to meet the
                                // ordering precondition of the combine step.
                                i.Value.Sort(((a, b) => b.Item2.CompareTo(a.Item2)));
                                var list = new List<IPolygon<T>>();
                                foreach (var j in i.Value)
                                {
                                    list.Add(j.Polygon);
                                }

                                var polygons = CombineOrderedPolygonInSamePlane(list);
                                lock (newPolygons)
                                {
                                    newPolygons.AddRange(polygons);
                                }
                            }));
                        }

                        Task.WaitAll(l.ToArray());
                        l.Clear();
                    }

                    //缩键
                    {
                        var collinearVertexDic = new Dictionary<Vector<T>, List<(IPolygon<T>, int)>>();
                        var indispensableVertex = new HashSet<Vector<T>>();
                        foreach (var i in newPolygons)
                        {
                            if (i.GetType() == typeof(Triangle<T>))
                            {
                                continue;
                            }

                            foreach (var j in i.Vertex.Index())
                            {
                                l.Add(Task.Run((() =>
                                {
                                    // The neighbours wrap around. With j = 0, k is the last
                                    // vertex, and with j as the last vertex, p is 0.
                                    var k = j == 0 ? i.Vertex.Length - 1 : j - 1;
                                    var p = j == i.Vertex.Length - 1 ? 0 : j + 1;
                                    if (Geometry.IsCollinear(i.Vertex[j], i.Vertex[k], i.Vertex[p]))
                                    {
                                        lock (collinearVertexDic)
                                        {
                                            if (!collinearVertexDic.TryAdd(i.Vertex[j],
                                                () => new List<(IPolygon<T>, int)> { (i, j) }))
                                            {
                                                collinearVertexDic[i.Vertex[j]].Add((i, j));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        lock (indispensableVertex)
                                        {
                                            indispensableVertex.Add(i.Vertex[j]);
                                        }
                                    }
                                })));
                            }

                            // The tasks are awaited per polygon, so at most one polygon's vertices
                            // are tested at a time.
                            Task.WaitAll(l.ToArray());
                            l.Clear();
                        }

                        var toRemoveDic = new Dictionary<IPolygon<T>, List<int>>();
                        foreach (var i in collinearVertexDic)
                        {
                            // A vertex that is a real corner in any polygon is kept in all of
                            // them, so shared edges stay matched between neighbours.
                            if (indispensableVertex.Contains(i.Key))
                            {
                                continue;
                            }

                            foreach (var j in i.Value)
                            {
                                if (!toRemoveDic.TryAdd(j.Item1, () => new List<int>() { j.Item2 }))
                                {
                                    toRemoveDic[j.Item1].Add(j.Item2);
                                }
                            }
                        }

                        {
                            foreach (var i in newPolygons.Index())
                            {
                                l.Add(Task.Run((() =>
                                {
                                    if (toRemoveDic.ContainsKey(newPolygons[i]))
                                    {
                                        var it = toRemoveDic[newPolygons[i]];
                                        // Indices are removed in descending order so earlier
                                        // indices stay valid. For example, removing 5 and then 2
                                        // from 7 vertices leaves indices 0 to 4 correct.
                                        it.Sort(((x, y) => -x.CompareTo(y)));
                                        var v = new List<Vector<T>>(newPolygons[i].Vertex);
                                        foreach (var j in it)
                                        {
                                            v.RemoveAt(j);
                                        }

                                        // The original normal is passed on, because dropping
                                        // collinear points must not change the plane's
                                        // orientation.
                                        newPolygons[i] = new Polygon<T>(v,
                                            newPolygons[i].Hole, newPolygons[i].NormalNonNormalized);
                                    }
                                })));
                            }

                            Task.WaitAll(l.ToArray());
                        }
                    }
                    return newPolygons;
                }
            }

            public static List<IPolygon<T>> CombineNonCompleteMeshWithoutAlignBreakPoint(List<IPolygon<T>> Polygon)
            {
                var l = new List<Task>();
                var dic = new
                    Dictionary<RayPlane<T>, List<(IPolygon<T> Polygon, T)>>();
                {
                    foreach (var i in Polygon)
                    {
                        l.Add(Task.Run(() =>
                        {
                            // Unlike ZlmCombine, every polygon is rebuilt as a Polygon here,
                            // including triangles.
                            var addPolygon = new Polygon<T>(i.Vertex,
                                CombineOrderedPolygonInSamePlane(i.Hole).ToArray()
                            );
                            var rp = new RayPlane<T>(in i.Vertex[0], i.NormalNonNormalized);
                            var area = i.AreaSquaredWithoutHole;
                            lock (dic)
                            {
                                if (!dic.ContainsKey(rp))
                                {
                                    dic.Add(rp, new List<(IPolygon<T> Polygon, T)> { (addPolygon, area) });
                                }
                                else
                                {
                                    dic[rp].Add((addPolygon, area));
                                }
                            }
                        }));
                    }
                    Task.WaitAll(l.ToArray());
                    l.Clear();
                }

                var combineInSamePlanePolygons = new List<IPolygon<T>>();

                {
                    foreach (var i in dic)
                    {
                        l.Add(Task.Run(() =>
                        {
                            i.Value.Sort(((a, b) => b.Item2.CompareTo(a.Item2)));
                            var list = new List<IPolygon<T>>();
                            foreach (var j in i.Value)
                            {
                                list.Add(j.Polygon);
                            }

                            var polygons = CombineOrderedPolygonInSamePlane(list);
                            lock (combineInSamePlanePolygons)
                            {
                                combineInSamePlanePolygons.AddRange(polygons);
                            }
                        }));
                    }

                    Task.WaitAll(l.ToArray());
                }

                return combineInSamePlanePolygons;
            }

            ///连边的后处理
            public static List<IPolygon<T>> CombineWithoutAlignBreakPoint(List<IPolygon<T>> Polygon)
            {
                var l = new List<Task>();
                // The result from GetConnectedPolygon is indexed by (polygon, vertex index) to
                // find the neighbour polygon and index across each vertex.
                var Combined = CombineNonCompleteMeshWithoutAlignBreakPoint(Polygon);
                var connectedPolygon = GetConnectedPolygon(Combined);
                Func<IPolygon<T>, IPolygon<T>> GetNewPolygon = polygon =>
                {
                    var newPolygon = new List<Vector<T>>();
                    // The walk is seeded with the last vertex's entry so the first vertex is
                    // compared across the wrap.
                    var lastPolygon = connectedPolygon[(polygon, polygon.Count - 1)];
                    foreach (var i in polygon.Index())
                    {
                        var nowPolygon = connectedPolygon[(polygon, i)];
                        // A vertex is dropped when it continues along the same neighbour, with the
                        // neighbour index stepping down by one, or wrapping by 1 - Count. With
                        // Count 4, going from index 0 to index 3 gives 0 - 3 = -3 = 1 - 4.
                        if (nowPolygon.ThisPolygon != lastPolygon.ThisPolygon ||
                            (lastPolygon.ThisIndex - nowPolygon.ThisIndex != 1 &&
                             lastPolygon.ThisIndex - nowPolygon.ThisIndex !=
                             1 - nowPolygon.ThisPolygon.Count))
                        {
                            newPolygon.Add(polygon[i]);
                        }

                        lastPolygon = nowPolygon;
                    }

                    // Holes are not carried over here. The caller adds the reduced holes
                    // separately.
                    return new Polygon<T>(newPolygon, null);
                };
                var newPolygons = new List<IPolygon<T>>();
                foreach (var i in Combined)
                {
                    l.Add(Task.Run((() =>
                    {
                        var p = GetNewPolygon(i);
                        foreach (var j in i.Hole)
                        {
                            p.Hole.Add(GetNewPolygon(j));
                        }

                        lock (newPolygons)
                        {
                            newPolygons.Add(p);
                        }
                    })));
                }

                Task.WaitAll(l.ToArray());
                return newPolygons;
            }

            /// <summary>
            /// 多边形融合
            /// </summary>
            public static List<IPolygon<T>> o0Combine(List<IPolygon<T>> Polygon)
            {
                // Breakpoints must be aligned first, because CombineWithoutAlignBreakPoint assumes
                // shared edges already have matching vertices.
                AlignBreakPoint(Polygon);
                return CombineWithoutAlignBreakPoint(Polygon);
            }
        }
        #endregion
    }
}
