using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALRAREX;
using CALRAREX.Extension;
using CALRAREX.MarchingCube;
using Xunit;
using zaldarel;
using zaldarel.Geometry2D;
using F = zaldarel.Geometry2D.Float;
using V3 = zaldarel.Geometry.Vector<int>;

public class MyVec : IEnumerable<double>
{
    public double[] V;
    public MyVec(double[] v) { V = v; }
    public IEnumerator<double> GetEnumerator() => ((IEnumerable<double>)V).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => V.GetEnumerator();
}

public class Geometry2DTests
{
    static F.Vector FV(float x, float y) => new F.Vector(x, y);
    static void Near((double, double) e, (double, double) a, double eps = 1e-6) { Assert.Equal(e.Item1, a.Item1, eps); Assert.Equal(e.Item2, a.Item2, eps); }
    /// <summary>
    /// Height is the element count divided by the width, so M(3, six values) is 3 wide and 2 high.
    /// </summary>
    static Matrix M(int w, params float[] e) => new Matrix(new Vector<int>(w, e.Length / w), e, true);

    [Fact]
    public void Homography()
    {
        var src = new[] { FV(0, 0), FV(1, 0), FV(1, 1), FV(0, 1) };
        var t = new PerspectiveTransform(src, new[] { FV(1, 1), FV(3, 1), FV(3, 3), FV(1, 3) });
        Near((2, 2), t.Transform(0.5, 0.5), 1e-9);
        Near((0.5, 0.5), t.TransformInverse(2.0, 2.0));
        Assert.Equal((3, 3), t.TransformRound(1, 1));
        // This is a true perspective map, not a bilinear one: the square's centre lands at (2,
        // 4/3), while averaging the corners would give (2, 1).
        var k = new PerspectiveTransform(src, new[] { FV(0, 0), FV(4, 0), FV(3, 2), FV(1, 2) });
        Near((3, 2), k.Transform(1.0, 1.0), 1e-9);
        Near((2, 4.0 / 3), k.Transform(0.5, 0.5));
        Near((0.5, 0.5), k.TransformInverse(2.0, 4.0 / 3));
        var turn = new PerspectiveTransform(src, new[] { FV(0, 0), FV(0, 1), FV(-1, 1), FV(-1, 0) });
        Near((0, 1), turn.Transform(1.0, 0.0));
        Near((1, 0), turn.TransformInverse(0.0, 1.0));
    }

    [Fact]
    public void CurveFit()
    {
        var a = LinerRegression1D.Fit(1, new double[] { 0, 1, 2 }, new double[] { 1, 3, 5 });
        Assert.Equal(7, a.Predict(3.0), 9);
        Assert.Equal(1, a.RSquared, 9);
        // Least squares here gives slope 4.5/5 = 0.9 and intercept 2.25 − 1.35 = 0.9, so x = 4
        // predicts 4.5. R² is 4.5² / (5 × 4.75) = 81/95.
        var b = LinerRegression1D.Fit(1, new double[] { 0, 1, 2, 3 }, new double[] { 1, 2, 2, 4 });
        Assert.Equal(4.5, b.Predict(4.0), 9);
        Assert.Equal(81.0 / 95, b.RSquared, 6);
        var q = LinerRegression1D.Fit(2, new double[] { 0, 1, 2, 3 }, new double[] { 1, 2, 5, 10 });
        Assert.Equal(17, q.Predict(4.0), 6);
        Assert.Equal(1, q.RSquared, 6);
        // Each output component is fitted on its own, so 0,1,2 and 10,8,6 continue to 3 and 4 at x
        // = 3. The scalar Predict reads the first component.
        var g = LinerRegression1D.Fit<double[]>(1, new double[] { 0, 1, 2 }, new[] { new double[] { 0, 10 }, new double[] { 1, 8 }, new double[] { 2, 6 } });
        Assert.Equal(new double[] { 3, 4 }, g.Predict<MyVec>(3.0).V.Select(v => Math.Round(v, 9)));
        Assert.Equal(3, g.Predict(3.0), 9);
        // A fit needs more points than its degree: two for a line, three for a parabola.
        Assert.ThrowsAny<Exception>(() => LinerRegression1D.Fit(1, new double[] { 0 }, new double[] { 1 }));
        Assert.ThrowsAny<Exception>(() => LinerRegression1D.Fit(2, new double[] { 0, 1 }, new double[] { 1, 2 }));
    }

