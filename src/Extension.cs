/*
 * Collects general-purpose extension methods: projections and merges over sequences, sets and
 * dictionaries; integer and byte ranges; lattice-point enumerators for rings and shells between
 * two radii; voxel-grid helpers for value compression, iteration, pasting and mesh building; a
 * cached reflection converter; and thin wrappers over the binary and JSON serializers and over
 * streams. The fast 2D ring enumerators scan one octant and mirror its points. The fast 3D ones
 * cut the shell into z slices whose radii come from Pythagoras, and hand each slice to a 2D
 * enumerator. The mesh builders turn exposed cell sides into quads through VoxelSurface, and the
 * Mesh combine step then merges those quads. The static constructor runs zaldarel.Init before any
 * member is used, and UnsafeToBuffer is static state that ToFunc fills lazily and reuses across
 * calls.
 */
#pragma warning disable SecurityIntelliSenseCS // MS Security rules violation
using zaldarel.Geometry;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics.SymbolStore;
using Vector2D = zaldarel.Geometry2D.Vector<int>;
using Vector3D = zaldarel.Geometry.Vector<int>;

namespace zaldarel
{
	public static partial class Extension
	{
		/// <summary>
		/// Presizes the list with Count(), which walks the source once before the projection pass
		/// walks it again, so a lazy source is enumerated twice while func runs once per element.
		/// </summary>
		public static List<T2> ToList<T1, T2>(this IEnumerable<T1> self, Func<T1, T2> func)
		{
			List<T2> l = new List<T2>(self.Count());
			foreach (T1 e in self)
				l.Add(func(e));
            return l;
		}
        /// <summary>
        /// Lazy projection: nothing runs until the result is enumerated, and func runs again on
        /// every new enumeration.
        /// </summary>
        public static IEnumerable<T2> To<T1, T2>(this IEnumerable<T1> self, Func<T1, T2> func)
        {
            foreach (T1 e in self)
                yield return func(e);
        }
        /// <summary>
        /// Sizes the array from Count() and then fills it in a second pass, so the source has to
        /// yield the same number of elements both times; more elements on the second pass would
        /// index past the end of the array.
        /// </summary>
        public static T2[] ToArray<T1, T2>(this IEnumerable<T1> self, Func<T1, T2> func)
        {
            T2[] l = new T2[self.Count()];
            int i = 0;
            foreach (T1 e in self)
                l[i++] = func(e);
            return l;
        }
        /// <summary>
        /// Projected values that are equal collapse into one entry, since HashSet.Add ignores an
        /// element already present.
        /// </summary>
        public static HashSet<T2> ToSet<T1, T2>(this IEnumerable<T1> self, Func<T1, T2> func)
		{
			HashSet<T2> l = new HashSet<T2>();
			foreach (T1 e in self)
				l.Add(func(e));
            return l;
		}
        /// <summary>
        /// func supplies a key and a value per element; Dictionary.Add throws ArgumentException on
        /// a repeated key, so the projected keys must be distinct.
        /// </summary>
        public static Dictionary<T2, T3> ToDictionary<T1, T2, T3>(this IEnumerable<T1> self, Func<T1, ValueTuple<T2, T3>> func)
        {
            Dictionary<T2, T3> l = new Dictionary<T2, T3>();
            foreach (T1 e in self)
            {
                var t = func(e);
                var k = t.Item1;
                var v = t.Item2;
                l.Add(k, v);
            }
            return l;
        }

        /// <summary>
        /// Returns true when key was absent and has now been added, false when it was already there
        /// and the set is unchanged.
        /// </summary>
        public static bool TryAdd<K>(this HashSet<K> set, K key)
		{
			if (set.Contains(key))
				return false;
			set.Add(key);
			return true;
		}
		/// <summary>
		/// The value factory runs only when key is absent, so a costly or side-effecting value is
		/// never built for a key that already exists.
		/// </summary>
		public static bool TryAdd<K,V>(this Dictionary<K,V> dic ,K key, Func<V> value)
		{
			if (dic.ContainsKey(key))
				return false;
			dic.Add(key, value());
			return true;
		}
		/// <summary>
		/// Insert-or-overwrite: an existing entry takes the new value, and an absent key is added.
		/// </summary>
		public static void Replace<K, V>(this Dictionary<K, V> dic, K key, V value)
		{
			if (dic.ContainsKey(key))
				dic[key] = value;
			else
				dic.Add(key, value);
        }
        /// <summary>
        /// A missing key yields default(V), so the caller cannot tell an absent key from one stored
        /// with the default value.
        /// </summary>
        public static V TryGet<K, V>(this Dictionary<K, V> dic, K key)
        {
            if (dic.TryGetValue(key, out var value))
                return value;
            else return default(V);
        }
        /// <summary>
        /// A null second sequence is a no-op, and elements already in set are skipped.
        /// </summary>
        public static void AddRange<K>(this HashSet<K> set, IEnumerable<K> set2)
		{
			if (set2 == null)
				return;
			foreach (var kv in set2)
				if (!set.Contains(kv))
					set.Add(kv);
		}
		/// <summary>
		/// Existing entries win: only keys missing from dic are copied over from dic2, and a null
		/// dic2 changes nothing.
		/// </summary>
		public static void TryAddRange<K, V>(this Dictionary<K, V> dic, Dictionary<K, V> dic2)
		{
			if (dic2 == null)
				return;
			foreach (var kv in dic2)
				if (!dic.ContainsKey(kv.Key))
					dic.Add(kv.Key, kv.Value);
		}
		/// <summary>
		/// Entries from dic2 win: keys already present are overwritten and new ones added; a null
		/// dic2 changes nothing.
		/// </summary>
		public static void ForceAddRange<K, V>(this Dictionary<K, V> dic, Dictionary<K, V> dic2)
		{
			if (dic2 == null)
				return;
			foreach (var kv in dic2)
				if (!dic.ContainsKey(kv.Key))
					dic.Add(kv.Key, kv.Value);
				else
					dic[kv.Key] = kv.Value;
		}
		/// <summary>
		/// Reverses a copy, so l keeps its original order.
		/// </summary>
		public static List<T> Reversed<T>(this List<T> l)
		{
			List<T> reversed = new List<T>(l);
			reversed.Reverse();
			return reversed;
		}
        /// <summary>
        /// Each pair becomes one entry; a repeated Item1 makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<T1, T2> ToDictionary<T1, T2>(this List<ValueTuple<T1, T2>> l)
        {
            Dictionary<T1, T2> dictionary = new Dictionary<T1, T2>();
            
            foreach (var p in l)
                dictionary.Add(p.Item1, p.Item2);
            return dictionary;
        }

        /// <summary>
        /// When one side is null or empty, the other side itself is returned rather than a copy, so
        /// the result may be the very instance passed in; two nulls give null. Count() enumerates
        /// each input before the choice is made.
        /// </summary>
        public static IEnumerable<T> Combine<T>(this IEnumerable<T> a, IEnumerable<T> b)
		{
			if (b == null || b.Count() == 0)
				return a;
			if (a == null || a.Count() == 0)
				return b;
			return a.Concat(b);
		}
		/// <summary>
		/// Folds the inner sequences left to right through the pairwise Combine, starting from an
		/// empty array, so null or empty inner sequences drop out while element order is kept.
		/// </summary>
		public static IEnumerable<T> Combine<T>(this IEnumerable<IEnumerable<T>> a)
		{
			IEnumerable<T> l = new T[] { };
			foreach (var collection in a)
				l = Combine(l, collection);
			return l;
		}
		/// <summary>
		/// Returns characters from fromIndex up to but not including toIndex; -1 or an index past
		/// the end means up to the end. Example: "hello".Sub(1, 3) gives "el", and "hello".Sub(2)
		/// gives "llo". A fromIndex beyond toIndex makes len negative, and Substring then throws.
		/// </summary>
		public static string Sub(this IEnumerable<char> x, int fromIndex, int toIndex = - 1)
		{
            if (toIndex == -1 || toIndex > x.Count())
                toIndex = x.Count();
			int len = toIndex - fromIndex;
			return new string(x.ToArray()).Substring(fromIndex, len);
		}
		/// <summary>
		/// Uses the same half-open range as the char version. A string source is routed there and
		/// the resulting string is cast back. Otherwise the range is copied into a new array, which
		/// is empty when the length is zero or less. On sources without an indexer, ElementAt may
		/// walk from the start for each index.
		/// </summary>
		public static IEnumerable<T> Sub<T>(this IEnumerable<T> x, int fromIndex, int toIndex = -1)
		{
			if (x.GetType() == typeof(string))
				return (IEnumerable<T>)(object)Sub((IEnumerable<char>)(object)x, fromIndex, toIndex);
            if (toIndex == -1 || toIndex > x.Count())
                toIndex = x.Count();
			int length = toIndex - fromIndex;
			if (length <= 0)
				return new T[0];
			T[] l = new T[length];
			int dindex = 0;
			for (int i = fromIndex; i < toIndex; i++, dindex++)
				l[dindex] = x.ElementAt(i);
			return l;
        }
        /// <summary>
        /// Orders the elements by random keys and takes the first count. The query is lazy, so each
        /// enumeration draws new keys and can return a different subset. When no Random is given, a
        /// new one is created per call.
        /// </summary>
        public static IEnumerable<T> RandomSub<T>(this IEnumerable<T> x, int count, Random r = null)
        {
            if (r == null)
                r = new Random();
            return x.OrderBy(t => r.Next()).Take(count);
        }

        /// <summary>
        /// An iterator that yields nothing, used as a fresh empty sequence.
        /// </summary>
        public static IEnumerable<T> NullIEnumerable<T>() { yield break; }

