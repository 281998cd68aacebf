/*
 * Tests the generic 3D geometry library: vectors, quaternions and 90-degree rotations, triangles,
 * lines and planes, polygon splitting and triangulation, meshes with their boolean operations,
 * space partitioning, icospheres and coplanar merging. Most expected values are worked out by hand
 * from boxes, squares and a unit tetrahedron, so each assertion can be traced with simple
 * arithmetic. A few small helpers compare vectors and quaternions within a tolerance, and check a
 * mesh's volume, triangle count, vertex count and closure in one call. The tests share no state
 * and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using zaldarel.Geometry;
using V = zaldarel.Geometry.Vector<double>;
using M = zaldarel.Geometry.Mesh<double>;

public class Geometry3DTests
{
    /// <summary>
    /// Compares each component against an absolute tolerance, 1e-4 by default, because rotated and
    /// normalized vectors carry rounding error.
    /// </summary>
    static void Near(V e, V a, double eps = 1e-4) { Assert.Equal(e.x, a.x, eps); Assert.Equal(e.y, a.y, eps); Assert.Equal(e.z, a.z, eps); }
    /// <summary>
    /// Compares the four components through the indexer. A quaternion and its negation describe the
    /// same rotation, but here they would not count as equal.
    /// </summary>
    static void NearQ(Quaternion e, Quaternion a) { for (int i = 0; i < 4; i++) Assert.Equal(e[i], a[i], 1e-4); }
    /// <summary>
    /// Counts must match exactly and volume within 1e-4. Closure is only asserted when there are
    /// triangles, so an empty result such as a touching intersection passes with zero counts.
    /// </summary>
    static void Check(Mesh<double> m, double volume, int triangles, int vertices)
    {
        Assert.Equal(volume, m.Volume, 1e-4);
        Assert.Equal(triangles, m.Triangle.Length);
        Assert.Equal(vertices, m.Vertex.Length);
        if (triangles > 0) Assert.True(m.IsComplete);
    }
    /// <summary>
    /// Adds up the square root of each triangle's squared area. For the L shape below this is 3.
    /// </summary>
    static double Area(IEnumerable<Triangle<double>> t) => t.Sum(i => Math.Sqrt(i.AreaSquared));

    [Fact]
    public void VectorMath()
    {
        // (1,2,2) has squared length 1+4+4 = 9, so its length is 3.
        Assert.Equal((3.0, 9.0), (new V(1, 2, 2).Length, new V(1, 2, 2).LengthSquared));
        // 1*4 + 2*5 + 3*6 = 32.
        Assert.Equal(32, new V(1, 2, 3).Dot(new V(4, 5, 6)));
        Assert.Equal(new V(0, 0, 1), V.Right.Cross(V.Up));
        Assert.Equal(90, V.Right.Angle(V.Up), 6);
        Near(new V(0.6, 0, 0.8), new V(3, 0, 4).Normalized);
        // The result is -1 even though the left vector has the larger y and the larger length, so
        // x is compared first.
        Assert.Equal(-1, new V(1, 5, 0).CompareTo(new V(2, 0, 0)));
        Assert.Equal(new V(3, 4, 5), new V(1, 2, 3) + V.One * 2.0);
        Assert.Equal(2, ((Direction90)new V(1, -3, 2)).Value);
        Assert.Equal(new V(0, 1, 0), (V)Direction90.Up);
        var t = new Triangle<double>(new V(0, 0, 0), new V(1, 0, 0), new V(0, 1, 0));
        // IsIn gives 1 inside, -1 outside and 0 on the boundary. (0.5,0,0) lies on the edge from
        // the origin to (1,0,0).
        Assert.Equal((1, -1, 0), (new V(0.2, 0.2, 0).IsIn(t), new V(1, 1, 0).IsIn(t), new V(0.5, 0, 0).IsIn(t)));
        // (2,0,0) comes back with length 1, not 2, and the turn about +z goes toward -y. Both the
        // scale and the direction of the result are fixed by this check.
        Near(new V(0.70711, -0.70711, 0), new V(2, 0, 0).Rotated(new V(0, 0, 1), 45));
        Near(new V(0, -1, 0), new V(1, 0, 0).Rotated(new V(0, 0, 1), 90));
        // sqrt(1+4+4+16) = 5.
        Assert.Equal(5, new zaldarel.Geometry4D.Vector<double>(1, 2, 2, 4).Length);
    }

    [Fact]
    public void Quaternions()
    {
        // The axis (0,0,2) is not unit length, yet the result matches a unit axis:
        // (0,0,sin45,cos45) in x,y,z,w order.
        var q = Quaternion.AngleAxis(90, new Vector<float>(0, 0, 2));
        NearQ(new Quaternion(0, 0, 0.7071f, 0.7071f), q);
        Assert.Equal(90, Quaternion.Angle(Quaternion.Identity, q), 3);
        // Two 90-degree turns make 180 degrees, which is (0,0,sin90,cos90).
        NearQ(new Quaternion(0, 0, 1, 0), q * q);
        Assert.Equal(90, q.EulerAngles[2], 3);
        NearQ(q, Quaternion.Euler(new Vector<float>(0, 0, 90)));
        // Halfway to 90 degrees is 45 degrees, which gives sin22.5 = 0.3827 and cos22.5 = 0.9239.
        NearQ(new Quaternion(0, 0, 0.3827f, 0.9239f), Quaternion.SLerp(Quaternion.Identity, q, 0.5f));
        Assert.True(Quaternion.Angle(q * q.Inversed, Quaternion.Identity) < 0.1);
        // The double-precision (0,0,1,1) is not unit length, but after the cast it matches q.
        NearQ(q, (Quaternion)new zaldarel.Geometry.Double.Quaternion(0, 0, 1, 1));
        NearQ(q, Quaternion.FormQuaternion(Vector<float>.Right, Vector<float>.Forward, Vector<float>.Up, Vector<float>.Forward));
        NearQ(q, zaldarel.Geometry.Double.Quaternion.FormQuaternion(V.Right, V.Forward, V.Up, V.Forward));
        // A length drifted just past one after chained products gives no NaN.
        var s = Math.Sqrt(0.5) * (1 + 1e-12);
        var drifted = new zaldarel.Geometry.Double.Quaternion(s, 0, 0, s, true);
        // Equal x and w components describe a 90-degree turn about x.
        Assert.Equal(90, drifted.EulerAngles[0], 6);
        Assert.False(double.IsNaN(zaldarel.Geometry.Double.Quaternion.SLerp(drifted, drifted, 0.3).x));
        // Each of the 24 values must survive the round trip through Quaternion unchanged, and
        // multiplying by its inverse must come within half a degree of identity.
        for (byte i = 0; i < 24; i++)
        {
            var r = (Rotation90)i;
            Assert.Equal(i, (byte)(Rotation90)(Quaternion)r);
            Assert.True(Quaternion.Angle((Quaternion)r * (Quaternion)r.Inversed, Quaternion.Identity) < 0.5);
        }
    }

    [Fact]
    public void TrianglesLinesAndPlanes()
    {
        // The constructor rotates the vertex cycle so that the origin comes first, and keeps the
        // winding. That winding gives the -z normal. The area is 0.5, so the squared area is 0.25.
        var t = new Triangle<double>(new V(1, 0, 0), new V(0, 0, 0), new V(0, 1, 0));
        Assert.Equal((new V(0, 0, 0), new V(0, 1, 0), new V(1, 0, 0)), (t.A, t.B, t.C));
        Assert.Equal(new V(0, 0, -1), t.Normal);
        Assert.Equal(0.25, t.AreaSquared);
        // A triangle equals another with the same cycle, but not its reverse, because the winding
        // differs.
        Assert.True(t == new Triangle<double>(new V(0, 0, 0), new V(0, 1, 0), new V(1, 0, 0)));
        Assert.False(t == t.Reversed);
        // Endpoints are stored smaller first, so swapping them gives an equal line.
        var l = new Line<double>(new V(2, 0, 0), new V(1, 0, 0));
        Assert.Equal((new V(1, 0, 0), new V(2, 0, 0)), (l.A, l.B));
        Assert.True(l == new Line<double>(new V(1, 0, 0), new V(2, 0, 0)));
        // Setting C after construction reorders the vertices again, and (-1,0,0) becomes A.
        var moved = new Triangle<double>(new V(1, 0, 0), new V(0, 0, 0), new V(0, 1, 0)) { C = new V(-1, 0, 0) };
        Assert.Equal((new V(-1, 0, 0), new V(0, 0, 0), new V(0, 1, 0)), (moved.A, moved.B, moved.C));
        var flat = new Triangle<double>(new V(0, 0, 0), new V(1, 0, 0), new V(0, 1, 0));
        var seg = new Line<double>(new V(0.2, 0.2, -1), new V(0.2, 0.2, 1));
        Near(new V(0.2, 0.2, 0), seg.IntersectPoint(flat).Value);
        Assert.True(seg.IsIntersect(flat));
        Assert.False(new Line<double>(new V(2, 2, -1), new V(2, 2, 1)).IsIntersect(flat));
        // The diagonals of the square from (0,0) to (2,2) cross at (1,1,0).
        Assert.Equal(new V(1, 1, 0), new Line<double>(new V(0, 0, 0), new V(2, 2, 0)).Intersect(new Line<double>(new V(0, 2, 0), new V(2, 0, 0))));
        // Collinear segments [0,2] and [1,3] on the x axis overlap in [1,2]. That overlap comes
        // back as an object that is cast to Line.
        Assert.True(new Line<double>(new V(1, 0, 0), new V(2, 0, 0)) == (Line<double>)new Line<double>(new V(0, 0, 0), new V(2, 0, 0)).Intersect(new Line<double>(new V(1, 0, 0), new V(3, 0, 0))));
        // Both planes are z = 1. The point on the plane and the length of the normal do not affect
        // equality or the hash, but the direction of the normal does.
        var p = new RayPlane<double>(new V(0, 0, 1), new V(0, 0, 2));
        Assert.Equal(p, new RayPlane<double>(new V(5, 3, 1), new V(0, 0, 1)));
        Assert.Equal(p.GetHashCode(), new RayPlane<double>(new V(5, 3, 1), new V(0, 0, 1)).GetHashCode());
        Assert.NotEqual(p, new RayPlane<double>(new V(0, 0, 1), new V(0, 0, -1)));
        // The segment from the origin to (0,0,4) crosses z = 1 at (0,0,1).
        Assert.Equal(new V(0, 0, 1), p.IntersectPoint(new V(0, 0, 0), new V(0, 0, 4)));
        Assert.True(new Ray<double>(V.One, V.Up) == new Ray<double>(V.One, V.Up));
    }

    [Fact]
    public void PlaneSplitAndSide()
    {
        var sq = new SimpleConvexPolygon<double>(new[] { new V(0, 0, 0), new V(2, 0, 0), new V(2, 2, 0), new V(0, 2, 0) });
        // The plane x = 1 cuts the 2x2 square in half. The first part lies on the normal's +x
        // side, the second on the other side, and each keeps the square's winding, starting at a
        // cut point.
        var (a, b) = sq.SplitByPlane_Lite(new RayPlane<double>(new V(1, 0, 0), new V(1, 0, 0)));
        Assert.Equal(new[] { new V(1, 0, 0), new V(2, 0, 0), new V(2, 2, 0), new V(1, 2, 0) }, a.Vertex);
        Assert.Equal(new[] { new V(1, 2, 0), new V(0, 2, 0), new V(0, 0, 0), new V(1, 0, 0) }, b.Vertex);
        // null means the plane crosses the polygon. 1 means the whole square lies on the normal
        // side of x = -1.
        Assert.Null(sq.IsOn(new RayPlane<double>(new V(1, 0, 0), new V(1, 0, 0))));
        Assert.Equal(1, sq.IsOn(new RayPlane<double>(new V(-1, 0, 0), new V(1, 0, 0))));
    }

    [Fact]
    public void Triangulation()
    {
        // An L made from a 2x2 square minus a 1x1 corner has area 3. Its six vertices give 6-2 = 4
        // triangles, and the counterclockwise order gives a +z normal.
        var l = new Polygon<double>(new[] { new V(0, 0, 0), new V(2, 0, 0), new V(2, 1, 0), new V(1, 1, 0), new V(1, 2, 0), new V(0, 2, 0) }, null);
        Assert.Equal(4, l.Triangle.Length);
        Assert.Equal(3, Area(l.Triangle), 6);
        Assert.Equal(new V(0, 0, 1), l.Normal);
        var hole = new Polygon<double>(new[] { new V(1, 1, 0), new V(1, 2, 0), new V(2, 2, 0), new V(2, 1, 0) }, null);
        // A 3x3 square with a 1x1 hole has area 9-1 = 8. Eight vertices in total with one hole
        // give 8 + 2*1 - 2 = 8 triangles.
        var sq = new Polygon<double>(new[] { new V(0, 0, 0), new V(3, 0, 0), new V(3, 3, 0), new V(0, 3, 0) }, new IPolygon<double>[] { hole });
        Assert.Equal(8, sq.Triangle.Length);
        Assert.Equal(8, Area(sq.Triangle), 6);
        // (1,0,0) lies on a straight edge, so Simplified drops it and leaves 4 vertices.
        var s = new Polygon<double>(new[] { new V(0, 0, 0), new V(1, 0, 0), new V(2, 0, 0), new V(2, 2, 0), new V(0, 2, 0) }, null);
        Assert.Equal(4, s.Simplified.Vertex.Length);
        Assert.False(s.IsCollinear);
    }

    [Fact]
    public void MeshBuildVolumeAndClosure()
    {
        // Cuboid's six arguments are a centre and then sizes: this box is [-1,1]^3 with volume 8,
        // 12 triangles and 8 corners.
        var a = M.Cuboid(0, 0, 0, 2, 2, 2);
        Check(a, 8, 12, 8);
        // With one triangle left out, the surface is no longer closed.
        Assert.False(new M(a.Triangle.Take(11)).IsComplete);
        // Reversing the winding negates the signed volume.
        Assert.Equal(-8, M.Cuboid(2, 2, 2).Reversed.Volume, 6);
        Assert.Equal(0.125, M.Cube.Volume, 6);
        // Scaling by (1,2,3) multiplies the volume by 6, so 8 becomes 48.
        Check(M.Cuboid(2, 2, 2) * new V(1, 2, 3), 48, 12, 8);
        Check(new Cube<double>(2).Mesh, 8, 12, 8);
        Check(new M(new Cube<double>(2).Polygons), 8, 12, 8);
        var tet = new Tetrahedron<double>(new V(0, 0, 0), new V(0, 1, 0), new V(1, 0, 0), new V(0, 0, 1));
        Assert.Equal(1.0 / 6, tet.Volume, 6);
        Check(new M(tet.Triangle), 1.0 / 6, 4, 4);
        // The two groups stay separate with 12 triangles each. The boxes share no vertices (8+8 =
        // 16) and their volumes add to 16.
        var sub = new MeshSub<double>(new[] { M.Cuboid(2, 2, 2).Triangle.AsEnumerable(), M.Cuboid(4, 0, 0, 2, 2, 2).Triangle });
        Assert.Equal(2, sub.SubTriangleCount);
        Assert.Equal(new[] { 12, 12 }, sub.SubTriangle.Select(i => i.Length));
        Assert.Equal(16, sub.Vertex.Length);
        Assert.Equal(16, sub.Volume, 6);
        // A null group becomes an empty group rather than being dropped.
        Assert.Equal(new[] { 12, 0 }, new MeshSub<double>(new[] { M.Cuboid(2, 2, 2).Triangle.AsEnumerable(), null }).SubTriangle.Select(i => i.Length));
    }

    // A prism on the z axis between two angles, its faces turned outward.
    static List<IPolygon<double>> Wedge(double from, double to)
    {
        // The base is the triangle from the origin to the unit-circle points at the two angles in
        // radians, and the top is the same triangle at z = 1.
        V o0 = new V(0, 0, 0), o1 = new V(0, 0, 1), p0 = new V(Math.Cos(from), Math.Sin(from), 0), q0 = new V(Math.Cos(to), Math.Sin(to), 0);
        // (p0+q0)/3 is the centroid of the base triangle, because the third corner is the origin.
        // Adding z 0.5 gives the prism's centroid.
        V p1 = p0 + new V(0, 0, 1), q1 = q0 + new V(0, 0, 1), centre = (p0 + q0) * (1.0 / 3) + new V(0, 0, 0.5);
        // A face is reversed when its normal, taken from its first three vertices, points toward
        // the centre rather than from the centre to the face's own centroid.
        return new[] { new[] { o0, p0, q0 }, new[] { o1, p1, q1 }, new[] { o0, p0, p1, o1 }, new[] { o0, q0, q1, o1 }, new[] { p0, q0, q1, p1 } }
            .Select(f => (f[1] - f[0]).Cross(f[2] - f[0]).Dot(f.Aggregate((a, b) => a + b) * (1.0 / f.Length) - centre) > 0 ? f : f.Reverse().ToArray())
            .Select(f => (IPolygon<double>)new Polygon<double>(f, null)).ToList();
    }

    [Fact]
    public void PolygonsAroundASharedEdge()
    {
        // Three solids meet on one edge: each face is paired with a face of its own solid.
        var wedges = new[] { Wedge(0, 1), Wedge(2.1, 3.1), Wedge(4.2, 5.2) };
        // A fixed seed keeps the five shuffled orders repeatable, while still checking that the
        // pairing does not depend on input order.
        var rnd = new Random(1);
        for (int t = 0; t < 5; t++)
            foreach (var kv in M.GetConnectedPolygon(wedges.SelectMany(w => w).OrderBy(_ => rnd.Next()).ToList()))
                Assert.Same(wedges.First(w => w.Contains(kv.Key.a)), wedges.First(w => w.Contains(kv.Value.ThisPolygon)));

        // Polygons in one plane that share edges gather into groups.
        IPolygon<double> Sq(double x) => new Polygon<double>(new[] { new V(x, 0, 0), new V(x + 1, 0, 0), new V(x + 1, 1, 0), new V(x, 1, 0) }, null);
        // The unit square and the triangle share the edge from (1,0,0) to (1,1,0).
        var groups = M.ConstructingSolidGeometry.CombineInSamePlane(new List<IPolygon<double>> { Sq(0), new Polygon<double>(new[] { new V(1, 0, 0), new V(2, 0, 0), new V(1, 1, 0) }, null) });
        Assert.Equal((1, 1), (groups.Count, groups[0].Hole.Count));
        List<IPolygon<double>> row = null;
        // The call runs on a task with a 10-second wait, so a hang fails the test instead of
        // stalling the run.
        Assert.True(System.Threading.Tasks.Task.Run(() => row = M.ConstructingSolidGeometry.CombineInSamePlane(new List<IPolygon<double>> { Sq(0), Sq(1), Sq(2) })).Wait(10000));
        Assert.Equal(2, row.Count);

        // An island inside a hole comes out once.
        List<V> Square(double a, double b) => new List<V> { new V(a, a, 0), new V(b, a, 0), new V(b, b, 0), new V(a, b, 0) };
        // The outer square is 0..10. The 2..8 square lies inside it, and the 4..6 square lies
        // inside that hole as an island. The expected pieces are the outer ring with one hole and
        // the island alone, each with 4 vertices.
        var pieces = Polygon<double>.MultiHolePolygon.GetPolygonsWithExtractedHoles(new List<Polygon<double>.MultiHolePolygon> { new(Square(0, 10), true) }, new List<Polygon<double>.MultiHolePolygon> { new(Square(2, 8)), new(Square(4, 6)) }, true, new V(0, 0, 1));
        Assert.Equal(new[] { (4, 1), (4, 0) }, pieces.Select(i => (i.Count, i.Hole.Count)).OrderByDescending(i => i.Item2));
    }

    [Fact]
    public void MeshBooleans()
    {
        // A is [-1,1]^3 and B is [0,2]^3, which overlap in [0,1]^3. C is [1,3]x[-1,1]^2 and only
        // touches A. D is [-0.5,0.5]^3 inside A. E is [-2,2]x[-0.5,0.5]^2 and passes right through
        // A.
        var A = M.Cuboid(0, 0, 0, 2, 2, 2);
        var B = M.Cuboid(1, 1, 1, 2, 2, 2);
        var C = M.Cuboid(2, 0, 0, 2, 2, 2);
        var D = M.Cuboid(0, 0, 0, 1, 1, 1);
        var E = M.Cuboid(0, 0, 0, 4, 1, 1);
        var P = new Tetrahedron<double>(new V(0, 0, 0), new V(0, 1, 0), new V(1, 0, 0), new V(0, 0, 1));
        // 8 + 8 - 1 = 15.
        Check(A + B, 15, 36, 20);
        Check(Extension.Intersect(A, B), 1, 12, 8);
        Check(A - B, 7, 24, 14);
        Check(A.CSG(B, true, false, false, true, true, false), 7, 24, 14);
        // Boxes that touch merge into a single 4x2x2 box with 12 triangles. Their intersection is
        // a face with no volume.
        Check(A + C, 16, 12, 8);
        Check(Extension.Intersect(A, C), 0, 0, 0);
        Check(A - C, 8, 12, 8);
        // Removing D leaves an inner cavity, so there are two separate shells with 8 vertices
        // each.
        Check(A - D, 7, 24, 16);
        Check(A + D, 8, 12, 8);
        // The tunnel removes a 2x1x1 block (volume 2) from A, leaving 6.
        Check(A - E, 6, 32, 16);
        // P meets [0,0.5]^3 where x+y+z <= 1. That is 0.125 minus the corner with sum > 1
        // (0.5^3/6, about 0.02083), so about 0.10417. Then 1/6 + 1 - 0.10417 = 1.0625, and 1/6 -
        // 0.10417 = 0.0625.
        Check(P + D, 1.0625, 30, 17);
        Check(P - D, 0.0625, 12, 9);
        Check(Extension.Union(new M(null, null), A), 8, 12, 8);
        // Boxes [0,4]x[0,2]x[0,2] and [3,5]x[1,4]x[-1,3] split their faces' diagonals at thirds.
        var G = M.Cuboid(2, 1, 1, 4, 2, 2);
        var H = M.Cuboid(4, 2.5, 1, 2, 3, 4);
        // G is 16 and H is 24. They overlap in [3,4]x[1,2]x[0,2], which is 2. So the union is 38,
        // G-H is 14 and H-G is 22.
        foreach (var (m, v) in new[] { (G + H, 38.0), (Extension.Intersect(G, H), 2), (G - H, 14), (H - G, 22) })
        {
            Assert.Equal(v, m.Volume, 4);
            Assert.True(m.IsComplete);
        }
        var f = Mesh<float>.Cuboid(2, 1, 1, 4, 2, 2) + Mesh<float>.Cuboid(4, 2.5f, 1, 2, 3, 4);
        Assert.Equal(38, f.Volume, 4);
        Assert.True(f.IsComplete);
        // Degenerate triangles of a flattened box are left out, not returned as null.
        var flat = Extension.Union(M.Cuboid(2, 2, 2) * new V(1, 1, 0), new M(null, null));
        // Scaling z to 0 collapses the side faces. Only the two triangles of each of the two z
        // faces remain.
        Assert.Equal(4, flat.Triangle.Length);
        Assert.Equal(0, flat.Volume, 6);
    }

    [Fact]
    public void BinarySpacePartitioningClassifies()
    {
        var A = M.Cuboid(0, 0, 0, 2, 2, 2);
        var B = M.Cuboid(1, 1, 1, 2, 2, 2);
        // A's triangles cut by B's: three of A's faces miss B entirely and three reach into it.
        var bsp = new M.BinarySpacePartitioning(A.Triangle, new List<IPolygon<double>>(B.Triangle), false, true);
        var on = A.Triangle.Select(t => bsp.IsOn(t)).ToList();
        // The twelve triangles split evenly, two per face, between the faces that miss B and the
        // faces that reach into it.
        Assert.Equal((6, 6), (on.Count(i => i == 1), on.Count(i => i == 0)));
        var list = new List<IPolygon<double>>();
        bsp.GetPolygons(list, A.Triangle, true, false);
        Assert.Equal(18, list.Count);
        // A's surface is 24, and each of its three faces that reach into B has a 1x1 patch inside
        // B. 24 - 3 = 21 is the area left outside.
        Assert.Equal(21, list.Sum(p => Math.Sqrt(p.AreaSquaredWithoutHole)), 6);
    }

    [Fact]
    public void Icosphere()
    {
        // Each level splits every face into four (20, 80, 320), and the vertex count follows
        // 10*4^n + 2. The volume grows toward 4*pi/3, about 4.18879.
        Check(new IcoSphere<double>(1.0, 0).Mesh, 2.536151, 20, 12);
        Check(new IcoSphere<double>(1.0, 1).Mesh, 3.658712, 80, 42);
        Check(new IcoSphere<double>(1.0, 2).Mesh, 4.047045, 320, 162);
        // Stretching one axis by 2 doubles the volume: 2 * 2.536151.
        Check(new IcoSphere<double>(new V(2, 1, 1), 0).Mesh, 5.072301, 20, 12);
    }

    [Fact]
    public void CoplanarMergeForVoxelMeshes()
    {
        IPolygon<double> Quad(params V[] c) => new Polygon<double>(c, null);
        var quads = new List<IPolygon<double>>();
        // Two unit cubes side by side along x. The end walls are added once and the shared wall at
        // x = 1 is never added, so 10 quads close a 2x1x1 box.
        foreach (var x in new[] { 0, 1 })
        {
            if (x == 1) quads.Add(Quad(new V(2, 0, 0), new V(2, 1, 0), new V(2, 1, 1), new V(2, 0, 1)));
            if (x == 0) quads.Add(Quad(new V(0, 0, 0), new V(0, 0, 1), new V(0, 1, 1), new V(0, 1, 0)));
            quads.Add(Quad(new V(x, 0, 0), new V(x + 1, 0, 0), new V(x + 1, 0, 1), new V(x, 0, 1)));
            quads.Add(Quad(new V(x, 1, 0), new V(x, 1, 1), new V(x + 1, 1, 1), new V(x + 1, 1, 0)));
            quads.Add(Quad(new V(x, 0, 0), new V(x, 1, 0), new V(x + 1, 1, 0), new V(x + 1, 0, 0)));
            quads.Add(Quad(new V(x, 0, 1), new V(x + 1, 0, 1), new V(x + 1, 1, 1), new V(x, 1, 1)));
        }
        Assert.Equal(10, quads.Count);
        Check(new M(quads), 2, 20, 12);
        // The coplanar quads on each side of the box merge, leaving the box's 6 faces, 12
        // triangles and 8 corners.
        var merged = M.Combine.CombineWithoutAlignBreakPoint(quads);
        Assert.Equal(6, merged.Count);
        Check(new M(merged), 2, 12, 8);
    }
}