    [Fact]
    public void Intersections()
    {
        var x = new F.Line(FV(0, 0), FV(2, 2)).Intersect(new F.Line(FV(0, 2), FV(2, 0))).Value;
        Assert.Equal((1f, 1f), (x.x, x.y));
        Assert.Equal(new Vector<double>(1, 1), new Line<double>(new Vector<double>(2, 2), new Vector<double>(0, 0)).Intersect(new Line<double>(new Vector<double>(0, 2), new Vector<double>(2, 0))));
        // These segments stop short of each other. Passing false extends them to full lines, which
        // meet at (1.5, 1.5). Parallel lines give null either way.
        Assert.Null(new F.Line(FV(0, 0), FV(1, 1)).Intersect(new F.Line(FV(3, 0), FV(2, 1))));
        var far = new F.Line(FV(0, 0), FV(1, 1)).Intersect(new F.Line(FV(3, 0), FV(2, 1)), false).Value;
        Assert.Equal((1.5f, 1.5f), (far.x, far.y));
        Assert.Equal(new Vector<double>(1.5, 1.5), new Line<double>(new Vector<double>(0, 0), new Vector<double>(1, 1)).Intersect(new Line<double>(new Vector<double>(3, 0), new Vector<double>(2, 1)), false));
        Assert.Null(new Line<double>(new Vector<double>(0, 1), new Vector<double>(2, 1)).Intersect(new Line<double>(new Vector<double>(0, 0), new Vector<double>(2, 0)), false));
        // Through (0,1) and (2,5) the slope is 2, so y = 2x + 1.
        var l = new F.Line(FV(0, 1), FV(2, 5));
        Assert.Equal((3f, 1f, 2f), (l.XToY(1), l.YToX(3), l.XToYRate));
        Assert.True(new Line<int>(new Vector<int>(2, 2), new Vector<int>(0, 0)) == new Line<int>(new Vector<int>(0, 0), new Vector<int>(2, 2)));
    }

    [Fact]
    public void Polygons()
    {
        var r = new F.Quadrilateral(FV(0, 0), FV(2, 0), FV(2, 1), FV(0, 1));
        Assert.Equal((2f, true), (r.Area, r.IsConvex));
        Assert.Equal(r, new F.Quadrilateral(FV(2, 0), FV(2, 1), FV(0, 1), FV(0, 0)));
        // The dart is concave at (0.5, 0.5). The shoelace sum 0 + 1 + 1 + 0 = 2 gives an area of
        // 1.
        var dart = new F.Quadrilateral(FV(0, 0), FV(2, 0), FV(0.5f, 0.5f), FV(0, 2));
        Assert.Equal((1f, false), (dart.Area, dart.IsConvex));
        // Corners are rotated so the smallest vertex comes first while the cyclic order stays:
        // (1,1),(0,0),(2,0) becomes (0,0),(2,0),(1,1).
        var t = new F.Triangle(FV(1, 1), FV(0, 0), FV(2, 0));
        Assert.Equal((FV(0, 0), FV(2, 0), FV(1, 1), false), (t.A, t.B, t.C, t.IsCollinear));
        Assert.True(new F.Triangle(FV(0, 0), FV(1, 1), FV(2, 2)).IsCollinear);
        var u = new F.Triangle(FV(0, 0), FV(0, -1), FV(2, 0));
        Assert.Equal(new F.Line(FV(0, 0), FV(2, 0)), t.Intersect(u));
        Assert.True(t.IsConnected(u));
        // Setting a corner that becomes the smallest keeps the other corners.
        var ln = new F.Line(FV(1, 1), FV(2, 2)) { B = FV(0, 0) };
        Assert.Equal((FV(0, 0), FV(1, 1)), (ln.A, ln.B));
        var tb = new F.Triangle(FV(0, 0), FV(2, 0), FV(1, 1)) { B = FV(-1, -1) };
        Assert.Equal((FV(-1, -1), FV(1, 1), FV(0, 0)), (tb.A, tb.B, tb.C));
        var qc = new F.Quadrilateral(FV(0, 0), FV(2, 0), FV(2, 1), FV(0, 1)) { C = FV(-1, -1) };
        Assert.Equal((FV(-1, -1), FV(0, 1), FV(0, 0), FV(2, 0)), (qc.A, qc.B, qc.C, qc.D));
        // Corners come in grid order, bottom pair then top pair, not around the outline.
        var c = new F.CALRAREXQuadrilateral(FV(0, 0), FV(4, 0), FV(0, 2), FV(4, 2));
        Assert.Equal(FV(0.25f, 0.25f), c.InterpolationFactors(FV(1, 0.5f)));
        Assert.Equal((FV(0, 0), FV(4, 2)), c.AABBRect());
        var trap = new F.CALRAREXQuadrilateral(FV(0, 0), FV(4, 0), FV(1, 2), FV(3, 2));
        Assert.Equal(FV(0.5f, 0.5f), trap.InterpolationFactors(FV(2, 1)));
        Assert.Equal(FV(0, 0), trap.InterpolationFactors(FV(0, 0)));
        Assert.Equal(FV(1, 1), trap.InterpolationFactors(FV(3, 2)));
        // The factors invert the bilinear blend. At (0.3, 0.6) the corner weights 0.28, 0.12, 0.42
        // and 0.18 give (1.8, 1.98).
        var f = new F.CALRAREXQuadrilateral(FV(0, 0), FV(4, 0), FV(1, 3), FV(5, 4)).InterpolationFactors(FV(1.8f, 1.98f));
        Near((0.3, 0.6), (f.x, f.y), 1e-5);
    }