        /// <summary>
        /// Half-open: Start is included, End is not, moving by Step. Example: 0.Range(10, 3) yields
        /// 0, 3, 6, 9, and 5.Range(0, -2) yields 5, 3, 1. Because this is an iterator, a zero Step
        /// throws at the first MoveNext, not at the call.
        /// </summary>
        public static IEnumerable<int> Range(this int Start, int End, int Step)
        {
            if (Step > 0)
                for (; Start < End; Start += Step)
                    yield return Start;
            else if (Step < 0)
                for (; Start > End; Start += Step)
                    yield return Start;
            else
                throw new Exception("zaldarel " + nameof(Range) + ", Step Cannot Be Zero");
        }
        /// <summary>
        /// Picks step 1 or -1 from the direction, so 3.Range(0) yields 3, 2, 1; equal bounds give
        /// an empty sequence.
        /// </summary>
        public static IEnumerable<int> Range(this int Start, int End)
        {
            if (Start == End)
                return NullIEnumerable<int>();
            return Range(Start, End, Start < End ? 1 : -1);
        }
        /// <summary>
        /// Counts from 0 toward End, exclusive: 3 gives 0, 1, 2, and -3 gives 0, -1, -2.
        /// </summary>
        public static IEnumerable<int> Range(this int End) => Range(0, End);
        /// <summary>
        /// Yields 0 to n-1, one number per element of ts, without reading the elements.
        /// </summary>
        public static IEnumerable<int> Index<T>(this IEnumerable<T> ts)
        {
            int index = 0;
            foreach (T _ in ts)
                yield return index++;
        }
        /// <summary>
        /// Pairs each element with its zero-based position, counted afresh on every enumeration.
        /// </summary>
        public static IEnumerable<ValueTuple<int, T>> WithIndex<T>(this IEnumerable<T> ts)
        {
            int index = 0;
            foreach (T t in ts)
                yield return ValueTuple.Create(index++, t);
        }
        /// <summary>
        /// Step is unsigned, so this overload only counts upward; a zero step throws once
        /// enumeration starts.
        /// </summary>
        public static IEnumerable<byte> Range(this byte Start, byte End, byte Step)
        {
            // Counted in int, so a step past 255 ends the range instead of wrapping.
            if (Step > 0)
                for (int i = Start; i < End; i += Step)
                    yield return (byte)i;
            else
                throw new Exception("zaldarel " + nameof(Range) + ", Step Cannot Be Zero");
        }
        /// <summary>
        /// Counts up from Start to End - 1. A Start not below End gives nothing, so bytes have no
        /// downward form.
        /// </summary>
        public static IEnumerable<byte> Range(this byte Start, byte End)
        {
            for (; Start < End; Start++)
                yield return Start;
        }
        public static IEnumerable<byte> Range(this byte End) => Range((byte)0, End);

        /// <summary>
        /// These four pass their integer sequences straight to the MultiIntEnumerable constructors;
        /// Step is null when omitted.
        /// </summary>
        public static MultiIntEnumerable<T> Range<T>(this T To) where T : IEnumerable<int> => new MultiIntEnumerable<T>(To);
        public static MultiIntEnumerable<T> Range<T>(this IEnumerable<int> To) where T : IEnumerable<int> => new MultiIntEnumerable<T>(To);
        public static MultiIntEnumerable<T> To<T>(this T From, IEnumerable<int> To, IEnumerable<int> Step = null) where T : IEnumerable<int> => new MultiIntEnumerable<T>(From, To, Step);
        public static MultiIntEnumerable<T> To<T>(this IEnumerable<int> From, IEnumerable<int> To, IEnumerable<int> Step = null) where T : IEnumerable<int> => new MultiIntEnumerable<T>(From, To, Step);

        /// <summary>
        /// Self-test for radii 0 to 9. It compares RangeRing3D with a zero cube length against the
        /// brute-force RangeRing3DSlow on the shell from r to r + 1. Radii where the fast result
        /// has no repeats and the same point set pass silently. Otherwise the counts and the
        /// repeated, missing and extra points are printed with their lengths.
        /// </summary>
        internal static void RangeRingCubeCheck()
        {
            foreach (var implicitRadius in 10.Range())
            {
                var cubeLength = 0d;
                var minRadius = 1d * implicitRadius;
                var maxRadius = 1d + 1d * implicitRadius;
                var A = minRadius.RangeRing3DSlow(maxRadius);
                var B = minRadius.RangeRing3D(maxRadius, cubeLength);
                // Points the fast enumerator yields more than once, found by grouping equal
                // vectors.
                var BGroups = B.GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key);
                var missing = A.Except(B.Distinct());
                var extra = B.Distinct().Except(A);
                if (BGroups.Count() == 0 && missing.Count() == 0 && extra.Count() == 0)
                    continue;
                Console.WriteLine(minRadius.ToString() + " to " + maxRadius.ToString());
                Console.WriteLine(A.Count());
                Console.WriteLine(B.Count());
                Console.WriteLine(B.Distinct().Count());
                var print = new Action<Vector<int>>(v =>
                {
                    Console.WriteLine(v.ToString() + ": " + Math.Sqrt(v.LengthSquared).ToString());
                });
                Console.WriteLine("Repeat:");
                foreach (var x in BGroups)
                    print(x);
                Console.WriteLine("Missing:");
                foreach (var x in missing)
                    print(x);
                Console.WriteLine("Extra:");
                foreach (var x in extra)
                    print(x);
            }
        }

