/*
 * Cuts one triangle along the break points found on its edges and vertices, then groups the
 * resulting boundary pieces. BreakPoint first merges connected on-edge points and cut points into
 * the sorted OnEdgeBreakPoint lists. Split then walks the boundary A, AB, B, BC, C, CA, starting a
 * new EdgeChain at every crossing chain, and stitches the pieces into closed loops by matching End
 * to Begin. The result is a SplittedTriangle, whose Polygons turns those loops and the interior
 * chains into polygons for one side, together with a Port label for each edge. TriangleGrouper
 * keeps a two-way map between (triangle, line) ports and groups, and merges groups so that the
 * Outside and Inside groups survive any merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel.Geometry
{
    public partial class Mesh<T> : IndexedEnumerable<Triangle<T>>, IMesh<T> where T : IComparable<T>
    {
        public partial class ConstructingSolidGeometry
        {
            public partial class TriangleBreakPoint
            {
                public partial class BreakPoint
                {
                    /// <summary>
                    /// Merges addBreakPoint into thisBreakPoint, which stays sorted by its first
                    /// item: ascending when order is true, descending when false. Both lists must
                    /// run in that direction, because the single cursor j only moves forward. An
                    /// added point whose key equals one already present is dropped, so the existing
                    /// SplitChain is kept. Example with order true: this holds 1 and 4 and add
                    /// holds 2, 4 and 6; 2 is inserted at index 1, 4 is skipped as equal and 6 is
                    /// appended, giving 1, 2, 4, 6.
                    /// </summary>
                    void CombineBreakPoint(List<(T, TriangleTriangleIntersection.Intersection.SplitChain)> thisBreakPoint, List<(T, Vector<T>)> addBreakPoint, bool order)
                    {
                        if (addBreakPoint.Count == 0) return;
                        // An empty target is filled by wrapping every added vector in a new
                        // SplitChain tied to TriangleBreakPoint.ConnectedTriangle, with no
                        // duplicate check.
                        if (thisBreakPoint.Count == 0)
                        {
                            foreach (var a in addBreakPoint)
                            {
                                var i = a;
                                thisBreakPoint.Add((i.Item1, new TriangleTriangleIntersection.Intersection.SplitChain(TriangleBreakPoint.ConnectedTriangle, in i.Item2)));
                            }
                        }
                        else
                        {
                            int j = 0;
                            foreach (var a in addBreakPoint)
                            {
                                var add = a;
                                while (j < thisBreakPoint.Count && (order ? thisBreakPoint[j].Item1.CompareTo(add.Item1) < 0 : thisBreakPoint[j].Item1.CompareTo(add.Item1) > 0))
                                    j++;
                                if (j >= thisBreakPoint.Count)
                                    thisBreakPoint.Add((add.Item1, new TriangleTriangleIntersection.Intersection.SplitChain(TriangleBreakPoint.ConnectedTriangle, in add.Item2)));
                                else if (thisBreakPoint[j].Item1.CompareTo(add.Item1) != 0)
                                    thisBreakPoint.Insert(j, (add.Item1, new TriangleTriangleIntersection.Intersection.SplitChain(TriangleBreakPoint.ConnectedTriangle, in add.Item2)));
                                // j also moves past an entry that was just inserted or skipped, so
                                // the next added point is compared from the slot after it.
                                j++;
                            }
                        }
                    }

                    /// <summary>
                    /// Completes OnEdgeBreakPoint in place for every line of T.Line and returns
                    /// that same dictionary; Split relies on the in-place change and ignores the
                    /// returned value.
                    /// </summary>
                    Dictionary<Line<T>, List<(T, TriangleTriangleIntersection.Intersection.SplitChain)>> CombinedOnEdgeBreakPoint()
                    {
                        var cbp = ConnectedOnEdgeBreakPoint();
                        foreach (Line<T> line in T.Line)
                        {
                            var OnEdgeBreakPointL = OnEdgeBreakPoint[line];
                            var lineOrder = LineVertexOrder[line];
                            // Points from ConnectedOnEdgeBreakPoint are merged before the cut
                            // points, so when keys are equal their chains win over the cut points
                            // merged next.
                            CombineBreakPoint(OnEdgeBreakPointL, cbp[line], lineOrder);
                            // A line with no LineBeCut entry, or with an empty one, gets no cut
                            // points.
                            if (TriangleBreakPoint.LineBeCut.ContainsKey(line) && TriangleBreakPoint.LineBeCut[line].Count != 0)
                            {
                                var b = TriangleBreakPoint.LineBeCut[line];
                                // The cut list is flipped when lineOrder is false, so it runs in
                                // the direction the single-cursor merge expects for this line.
                                if (!lineOrder)
                                    b = b.Reversed();
                                CombineBreakPoint(OnEdgeBreakPointL, b, lineOrder);
                            }
                        }
                        return OnEdgeBreakPoint;
                    }

                    /// <summary>
                    /// Each read merges the edge break points again before walking the boundary;
                    /// keys that are already present are skipped by CombineBreakPoint.
                    /// </summary>
                    public (SplittedTriangle SplittedTriangle, Dictionary<Line<T>, Port> Port) Split
                    {
                        get
                        {
                            CombinedOnEdgeBreakPoint();
                            // ec maps each edge to the piece that is open when the walk leaves
                            // that edge; the Port labels read OutSide from that piece.
                            var ec = new Dictionary<Line<T>, EdgeChain>();
                            // escl holds the boundary pieces in walk order, and the first piece
                            // starts at vertex A.
                            var escl = new List<EdgeChain>
                            {
                                new EdgeChain()
                            };
                            {
                                var vs = escl.Last();
                                var vt = T.A;
                                vs.Add(in vt);
                            }
                            // Each chain meeting vertex A closes the open piece at that chain and
                            // opens a new piece that begins there and runs along AB.
                            foreach (var i in OnVertexBreakPoint[T.A])
                            {
                                escl.Last().Add(i);
                                escl.Add(new EdgeChain(i, T.AB, LineVertexOrder[T.AB]));
                            }
                            foreach (var i in OnEdgeBreakPoint[T.AB])
                            {
                                // A single-point SplitChain only touches the edge, so its point is
                                // added to the open piece without splitting it; a longer chain
                                // ends the piece and starts the next one.
                                if (i.Item2.Chain.Count == 1)
                                {
                                    var ap = escl.Last();
                                    var vt = i.Item2.Chain.First();
                                    ap.Add(in vt);
                                }
                                else
                                {
                                    escl.Last().Add(i.Item2);
                                    escl.Add(new EdgeChain(i.Item2, T.AB, LineVertexOrder[T.AB]));
                                }
                            }
                            // Recorded before B is added, so ec[T.AB] is the piece holding the
                            // last stretch of AB.
                            ec.Add(T.AB, escl.Last());
                            {
                                var vs = escl.Last();
                                var vt = T.B;
                                vs.Add(in vt);
                            }
                            // Vertex B with edge BC, and then vertex C with edge CA, repeat the
                            // same steps, so piece order follows A, AB, B, BC, C, CA.
                            foreach (var i in OnVertexBreakPoint[T.B])
                            {
                                escl.Last().Add(i);
                                escl.Add(new EdgeChain(i, T.BC, LineVertexOrder[T.BC]));
                            }
                            foreach (var i in OnEdgeBreakPoint[T.BC])
                            {
                                if (i.Item2.Chain.Count == 1)
                                {
                                    var ap = escl.Last();
                                    var vt = i.Item2.Chain.First();
                                    ap.Add(in vt);
                                }
                                else
                                {
                                    escl.Last().Add(i.Item2);
                                    escl.Add(new EdgeChain(i.Item2, T.BC, LineVertexOrder[T.BC]));
                                }
                            }
                            ec.Add(T.BC, escl.Last());
                            {
                                var vs = escl.Last();
                                var vt = T.C;
                                vs.Add(in vt);
                            }
                            foreach (var i in OnVertexBreakPoint[T.C])
                            {
                                escl.Last().Add(i);
                                escl.Add(new EdgeChain(i, T.CA, LineVertexOrder[T.CA]));
                            }
                            foreach (var i in OnEdgeBreakPoint[T.CA])
                            {
                                if (i.Item2.Chain.Count == 1)
                                {
                                    var ap = escl.Last();
                                    var vt = i.Item2.Chain.First();
                                    ap.Add(in vt);
                                }
                                else
                                {
                                    escl.Last().Add(i.Item2);
                                    escl.Add(new EdgeChain(i.Item2, T.CA, LineVertexOrder[T.CA]));
                                }
                            }
                            ec.Add(T.CA, escl.Last());
                            // A single piece means no chain split the boundary, so the whole
                            // outline is one loop. An edge is labelled Outside only when it is
                            // uncut and has no on-edge points.
                            if (escl.Count == 1)
                            {
                                return (new SplittedTriangle(T, escl, InTriangleChain),
                                    new Dictionary<Line<T>, Port>()
                                    {
                                        { T.AB,(!TriangleBreakPoint.LineBeCut.ContainsKey(T.AB) && OnEdgeBreakPoint[T.AB].Count == 0) ? Port.Outside : Port.Inside},
                                        { T.BC,(!TriangleBreakPoint.LineBeCut.ContainsKey(T.BC) && OnEdgeBreakPoint[T.BC].Count == 0) ? Port.Outside : Port.Inside},
                                        { T.CA,(!TriangleBreakPoint.LineBeCut.ContainsKey(T.CA) && OnEdgeBreakPoint[T.CA].Count == 0) ? Port.Outside : Port.Inside}
                                    }
                                );
                            }
                            else
                            {
                                // The first and last pieces meet at A and form one stretch of
                                // boundary. Edges recorded against the first piece are therefore
                                // redirected to the last one before the first is appended to it
                                // and dropped.
                                foreach (var l in T.Line)
                                    if (ec[l] == escl.First())
                                        ec[l] = escl.Last();
                                escl.Last().Add(escl[0]);
                                escl.RemoveAt(0);
                                // Pieces are indexed by their Begin set. HashSet keys compare by
                                // reference, so an End matches a Begin only when both are the same
                                // set instance, and two pieces with the same Begin make Add throw.
                                var escs = new Dictionary<HashSet<Triangle<T>>, EdgeChain>();
                                foreach (var s in escl)
                                    escs.Add(s.Begin, s);
                                var newEscl = new List<EdgeChain>();
                                while (escs.Count > 0)
                                {
                                    // Each pass takes any remaining piece and keeps appending the
                                    // piece whose Begin is its current End and whose OutSide
                                    // matches, until its End returns to its own Begin and closes a
                                    // loop.
                                    var es = escs.First();
                                    escs.Remove(es.Key);
                                    while (es.Value.End != es.Key)
                                    {
                                        var find = false;
                                        foreach (var q in escs)
                                            if (es.Value.End == q.Key && es.Value.OutSide == q.Value.OutSide)
                                            {
                                                es.Value.Add(q.Value);
                                                // Removing from escs inside its own foreach is
                                                // followed at once by break, so the enumeration
                                                // never resumes after the change.
                                                escs.Remove(q.Key);
                                                find = true;
                                                break;
                                            }
                                        // With no matching piece the loop cannot close, and the
                                        // triangle is serialized into the message as a
                                        // one-triangle mesh.
                                        if (!find)
                                            throw new Exception("zaldarel SplitEdge ConnectFullChain Loop Cannot End: " + Json.ToJson(new Mesh<T>(new Triangle<T>[] { T }), false, null));
                                    }
                                    newEscl.Add(es.Value);
                                }
                                var sp = new SplittedTriangle(T, newEscl, InTriangleChain);
                                var spt = new Dictionary<Line<T>, Port>();
                                // With several loops, an uncut edge without on-edge points takes
                                // the side of the piece recorded for it: PositiveOutside when that
                                // piece's OutSide is true, NegativeOutside otherwise.
                                spt.Add(T.AB, (!TriangleBreakPoint.LineBeCut.ContainsKey(T.AB) && OnEdgeBreakPoint[T.AB].Count == 0) ? (ec[T.AB].OutSide == true ? Port.PositiveOutside : Port.NegativeOutside) : Port.Inside);
                                spt.Add(T.BC, (!TriangleBreakPoint.LineBeCut.ContainsKey(T.BC) && OnEdgeBreakPoint[T.BC].Count == 0) ? (ec[T.BC].OutSide == true ? Port.PositiveOutside : Port.NegativeOutside) : Port.Inside);
                                spt.Add(T.CA, (!TriangleBreakPoint.LineBeCut.ContainsKey(T.CA) && OnEdgeBreakPoint[T.CA].Count == 0) ? (ec[T.CA].OutSide == true ? Port.PositiveOutside : Port.NegativeOutside) : Port.Inside);
                                return (sp, spt);
                            }
                        }
                    }
                }

                /// <summary>
                /// Result of Split: the triangle, its closed boundary loops and the chains given as
                /// InTriangleChain.
                /// </summary>
                public class SplittedTriangle
                {
                    public Triangle<T> Triangle;
                    public List<EdgeChain> EdgeChain;
                    public HashSet<TriangleTriangleIntersection.Intersection.SplitChain> InTriangleChain;
                    public SplittedTriangle(Triangle<T> Triangle, List<EdgeChain> EdgeChain, HashSet<TriangleTriangleIntersection.Intersection.SplitChain> InTrangleChain)
                    {
                        this.Triangle = Triangle;
                        this.EdgeChain = EdgeChain;
                        this.InTriangleChain = InTrangleChain;
                    }
                    /// <summary>
                    /// Without interior chains, only loops whose OutSide equals the argument are
                    /// built. With interior chains, every loop is built and OutSide is passed on to
                    /// GetPolygonsWithExtractedHoles.
                    /// </summary>
                    public HashSet<Polygon<T>> Polygons(bool OutSide, bool Reverse)
                    {
                        var rs = new HashSet<Polygon<T>>();
                        // An undivided triangle whose single loop lies on the other side yields an
                        // empty set at once.
                        if (EdgeChain.Count == 1 && InTriangleChain.Count == 0)
                            if (EdgeChain[0].OutSide != OutSide)
                                return rs;
                        var p = new List<Polygon<T>.MultiHolePolygon>();
                        var ph = new List<Polygon<T>.MultiHolePolygon>();
                        // The unnormalized triangle normal orients each polygon and is also handed
                        // on to hole extraction.
                        var n = Triangle.NormalNonNormalized;
                        foreach (var e in EdgeChain)
                        {
                            if (InTriangleChain.Count == 0 && e.OutSide != OutSide)
                                continue;
                            var ps = new Polygon<T>.MultiHolePolygon(e.Chain, in n, e.OutSide);
                            // With Reverse false, loops of the other side are flipped; with
                            // Reverse true, loops of the requested side are flipped. For example,
                            // OutSide true and Reverse false keeps a true loop as built and flips
                            // a false one; holes are never reversed here.
                            if (Reverse ? e.OutSide == OutSide : e.OutSide != OutSide)
                                ps.ReverseVertexWithoutHole();
                            p.Add(ps);
                        }
                        foreach (var it in InTriangleChain)
                        {
                            // With exactly one outer polygon, every interior chain becomes its
                            // hole directly; otherwise the chains are passed separately in ph.
                            if (p.Count == 1)
                                p[0].Hole.Add(new Polygon<T>.MultiHolePolygon(it.Chain));
                            else
                                ph.Add(new Polygon<T>.MultiHolePolygon(it.Chain));
                        }
                        return Polygon<T>.MultiHolePolygon.GetPolygonsWithExtractedHoles(p, ph, OutSide, in n);
                    }
                }

                public partial class TriangleGrouper
                {
                    /// <summary>
                    /// Registers the port in both the grouper's Port map and the group's Port
                    /// collection; Dictionary.Add throws if the (triangle, line) key is already
                    /// present.
                    /// </summary>
                    void PortAdd(Triangle<T> t, Line<T> l, Group group)
                    {
                        Port.Add((t, l), group);
                        group.Port.Add((t, l));
                    }
                    /// <summary>
                    /// Unregisters the port on both sides and returns its former group, or null for
                    /// a port that was never added.
                    /// </summary>
                    Group PortRemove(Triangle<T> t, Line<T> l)
                    {
                        if (!Port.ContainsKey((t, l)))
                            return null;
                        var group = Port[(t, l)];
                        group.Port.Remove((t, l));
                        Port.Remove((t, l));
                        return group;
                    }
                    /// <summary>
                    /// A group left without ports after the removal goes into Unknow instead of
                    /// being merged.
                    /// </summary>
                    void PortRemovewWithoutCombine(Triangle<T> t, Line<T> l)
                    {
                        var g = PortRemove(t, l);
                        if(g!=null&&g.Port.Count==0)
                            Unknow.Add(g);
                    }

                    /// <summary>
                    /// Merges B into A and returns the surviving group, with null acting as no
                    /// group. When B is Outside or Inside the arguments are swapped, so these two
                    /// groups are never absorbed; merging Outside with Inside throws.
                    /// </summary>
                    Group Combine(Group A, Group B)
                    {
                        if (A == null) return B;
                        if (B == null) return A;
                        if (A == B) return A;
                        if (B == Outside || B == Inside)
                        {
                            if (A == Outside || A == Inside)
                                throw new Exception("zaldarel Inside Combine Outside: " + Json.ToJson(this, false, null));
                            return Combine(B, A);
                        }

                        // Every port of B is repointed to A in the Port map, so later lookups
                        // reach the merged group.
                        foreach (var s in B.Port)
                            Port[s] = A;

                        // B's triangles and ports are added to A; B itself is not cleared, only
                        // removed from Unknow.
                        Extension.AddRange(A.Triangle, B.Triangle);
                        Extension.AddRange(A.Port, B.Port);
                        Unknow.Remove(B);
                        return A;
                    }
                }
            }
        }
    }
}