    [Fact]
    public void VectorsQuarterTurnsAndAngles()
    {
        var v = new Vector<double>(3, 4);
        Assert.Equal(5, v.Length);
        Assert.Equal(new Vector<double>(0.6, 0.8), v.Normalized);
        Assert.Equal(53.130, v.Angle(new Vector<double>(1, 0)), 3);
        Assert.Equal((270, 180, 0), (new Vector<double>(0, -1).DirectionAngle, new Vector<double>(-1, 0).DirectionAngle, new Vector<double>(1, 0).DirectionAngle));
        Assert.Equal(0, FV(1, 0).DirectionAngle);
        // Rotated turns clockwise, against the counter-clockwise DirectionAngle, and returns unit
        // length: (2,0) turned by 45 has length 1.
        Near((0, -1), (new Vector<double>(1, 0).Rotated(90).x, new Vector<double>(1, 0).Rotated(90).y));
        var r45 = new Vector<double>(2, 0).Rotated(45);
        Near((0.70711, -0.70711), (r45.x, r45.y), 1e-5);
        var f45 = FV(2, 0).Rotated(45);
        Near((0.70711, -0.70711), (f45.x, f45.y), 1e-5);
        // Vectors order by x first, so (1,5) is less than (2,0).
        Assert.True(new Vector<double>(1, 5) < new Vector<double>(2, 0));
        Assert.Equal(new Vector<double>(1, 1), new Vector<double>(3, 4) % new Vector<double>(2, 3));
        Assert.Equal(-3, new Vector<double>(3, 4)[Direction90.Left]);
        Assert.Equal((Direction90.Down, Direction90.Right, Direction90.Right), (Rotation90.Rot90 * Direction90.Right, Rotation90.Rot90 * Direction90.Up, (Rotation90)180 * Direction90.Left));
        Assert.Equal((new Vector<double>(1, -3), new Vector<double>(-1, 3)), (Rotation90.Rot90 * new Vector<double>(3, 1), (Rotation90)270 * new Vector<double>(3, 1)));
        // An int cast counts degrees, rounding to the nearest quarter with 45 going up and −90
        // wrapping to 3. A byte cast counts quarters modulo 4.
        Assert.Equal((0, 1, 3, 1), ((byte)(Rotation90)44, (byte)(Rotation90)45, (byte)(Rotation90)(-90), (byte)(Rotation90)(byte)5));
        Assert.Equal((90, (byte)3), ((int)Rotation90.Rot90, (byte)Rotation90.Rot90.Inversed));
        // A vector casts to the direction of its largest component.
        Assert.Equal((Direction90.Down, Direction90.Down), (-Direction90.Up, (Direction90)new Vector<double>(-0.2, -3)));
        var d = new Degree(-90);
        // Degrees wrap into [0, 360): −90 becomes 270, which is 0.75 of a turn and 3π/2 ≈ 4.712389
        // radians.
        Assert.Equal((270f, 0.75f), (d.Value, d.By1));
        Assert.Equal(4.712389, d.Radian, 5);
        Assert.Equal((0f, 0f, 0f), (new Degree(-360).Value, new Degree(-720).By1, new Degree(0) { Radian = -2 * MathF.PI }.Value));
        // Angle takes the short way across zero, so 350 to 10 is 20, and the halfway point is 0.
        Assert.Equal(20, new Degree(350).Angle(10).Value, 4);
        Assert.Equal(0, new Degree(350).RotateTowards(10, 0.5f).Value, 4);
        Assert.Equal(1, new Degree(45).Slope, 5);
        // A slope of −1 maps to 315, within a quarter turn of zero, not to 135.
        var s = new Degree(0) { Slope = -1 };
        Assert.Equal(315, s.Value, 4);
        var up = zaldarel.Geometry.Direction90.Up;
        var r8 = (zaldarel.Geometry.Rotation90)8;
        Assert.Equal((up, up, zaldarel.Geometry.Direction90.Forward), ((zaldarel.Geometry.Rotation90)0 * up, r8 * zaldarel.Geometry.Direction90.Right, r8 * up));
        // Each of the 24 rotations must permute the six directions and commute with negation.
        for (byte i = 0; i < 24; i++)
        {
            var rot = (zaldarel.Geometry.Rotation90)i;
            var all = Enumerable.Range(0, 6).Select(k => (zaldarel.Geometry.Direction90)k).ToList();
            Assert.Equal(6, all.Select(k => rot * k).Select(k => k.Value).Distinct().Count());
            Assert.All(all, k => Assert.Equal(rot * -k, -(rot * k)));
        }
        Assert.Equal(16, (byte)r8.Inversed);
    }