        /// <summary>
        /// Brute force over the first quadrant. A lattice point passes when the square of side
        /// CubeLength centred on it lies in the ring: its nearest corner (each coordinate cut by
        /// half the side, not below 0) is at least Start from the origin, and its farthest corner
        /// is at most End. Example with CubeLength 1: (3, 0) has nearest corner (2.5, 0), length
        /// 2.5, and farthest corner (3.5, 0.5), length about 3.54, so it passes for Start 2, End 4.
        /// Sign mirroring yields axis points twice and the origin four times.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing2DSlow(this double Start, double End, double CubeLength)
        {
            for (int x = 0; x <= Math.Ceiling(End); x++)
                for (int y = 0; y <= Math.Ceiling(End); y++)
                    if (Start <= new Geometry2D.Vector<double>(Math.Max(0, Math.Abs(x) - CubeLength / 2), Math.Max(0, Math.Abs(y) - CubeLength / 2)).Length && new Geometry2D.Vector<double>(Math.Abs(x) + CubeLength / 2, Math.Abs(y) + CubeLength / 2).Length <= End)
                    {
                        yield return new Vector2D(x, y);
                        yield return new Vector2D(x, -y);
                        yield return new Vector2D(-x, y);
                        yield return new Vector2D(-x, -y);
                    }
        }
        /// <summary>
        /// The 3D form of the cube test above. Each passing point in the first octant is yielded
        /// with all eight sign patterns, so points with a zero coordinate come out more than once.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing3DSlow(this double Start, double End, double CubeLength) //Inclusive Version
        {
            for (int x = 0; x <= Math.Ceiling(End); x++)
                for (int y = 0; y <= Math.Ceiling(End); y++)
                    for (int z = 0; z <= Math.Ceiling(End); z++)
                    {
                        if (Start <= new Vector<double>(Math.Max(0, Math.Abs(x) - CubeLength / 2), Math.Max(0, Math.Abs(y) - CubeLength / 2), Math.Max(0, Math.Abs(z) - CubeLength / 2)).Length && new Vector<double>(Math.Abs(x) + CubeLength / 2, Math.Abs(y) + CubeLength / 2, Math.Abs(z) + CubeLength / 2).Length <= End)
                        {
                            yield return new Vector3D(x, y, z);
                            yield return new Vector3D(-x, y, z);
                            yield return new Vector3D(x, -y, z);
                            yield return new Vector3D(-x, -y, z);
                            yield return new Vector3D(x, y, -z);
                            yield return new Vector3D(-x, y, -z);
                            yield return new Vector3D(x, -y, -z);
                            yield return new Vector3D(-x, -y, -z);
                        }
                    }
        }
        /// <summary>
        /// Float counterpart of the double cube-aware RangeRing2D that follows. It walks the same
        /// origin, column, diagonal and axis parts, so see that overload for how the bounds are
        /// derived.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing2D(this float Start, float End, float CubeLength)
        {
            if (Start == End)
                yield break;
            if (Start < 0) Start = -Start;
            if (End < 0) End = -End;
            if (End < Start)
                (End, Start) = (Start, End);
            float halfLength = CubeLength / 2;
            int xStart = (int)Math.Ceiling(Math.Max(0, Start) / zaldarel.Root2 - halfLength); //Any smaller x, and no y are valid
            if (xStart == 0)
            {
                yield return new Vector2D(0, 0);
                ++xStart;
            }
            foreach (var x in xStart.Range((int)Math.Ceiling(End + halfLength), 1))
            {
                float minX = Math.Max(0, x - halfLength);
                float maxX = x + halfLength;
                int yStart = 1;
                if (maxX < Start)
                    yStart = (int)Math.Ceiling(Math.Sqrt(Start * Start - maxX * maxX) - halfLength);

                double yEndD = x; //X * Root(2) is when Y = X, Any larger y, no x are valid
                if (minX * zaldarel.Root2 > End)
                    yEndD = Math.Sqrt(End * End - minX * minX) + halfLength;
                foreach (var y in yStart.Range((int)Math.Ceiling(yEndD), 1))
                {
                    yield return new Vector2D(x, y);
                    yield return new Vector2D(-x, y);
                    yield return new Vector2D(x, -y);
                    yield return new Vector2D(-x, -y);
                    yield return new Vector2D(y, x);
                    yield return new Vector2D(-y, x);
                    yield return new Vector2D(y, -x);
                    yield return new Vector2D(-y, -x);
                }
            }
            foreach (var i in xStart.Range((int)Math.Ceiling(End / zaldarel.Root2 + halfLength), 1)) //For x = y, Any x less than X= Root(2)(End) + CubeLength/2
            {
                yield return new Vector2D(i, i);
                yield return new Vector2D(-i, i);
                yield return new Vector2D(i, -i);
                yield return new Vector2D(-i, -i);
            }
            //We Now Get 1 Dimensional x and y
            foreach (var i in Math.Max(1, (int)Math.Ceiling(Start - halfLength)).Range((int)Math.Ceiling(End + halfLength), 1)) //x or y
            {
                yield return new Vector2D(i, 0);
                yield return new Vector2D(-i, 0);
                yield return new Vector2D(0, i);
                yield return new Vector2D(0, -i);
            }
        }
        /// <summary>
        /// Fast counterpart of the cube-aware RangeRing2DSlow. Rather than testing every point, it
        /// derives per-column y bounds from the radii and the half cube length. It emits the
        /// origin, then the region below the diagonal mirrored eight ways, then the diagonal
        /// mirrored four ways, then the axes mirrored four ways.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing2D(this double Start, double End, double CubeLength)
        {
            // Equal radii give an empty ring; this test runs on the raw arguments, before signs
            // are dropped.
            if (Start == End)
                yield break;
            // Radii are made non-negative and ordered, so -7 and 5 behave as 5 and 7.
            if (Start < 0) Start = -Start;
            if (End < 0) End = -End;
            if (End < Start)
                (End, Start) = (Start, End);
            double halfLength = CubeLength / 2;
            // A Start of 0 with any non-negative CubeLength gives 0 here, which sends out the
            // origin in the next step.
            int xStart = (int)Math.Ceiling(Math.Max(0, Start / zaldarel.Root2 - halfLength)); //Any smaller x, and no y are valid
            // The origin is yielded once here and the columns start at 1, because mirroring (0, 0)
            // would repeat it.
            if (xStart == 0)
            {
                yield return new Vector2D(0, 0);
                ++xStart;
            }
            // Columns run up to ceil(End + halfLength) - 1, the last x whose near edge x -
            // halfLength is still below End.
            foreach (var x in xStart.Range((int)Math.Ceiling(End + halfLength), 1))
            {
                // The square spans minX to maxX on x; minX is floored at 0 when half the side
                // exceeds x.
                double minX = Math.Max(0, x - halfLength);
                double maxX = x + halfLength;
                int yStart = 1;
                // When the square's far x edge is still inside Start, y has to make up the rest: y
                // - halfLength must reach sqrt(Start² - maxX²). Example: Start 5, CubeLength 1 and
                // x 3 give ceil(sqrt(25 - 12.25) - 0.5) = ceil(3.07) = 4.
                if (maxX < Start)
                    yStart = (int)Math.Ceiling(Math.Sqrt(Start * Start - maxX * maxX) - halfLength);
                double yEndD = x; //X * Root(2) is when Y = X, Any larger y, no x are valid
                // Once the near x edge times zaldarel.Root2 exceeds End, the y limit tightens to
                // the circle, sqrt(End² - minX²) + halfLength; before that, x itself bounds y,
                // which keeps the scan below the diagonal.
                if (minX * zaldarel.Root2 > End)
                    yEndD = Math.Sqrt(End * End - minX * minX) + halfLength;
                // Each (x, y) goes out with its four sign patterns and again with x and y swapped,
                // which covers the other octants.
                foreach (var y in yStart.Range((int)Math.Ceiling(yEndD), 1))
                {
                    yield return new Vector2D(x, y);
                    yield return new Vector2D(-x, y);
                    yield return new Vector2D(x, -y);
                    yield return new Vector2D(-x, -y);
                    yield return new Vector2D(y, x);
                    yield return new Vector2D(-y, x);
                    yield return new Vector2D(y, -x);
                    yield return new Vector2D(-y, -x);
                }
            }
            // Diagonal points are handled separately because swapping x and y would repeat them;
            // they start at the same xStart as the columns.
            foreach (var i in xStart.Range((int)Math.Ceiling(End / zaldarel.Root2 + halfLength), 1)) //For x = y, Any x less than X= Root(2)(End) + CubeLength/2
            {
                yield return new Vector2D(i, i);
                yield return new Vector2D(-i, i);
                yield return new Vector2D(i, -i);
                yield return new Vector2D(-i, -i);
            }
            //We Now Get 1 Dimensional x and y
            foreach (var i in Math.Max(1, (int)Math.Ceiling(Start - halfLength)).Range((int)Math.Ceiling(End + halfLength), 1)) //x or y
            {
                yield return new Vector2D(i, 0);
                yield return new Vector2D(-i, 0);
                yield return new Vector2D(0, i);
                yield return new Vector2D(0, -i);
            }
        }
        /// <summary>
        /// Integer radii go through the float cube-aware overload.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing2D(this int Start, int End, float CubeLength) => RangeRing2D((float)Start, (float)End, CubeLength);

        /// <summary>
        /// Moves the ring from the origin to Position; the float and double overloads below do the
        /// same.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing(this Vector2D Position, int Start, int End, float CubeLength)
        {
            foreach (var v in Start.RangeRing2D(End, CubeLength))
                yield return v + Position;
        }
        public static IEnumerable<Vector2D> RangeRing(this Vector2D Position, float Start, float End, float CubeLength)
        {
            foreach (var v in Start.RangeRing2D(End, CubeLength))
                yield return v + Position;
        }
        public static IEnumerable<Vector2D> RangeRing(this Vector2D Position, double Start, double End, double CubeLength)
        {
            foreach (var v in Start.RangeRing2D(End, CubeLength))
                yield return v + Position;
        }

        /// <summary>
        /// Float shell builder. zStart and zEnd are doubles, so each slice is produced by the
        /// double RangeRing2D; see the double overload for the slicing.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing3D(this float Start, float End, float CubeLength)
        {
            if (Start == End)
                yield break;
            if (Start < 0) Start = -Start;
            if (End < 0) End = -End;
            if (End < Start)
                (End, Start) = (Start, End);
            float halfLength = CubeLength / 2;
            foreach (var z in ((int)Math.Ceiling(End + halfLength)).Range())
            {
                float minZ = Math.Max(0, z - halfLength);
                float maxZ = z + halfLength;
                double zStart = 0;
                if (maxZ < Start)
                    zStart = Math.Sqrt(Start * Start - maxZ * maxZ);
                double zEnd = Math.Sqrt(End * End - minZ * minZ);
                foreach (var v in zStart.RangeRing2D(zEnd, CubeLength))
                {
                    yield return new Vector3D(v.x, v.y, z);
                    if (z != 0)
                        yield return new Vector3D(v.x, v.y, -z);
                }
            }
        }
        /// <summary>
        /// Builds the shell slice by slice along z, for z from 0 to ceil(End + halfLength) - 1, and
        /// mirrors each slice to -z.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing3D(this double Start, double End, double CubeLength)
        {
            if (Start == End)
                yield break;
            if (Start < 0) Start = -Start;
            if (End < 0) End = -End;
            if (End < Start)
                (End, Start) = (Start, End);
            double halfLength = CubeLength / 2;
            foreach (var z in ((int)Math.Ceiling(End + halfLength)).Range())
            {
                double minZ = Math.Max(0, z - halfLength);
                double maxZ = z + halfLength;
                // The slice's inner radius is what Start leaves after the cube's far z face, and
                // it is 0 once that face already reaches Start. The outer radius is what End
                // leaves after the near face. Example: Start 5, End 7, CubeLength 1 and z 3 give
                // minZ 2.5, maxZ 3.5, an inner radius of sqrt(12.75) ≈ 3.57 and an outer radius of
                // sqrt(42.75) ≈ 6.54.
                double zStart = 0;
                if (maxZ < Start)
                    zStart = Math.Sqrt(Start * Start - maxZ * maxZ);
                double zEnd = Math.Sqrt(End * End - minZ * minZ);
                // Each 2D point gains the slice's z, and z = 0 is emitted once since -0 is the
                // same slice. When the two slice radii are equal, the 2D call yields nothing for
                // that slice.
                foreach (var v in zStart.RangeRing2D(zEnd, CubeLength))
                {
                    yield return new Vector3D(v.x, v.y, z);
                    if (z != 0)
                        yield return new Vector3D(v.x, v.y, -z);
                }
            }
        }
        /// <summary>
        /// Integer radii go through the float cube-aware overload.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing3D(this int Start, int End, float CubeLength) => RangeRing3D((float)Start, (float)End, CubeLength);

        /// <summary>
        /// Moves the shell from the origin to Position; the float and double overloads below do the
        /// same.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing(this Vector3D Position, int Start, int End, float CubeLength)
        {
            foreach (var v in Start.RangeRing3D(End, CubeLength))
                yield return v + Position;
        }
        public static IEnumerable<Vector3D> RangeRing(this Vector3D Position, float Start, float End, float CubeLength)
        {
            foreach (var v in Start.RangeRing3D(End, CubeLength))
                yield return v + Position;
        }
        public static IEnumerable<Vector3D> RangeRing(this Vector3D Position, double Start, double End, double CubeLength)
        {
            foreach (var v in Start.RangeRing3D(End, CubeLength))
                yield return v + Position;
        }

