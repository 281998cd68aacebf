/*
 * Runs the zaldarel utility library through xUnit facts and pins exact results for each area it
 * covers. It covers A* search over a text maze and a string-pairing problem, trajectory distances,
 * streaming filters, generic arithmetic and running statistics. It also covers seeded random
 * numbers, a two-way dictionary, bit-packed booleans, search, time and format helpers, sequence
 * slicing and a sparse 3D matrix. V2 is a small two-component vector whose operators let the
 * generic filters and Num helpers run on a non-primitive type. Grid adapts a maze of strings to
 * DynamicProgramming.Problem so AStar can search it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fractions;
using Xunit;
using zaldarel;
using zaldarel.AI;
using zaldarel.Num;
using zaldarel.Wave.RealTime;
using Vec3 = zaldarel.Geometry.Vector<int>;

/// <summary>
/// Arithmetic is component-wise, including V2 times V2, so (1,2)*(3,4) gives (3,8).
/// </summary>
public struct V2
{
    public double X, Y;
    public V2(double x, double y) { X = x; Y = y; }
    public static V2 operator +(V2 a, V2 b) => new V2(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new V2(a.X - b.X, a.Y - b.Y);
    public static V2 operator *(V2 a, V2 b) => new V2(a.X * b.X, a.Y * b.Y);
    public static V2 operator *(V2 a, double b) => new V2(a.X * b, a.Y * b);
    public V2 Abs => new V2(Math.Abs(X), Math.Abs(Y));
}

public class UtilTests
{
    /// <summary>
    /// States are (column, row) cells; 'S' marks the start, 'G' the goal and '#' a wall.
    /// </summary>
    class Grid : DynamicProgramming.Problem<(int x, int y)>
    {
        readonly string[] rows;
        public Grid(params string[] rows) => this.rows = rows;
        (int x, int y) Find(char c) { for (int y = 0; y < rows.Length; y++) { var x = rows[y].IndexOf(c); if (x >= 0) return (x, y); } throw new Exception(); }
        public (int x, int y) GetStartState() => Find('S');
        /// <summary>
        /// Rescans the rows on every goal check instead of caching the goal cell.
        /// </summary>
        public bool IsGoalState((int x, int y) s) => s == Find('G');
        public Dictionary<(int x, int y), float> GetSuccessors((int x, int y) s)
        {
            var d = new Dictionary<(int x, int y), float>();
            foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                var n = (x: s.x + dx, y: s.y + dy);
                // Bounds use the width of row 0, so all rows must have the same length; each open
                // neighbour costs 1.
                if (n.y >= 0 && n.y < rows.Length && n.x >= 0 && n.x < rows[0].Length && rows[n.y][n.x] != '#') d.Add(n, 1);
            }
            return d;
        }
        /// <summary>
        /// Manhattan distance to the goal; with unit step costs it never overestimates, which A*
        /// needs to return a shortest path.
        /// </summary>
        public float GetHeuristic((int x, int y) s) { var g = Find('G'); return Math.Abs(g.x - s.x) + Math.Abs(g.y - s.y); }
    }

    [Fact]
    public void AStarShortestPath()
    {
        var p = new Grid("S..#....", ".#.#.##.", ".#...#..", "...#.#G.");
        var path = new DynamicProgramming.AStar<(int x, int y)>(p).FindPath();
        // 16 cells means 15 unit moves, which matches the PathCost checked below.
        Assert.Equal(16, path.Count);
        Assert.Equal((0, 0), path.First());
        Assert.Equal((6, 3), path.Last());
        for (int i = 1; i < path.Count; i++) Assert.Equal(1, Math.Abs(path[i].x - path[i - 1].x) + Math.Abs(path[i].y - path[i - 1].y));
        Assert.Equal(15, p.PathCost());
        // S sits at (2,1) and G at (0,0), so the shortest path has 3 moves and 4 cells, searching
        // toward the origin.
        var toOrigin = new DynamicProgramming.AStar<(int x, int y)>(new Grid("G..", "..S")).FindPath();
        Assert.Equal(new[] { (2, 1), (0, 0) }, new[] { toOrigin.First(), toOrigin.Last() });
        Assert.Equal(4, toOrigin.Count);
    }

    [Fact]
    public void NameMatching()
    {
        var p = new DynamicProgramming.StringMatchProblem(new List<string> { "fooBar", "baz", "qux" }, new List<string> { "baz", "foo_bar", "quux" }, 0.3f);
        new DynamicProgramming.AStar<DynamicProgramming.StringMatchState>(p).VisitedState(2000);
        // fooBar pairs with foo_bar despite the case and underscore differences, while each name
        // keeps at most one partner under the 0.3 minimum.
        Assert.Equal(new[] { ("baz", "baz"), ("fooBar", "foo_bar"), ("qux", "quux") }, p.Last.GetState().OrderBy(i => i.Item1));
        // With no minimum, pairs scoring zero tie; the search still ends on a pairing.
        var all = new DynamicProgramming.StringMatchProblem(new List<string> { "ab", "cd", "ef" }, new List<string> { "gh", "ij", "kl" }, 0f);
        Assert.NotNull(new DynamicProgramming.AStar<DynamicProgramming.StringMatchState>(all).FindPath());
        Assert.Equal(3, all.Last.GetState().Count());
    }

    [Fact]
    public void TrajectoryDistance()
    {
        Func<float, float, float> d = (x, y) => Math.Abs(x - y);
        // Identical sequences and sequences that differ only by an extra leading value or repeated
        // values are expected to warp to zero distance.
        Assert.Equal(0, TrajectorySimilarity.DynamicTimeWarping(new float[] { 1, 2, 3 }, new float[] { 1, 2, 3 }, d));
        Assert.Equal(0, TrajectorySimilarity.DynamicTimeWarping(new float[] { 0, 1, 2, 3 }, new float[] { 1, 2, 3 }, d));
        Assert.Equal(0, TrajectorySimilarity.DynamicTimeWarping(new float[] { 1, 1, 2, 3, 3 }, new float[] { 1, 2, 3 }, d));
        Assert.Equal(3, TrajectorySimilarity.DynamicTimeWarping(new float[] { 1, 2, 3 }, new float[] { 3, 2, 1 }, d));
        // Compared to 6 decimal places, because 4/3 is not exact in double.
        Assert.Equal(4.0 / 3, TrajectorySimilarity<double>.PairDistance(new double[] { 0, 1, 2, 5 }, new double[] { 1, 2, 3 }, (x, y) => x - y), 6);
    }

    [Fact]
    public void RealTimeSmoothing()
    {
        var g = new GaussianFilter<double>(5, 1);
        // The five weights are symmetric and sum to 1 (0.1693*2 + 0.2146*2 + 0.2322).
        Assert.Equal(new[] { 0.1693, 0.2146, 0.2322, 0.2146, 0.1693 }, g.Rate.Select(r => Math.Round(r, 4)));
        // A step from 0 to 1 ramps through running sums of the weights: 0.1693, then
        // 0.1693+0.2146=0.3839, and so on until it reaches 1.
        Assert.Equal(new[] { 0, 0, 0.1693, 0.3839, 0.6161, 0.8307, 1 }, new double[] { 0, 0, 1, 1, 1, 1, 1 }.Select(v => Math.Round(g.Update(v), 4)));
        var m = new MeanFilter<double>(3);
        // Window 3 divides by the full window even before it fills: 3/3=1, 6/3=2, 9/3=3, then
        // (3+3+6)/3=4.
        Assert.Equal(new double[] { 1, 2, 3, 4 }, new double[] { 3, 3, 3, 6 }.Select(v => m.Update(v)));
        var n = new NullFilter<int>();
        Assert.Equal((7, 7), (n.Update(7), (int)n));
        // The valley's area is the sum of the depths below zero: 1+2+1=4.
        Assert.Equal(4, new ValleyAnalyzer<double>().Area(new List<double> { 0, -1, -2, -1, 0 }));
        var gv = new GaussianFilter<V2>(3, 1);
        gv.Update(new V2(0, 0)); gv.Update(new V2(0, 0));
        var r = gv.Update(new V2(3, 3));
        // Each component gets the newest-sample weight times 3, so the weight is about 0.3087.
        Assert.Equal((0.926, 0.926), (Math.Round(r.X, 3), Math.Round(r.Y, 3)));
        // The old filters update a value passed by ref, and the first sample replaces the
        // float.MinValue start.
        float v = float.MinValue;
        var s = new zaldarel.Wave.RealTime.Old.o0SpeedFilter(1);
        // After the first sample, each step moves at most 1 toward the input: 0 to 1 to 2 to 3
        // while the input stays 5.
        Assert.Equal(new float[] { 0, 1, 2, 3 }, new float[] { 0, 5, 5, 5 }.Select(x => { s.Update(ref v, x); return v; }));
        v = float.MinValue;
        var k = new zaldarel.Wave.RealTime.Old.o0KalmanFilter(1);
        Assert.Equal(new[] { 0, 7.071, 8.465 }, new float[] { 0, 10, 10 }.Select(x => { k.Update(ref v, x); return Math.Round(v, 3); }));
    }

    [Fact]
    public void GenericArithmetic()
    {
        // Mod gives a non-negative remainder (-7 mod 3 = 2) and Divide rounds toward negative
        // infinity (7 / -2 = -4), unlike C#'s % and /.
        Assert.Equal((5, 2, -4, -5, 4), (2.Plus(3), (-7).Mod(3), 7.Divide(-2), 5.Negative(), (-4).Abs()));
        Assert.Equal(7, zaldarel.Num.Extension.Sum(new[] { 1.5, 2.5, 3.0 }));
        Assert.Equal(2.5, new[] { 1.0, 2.0, 3.0, 4.0 }.Mean());
        // Population variance: deviations of ±1.5 and ±0.5 give (2.25+0.25+0.25+2.25)/4 = 1.25.
        Assert.Equal(1.25, new[] { 1.0, 2.0, 3.0, 4.0 }.Variance());
        // An int mean truncates: (1+2)/2 = 1.
        Assert.Equal(1, new[] { 1, 2 }.Mean());
        Assert.Equal(1, Enumerable.Repeat(1, 49).Mean());
        // Weighted sum of value-weight pairs: 2*0.5 + 4*0.25 = 2.
        Assert.Equal(2, zaldarel.Num.Num.Sum((2.0, 0.5), (4.0, 0.25)));
        zaldarel.zaldarel.Init();
        Assert.Equal(new Fraction(5, 6), Num<Fraction>.Plus(new Fraction(1, 2), new Fraction(1, 3)));
        Assert.Equal(new V2(4, 6), new V2(1, 2).Plus(new V2(3, 4)));
        Assert.Equal(new V2(3, 6), new V2(1, 2).Multiply(3.0));
        Assert.Equal(new V2(1, 2), new V2(-1, 2).Abs());
        // Mean averages V2 component-wise: ((1+3)/2, (1+5)/2).
        Assert.Equal(new V2(2, 3), new[] { new V2(1, 1), new V2(3, 5) }.Mean());
    }

    [Fact]
    public void RunningStatistics()
    {
        var m = new MeanMaintainer<double>();
        m.Add(2); m.Add(4);
        Assert.Equal(3, m.Mean);
        // Removing a value undoes its Add, leaving only 2 in the mean.
        m.Remove(4);
        Assert.Equal(2, m.Mean);
        var v = new VarianceMaintainer<double>();
        v.Add(1); v.Add(3);
        // Population variance of 1 and 3 is 1; adding 5 gives ((-2)²+0+2²)/3 = 8/3.
        Assert.Equal(1, v.Variance, 9);
        v.Add(5);
        Assert.Equal(8.0 / 3, v.Variance, 9);
        // The test expects removal from the variance maintainer to throw.
        Assert.Throws<Exception>(() => v.Remove(1));
    }

    [Fact]
    public void SeededRandom()
    {
        var a = new zaldarel.Random(42); var b = new System.Random(42);
        // The same seed yields the same sequence as System.Random.
        Assert.Equal(new[] { b.Next(), b.Next(), b.Next() }, new[] { a.NextInt, a.NextInt, a.NextInt });
        var r = new zaldarel.Random(7);
        // These draws share one generator, so the pinned values depend on their order.
        Assert.Equal(3, r.Next(10));
        Assert.Equal(7, r.Next(5, 8));
        Assert.Equal(0.660939, r.NextDouble(), 6);
        Assert.Equal(52, r.NextLong(0, 1000));
        Assert.Equal(new System.Random(42).Next(), new zaldarel.Random(42).Next());
        var sub = Enumerable.Range(0, 10).RandomSub(3, new zaldarel.Random(1)).ToList();
        Assert.Equal(3, sub.Distinct().Count());
        Assert.Equal(sub, Enumerable.Range(0, 10).RandomSub(3, new zaldarel.Random(1)));
        var wide = new zaldarel.Random(3);
        // The upper bound is exclusive even when the span is wider than int.
        for (int i = 0; i < 20; i++) Assert.InRange(wide.NextLong(-10, long.MaxValue), -10, long.MaxValue - 1);
        // A single draw across the full long range is checked not to land on long.MinValue.
        Assert.NotEqual(long.MinValue, new zaldarel.Random(3).NextLong(long.MinValue, long.MaxValue));
    }

    [Fact]
    public void TwoWayMap()
    {
        var d = new BiDictionary<int, string>();
        d.Add(1, "a"); d.Add(2, "b");
        // Overwriting key 1 also drops "a" from the value side, so ContainsValue("a") becomes
        // false.
        d[1] = "c";
        Assert.Equal(("c", 2, false), (d[1], d["b"], d.ContainsValue("a")));
        // Values must be unique as well as keys; a repeated value throws with this message.
        Assert.Equal("zaldarel BiDictionary, Duplicate Value", Assert.ThrowsAny<Exception>(() => d.Add(3, "b")).Message);
    }

    [Fact]
    public void BitFlags()
    {
        var b = new ByteBool(true, false, true);
        b[7] = true;
        // Bits 0, 2 and 7 are set: 1 + 4 + 128 = 133.
        Assert.Equal(133, b.Value);
        // Enumeration yields all 8 bits from bit 0 upward.
        Assert.Equal(new[] { true, false, true, false, false, false, false, true }, b);
        var bs = new BytesBool(10);
        bs[9] = true;
        // 10 bits round up to 2 whole bytes, so Count is 16.
        Assert.Equal(16, bs.Count);
        // Bit 9 is bit 1 of the second byte, which has the value 2.
        Assert.Equal(2, bs.Byte[1].Value);
    }

    [Fact]
    public void MathSearchAndTimeHelpers()
    {
        Assert.Equal(0.842701, zaldarel.zaldarel.Erf(1), 6);
        Assert.Equal(0.341345, zaldarel.zaldarel.GaussianDistributionIntegral(1), 6);
        // The first integral runs from 0 to 1 under the standard normal; the symmetric interval
        // -1..1 gives twice that.
        Assert.Equal(0.682689, zaldarel.zaldarel.GaussianDistributionIntegral(-1, 1), 6);
        var s = new[] { 1, 3, 5, 7 };
        // A missing value returns its insertion index: 4 would go at index 2 and 9 past the end at
        // 4.
        Assert.Equal((2, 2, 4), (zaldarel.zaldarel.BinarySearch(s, 5), zaldarel.zaldarel.BinarySearch(s, 4), zaldarel.zaldarel.BinarySearch(s, 9)));
        Assert.Equal(3, zaldarel.zaldarel.BinarySearch(new byte[] { 1, 3, 5, 7 }, (byte)7));
        Assert.Equal((1, 0, 1, 1), (zaldarel.zaldarel.MinIndex(3, 1, 2), zaldarel.zaldarel.MaxIndex(3, 1, 2), zaldarel.zaldarel.MinIndex((byte)5, (byte)1), zaldarel.zaldarel.MaxIndex('a', 'z')));
        Assert.Equal(1, zaldarel.zaldarel.Min(3, 1, 2));
        Assert.Equal(("ccc", 3), zaldarel.zaldarel.Max(new[] { "aa", "b", "ccc" }, x => x.Length));
        // Returns the indices of the two largest values; MinIndex does the same for the smallest.
        Assert.Equal(new[] { 0, 2 }, new[] { 5, 1, 3 }.MaxIndex(2));
        Assert.Equal(new[] { 1, 2 }, new[] { 5, 1, 3 }.MinIndex(2));
        Assert.Equal(new[] { 3, 4 }, new[] { 5, 1, 3, 9, 7 }.MaxIndex(2));
        Assert.Equal(1000, zaldarel.zaldarel.ToTimestampMilliseconds(new DateTime(1970, 1, 1, 0, 0, 1)));
        Assert.Equal(1000, new DateTime(1970, 1, 1, 0, 0, 1).ToTimestampMilliseconds());
        // Counts whole months since January 1970, 12 + 2, and the day of the month is ignored.
        Assert.Equal(14, zaldarel.zaldarel.ToTimestampMonths(new DateTime(1971, 3, 5)));
        // The port is split off at the last colon, and the brackets stay on the IPv6 host.
        Assert.Equal(("[::1]", 8080), zaldarel.zaldarel.ToIPAndPort("[::1]:8080"));
        // bool falls through to BLOB, like byte[].
        Assert.Equal(new[] { "INTEGER", "INTEGER", "TEXT", "FLOAT", "DOUBLE", "BLOB", "BLOB" }, new[] { typeof(int), typeof(long), typeof(string), typeof(float), typeof(double), typeof(byte[]), typeof(bool) }.Select(t => t.ToSQLiteType()));
        var l = new zaldarel.SortedList<int>();
        l.Add(5); l.Add(1); l.Add(3);
        Assert.Equal(new[] { 1, 3, 5 }, l);
        // Insert does not keep the given index; 9 still lands in sorted order.
        l.Insert(0, 9); l.Add(4);
        Assert.Equal(new[] { 1, 3, 4, 5, 9 }, l);
        Assert.Equal(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), zaldarel.zaldarel.ProcessWorkingDirectory());
    }

    // Hands out one byte per read, as a network stream may.
    class Trickle : System.IO.MemoryStream
    {
        public Trickle(byte[] b) : base(b) { }
        /// <summary>
        /// Both Read overloads are limited to one byte, so whichever one a caller uses gets a short
        /// read.
        /// </summary>
        public override int Read(byte[] b, int o, int c) => base.Read(b, o, Math.Min(c, 1));
        public override int Read(Span<byte> b) => base.Read(b.Slice(0, Math.Min(b.Length, 1)));
    }

    [Fact]
    public void SequenceAndGridHelpers()
    {
        // The end bound is exclusive, and a negative step counts down.
        Assert.Equal(new[] { 5, 3, 1 }, 5.Range(0, -2));
        Assert.Equal(new[] { 3, 2, 1 }, 3.Range(0));
        Assert.Equal(new[] { 0, 1, 2 }, 3.Range());
        // Stepping stops before 255 is reached or passed, so only 3 bytes come out even though
        // Take asks for 4.
        Assert.Equal(new byte[] { 250, 252, 254 }, ((byte)250).Range(255, 2).Take(4));
        // Read(3) is expected to keep reading until it has 3 bytes despite one-byte reads.
        Assert.Equal(new byte[] { 1, 2, 3 }, new Trickle(new byte[] { 1, 2, 3, 4 }).Read(3));
        // The second argument is an exclusive end index, not a length.
        Assert.Equal("bc", "abcdef".Sub(1, 3));
        Assert.Equal(new[] { 2, 3, 4 }, new[] { 1, 2, 3, 4 }.Sub(1));
        // null counts as default, but an empty string does not.
        Assert.Equal((true, false, true, false), (0.IsDefault(), 1.IsDefault(), ((object)null).IsDefault(), "".IsDefault()));
        var m = new Matrix3D<int>(new Vec3(2, 2, 2));
        m[1, 0, 1] = 5;
        var one = new[] { (new Vec3(1, 0, 1), 5) };
        // Enumerating the matrix yields only the set cell, not the zero-valued ones.
        Assert.Equal(one, m.Select(c => (c.pos, c.value)));
        Assert.Equal(one, m.Face(0, 1).Select(c => (c.pos, c.value)));
        Assert.Empty(m.Face(0, 0));
        // The end corner is exclusive, so an x bound of 1 leaves out x=1.
        Assert.Empty(m.Range(new Vec3(0, 0, 0), new Vec3(1, 2, 2)));
        Assert.Equal(one, m.Range(new Vec3(0, 0, 0), new Vec3(2, 2, 2)).Select(c => (c.pos, c.value)));
        // ToList forces the face to be enumerated inside the lambda, and axis 3 is expected to be
        // rejected for a 3D matrix.
        Assert.Throws<ArgumentException>(() => m.Face(3, 0).ToList());
    }
}