    [Fact]
    public void FloatMatrices()
    {
        // For [1 2; 3 4] the trace is 5, the determinant is 4 − 6 = −2 and the inverse is [−2 1;
        // 1.5 −0.5].
        var m = M(2, 1, 2, 3, 4);
        Assert.Equal(5, m.trace);
        Assert.Equal(-2, m.det, 1e-6);
        Assert.Equal(new[] { -2f, 1f, 1.5f, -0.5f }, m.Inverse.Element.Select(e => (float)Math.Round(e, 5)));
        Assert.Equal(Matrix.Identity(2).Element, (m * m.Inverse).Element.Select(e => (float)Math.Round(e, 5)));
        // Indices wrap on both axes: [-1,0] reads column 1, and [2,1] reads column 0 of row 1.
        Assert.Equal((2f, 3f), (m[-1, 0], m[2, 1]));
        Assert.Equal(new[] { 3f, 4f }, m.GetRow(-1));
        Assert.Equal(new[] { 2f, 4f }, m.GetColumn(1));
        var a = M(3, 1, 2, 3, 4, 5, 6);
        var b = M(2, 7, 8, 9, 10, 11, 12);
        var ab = a * b;
        Assert.Equal((2, 2), (ab.Size.x, ab.Size.y));
        // Row 0 of a times column 0 of b is 1·7 + 2·9 + 3·11 = 58.
        Assert.Equal(new[] { 58f, 64f, 139f, 154f }, ab.Element);
        var at = a.T;
        Assert.Equal((2, 3), (at.Size.x, at.Size.y));
        Assert.Equal(new[] { 1f, 4f, 2f, 5f, 3f, 6f }, at.Element);
        // Expanding on the first row gives 2(6 − 2) + 1(1 − 3) = 6. The 4×4 case is a [2 1; 1 2]
        // block (determinant 3) next to an identity.
        Assert.Equal(6, M(3, 2, 0, 1, 1, 3, 2, 1, 1, 2).det, 1e-5);
        Assert.Equal(3, M(4, 2, 1, 0, 0, 1, 2, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1).det, 1e-5);
        // The first pivot is zero yet the matrix is invertible; this swap matrix is its own
        // inverse.
        Assert.Equal(new[] { 0f, 1f, 1f, 0f }, M(2, 0, 1, 1, 0).Inverse.Element);
        Assert.Equal(-2, new MatrixF2D(2, new float[] { 1, 2, 3, 4 }).det, 1e-6);
        Assert.Equal(new[] { 0f, 1f, 1f, 0f }, new MatrixF2D(2, new float[] { 0, 1, 1, 0 }).Inverse.Element);
        // Skipping one extreme at each end leaves the range 2 to 6. So 4 maps to 0.5, and values
        // outside clamp to 0 or 1.
        Assert.Equal(new[] { 0, 0, 0.5f, 1, 1 }, M(5, 0, 2, 4, 6, 100).Map(0, 1, ignoreExtremum: 1).Element);
        var line = new Matrix(new Vector<int>(10, 10)).MaskLine(FV(0, 0), 45);
        Near((0, 0), (line.A.x, line.A.y), 1e-4);
        Near((9, 9), (line.B.x, line.B.y), 1e-4);
    }