        /// <summary>
        /// Prints a fixed comparison of the 5.1 to 7.1 shell between the brute-force and fast
        /// no-cube enumerators. It shows their counts and the fast count without repeats, then the
        /// repeated, missing and extra points with their lengths.
        /// </summary>
        internal static void RangeRingCheck()
        {
            var A = 5.1.RangeRing3DSlow(7.1);
            var B = 5.1.RangeRing3D(7.1);
            Console.WriteLine(A.Count());
            Console.WriteLine(B.Count());
            Console.WriteLine(B.Distinct().Count());
            Console.WriteLine("Repeat:");
            foreach (var x in B.GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key))
                Console.WriteLine(x.ToString() + ": " + Math.Sqrt(x.LengthSquared).ToString());
            Console.WriteLine("Missing:");
            foreach (var x in A.Except(B.Distinct()))
                Console.WriteLine(x.ToString() + ": " + Math.Sqrt(x.LengthSquared).ToString());
            Console.WriteLine("Extra:");
            foreach (var x in B.Distinct().Except(A))
                Console.WriteLine(x.ToString() + ": " + Math.Sqrt(x.LengthSquared).ToString());
        }
        //Inclusive Version
        public static IEnumerable<Vector2D> RangeRing2DSlow(this double Start, double End)
        {
            // Both bounds are inclusive: a first-quadrant point passes when its Length lies in
            // [Start, End]. Sign mirroring then yields axis points twice and the origin four
            // times.
            for (int x = 0; x <= Math.Ceiling(End); x++)
                for (int y = 0; y <= Math.Ceiling(End); y++)
                    if (Start <= new Vector2D(x, y).Length && new Vector2D(x, y).Length <= End)
                    {
                        yield return new Vector2D(x, y);
                        yield return new Vector2D(x, -y);
                        yield return new Vector2D(-x, y);
                        yield return new Vector2D(-x, -y);
                    }
        }

        //Inclusive Version
        public static IEnumerable<Vector3D> RangeRing3DSlow(this double Start, double End)
        {
            // Inclusive 3D brute force over the first octant, with eight sign patterns per passing
            // point; points with a zero coordinate repeat.
            for (int x = 0; x <= Math.Ceiling(End); x++)
                for (int y = 0; y <= Math.Ceiling(End); y++)
                    for (int z = 0; z <= Math.Ceiling(End); z++)
                    {
                        if (Start <= new Vector3D(x, y, z).Length && new Vector3D(x, y, z).Length <= End)
                        {
                            yield return new Vector3D(x, y, z);
                            yield return new Vector3D(-x, y, z);
                            yield return new Vector3D(x, -y, z);
                            yield return new Vector3D(-x, -y, z);
                            yield return new Vector3D(x, y, -z);
                            yield return new Vector3D(-x, y, -z);
                            yield return new Vector3D(x, -y, -z);
                            yield return new Vector3D(-x, -y, -z);
                        }
                    }
        }
        /// <summary>
        /// Float counterpart of the double RangeRing2D without a cube size that follows. It walks
        /// the same origin, column, diagonal and axis parts.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing2D(this float Start, float End)
        {
            if (Start == End)
                yield break;
            if (Start < 0) Start = -Start;
            if (End < 0) End = -End;
            if (End < Start)
                (End, Start) = (Start, End);
            int xStart = (int)Math.Ceiling(Start / zaldarel.Root2); //Any smaller x, and no y are valid
            if (xStart == 0)
            {
                yield return new Vector2D(0, 0);
                ++xStart;
            }
            foreach (var x in xStart.Range((int)Math.Ceiling(End), 1))
            {
                int yStart = 1;
                if (x < Start)
                    yStart = (int)Math.Ceiling(Math.Sqrt(Start * Start - x * x));
                double yEndD = x; //X * Root(2) is when Y = X, Any larger y, no x are valid
                if (yEndD * zaldarel.Root2 > End)
                    yEndD = Math.Sqrt(End * End - x * x);
                foreach (var y in yStart.Range((int)Math.Ceiling(yEndD), 1))
                {
                    yield return new Vector2D(x, y);
                    yield return new Vector2D(-x, y);
                    yield return new Vector2D(x, -y);
                    yield return new Vector2D(-x, -y);
                    yield return new Vector2D(y, x);
                    yield return new Vector2D(-y, x);
                    yield return new Vector2D(y, -x);
                    yield return new Vector2D(-y, -x);
                }
            }
            foreach (var i in xStart.Range((int)Math.Ceiling(End / zaldarel.Root2))) //For x = y, Any x less than X= Root(2)(End) 
            {
                yield return new Vector2D(i, i);
                yield return new Vector2D(-i, i);
                yield return new Vector2D(i, -i);
                yield return new Vector2D(-i, -i);
            }
            foreach (var i in Math.Max(1, (int)Math.Ceiling(Start)).Range((int)Math.Ceiling(End))) //x or y
            {
                yield return new Vector2D(i, 0);
                yield return new Vector2D(-i, 0);
                yield return new Vector2D(0, i);
                yield return new Vector2D(0, -i);
            }
        }
        /// <summary>
        /// Fast lattice ring without a cube size: instead of testing each point, it derives y
        /// bounds for each column x from the two radii.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing2D(this double Start, double End)
        {
            if (Start == End)
                yield break;
            if (Start < 0) Start = -Start;
            if (End < 0) End = -End;
            if (End < Start)
                (End, Start) = (Start, End);
            // A Start of 0 gives 0 here, so the origin is emitted just below.
            int xStart = (int)Math.Ceiling(Start / zaldarel.Root2); //Any smaller x, and no y are valid
            if (xStart == 0)
            {
                yield return new Vector2D(0, 0);
                ++xStart;
            }
            // Columns x run from xStart up to ceil(End) - 1.
            foreach (var x in xStart.Range((int)Math.Ceiling(End), 1))
            {
                int yStart = 1;
                // Example: Start 5 and x 3 give yStart = ceil(sqrt(25 - 9)) = 4, so (3, 4),
                // exactly 5 from the origin, is included.
                if (x < Start)
                    yStart = (int)Math.Ceiling(Math.Sqrt(Start * Start - x * x));
                double yEndD = x; //X * Root(2) is when Y = X, Any larger y, no x are valid
                // Once x times zaldarel.Root2 exceeds End, the circle of radius End bounds y
                // instead of the diagonal.
                if (yEndD * zaldarel.Root2 > End)
                    yEndD = Math.Sqrt(End * End - x * x);
                // Each (x, y) gives eight points: its four sign patterns and the four of the
                // swapped pair.
                foreach (var y in yStart.Range((int)Math.Ceiling(yEndD), 1))
                {
                    yield return new Vector2D(x, y);
                    yield return new Vector2D(-x, y);
                    yield return new Vector2D(x, -y);
                    yield return new Vector2D(-x, -y);
                    yield return new Vector2D(y, x);
                    yield return new Vector2D(-y, x);
                    yield return new Vector2D(y, -x);
                    yield return new Vector2D(-y, -x);
                }
            }
            // The diagonal is emitted on its own with four sign patterns, because swapping would
            // repeat it.
            foreach (var i in xStart.Range((int)Math.Ceiling(End / zaldarel.Root2), 1)) //For x = y, Any x less than X= Root(2)(End) 
            {
                yield return new Vector2D(i, i);
                yield return new Vector2D(-i, i);
                yield return new Vector2D(i, -i);
                yield return new Vector2D(-i, -i);
            }
            // Axis points run from max(1, ceil(Start)) to ceil(End) - 1. Start 5 and End 7 give 5
            // and 6, while an End of 7.1 would also give 7.
            foreach (var i in Math.Max(1, (int)Math.Ceiling(Start)).Range((int)Math.Ceiling(End), 1)) //x or y
            {
                yield return new Vector2D(i, 0);
                yield return new Vector2D(-i, 0);
                yield return new Vector2D(0, i);
                yield return new Vector2D(0, -i);
            }
        }
        /// <summary>
        /// Integer radii go through the float overload.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing2D(this int Start, int End) => RangeRing2D((float)Start, (float)End);

        /// <summary>
        /// Moves the ring from the origin to Position; the float and double overloads below do the
        /// same.
        /// </summary>
        public static IEnumerable<Vector2D> RangeRing(this Vector2D Position, int Start, int End)
        {
            foreach (var v in Start.RangeRing2D(End))
                yield return v + Position;
        }

        public static IEnumerable<Vector2D> RangeRing(this Vector2D Position, float Start, float End)
        {
            foreach (var v in Start.RangeRing2D(End))
                yield return v + Position;
        }
        public static IEnumerable<Vector2D> RangeRing(this Vector2D Position, double Start, double End)
        {
            foreach (var v in Start.RangeRing2D(End))
                yield return v + Position;
        }
        /// <summary>
        /// Float counterpart of the double shell builder that follows. zStart and zEnd are doubles,
        /// so the slices use the double RangeRing2D.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing3D(this float Start, float End)
        {
            if (Start == End)
                yield break;
            if (Start < 0) Start = -Start;
            if (End < 0) End = -End;
            if (End < Start)
                (End, Start) = (Start, End);
            foreach (var z in ((int)Math.Ceiling(End)).Range())
            {
                double zStart = 0;
                if (z < Start)
                    zStart = Math.Sqrt(Start * Start - z * z);
                double zEnd = Math.Sqrt(End * End - z * z);
                foreach (var v in zStart.RangeRing2D(zEnd))
                {
                    yield return new Vector3D(v.x, v.y, z);
                    if (z != 0)
                        yield return new Vector3D(v.x, v.y, -z);
                }
            }
        }
        /// <summary>
        /// Builds the shell by z slices from 0 to ceil(End) - 1, and mirrors each slice to -z.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing3D(this double Start, double End)
        {
            if (Start == End)
                yield break;
            if (Start < 0) Start = -Start;
            if (End < 0) End = -End;
            if (End < Start)
                (End, Start) = (Start, End);
            foreach (var z in ((int)Math.Ceiling(End)).Range())
            {
                double zStart = 0;
                // Example: Start 5, End 7 and z 3 give slice radii sqrt(16) = 4 and sqrt(40) ≈
                // 6.32. Once z reaches Start, the inner radius stays 0.
                if (z < Start)
                    zStart = Math.Sqrt(Start * Start - z * z);
                double zEnd = Math.Sqrt(End * End - z * z);
                foreach (var v in zStart.RangeRing2D(zEnd))
                {
                    // The z = 0 slice is emitted once, and other slices also at -z.
                    yield return new Vector3D(v.x, v.y, z);
                    if (z != 0)
                        yield return new Vector3D(v.x, v.y, -z);
                }
            }
        }
        /// <summary>
        /// Integer radii go through the float overload.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing3D(this int Start, int End) => RangeRing3D((float)Start, (float)End);

        /// <summary>
        /// Moves the shell from the origin to Position; the float and double overloads below do the
        /// same.
        /// </summary>
        public static IEnumerable<Vector3D> RangeRing(this Vector3D Position, int Start, int End)
        {
            foreach (var v in Start.RangeRing3D(End))
                yield return v + Position;
        }
        public static IEnumerable<Vector3D> RangeRing(this Vector3D Position, float Start, float End)
        {
            foreach (var v in Start.RangeRing3D(End))
                yield return v + Position;
        }
        public static IEnumerable<Vector3D> RangeRing(this Vector3D Position, double Start, double End)
        {
            foreach (var v in Start.RangeRing3D(End))
                yield return v + Position;
        }
        /// <summary>
        /// Milliseconds since 1970-01-01 of the given time.
        /// </summary>
        public static long ToTimestampMilliseconds(this DateTime t) => zaldarel.ToTimestampMilliseconds(t);
        /// <summary>
        /// The long that ToByte wrote, in the same byte order.
        /// </summary>
        public static long ToLong(this IEnumerable<byte> b) => b.FromByte<long>();
        /// <summary>
        /// Merges voxel values until at most compressToMaxTypeCount distinct values remain. Each
        /// round, every type finds its nearest other type, and the merge is scored as that distance
        /// times the nearest type's cell count. The cheapest type's positions then move into its
        /// nearest type. At the end the grid is cleared and rewritten from the merged groups.
        /// </summary>
        public static void Compress<T>(this IMatrix3DInf<T> Voxel, int compressToMaxTypeCount, Func<T, T, double> distanceFunc)
        {
            // Inverts the grid into a map from value to positions, using the position/value pairs
            // the grid enumerates.
            Dictionary<T, List<Vector3D>> posByType = new Dictionary<T, List<Vector3D>>();
            foreach (var (v, t) in Voxel)
                if (posByType.ContainsKey(t))
                    posByType[t].Add(v);
                else
                    posByType.Add(t, new List<Vector3D>() { v });
            // Nothing changes when the distinct values already fit within the limit.
            if (posByType.Keys.Count <= compressToMaxTypeCount)
                return;
            List<List<double>> DistanceMap = new List<List<double>>(posByType.Count);
            var types = posByType.Keys.ToList();
            var typePosDistanceFrom = new List<ValueTuple<int, double, int>>();
            // DistanceMap is a square matrix whose rows and columns are indexed like types.
            foreach (var x in types.Index())
                DistanceMap.Add(new List<double>(new double[posByType.Count]));
            // Row i fills the cells j > i and mirrors them into row j, so distanceFunc runs once
            // per unordered pair and is treated as symmetric. The diagonal is double.MaxValue so a
            // type never picks itself. Rows are filled in parallel, and each cell is written from
            // one iteration.
            Parallel.ForEach(types.Index(),
                i =>
                {
                    var di = DistanceMap[i];
                    di[i] = double.MaxValue;
                    foreach (var j in (i + 1).Range(types.Count))
                    {
                        var ij = distanceFunc(types[i], types[j]);
                        di[j] = ij;
                        DistanceMap[j][i] = ij;
                    }
                });
            do
            {
                // For each remaining type this finds its nearest type through the row's MinIndex,
                // then scores it as distance times that nearest type's cell count. The shared list
                // is locked because parallel iterations add to it concurrently.
                Parallel.ForEach(types.Index(), Index =>
                {
                    var thisDistance = DistanceMap[Index];
                    var minIndex = thisDistance.MinIndex();
                    var fromType = types[minIndex];
                    var score = thisDistance[minIndex] * posByType[fromType].Count;
                    lock (typePosDistanceFrom)
                    {
                        typePosDistanceFrom.Add(ValueTuple.Create(Index, score, minIndex));
                    }
                });
                // Sorted ascending by score, so entry 0 is the cheapest merge.
                typePosDistanceFrom.Sort((a, b) => a.Item2.CompareTo(b.Item2));
                var Key0 = types[typePosDistanceFrom[0].Item1];
                var Key1 = types[typePosDistanceFrom[0].Item3];
                posByType[Key1].AddRange(posByType[Key0]);
                posByType.Remove(Key0);

                // The merged type's row and column are removed and types shrinks with them, which
                // keeps row, column and type indices aligned for the next round.
                int FromI = typePosDistanceFrom[0].Item1;
                DistanceMap.RemoveAt(FromI);
                Parallel.ForEach(DistanceMap, i => i.RemoveAt(FromI));
                types.RemoveAt(FromI);
                // Cleared so that the next round scores only the remaining types.
                typePosDistanceFrom.Clear();
            }
            while (types.Count > compressToMaxTypeCount);
            // The grid is rebuilt from the merged groups, largest group first.
            Voxel.Clear();
            var sortedGroups = posByType.ToList();
            sortedGroups.Sort((a, b) => -a.Value.Count.CompareTo(b.Value.Count));
            foreach (var t in sortedGroups)
                Voxel.Set(t.Key, t.Value, false);
        }

        /// <summary>
        /// Sequential variant of Compress. The matrix keeps its size, and a merged type is cut off
        /// by setting its row and column to double.MaxValue, so indices into types stay fixed.
        /// typePosDistanceFrom lists the types still in play.
        /// </summary>
        public static void Compress2<T>(this IMatrix3DInf<T> Voxel, int compressToMaxTypeCount, Func<T, T, double> distanceFunc)
        {
            Dictionary<T, List<Vector3D>> posByType = new Dictionary<T, List<Vector3D>>();
            foreach (var (v, t) in Voxel)
                if (posByType.ContainsKey(t))
                    posByType[t].Add(v);
                else
                    posByType.Add(t, new List<Vector3D>() { v });
            if (posByType.Keys.Count <= compressToMaxTypeCount)
                return;
            double[][] DistanceMap = new double[posByType.Count][];
            var types = posByType.Keys.ToArray();
            Dictionary<T, int> TIndex = new Dictionary<T, int>();
            var typePosDistanceFrom = new List<ValueTuple<int, double, int>>();
            foreach (var x in types.Index())
                DistanceMap[x] = new double[posByType.Count];
            // Fills the symmetric matrix as Compress does, and seeds one placeholder entry per
            // type, which is rescored at the top of each round.
            foreach (var i in types.Index())
            {
                var di = DistanceMap[i];
                TIndex.Add(types[i], i);
                di[i] = double.MaxValue;
                foreach (var j in (i + 1).Range(types.Length))
                {
                    var ij = distanceFunc(types[i], types[j]);
                    di[j] = ij;
                    DistanceMap[j][i] = ij;
                }
                typePosDistanceFrom.Add(ValueTuple.Create(i, 0d, 0));
            }
            do
            {
                // Scores each live type as the distance to its nearest column times that nearest
                // type's cell count.
                foreach (var i in typePosDistanceFrom.Index())
                {
                    var index = typePosDistanceFrom[i].Item1;
                    var thisDistance = DistanceMap[index];
                    var minIndex = thisDistance.MinIndex();
                    var fromType = types[minIndex];
                    typePosDistanceFrom[i] = ValueTuple.Create(index, thisDistance[minIndex] * posByType[fromType].Count, minIndex);
                }
                typePosDistanceFrom.Sort((a, b) => a.Item2.CompareTo(b.Item2));
                var Key0 = types[typePosDistanceFrom[0].Item1];
                var Key1 = types[typePosDistanceFrom[0].Item3];
                posByType[Key1].AddRange(posByType[Key0]);
                posByType.Remove(Key0);
                // After the merge, the source type can no longer be nearest to anything, nor pick
                // a target.
                foreach (var i in types.Index())
                {
                    DistanceMap[i][typePosDistanceFrom[0].Item1] = double.MaxValue;
                    DistanceMap[typePosDistanceFrom[0].Item1][i] = double.MaxValue;
                }
                // After sorting, entry 0 is the merged type, so removing it leaves the live types;
                // the loop ends once their count is within the limit.
                typePosDistanceFrom.RemoveAt(0);
            }
            while (typePosDistanceFrom.Count > compressToMaxTypeCount);
            Voxel.Clear();
            var sortedGroups = posByType.ToList();
            sortedGroups.Sort((a, b) => -a.Value.Count.CompareTo(b.Value.Count));
            foreach (var t in sortedGroups)
                Voxel.Set(t.Key, t.Value, false);
        }
        /// <summary>
        /// Yields every set (non-default) cell in x, y, z order.
        /// </summary>
        public static IEnumerable<(Vector3D pos, T value)> Range<T>(this IMatrix3D<T> Voxel) =>
            Range(Voxel, new Vector3D(0, 0, 0), Voxel.Size);
        /// <summary>
        /// Walks the box from Min (inclusive) to Max (exclusive), clamped to the grid, and skips
        /// cells that are not set, so only stored cells are returned.
        /// </summary>
        public static IEnumerable<(Vector3D pos, T value)> Range<T>(this IMatrix3D<T> Voxel, Vector3D Min, Vector3D Max)
        {
            // The loops clamp Min to 0 and Max to Size per axis, so a box partly outside the grid
            // is cut down and one fully outside yields nothing.
            var Size = Voxel.Size;
            for (int z = Math.Max(Min.z, 0); z < Math.Min(Max.z, Size.z); z++)
                for (int y = Math.Max(Min.y, 0); y < Math.Min(Max.y, Size.y); y++)
                    for (int x = Math.Max(Min.x, 0); x < Math.Min(Max.x, Size.x); x++)
                    {
                        var v = Voxel[x, y, z];
                        // A cell counts as unset when IsDefault is true for its value, so a stored
                        // default value is skipped like an empty cell.
                        if (!v.IsDefault())
                            yield return (new Vector3D(x, y, z), v);
                    }
        }
        /// <summary>
        /// Axis 0, 1 and 2 pick the fixed coordinate as x, y or z. Any other value throws.
        /// </summary>
        public static IEnumerable<(Vector3D pos, T value)> Face<T>(this IMatrix3D<T> Voxel, byte Axis, int Position) {
            // Axis is a byte, so negative values cannot occur and only values above 2 need
            // rejecting.
            if (Axis > 2) throw new ArgumentException("Unexpected Axis Value: " + Axis);
            // Example: Axis 1 and Position 4 on a grid of size (8, 8, 8) give Min (0, 4, 0) and
            // Max (8, 5, 8), the single layer y = 4.
            var Min = new Vector3D(Axis == 0 ? Position : 0, Axis == 1 ? Position : 0, Axis == 2 ? Position : 0);
            var Max = new Vector3D(Axis == 0 ? Position + 1 : Voxel.Size.x, Axis == 1 ? Position + 1 : Voxel.Size.y, Axis == 2 ? Position + 1 : Voxel.Size.z);
            return Range(Voxel, Min, Max);
        }
        /// <summary>
        /// The key of the chunk holding (x, y, z): floor(position / ChunkSize) per axis.
        /// </summary>
        internal static Vector3D ChunkKey(int x, int y, int z, int ChunkSize) => new Vector3D(Num.Extension.Divide(x, ChunkSize), Num.Extension.Divide(y, ChunkSize), Num.Extension.Divide(z, ChunkSize));
        /// <summary>
        /// Of the given chunk keys, those whose chunks meet the box Min (inclusive) to Max
        /// (exclusive).
        /// </summary>
        internal static Vector3D[] ChunksMeeting(IEnumerable<Vector3D> keys, int ChunkSize, Vector3D Min, Vector3D Max)
        {
            var kMin = ChunkKey(Min.x, Min.y, Min.z, ChunkSize);
            // Max is exclusive, so its last cell, Max - 1, decides the last chunk. Example:
            // ChunkSize 16, Min (0, 0, 0) and Max (16, 16, 16) give kMin and kMax both (0, 0, 0),
            // a single chunk; Max (17, 16, 16) would add chunk (1, 0, 0).
            var kMax = ChunkKey(Max.x - 1, Max.y - 1, Max.z - 1, ChunkSize);
            return keys.Where(k => k.x >= kMin.x && k.y >= kMin.y && k.z >= kMin.z && k.x <= kMax.x && k.y <= kMax.y && k.z <= kMax.z).ToArray();
        }
        /// <summary>
        /// pos in the chunk's own coordinates, clamped to 0..ChunkSize per axis.
        /// </summary>
        internal static Vector3D InChunk(Vector3D chunk, Vector3D pos, int ChunkSize)
        {
            var l = pos - chunk * ChunkSize;
            // The upper clamp is ChunkSize, not ChunkSize - 1, so an exclusive end can land on the
            // chunk's far edge. Example: chunk (1, 0, 0), ChunkSize 16 and pos (20, 3, 40) give
            // (4, 3, 16).
            return new Vector3D(Math.Clamp(l.x, 0, ChunkSize), Math.Clamp(l.y, 0, ChunkSize), Math.Clamp(l.z, 0, ChunkSize));
        }
        /// <summary>
        /// Pastes Operator into Voxel with its origin at Pos, walking its cells 0..Size-1; default
        /// cells clear the target only with EmptyAsRemove, and positions that inside rejects are
        /// skipped.
        /// </summary>
        internal static void Paste<T>(this IMatrix3DInf<T> Voxel, IMatrix3D<T> Operator, Vector3D Pos, bool EmptyAsRemove, Func<int, int, int, bool> inside = null)
        {
            var s = Operator.Size;
            for (int z = 0; z < s.z; z++)
                for (int y = 0; y < s.y; y++)
                    for (int x = 0; x < s.x; x++)
                    {
                        var v = Operator[x, y, z];
                        // Default cells are written through only with EmptyAsRemove, which lets
                        // them clear targets.
                        if (v.IsDefault() && !EmptyAsRemove) continue;
                        // inside is asked with target coordinates, Pos plus the cell offset, not
                        // Operator's own coordinates.
                        if (inside != null && !inside(Pos.x + x, Pos.y + y, Pos.z + z)) continue;
                        Voxel[Pos.x + x, Pos.y + y, Pos.z + z] = v;
                    }
        }
        /// <summary>
        /// Pastes Operator into the sampled grid with its origin at pos; default cells clear the
        /// target only with emptyAsRemove. With removeSample, samples no cell references any more
        /// are removed, as Set(T, ...) does.
        /// </summary>
        public static void Set<T>(this StaticVoxelSampled<T> Voxel, Matrix3DInf<T>.ISample Sample, IMatrix3D<T> Operator, Vector3D pos, bool emptyAsRemove, bool removeSample)
        {
            // Gathers the sample indices that the writes overwrite, as candidates for removal.
            var old = new HashSet<int>();
            var s = Operator.Size;
            for (int z = 0; z < s.z; z++)
                for (int y = 0; y < s.y; y++)
                    for (int x = 0; x < s.x; x++)
                    {
                        var v = Operator[x, y, z];
                        if (v.IsDefault() && !emptyAsRemove) continue;
                        var p = new Vector3D(pos.x + x, pos.y + y, pos.z + z);
                        // Positions outside the grid are skipped only when it does not tile; with
                        // Tiling, every position goes to Index.
                        if (!Voxel.Tiling && !Voxel.IndexValid(p)) continue;
                        old.Add(Voxel.Element[Voxel.Index(p)]);
                        // The cell stores the sample's index for v, not v itself.
                        Voxel.Element[Voxel.Index(p)] = Sample.IndexOf(v);
                    }
            if (!removeSample) return;
            // -1 is kept out of the removal set, and the next step drops indices still held by
            // some cell, so only unreferenced indices reach Sample.Remove.
            old.Remove(-1);
            foreach (var e in Voxel.Element) old.Remove(e);
            Sample.Remove(old);
        }
        /// <summary>
        /// The cell nearest to a real position: each coordinate rounds half up.
        /// </summary>
        public static T ElementAt<T>(this IMatrix3DInf<T> Voxel, double x, double y, double z) =>
            Voxel[(int)Math.Floor(x + 0.5), (int)Math.Floor(y + 0.5), (int)Math.Floor(z + 0.5)];
        /// <summary>
        /// Each coordinate rounds half up: 2.5 maps to 3 and -2.5 to -2.
        /// </summary>
        public static T ElementAt<T>(this IMatrixInf<T> Matrix, double x, double y) =>
            Matrix[(int)Math.Floor(x + 0.5), (int)Math.Floor(y + 0.5)];
        /// <summary>
        /// Forwards the components of pos.
        /// </summary>
        internal static List<IPolygon<T>> VoxelSurface<T>(in Vector3D pos, 
            bool left, bool right, bool down, bool up, bool back, bool forward) where T : IComparable<T>
            => VoxelSurface<T>(pos.x, pos.y, pos.z, left, right, down, up, back, forward);
        /// <summary>
        /// Builds one quad per flagged side of the unit cube from (x, y, z) to (x + 1, y + 1, z +
        /// 1), with corners converted to T through To&lt;int, T&gt;. With no flags, an empty list
        /// returns before any conversion runs. Left and right are the x faces, down and up the y
        /// faces, and back and forward the z faces.
        /// </summary>
        internal static List<IPolygon<T>> VoxelSurface<T>(int x, int y, int z,
            bool left, bool right, bool down, bool up, bool back, bool forward) where T : IComparable<T> {
            List<IPolygon<T>> l = new List<IPolygon<T>>();
            if (!(left | right | down | up | back | forward))
                return l;
            var x1 = To<int, T>(x);
            var y1 = To<int, T>(y);
            var z1 = To<int, T>(z);
            var x2 = To<int, T>(x + 1);
            var y2 = To<int, T>(y + 1);
            var z2 = To<int, T>(z + 1);
            if (left)
                l.Add(new Polygon<T>(new[] { new Vector<T>(x1, y1, z1), new Vector<T>(x1, y1, z2), new Vector<T>(x1, y2, z2), new Vector<T>(x1, y2, z1) }));
            if (right)
                l.Add(new Polygon<T>(new[] { new Vector<T>(x2, y1, z1), new Vector<T>(x2, y2, z1), new Vector<T>(x2, y2, z2), new Vector<T>(x2, y1, z2) }));
            if (down)
                l.Add(new Polygon<T>(new[] { new Vector<T>(x1, y1, z1), new Vector<T>(x2, y1, z1), new Vector<T>(x2, y1, z2), new Vector<T>(x1, y1, z2) }));
            if (up)
                l.Add(new Polygon<T>(new[] { new Vector<T>(x1, y2, z1), new Vector<T>(x1, y2, z2), new Vector<T>(x2, y2, z2), new Vector<T>(x2, y2, z1) }));
            if (back)
                l.Add(new Polygon<T>(new[] { new Vector<T>(x1, y1, z1), new Vector<T>(x1, y2, z1), new Vector<T>(x2, y2, z1), new Vector<T>(x2, y1, z1) }));
            if (forward)
                l.Add(new Polygon<T>(new[] { new Vector<T>(x1, y1, z2), new Vector<T>(x2, y1, z2), new Vector<T>(x2, y2, z2), new Vector<T>(x1, y2, z2) }));
            return l;
        }
        /// <summary>
        /// Builds a mesh for an unbounded grid. Each cell the grid enumerates gets a face on every
        /// side whose neighbour is default, and neighbours are read without a bounds check. The
        /// combine step then merges the quads.
        /// </summary>
        public static Mesh<MeshT> ToMesh<T, MeshT>(this IMatrix3DInf<T> voxel) where MeshT : IComparable<MeshT>
        {
            List<IPolygon<MeshT>> l = new List<IPolygon<MeshT>>();
            foreach (var x in voxel)
            {
                var pos = x.Item1;
                var left = voxel[pos.x - 1, pos.y, pos.z].IsDefault();
                var right = voxel[pos.x + 1, pos.y, pos.z].IsDefault();
                var down = voxel[pos.x, pos.y - 1, pos.z].IsDefault();
                var up = voxel[pos.x, pos.y + 1, pos.z].IsDefault();
                var back = voxel[pos.x, pos.y, pos.z - 1].IsDefault();
                var forward = voxel[pos.x, pos.y, pos.z + 1].IsDefault();
                l.AddRange(VoxelSurface<MeshT>(pos.x, pos.y, pos.z, left, right, down, up, back, forward));
            }
            l = Mesh<MeshT>.Combine.CombineWithoutAlignBreakPoint(l);
            return new Mesh<MeshT>(l);
        }

        /// <summary>
        /// Builds a mesh for a bounded grid. A cell on the grid edge exposes its outer face without
        /// reading the neighbour, which keeps indices within 0 to Size - 1, and default cells are
        /// skipped.
        /// </summary>
        public static Mesh<MeshT> ToMesh<T, MeshT>(this IMatrix3D<T> voxel) where MeshT : IComparable<MeshT>
        {
            List<IPolygon<MeshT>> l = new List<IPolygon<MeshT>>();
            var Size = voxel.Size;
            foreach (var x in Size.x.Range())
            {
                bool xlb = x == 0;
                bool xrb = x == Size.x - 1;
                foreach (var y in Size.y.Range())
                {
                    bool ylb = y == 0;
                    bool yrb = y == Size.y - 1;
                    foreach (var z in Size.z.Range())
                    {
                        var value = voxel[x, y, z];
                        if (value.IsDefault()) continue;
                        bool zlb = z == 0;
                        bool zrb = z == Size.z - 1;

                        var left = xlb || voxel[x-1, y, z].IsDefault();
                        var right = xrb || voxel[x+1, y, z].IsDefault();
                        var down = ylb || voxel[x, y-1, z].IsDefault();
                        var up = yrb || voxel[x, y+1, z].IsDefault();
                        var back = zlb || voxel[x, y, z-1].IsDefault();
                        var forward = zrb || voxel[x, y, z+1].IsDefault();
                        
                        l.AddRange(VoxelSurface<MeshT>(x, y, z, left, right, down, up, back, forward));
                    }
                }
            }
            l = Mesh<MeshT>.Combine.CombineWithoutAlignBreakPoint(l);
            return new Mesh<MeshT>(l);
        }

        public static (MeshSub<MeshT>, T[]) ToMeshByType<T, MeshT>(this IMatrix3DInf<T> voxel) where MeshT : IComparable<MeshT>
        {
            // Decided once from T itself, so the cast below is attempted only when T implements
            // Voxel.IIsSolid.
            bool isSolid = typeof(Voxel.IIsSolid).IsAssignableFrom(typeof(T));
            Dictionary<T, List<IPolygon<MeshT>>> l = new Dictionary<T, List<IPolygon<MeshT>>>();
            foreach (var x in voxel)
            {
                var pos = x.Item1;
                var val = x.Item2;
                // Cells whose value reports IsSolid as true contribute no faces.
                if (isSolid && ((Voxel.IIsSolid)val).IsSolid)
                    continue;
                // Only default neighbours expose a face, so the side between two different
                // non-default values produces a face in neither group.
                var left = voxel[pos.x - 1, pos.y, pos.z].IsDefault();
                var right = voxel[pos.x + 1, pos.y, pos.z].IsDefault();
                var down = voxel[pos.x, pos.y - 1, pos.z].IsDefault();
                var up = voxel[pos.x, pos.y + 1, pos.z].IsDefault();
                var back = voxel[pos.x, pos.y, pos.z - 1].IsDefault();
                var forward = voxel[pos.x, pos.y, pos.z + 1].IsDefault();
                var M = VoxelSurface<MeshT>(in pos, left, right, down, up, back, forward);
                if (M.Count == 0)
                    continue;
                if (!l.ContainsKey(val))
                    l.Add(val, new List<IPolygon<MeshT>>(M));
                else
                    l[val].AddRange(M);
            }
            // With no faces at all, the result is default: a null mesh and a null array.
            if (l.Count == 0)
                return default;
            var Ps = new List<List<IPolygon<MeshT>>>();
            var Ts = new List<T>();
            // Ps and Ts are built in step, so the polygons at index i belong to the value Ts[i].
            foreach (var kv in l)
            {
                var l2 = new List<IPolygon<MeshT>>();
                foreach(var y in Mesh<MeshT>.Combine.CombineNonCompleteMeshWithoutAlignBreakPoint(kv.Value))
                    l2.Add(y.Simplified);
                Ps.Add(l2);
                Ts.Add(kv.Key);
            }
            return (new MeshSub<MeshT>(Ps), Ts.ToArray());
        }

        /// <summary>
        /// Empty; calling it forces the static constructor, and with it zaldarel.Init, to have run.
        /// </summary>
        public static void Init()
        {
        }
        /// <summary>
        /// Tries s as a full type name in each loaded assembly first, then falls back to matching
        /// the simple name across their types. The first hit in GetAssemblies order wins, and null
        /// means no match.
        /// </summary>
        public static Type ToType(this string s)
        {
            Type type = null;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
                if ((type = assembly.GetType(s)) != null)
                    return type;
            foreach (var assembly in assemblies)
                foreach (var t in assembly.GetTypes())
                    if (t.Name.Equals(s))
                        return t;
            return type;
        }
        /// <summary>
        /// A null sequence maps to null instead of throwing.
        /// </summary>
        public static string ToBase64(this IEnumerable<byte> Byte)
        {
            if (Byte == null)
                return null;
            return Convert.ToBase64String(Byte.ToArray());
        }
        /// <summary>
        /// A null string maps to null; text that is not valid Base64 makes Convert.FromBase64String
        /// throw FormatException.
        /// </summary>
        public static IEnumerable<byte> FromBase64(this string Base64)
        {
            if (Base64 == null)
                return null;
            return Convert.FromBase64String(Base64);
        }
        /// <summary>
        /// The result lies in [Min, Max) when Min &lt; Max and equals Min when the bounds are
        /// equal; reversed bounds are swapped by recursion. Example: Min 10, Max 20 and NextDouble
        /// 0.37 give offset 3 and result 13.
        /// </summary>
        public static long NextLong(this Random r, long Min = 0, long Max = long.MaxValue)
        {
            if (Min > Max)
                return r.NextLong(Max, Min);
            // The span is taken as unsigned, so it cannot overflow.
            ulong span = unchecked((ulong)(Max - Min));
            // The span is scaled through a double, which carries 53 bits, so for very large spans
            // not every offset can be produced.
            ulong offset = (ulong)(span * r.NextDouble());
            // Rounding in the product can reach span itself, so it is pulled back to span - 1 to
            // keep Max exclusive.
            if (offset >= span && span > 0) offset = span - 1;
            return unchecked(Min + (long)offset);
        }
        /// <summary>
        /// Compares the counts first, then the elements pairwise with the default comparer, so both
        /// sequences are enumerated twice.
        /// </summary>
        public static bool EnumerableEquals<T>(this IEnumerable<T> a, IEnumerable<T> b)
        {
            if (a.Count() != b.Count())
                return false;
            var ea = a.GetEnumerator();
            var eb = b.GetEnumerator();
            while (ea.MoveNext() && eb.MoveNext())
                if (!EqualityComparer<T>.Default.Equals(ea.Current, eb.Current))
                    return false;
            return true;
        }
        public static bool IsEqual<T>(this T a, T b) => EqualityComparer<T>.Default.Equals(a, b);
        /// <summary>
        /// T, not the runtime type, decides the result. A null or null-equal value is default, and
        /// for a reference or Nullable T any other value is not. For a value-type T, a is compared
        /// with a new default instance. T cannot be inferred from the object parameter, so callers
        /// must name it.
        /// </summary>
        public static bool IsDefault<T>(this object a)
        {
            if (a == null || a.Equals(null))
                return true;
            Type type = typeof(T);
            if (!type.IsValueType)
                return false;
            if (Nullable.GetUnderlyingType(type) != null)
                return false;
            return a.Equals(Activator.CreateInstance(type));
        }
        /// <summary>
        /// Without a type, the runtime type is used. A boxed Nullable arrives as its underlying
        /// value or null, so the Nullable branch matters only when type is passed. Class instances
        /// are never default; a boxed 0 is default, a boxed 1 is not.
        /// </summary>
        public static bool IsDefault(this object a, Type type = null)
        {
            if (a == null || a.Equals(null))
                return true;
            type = type ?? a.GetType();
            if (!type.IsValueType)
                return false;
            if (Nullable.GetUnderlyingType(type) != null)
                return false;
            return a.Equals(Activator.CreateInstance(type));
        }
        /// <summary>
        /// Value types get a new zero instance, and every other type gets null.
        /// </summary>
        public static object Default(this Type type)
        {
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            return null;
        }
        /// <summary>
        /// Runs the actions in order and skips null entries; an exception from one action stops the
        /// rest.
        /// </summary>
        public static void Invoke(this IEnumerable<Action> v)
        {
            foreach (var action in v)
                action?.Invoke();
        }
        /// <summary>
        /// The same rule holds for each arity up to nine, with every action getting the same
        /// arguments.
        /// </summary>
        public static void Invoke<T1>(this IEnumerable<Action<T1>> v, T1 t1)
        {
            foreach (var action in v)
                action?.Invoke(t1);
        }
        public static void Invoke<T1, T2>(this IEnumerable<Action<T1, T2>> v, T1 t1, T2 t2)
        {
            foreach (var action in v)
                action?.Invoke(t1, t2);
        }
        public static void Invoke<T1, T2, T3>(this IEnumerable<Action<T1, T2, T3>> v, T1 t1, T2 t2, T3 t3)
        {
            foreach (var action in v)
                action?.Invoke(t1, t2, t3);
        }
        public static void Invoke<T1, T2, T3, T4>(this IEnumerable<Action<T1, T2, T3, T4>> v, T1 t1, T2 t2, T3 t3, T4 t4)
        {
            foreach (var action in v)
                action?.Invoke(t1, t2, t3, t4);
        }
        public static void Invoke<T1, T2, T3, T4, T5>(this IEnumerable<Action<T1, T2, T3, T4, T5>> v, T1 t1, T2 t2, T3 t3, T4 t4, T5 t5)
        {
            foreach (var action in v)
                action?.Invoke(t1, t2, t3, t4, t5);
        }
        public static void Invoke<T1, T2, T3, T4, T5, T6>(this IEnumerable<Action<T1, T2, T3, T4, T5, T6>> v, T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6)
        {
            foreach (var action in v)
                action?.Invoke(t1, t2, t3, t4, t5, t6);
        }
        public static void Invoke<T1, T2, T3, T4, T5, T6, T7>(this IEnumerable<Action<T1, T2, T3, T4, T5, T6, T7>> v, T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6, T7 t7)
        {
            foreach (var action in v)
                action?.Invoke(t1, t2, t3, t4, t5, t6, t7);
        }
        public static void Invoke<T1, T2, T3, T4, T5, T6, T7, T8>(this IEnumerable<Action<T1, T2, T3, T4, T5, T6, T7, T8>> v, T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6, T7 t7, T8 t8)
        {
            foreach (var action in v)
                action?.Invoke(t1, t2, t3, t4, t5, t6, t7, t8);
        }
        public static void Invoke<T1, T2, T3, T4, T5, T6, T7, T8, T9>(this IEnumerable<Action<T1, T2, T3, T4, T5, T6, T7, T8, T9>> v, T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6, T7 t7, T8 t8, T9 t9)
        {
            foreach (var action in v)
                action?.Invoke(t1, t2, t3, t4, t5, t6, t7, t8, t9);
        }

        /// <summary>
        /// The static constructor calls zaldarel.Init, so that initialisation runs before any
        /// member of this class is used.
        /// </summary>
        static Extension() { zaldarel.Init(); }
        /// <summary>
        /// Caches the converter for each (source, target) type pair; ToFunc fills it and nothing
        /// clears it. A pair with no rule caches a delegate that throws.
        /// </summary>
        static Dictionary<(Type, Type), Func<object, object>> UnsafeToBuffer = new Dictionary<(Type, Type), Func<object, object>>();
        /// <summary>
        /// Typed conversion handed to Cast&lt;T, ToT&gt;.
        /// </summary>
        public static ToT To<T,ToT>(this T a) => Cast<T, ToT>.To(a);
        /// <summary>
        /// Checks the cache first, and identical types map to identity. Otherwise the rules from
        /// Cast.CastRule(to) are tried in order, and the first non-null delegate from MakeDelagate
        /// is cached. Failure is cached too, so a missing conversion shows only when the returned
        /// delegate runs.
        /// </summary>
        public static Func<object, object> ToFunc(this Type from, Type to)
        {
            var tuple = (from, to);
            if (UnsafeToBuffer.ContainsKey(tuple))
                return UnsafeToBuffer[tuple];
            if(from == to)
            {
                UnsafeToBuffer.Add(tuple, x=>x);
                return UnsafeToBuffer[tuple];
            }
            foreach (var x in Cast.CastRule(to))
            {
                var del = x.MakeDelagate(from, to);
                if (del != null)
                {
                    UnsafeToBuffer.Add(tuple, del);
                    return UnsafeToBuffer[tuple];
                }
            }

            UnsafeToBuffer.Add(tuple, (_) => throw new Exception("zaldarel To Convert Method Not Found: " + from.FullName + " To " + to.FullName));
            return UnsafeToBuffer[tuple];
        }
        public static object To(this object o, Type from, Type to) => from.ToFunc(to)(o);
        /// <summary>
        /// The source type is o's runtime type, so a null o throws before any conversion.
        /// </summary>
        public static object To(this object o, Type to) => o.GetType().ToFunc(to)(o);
        #region ISerializable
        /// <summary>
        /// The serializer is looked up by type, defaulting to o's runtime type; passing a base type
        /// writes o as that type.
        /// </summary>
        public static void ToByteStream(this object o, System.IO.Stream stream, Type type = null) => Serialization.Binary.Serializer[type ?? o.GetType()].Serialize(o, stream);
        public static byte[] ToByteStream(this object o, Type type = null) => Serialization.Binary.Serializer[type ?? o.GetType()].Serialize(o);
        /// <summary>
        /// Reads from the stream's current position with the serializer registered for type; a null
        /// type throws before the lookup.
        /// </summary>
        public static object FromByteStream(this System.IO.Stream stream, Type type)
        {
            if (type == null)
                throw new Exception("zaldarel FromByte null Type");
            return Serialization.Binary.Serializer[type].Deserialize(stream);
        }
        /// <summary>
        /// Casts the untyped result, so a mismatched type throws InvalidCastException.
        /// </summary>
        public static T FromByteStream<T>(this System.IO.Stream stream) => (T)stream.FromByteStream(typeof(T));

        /// <summary>
        /// The ref overloads let the serializer fill or replace the object passed in.
        /// </summary>
        public static void FromByteStream(this System.IO.Stream stream, Type type, ref object o)
        {
            if (type == null)
                throw new Exception("zaldarel FromByte null Type");
            Serialization.Binary.Serializer[type].Deserialize(stream, ref o);
        }
        /// <summary>
        /// Applies the same null-type check and lookup to a byte array.
        /// </summary>
        public static object FromByteStream(this byte[] b, Type type)
        {
            if (type == null)
                throw new Exception("zaldarel FromByte null Type");

            return Serialization.Binary.Serializer[type].Deserialize(b);
        }
        public static T FromByteStream<T>(this byte[] b) => (T)b.FromByteStream(typeof(T));

        public static void FromByteStream(this byte[] b, Type type, ref object o)
        {
            if (type == null)
                throw new Exception("zaldarel FromByte null Type");
            Serialization.Binary.Serializer[type].Deserialize(b, ref o);
        }
        #endregion
        #region IJsonSerialize
     
        /// <summary>
        /// JSON counterpart of the binary writers; Indent is passed through to the serializer.
        /// </summary>
        public static void ToJsonStream(this object o, System.IO.Stream stream, Type type = null, bool Indent = false) => Serialization.Json.Serializer[type ?? o.GetType()].Serialize(o, stream, Indent);
        public static string ToJsonStream(this object o, Type type = null, bool Indent = false) => Serialization.Json.Serializer[type ?? o.GetType()].Serialize(o, Indent);

        /// <summary>
        /// Applies the same null-type check as the binary readers before looking up the JSON
        /// serializer.
        /// </summary>
        public static object FromJsonStream(this System.IO.Stream stream, Type type)
        {
            if (type == null)
                throw new Exception("zaldarel FromByte null Type");
            return Serialization.Json.Serializer[type].Deserialize(stream);
        }
        public static T FromJsonStream<T>(this System.IO.Stream stream) => (T)stream.FromJsonStream(typeof(T));

        public static void FromJsonStream(this System.IO.Stream stream, Type type, ref object o)
        {
            if (type == null)
                throw new Exception("zaldarel FromByte null Type");
            Serialization.Json.Serializer[type].Deserialize(stream, ref o);
        }
        /// <summary>
        /// Reads from JSON text instead of a stream, with the same type check.
        /// </summary>
        public static object FromJsonStream(this string b, Type type)
        {
            if (type == null)
                throw new Exception("zaldarel FromByte null Type");

            return Serialization.Json.Serializer[type].Deserialize(b);
        }
        public static T FromJsonStream<T>(this string b) => (T)b.FromJsonStream(typeof(T));

        public static void FromJsonStream(this string b, Type type, ref object o)
        {
            if (type == null)
                throw new Exception("zaldarel FromByte null Type");
            Serialization.Json.Serializer[type].Deserialize(b, ref o);
        }
        #endregion
        /// <summary>
        /// A priority of -1 marks a type as not serializable; any other value counts as
        /// serializable.
        /// </summary>
        internal static bool IsSerializable(this ICustomSerialize self, Type type) => self.SerializablePriority(type) != -1;

        /// <summary>
        /// LEFT_OUTER is spelled with a space for SQL; every other value uses its enum name as is.
        /// </summary>
        public static string ToSQLString(this SQL.JoinType joinType)
        {
            switch (joinType)
            {
                case SQL.JoinType.LEFT_OUTER:
                    return "LEFT OUTER";
                default:
                    return joinType.ToString();
            }
        }
        /// <summary>
        /// Writes the whole array from offset 0.
        /// </summary>
        public static void Write(this System.IO.Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
        /// <summary>
        /// Materialises the sequence into an array first, so it goes out in a single write call.
        /// </summary>
        public static void Write(this System.IO.Stream stream, IEnumerable<byte> buffer)
        {
            byte[] bytes = buffer.ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Allocates exactly count bytes and reads until they are filled or the stream ends.
        /// </summary>
        public static byte[] Read(this System.IO.Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            // With throwOnEndOfStream false, a stream that ends early leaves the remaining bytes 0
            // and the shortfall is not reported.
            stream.ReadAtLeast(buffer, count, false);
            return buffer;
        }
        /// <summary>
        /// Sizes the buffer by Length, not by what remains after Position. Example: Length 100 at
        /// Position 40 gives 100 bytes, with the last 40 left 0. Length needs a stream that
        /// supports it.
        /// </summary>
        public static byte[] Read(this System.IO.Stream stream) => Read(stream, (int)stream.Length);
    }
}
#pragma warning restore SecurityIntelliSenseCS // MS Security rules violation
