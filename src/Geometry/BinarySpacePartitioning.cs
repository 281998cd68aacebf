/*
 * Builds a binary space partition for solid geometry. Each node takes the first cutting polygon's
 * plane and sorts the other cutting polygons and the polygons to be cut into outside, inside,
 * coplanar and straddling groups. It then recurses into up to three children. A child is built
 * only when it has both polygons to cut and cutting polygons; otherwise that side's polygons to
 * cut become a leaf set. After the children finish, each node unions their Outside and Inside
 * sets, which IsOn and GetPolygon then query per polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace zaldarel.Geometry {
    public partial class Mesh<T> where T : IComparable<T> {
        public partial class BinarySpacePartitioning {
            /// <summary>
            /// Side recorded for each polygon to cut, following the switch below: 1 outside, -1
            /// inside, 0 coplanar, null straddling. A coplanar value may already be turned into 1
            /// or -1 by the tie-break.
            /// </summary>
            public Dictionary<IPolygon<T>, int?> BeCut = null;
            public RayPlane<T> Cut;
            /// <summary>
            /// Outside of this Mesh
            /// </summary>
            public BinarySpacePartitioning OutsideBSP = null;
            /// <summary>
            /// Inside of this Mesh
            /// </summary>
            public BinarySpacePartitioning InsideBSP = null;
            /// <summary>
            /// Overlap with this Mesh.Outside
            /// </summary>
            public BinarySpacePartitioning OverlapBSP = null;
            /// <summary>
            /// Outside
            /// </summary>
            public HashSet<IPolygon<T>> Outside = null;
            /// <summary>
            /// Inside
            /// </summary>
            public HashSet<IPolygon<T>> Inside = null;
            /// <summary>
            /// cuts must hold at least one polygon, and its first element is removed from the
            /// caller's list. The two flags only place coplanar polygons to cut, and only when no
            /// off-plane cutting polygons remain.
            /// </summary>
            public BinarySpacePartitioning(IEnumerable<IPolygon<T>> beCut, List<IPolygon<T>> cuts, bool OverlapNonSameDirectionOutside, bool OverlapSameDirectionOutside) {
                Multithread:
                {
                    // The splitting polygon starts the coplanar list, so cutOverlap is never empty
                    // and the third term of Count depends only on beCutOverlap.
                    var cutOverlap = new List<IPolygon<T>> { cuts[0] };
                    var cutOutside = new List<IPolygon<T>>();
                    var cutInside = new List<IPolygon<T>>();
                    Cut = cuts[0].Plane;
                    var CutNormalDotOrigin = Cut.Origin.Dot(Cut.Direction);
                    cuts.RemoveAt(0);
                    foreach (var polygon in cuts) {
                        switch (polygon.IsOn(Cut, CutNormalDotOrigin)) {
                            case 1: {
                                cutOutside.Add(polygon);
                                break;
                            }
                            case -1: {
                                cutInside.Add(polygon);
                                break;
                            }
                            case 0: {
                                cutOverlap.Add(polygon);
                                break;
                            }
                            // A straddling cutting polygon goes to both sides so that each child
                            // still splits against it.
                            case null: {
                                cutOutside.Add(polygon);
                                cutInside.Add(polygon);
                                break;
                            }
                        }
                    }
                    BeCut = new Dictionary<IPolygon<T>, int?>();
                    var beCutOutside = new HashSet<IPolygon<T>>();
                    var beCutInside = new HashSet<IPolygon<T>>();
                    var beCutOverlap = new HashSet<IPolygon<T>>();
                    foreach (var polygon in beCut) {
                        var sameSide = polygon.IsOn(Cut, CutNormalDotOrigin);
                        // Tie-break for coplanar polygons. E.g. with plane direction (0,0,1) and
                        // polygon normal (0,0,2) the dot product is 2 > 0, so
                        // OverlapSameDirectionOutside decides, and true gives 1.
                        if (sameSide == 0 && cutOutside.Count == 0 && cutInside.Count == 0)
                            sameSide = ((Cut.Direction.Dot(polygon.NormalNonNormalized).CompareTo(Num.Num<T>.Zero) > 0) ?
                                OverlapSameDirectionOutside : OverlapNonSameDirectionOutside) ? 1 : -1;
                        BeCut.Add(polygon, sameSide);
                        switch (sameSide) {
                            case 1: {
                                beCutOutside.Add(polygon);
                                break;
                            }
                            case -1: {
                                beCutInside.Add(polygon);
                                break;
                            }
                            case 0: {
                                beCutOverlap.Add(polygon);
                                break;
                            }
                            case null: {
                                beCutOutside.Add(polygon);
                                beCutInside.Add(polygon);
                                break;
                            }
                        }
                    }
                    // When something lies on the plane, the coplanar child gets every remaining
                    // cutting polygon. LINQ Union drops the duplicates that straddling polygons
                    // left in both lists, and the coplanar ones are appended after.
                    if (beCutOverlap.Count != 0) {
                        var SetWithoutoverlap = cutOutside.Union(cutInside).ToList();
                        SetWithoutoverlap.AddRange(cutOverlap);
                        cutOverlap = SetWithoutoverlap;
                    }
                    // Returns either a child node, or null together with the polygons to cut that
                    // stay as a leaf set; with no polygons to cut that set is the empty input.
                    var Assign = new Func<HashSet<IPolygon<T>>, List<IPolygon<T>>, (BinarySpacePartitioning NextPartition, HashSet<IPolygon<T>> RemainPolygon)>(
                        (_beCut, _cut) => {
                            if (_beCut.Count == 0) return (null, _beCut);
                            if (_cut.Count == 0) return (null, _beCut);
                            return (new BinarySpacePartitioning(_beCut, _cut, OverlapNonSameDirectionOutside, OverlapSameDirectionOutside), null);
                        });
                    // Counts the branches that will recurse. E.g. 3 outside to cut with 2 outside
                    // cuts, nothing inside to cut, and 1 coplanar to cut gives 1 + 0 + 1 = 2, so
                    // the tasks run.
                    uint Count = ((beCutOutside.Count != 0 && cutOutside.Count != 0) ? 1u : 0)
                                + ((beCutInside.Count != 0 && cutInside.Count != 0) ? 1u : 0)
                                + ((beCutOverlap.Count != 0 && cutOverlap.Count != 0) ? 1u : 0);
                    // With fewer than two recursing branches all three run on this thread. From
                    // the coplanar branch only the child node is kept, not its leftover set.
                    if (Count < 2) {
                        (OutsideBSP, Outside) = Assign(beCutOutside, cutOutside);
                        (InsideBSP, Inside) = Assign(beCutInside, cutInside);
                        (OverlapBSP, _) = Assign(beCutOverlap, cutOverlap);
                    } else {
                        // Each task writes only its own fields, and WaitAll blocks until all three
                        // are set before the merge below reads them.
                        var Multitask = new List<Task>();
                        Multitask.Add(Task.Run(() => {
                            (OutsideBSP, Outside) = Assign(beCutOutside, cutOutside);
                            return (OutsideBSP, Outside);
                        }));
                        Multitask.Add(Task.Run(() => {
                            (InsideBSP, Inside) = Assign(beCutInside, cutInside);
                            return (InsideBSP, Inside);
                        }));
                        Multitask.Add(Task.Run(() => {
                            var partition = Assign(beCutOverlap, cutOverlap);
                            OverlapBSP = partition.NextPartition;
                            return partition;
                        }));
                        Task.WaitAll(Multitask.ToArray());
                    }
                }
                // Merges child results upward: a side that became a child replaces or extends the
                // leaf set chosen above, so this node's sets gather the classifications found in
                // its subtree.
                if (OutsideBSP != null && InsideBSP != null) {
                    Outside = new HashSet<IPolygon<T>>(OutsideBSP.Outside.Union(InsideBSP.Outside));
                    Inside = new HashSet<IPolygon<T>>(OutsideBSP.Inside.Union(InsideBSP.Inside));
                } else if (OutsideBSP != null) {
                    Outside = new HashSet<IPolygon<T>>(OutsideBSP.Outside);
                    Inside.AddRange(OutsideBSP.Inside);
                } else if (InsideBSP != null) {
                    Outside.AddRange(InsideBSP.Outside);
                    Inside = new HashSet<IPolygon<T>>(InsideBSP.Inside);
                }
                if (OverlapBSP != null) {
                    Outside.UnionWith(OverlapBSP.Outside);
                    Inside.UnionWith(OverlapBSP.Inside);
                }
            }
            /// Outside -> 1
            /// Overlap -> 0
            /// Inside -> -1
            public int IsOn(IPolygon<T> Full) {
                // Inside is checked first. A polygon absent from Inside gives 1, even if it is in
                // neither set. One in Inside but not Outside gives -1, and one in both, like a
                // straddling polygon, gives 0.
                if (!Inside.Contains(Full)) return 1;
                if (!Outside.Contains(Full)) return -1;
                return 0;
            }
            /// Outside -> true
            /// Inside -> false
            public IEnumerable<IPolygon<T>> GetPolygon(IPolygon<T> Full, IPolygon<T> Left, bool Outside) {
                // The Outside parameter shadows the field. E.g. Outside false with IsOn -1 returns
                // Left alone, and IsOn 1 returns an empty list; only 0 needs the full polygon
                // test.
                var res = IsOn(Full);
                if (res != 0)
                    return (((Outside ? 1 : -1) == res) ? new List<IPolygon<T>> { Left } : new List<IPolygon<T>>());
                else
                    return GetPolygonWithoutOptimization(Full, Left, Outside);
            }
        }
    }
}