    [Fact]
    public void Sampling()
    {
        var m = M(2, 0, 1, 2, 3);
        // Positions are fractions of the size: .25 on a 2-wide grid is 0.5, midway between all
        // four values, giving 1.5.
        Assert.Equal(1.5f, m.LinearSample(.25f, .25f), 5);
        // At 0.5 NearestSample still picks cell 0. At .3 the position scales to 0.6 and picks cell
        // (1,1), which holds 3.
        Assert.Equal((0f, 3f), (m.NearestSample(.25f, .25f), m.NearestSample(.3f, .3f)));
        // At (0.8, 0.2) the blend is 0.64 + 0.08 + 0.48 = 1.2, which rounds to 1.
        Assert.Equal(1, m.LinearSampleRound(.4f, .1f), 5);
        // A random sample takes one of the four values around the position.
        var g = M(3, 0, 1, 2, 3, 4, 5, 6, 7, 8);
        // Keeping u and v under 0.6 keeps x + 1 and y + 1 inside the 3-wide grid.
        for (float u = 0.05f; u < 0.6f; u += 0.031f)
            for (float v = 0.05f; v < 0.6f; v += 0.029f)
            {
                int x = (int)Math.Floor(u * 3), y = (int)Math.Floor(v * 3);
                Assert.Contains(g.RandomSample(u, v), new[] { g[x, y], g[x + 1, y], g[x, y + 1], g[x + 1, y + 1] });
            }
        var n = M(3, 2, 4, 6); n.Normalize();
        Assert.Equal(new[] { 0, 0.5f, 1 }, n.Element);
        var h = M(4, 0, .5f, 1, 1); h.HistogramEqualization();
        Assert.Equal(new[] { 0.125f, 0.375f, 0.875f, 0.875f }, h.Element);
        // The rows hold 4, 3, 2 and 1 pixels; cells on the long edge, where x + y = 4, are left
        // out.
        var px = new F.Triangle(FV(0, 0), FV(4, 0), FV(0, 4)).Rasterization().Select(p => ((int)p.x, (int)p.y)).OrderBy(p => p.Item2).ThenBy(p => p.Item1);
        Assert.Equal(new[] { (0, 0), (1, 0), (2, 0), (3, 0), (0, 1), (1, 1), (2, 1), (0, 2), (1, 2), (0, 3) }, px);
    }

    [Fact]
    public void IntegerFunctions()
    {
        // The result takes the divisor's sign, so −7 mod 3 is 2.
        Assert.Equal((2, 1), (CALRAREXMath.Mod(-7, 3), CALRAREXMath.Mod(7, 3)));
        Assert.Equal(321050320u, CALRAREXMath.FastRandom(0u));
        // The two-argument form equals the single one at x · 65536 + y: (1, 2) matches 65538 and
        // (0, −1) matches −1.
        Assert.Equal((3419111035u, 3419111035u), (CALRAREXMath.FastRandom(1, 2), CALRAREXMath.FastRandom(65538u)));
        Assert.Equal((2322806134u, 2322806134u), (CALRAREXMath.FastRandom(-1), CALRAREXMath.FastRandom(0, -1)));
    }

    /// <summary>
    /// Cells are compared as sets, so enumeration order does not matter.
    /// </summary>
    static HashSet<(V3, T)> Cells<T>(IEnumerable<(V3 pos, T value)> e) => e.Select(c => (c.pos, c.value)).ToHashSet();

    [Fact]
    public void VoxelGrids()
    {
        var m = new Matrix3D<int>(new V3(4, 3, 2), 0, true);
        m[1, 2, 1] = 7;
        // The layout is row-major with x fastest: 1 + 2·4 + 1·12 = 21. Negative indices wrap to
        // the same cell.
        Assert.Equal((21, 7), (m.Index(1, 2, 1), m[-3, -1, -1]));
        // Enumeration skips cells that hold the default value.
        Assert.Equal(Cells(new[] { (new V3(1, 2, 1), 7) }), Cells(m));
        Assert.False(m.IsEmpty);
        m.Set(5, new[] { new V3(0, 0, 0), new V3(3, 2, 1) });
        Assert.Equal((5, 5), (m[0, 0, 0], m[3, 2, 1]));
        var two = Cells(new[] { (new V3(1, 2, 1), 7), (new V3(3, 2, 1), 5) });
        Assert.Equal(two, Cells(m.Range(new V3(1, 0, 0), new V3(9, 9, 9))));
        Assert.Equal(two, Cells(m.Face(2, 1)));
        // Fractional indices round to the nearest cell, so (0.6, 1.6, 0.6) reads (1, 2, 1).
        Assert.Equal(7, m[0.6, 1.6, 0.6]);
        // IndexValid rejects an index that the indexer and Set would wrap.
        Assert.False(m.IndexValid(4, 0, 0));
        m.Set(9, new[] { new V3(-1, 0, 0) });
        Assert.Equal(9, m[3, 0, 0]);

        var inf = new Matrix3DInf<string>(8);
        inf[-1, 0, 9] = "a"; inf[3, 3, 3] = "b";
        // Chunks of 8 use floor division: z = 9 lands in chunk 1 and x = −1 in chunk −1.
        Assert.Equal(new[] { new V3(-1, 0, 1), new V3(0, 0, 0) }.ToHashSet(), inf.Chunk.Keys.ToHashSet());
        Assert.Null(inf[100, 0, 0]);
        Assert.Equal(Cells(new[] { (new V3(-1, 0, 9), "a"), (new V3(3, 3, 3), "b") }), Cells(inf));
        Assert.Equal(Cells(new[] { (new V3(3, 3, 3), "b") }), Cells(inf.Range(new V3(-2, -2, -2), new V3(4, 4, 4))));
        Assert.Equal(Cells(new[] { (new V3(-1, 0, 9), "a") }), Cells(inf.Face(2, 9)));
        Assert.Equal(Cells(new[] { (new V3(-1, 0, 9), "a") }), Cells(inf.Face(0, -1)));
        inf.Compress(1, (x, y) => 1);
        Assert.Single(inf.Select(c => c.value).Distinct());
        Assert.Equal(2, inf.Count());

        var g = new VoxelGlobalSample<string>(8);
        g[-1, 0, 9] = "a"; g[3, 3, 3] = "b"; g[4, 3, 3] = "a";
        Assert.Equal(("a", "b", "a"), (g[-1, 0, 9], g[3, 3, 3], g[4, 3, 3]));
        Assert.Equal(new[] { "a", "b" }, g.Sample.Where(s => s != null).OrderBy(s => s));
        Assert.Equal(3, g.Count());
        Assert.Equal(Cells(new[] { (new V3(-1, 0, 9), "a") }), Cells(g.Face(0, -1)));
        var bId = g.PSample.IndexOf("b");
        // Set returns the palette ids it freed. "b" had only one cell, so its id comes back and
        // the entry is dropped.
        Assert.Equal(new[] { bId }, g.Set("c", new[] { new V3(3, 3, 3) }));
        Assert.DoesNotContain("b", g.Sample);

        var s = new StaticVoxelSampled<string>(new V3(2, 2, 2));
        Assert.True(s.IsEmpty);
        Assert.All(s.Element, e => Assert.Equal(-1, e));
        s[0, 0, 0] = "red"; s[1, 0, 0] = "blue"; s[0, 1, 0] = "red";
        // Element holds palette indices, −1 for empty, with x fastest.
        Assert.Equal(new[] { 0, 1, 0, -1 }, s.Element.Take(4));
        Assert.Equal(new[] { "red", "blue" }, s.Sample);
        // The freed id 1 is left null, and "green" takes a new id 2.
        Assert.Equal(new[] { 1 }, s.Set("green", new[] { new V3(1, 0, 0) }));
        Assert.Equal(new[] { "red", null, "green" }, s.Sample);
        Assert.Equal(2, s.Element[1]);
        // "red" is still used in other cells, so nothing is freed.
        Assert.Empty(s.Set("red", new[] { new V3(1, 1, 1) }));

        var ls = new Matrix3DInf<string>.ListSample();
        Assert.Equal(new[] { 0, 1, 2, 1, -1 }, new[] { "a", "b", "c", "b", null }.Select(ls.IndexOf));
        // Removing trailing entries shrinks the list, so "d" then gets id 1.
        ls.Remove(new[] { 1, 2 });
        Assert.Equal(new[] { "a" }, ls.Array);
        Assert.Equal(1, ls.IndexOf("d"));
        var ds = new Matrix3DInf<string>.DictionarySample();
        foreach (var x in new[] { "a", "b", "c" }) ds.IndexOf(x);
        // Removing a middle entry leaves a null hole, which the next new value fills. Removing the
        // last entry shrinks the array.
        ds.Remove(new[] { 1 });
        Assert.Equal(new[] { "a", null, "c" }, ds.Array);
        Assert.Equal(1, ds.IndexOf("d"));
        ds.Remove(new[] { 2 });
        Assert.Equal(2, ds.Array.Length);

        var mi = new MatrixInf<string>(8);
        mi[-1, 9] = "a";
        Assert.Equal(("a", (string)null), (mi[-1, 9], mi[100, 0]));
        Assert.Equal(new[] { (new Vector<int>(-1, 9), "a") }, mi.Select(c => (c.Position, c.Value)));
        Assert.Equal(new[] { (new Vector<int>(-1, 9), "a") }, mi.Range(new Vector<int>(-2, 8), new Vector<int>(0, 10)));
    }

    static double Volume(zaldarel.Geometry.Mesh<float> m) => Math.Abs(m.Volume);

    [Fact]
    public void MarchingCubesOnOneCell()
    {
        var mc = new MarchingCube_Terrain(1f);
        var sphere = mc.Build(new zaldarel.Geometry.Vector<float>(0, 0, 0), p => (0.5f - p.Length, 0), false);
        Assert.Equal(new[] { -1, 0 }, sphere.Keys.OrderBy(k => k));
        Assert.Equal(4, sphere[0].Triangle.Length);
        Assert.Equal(new[] { (0f, 0f, 0f), (0f, 0f, 0.5f), (0f, 0.5f, 0f), (0.5f, 0f, 0f) }, sphere[0].Vertex.Select(v => (v.x, v.y, v.z)).OrderBy(v => v));
        // The surface cuts each axis at 0.5, leaving a corner tetrahedron of 0.5³/6 = 1/48 and
        // 47/48 for the rest of the cell.
        Assert.Equal(1.0 / 48, Volume(sphere[0]), 5);
        Assert.Equal(16, sphere[-1].Triangle.Length);
        Assert.Equal(47.0 / 48, Volume(sphere[-1]), 5);
        // With true the cell's own faces are emitted, closing a fully inside cell into a unit
        // cube. With false there is nothing to return, so the result is null.
        var full = mc.Build(new zaldarel.Geometry.Vector<float>(0, 0, 0), p => (5 - p.Length, 0), true);
        Assert.Equal(new[] { 0 }, full.Keys);
        Assert.Equal((12, 1.0), (full[0].Triangle.Length, Volume(full[0])));
        Assert.Null(mc.Build(new zaldarel.Geometry.Vector<float>(0, 0, 0), p => (5 - p.Length, 0), false));
        var cube = new MarchingCube<float>(new zaldarel.Geometry.Vector<float>(0, 0, 0), new zaldarel.Geometry.Vector<float>(1, 1, 1), p => p.x);
        // Corners go around a face, not x fastest.
        Assert.Equal(new[] { 0f, 1, 1, 0 }, cube.Values.Take(4));
        var v8 = new MCVector8<int>(Enumerable.Range(1, 8));
        Assert.Equal(8, v8[7]);
        Assert.Throws<IndexOutOfRangeException>(() => v8[8]);
    }

    [Fact]
    public void NoiseAndTexture()
    {
        // The cache is written relative to the current directory, so work happens in a temporary
        // one and the old one is restored afterwards.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var old = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try
        {
            Assert.Equal(Math.Sqrt(324870), TillingNoiseGen.ColorDistance(new V3(255, 0, 0), new V3(0, 0, 255)), 5);
            // The distance is not plain Euclidean: a full step in green alone counts as 510.
            Assert.Equal((510.0, 0.0), (TillingNoiseGen.ColorDistance(new V3(0, 0, 0), new V3(0, 255, 0)), TillingNoiseGen.ColorDistance(new V3(1, 2, 3), new V3(1, 2, 3))));
            var p = new PerlinNoise(new zaldarel.Random(5));
            // The noise is zero on integer lattice points.
            Assert.Equal(0, p.Noise(3, 1, 2));
            for (float x = 0; x < 4; x += 0.37f)
                for (float y = 0; y < 4; y += 0.53f)
                {
                    // The fourth argument is the period, so shifting any coordinate by 4 gives the
                    // same value.
                    var n = p.Noise(x, y, 0.4f, 4);
                    Assert.InRange(n, -1, 1);
                    Assert.Equal(n, p.Noise(x + 4, y, 0.4f, 4), 1e-6);
                    Assert.Equal(n, p.Noise(x, y + 4, 0.4f, 4), 1e-6);
                    Assert.Equal(n, p.Noise(x, y, 4.4f, 4), 1e-6);
                }
            Assert.Equal(p.Noise(1.3f, 2.7f, 0.2f), new PerlinNoise(new zaldarel.Random(5)).Noise(1.3f, 2.7f, 0.2f));
            Assert.NotEqual(p.Noise(1.3f, 2.7f, 0.2f), new PerlinNoise(new zaldarel.Random(6)).Noise(1.3f, 2.7f, 0.2f));

            var t = TillingNoiseGen.GenOrLoadTex3D(3, 8);
            Assert.Equal(new V3(8, 8, 8), t.Size);
            var cells = Enumerable.Range(0, 512).Select(i => t[i % 8, i / 8 % 8, i / 64]).ToArray();
            Assert.All(cells, c => Assert.True(c.x is >= 0 and <= 255 && c.y is >= 0 and <= 255 && c.z is >= 0 and <= 255));
            Assert.All(t.Element, e => Assert.InRange(e, -1, t.Sample.Length - 1));
            Assert.True(File.Exists("tex3D/tex3D_3"));
            var loaded = TillingNoiseGen.GenOrLoadTex3D(3, 8);
            Assert.Equal(cells, Enumerable.Range(0, 512).Select(i => loaded[i % 8, i / 8 % 8, i / 64]));
            Directory.Delete("tex3D", true);
            var again = TillingNoiseGen.GenOrLoadTex3D(3, 8);
            Assert.Equal(cells, Enumerable.Range(0, 512).Select(i => again[i % 8, i / 8 % 8, i / 64]));
            var other = TillingNoiseGen.GenOrLoadTex3D(4, 8);
            Assert.NotEqual(cells, Enumerable.Range(0, 512).Select(i => other[i % 8, i / 8 % 8, i / 64]));
            // Tiling: the step across the seam is no larger than twice the largest inner step.
            double Step(int a, int b) => Enumerable.Range(0, 64).Max(k => TillingNoiseGen.ColorDistance(t[a, k % 8, k / 8], t[b, k % 8, k / 8]));
            var inner = Enumerable.Range(0, 7).Max(a => Step(a, a + 1));
            Assert.True(Step(7, 0) <= 2 * inner);

            // A cache file of another size is made again at the size asked for.
            Assert.Equal(new V3(16, 16, 16), TillingNoiseGen.GenOrLoadTex3D(3, 16).Size);
            // The file name holds only the seed, so this size-8 request regenerates over the
            // size-16 file and gets the same cells.
            var small = TillingNoiseGen.GenOrLoadTex3D(3, 8);
            Assert.Equal(cells, Enumerable.Range(0, 512).Select(i => small[i % 8, i / 8 % 8, i / 64]));
            var n0 = TillingNoiseGen.GenNumber;
            TillingNoiseGen.OrderedGet();
            Assert.Equal(n0 + 1, TillingNoiseGen.GenNumber);
            var got = TillingNoiseGen.RandomGet(2, 5, 1);
            Assert.Equal(2, got.Count);
            Assert.All(got, x => Assert.Equal(new V3(64, 64, 64), x.Size));
            Assert.True(TillingNoiseGen.TexPool.Count <= 1);
            // Generating a texture leaves the draws of later batches alone.
            var marks = Enumerable.Range(0, 100).Select(_ => new StaticVoxelSampled<V3>(new V3(1, 1, 1), new Matrix3DInf<V3>.DictionarySample())).ToList();
            for (int i = 0; i < 100; i++) TillingNoiseGen.TexPool[i] = marks[i];
            TillingNoiseGen.GenOrLoadTex3D(5, 8);
            var batch = TillingNoiseGen.RandomGet(5, 100, 0).Select(x => marks.FindIndex(m => ReferenceEquals(m, x))).ToList();
            TillingNoiseGen.GenOrLoadTex3D(5, 8);
            Assert.NotEqual(batch, TillingNoiseGen.RandomGet(5, 100, 0).Select(x => marks.FindIndex(m => ReferenceEquals(m, x))));
            // TexPool is static; clearing it keeps the markers out of other tests.
            TillingNoiseGen.TexPool.Clear();
        }
        finally { Directory.SetCurrentDirectory(old); Directory.Delete(dir, true); }
    }

    [Fact]
    public void IntegerRanges()
    {
        // Each yielded array is copied in case the enumerator reuses one array between steps.
        List<int[]> All(MultiIntEnumerable<int[]> e) { var l = new List<int[]>(); foreach (var c in e) l.Add((int[])c.Clone()); return l; }
        Assert.Equal(new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 0, 1 }, new[] { 1, 1 } }, All(new MultiIntEnumerable<int[]>(new[] { 2, 2 })));
        // Ranges run from start towards end, with end excluded, counting down when end is smaller.
        // The first coordinate varies fastest.
        Assert.Equal(new[] { new[] { 1, 5 }, new[] { 2, 5 }, new[] { 1, 4 }, new[] { 2, 4 } }, All(new MultiIntEnumerable<int[]>(new[] { 1, 5 }, new[] { 3, 3 }, null)));
        Assert.Equal(new[] { new[] { 0, 0 }, new[] { 2, 0 }, new[] { 4, 0 }, new[] { 0, 1 }, new[] { 2, 1 }, new[] { 4, 1 } }, All(new MultiIntEnumerable<int[]>(new[] { 0, 0 }, new[] { 5, 2 }, new[] { 2, 1 })));
        Assert.Empty(All(new MultiIntEnumerable<int[]>(new[] { 0, 3 }, new[] { 0, 5 }, null)));
        Assert.Equal(new[] { 0, 1, 2 }, new IntEnumerable(3));
    }

    [Fact]
    public void Colours()
    {
        var c = new Color(255, 0, 0);
        // Bytes are divided by 256, so 255 becomes 0.99609375. Alpha defaults to 1.
        Assert.Equal((0.99609375f, 1f), (c.r, c.a));
        // Channels clamp at 1, so adding to White leaves White.
        Assert.Equal(Color.White, Color.White + Color.Red);
        Assert.Equal(new Color(0.5f, 0, 0, 0.5f), Color.Red * 0.5f);
        Assert.True(Color.Red.CompareTo(Color.Green) > 0);
        Assert.Equal(new Color(0.2f, 0, 0, 1), new Color(new[] { 0.2f }));
        Assert.Equal(new zaldarel.Geometry4D.Vector<float>(1, 0, 0, 1), (zaldarel.Geometry4D.Vector<float>)Color.Red);
        Assert.Equal(new Color(0.1f, 0.2f, 0.3f).GetHashCode(), new Color(0.1f, 0.2f, 0.3f).GetHashCode());
    }
}
