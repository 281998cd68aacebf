/*
 * Gathers general helpers in one static class: binary search, min and max searches, an
 * error-function approximation with normal-curve areas, angle and Unix-time conversions, network
 * address helpers, a lookup of the process's top-level window, and a map from CLR types to SQLite
 * column types. Its static constructor runs before any of these is used and registers Fraction
 * conversions and arithmetic in the Cast and Num tables. SortedList keeps items in order by
 * inserting at the BinarySearch position, SortedQueue mirrors a FIFO queue into such a list, and
 * IndexedEnumerable enumerates any type by index and Count.
 */
using Fractions;
using zaldarel.Num;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using static zaldarel.Extension;


namespace zaldarel
{
    public static class zaldarel
    {
        public static float PIf = (float)Math.PI;
        public static double Root2 = Math.Sqrt(2);
        /// <summary>
        /// Returns the index of an item that compares equal, or else the index where Item would go
        /// to keep Sorted in order. For [1, 3, 5] and 4: center 1 holds 3, so small becomes 2;
        /// center 2 holds 5, so big becomes 2 and 2 is returned.
        /// </summary>
        public static int BinarySearch<T>(IEnumerable<T> Sorted,T Item) where T : IComparable<T>
        {
            int small = 0, big = Sorted.Count();
            while (big != small)
            {
                int center = (big + small) >> 1;
                // Only the sign of CompareTo counts; some types return the difference.
                switch (Math.Sign(Sorted.ElementAt(center).CompareTo(Item)))
                {
                    case -1:
                        small = center + 1;
                        break;
                    default:
                        return center;
                    case 1:
                        big = center;
                        break;
                }
            }
            return small;
        }
        public static string ToString(string ip,int port) => ip + ":" + port;
        /// <summary>
        /// Splits at the last colon, so only the text after it is read as the port: "host:8080"
        /// gives ("host", 8080). Without a colon Substring(0, -1) throws, and int.Parse throws on a
        /// port that is not a number.
        /// </summary>
        public static (string ip, int port) ToIPAndPort(string IPandPort)
        {
            int i = IPandPort.LastIndexOf(':');
            return (IPandPort.Substring(0, i), int.Parse(IPandPort.Substring(i + 1)));
        }
        public static double Erf(double x)
        {
            // constants
            double a1 = 0.254829592;
            double a2 = -0.284496736;
            double a3 = 1.421413741;
            double a4 = -1.453152027;
            double a5 = 1.061405429;
            double p = 0.3275911;

            // Save the sign of x
            int sign = 1;
            // The approximation is for x ≥ 0; erf is odd, so it works on |x| and puts the sign
            // back at the end.
            if (x < 0d)
                sign = -1;
            x = Math.Abs(x);

            // A&S formula 7.1.26
            double t = 1d / (1d + p * x);
            double y = 1d - (((((a5 * t + a4) * t) + a3) * t + a2) * t + a1) * t * Math.Exp(-x * x);

            return sign * y;
        }
        /// <summary>
        /// Erf(x/√2)/2 is the area under the standard normal curve from 0 to x, about 0.3413 for x
        /// = 1, and negative for negative x.
        /// </summary>
        public static double GaussianDistributionIntegral(double x) => Erf(x / Math.Sqrt(2)) / 2; 
        /// <summary>
        /// Area between start and end, as the difference of two areas measured from 0.
        /// </summary>
        public static double GaussianDistributionIntegral(double start,double end) => 
            GaussianDistributionIntegral(end) - GaussianDistributionIntegral(start);
        /// <summary>
        /// Scaling both bounds by a gives the area under a normal curve with standard deviation
        /// 1/a, for positive a.
        /// </summary>
        public static double GaussianDistributionIntegral(double start, double end,double a) =>
            GaussianDistributionIntegral(end*a) - GaussianDistributionIntegral(start*a);
        public static float ToRadian(float degree) => degree * (float)(Math.PI / 180.0);
        public static float ToDegree(float radian) => radian * (float)(180.0 / Math.PI);
        public static double ToRadian(double degree) => degree * (Math.PI / 180.0);
        public static double ToDegree(double radian) => radian * (180.0 / Math.PI);
        /// <summary>
        /// The strict comparison keeps the earliest of equal smallest items; an empty array returns
        /// 0.
        /// </summary>
        public static int MinIndex<T>(params T[] Ts) where T : IComparable<T>
        {
            int min = 0;
            for (int i = 1; i < Ts.Length; i++)
                min = Ts[min].CompareTo(Ts[i]) > 0 ? i : min;
            return min;
        }
        /// <summary>
        /// Same search over a sequence through Count() and ElementAt; ties keep the earliest index,
        /// and an empty sequence also gives 0.
        /// </summary>
        public static int MinIndex<T>(this IEnumerable<T> Ts) where T : IComparable<T>
        {
            int min = 0;
            for (int i = 1; i < Ts.Count(); i++)
                min = Ts.ElementAt(min).CompareTo(Ts.ElementAt(i)) > 0 ? i : min;
            return min;
        }
        public static int MinIndex<T>(this IEnumerable<T> Ts, Comparison<T> comparison)
        {
            int min = 0;
            for (int i = 1; i < Ts.Count(); i++)
                min = comparison(Ts.ElementAt(min), Ts.ElementAt(i)) > 0 ? i : min;
            return min;                                    
        }
        /// <summary>
        /// Strict &lt; keeps the earliest of equal largest items.
        /// </summary>
        public static int MaxIndex<T>(params T[] Ts) where T : IComparable<T>
        {
            int max = 0;
            for (int i = 1; i < Ts.Length; i++)
                max = Ts[max].CompareTo(Ts[i]) < 0 ? i : max;
            return max;
        }
        public static int MaxIndex<T>(this IEnumerable<T> Ts) where T : IComparable<T>
        {
            int max = 0;
            for (int i = 1; i < Ts.Count(); i++)
                max = Ts.ElementAt(max).CompareTo(Ts.ElementAt(i)) < 0 ? i : max;
            return max;
        }
        public static int MaxIndex<T>(this IEnumerable<T> Ts, Comparison<T> comparison)
        {
            int max = 0;
            for (int i = 1; i < Ts.Count(); i++)
                max = comparison(Ts.ElementAt(max), Ts.ElementAt(i)) < 0 ? i : max;
            return max;
        }
        /// <summary>
        /// An empty array gives default(T) instead of an index lookup.
        /// </summary>
        public static T Min<T>(params T[] Ts) where T : IComparable<T> => Ts.Length switch { 0 => default, 1 =>Ts[0], _ => Ts[MinIndex(Ts)] };
        public static T Max<T>(params T[] Ts) where T : IComparable<T> => Ts.Length switch { 0 => default, 1 => Ts[0], _ => Ts[MaxIndex(Ts)] };
        public static T Min<T>(this IEnumerable<T> Ts, Comparison<T> comparison)
        {
            switch (Ts.Count())
            {
                case 0:
                    return default;
                case 1:
                    return Ts.First();
            }
            return Ts.ElementAt(MinIndex(Ts, comparison));
        }
        public static T Max<T>(this IEnumerable<T> Ts, Comparison<T> comparison)
        {
            switch (Ts.Count())
            {
                case 0:
                    return default;
                case 1:
                    return Ts.First();
            }
            return Ts.ElementAt(MaxIndex(Ts,comparison));
        }
        /// <summary>
        /// Walks the sequence once, calling comparison once per item, and returns the first item
        /// with the lowest score together with that score; empty input gives a default tuple.
        /// </summary>
        public static (T value, TC score) Min<T, TC>(this IEnumerable<T> Ts, Func<T, TC> comparison) where TC : IComparable<TC>
        {
            var Enumerator = Ts.GetEnumerator();
            if (!Enumerator.MoveNext())
                return default;
            T Min = Enumerator.Current;
            TC MinScore = comparison(Min);
            while (Enumerator.MoveNext())
            {
                T Tmp = Enumerator.Current;
                TC TmpScore = comparison(Tmp);
                if (MinScore.CompareTo(TmpScore) > 0)
                {
                    Min = Tmp;
                    MinScore = TmpScore;
                }
            }
            return (Min,MinScore);
        }
        public static (T value, TC score) Max<T, TC>(this IEnumerable<T> Ts, Func<T, TC> comparison) where TC : IComparable<TC>
        {
            var Enumerator = Ts.GetEnumerator();
            if (!Enumerator.MoveNext())
                return default;
            T Max = Enumerator.Current;
            TC MaxScore = comparison(Max);
            while (Enumerator.MoveNext())
            {
                T Tmp = Enumerator.Current;
                TC TmpScore = comparison(Tmp);
                if (MaxScore.CompareTo(TmpScore) < 0)
                {
                    Max = Tmp;
                    MaxScore = TmpScore;
                }
            }
            return (Max, MaxScore);
        }
        /// <summary>
        /// Scores each item once into a list, finds the lowest score, then lazily yields every item
        /// whose score compares equal to it, in input order; scores 2, 1, 1 yield the second and
        /// third items.
        /// </summary>
        public static IEnumerable<T> MinMulti<T,TC>(this IEnumerable<T> Ts, Func<T, TC> comparison) where TC : IComparable<TC>
        {
            var Scores = Ts.Select(i => (value: i, score: comparison(i))).ToList();
            var min = Min(Scores, (a, b) => a.score.CompareTo(b.score)).score;
            return Scores.Where(i => i.score.CompareTo(min) == 0).Select(i => i.value);
        }
        public static IEnumerable<T> MaxMulti<T, TC>(this IEnumerable<T> Ts, Func<T, TC> comparison) where TC : IComparable<TC>
        {
            var Scores = Ts.Select(i => (value: i, score: comparison(i))).ToList();
            var min = Max(Scores, (a, b) => a.score.CompareTo(b.score)).score;
            return Scores.Where(i => i.score.CompareTo(min) == 0).Select(i => i.value);
        }
        /// <summary>
        /// OrderByDescending is stable, so among equal values the earlier index is taken first; for
        /// [5, 9, 7] and count 2 it picks 9 at 1 and 7 at 2, giving [1, 2].
        /// </summary>
        public static SortedList<int> MaxIndex<T>(this IEnumerable<T> Ts, int count = 1) where T: IComparable<T>
        {
            // The indexes of the count largest values, returned in index order.
            SortedList<int> Indexes = new SortedList<int>();
            foreach (var i in Ts.Select((v, i) => (v, i)).OrderByDescending(t => t.v, Comparer<T>.Create((a, b) => a.CompareTo(b))).Take(count))
                Indexes.Add(i.i);
            return Indexes;
        }
        public static SortedList<int> MinIndex<T>(this IEnumerable<T> Ts, int count = 1) where T : IComparable<T>
        {
            // The indexes of the count smallest values, returned in index order.
            SortedList<int> Indexes = new SortedList<int>();
            foreach (var i in Ts.Select((v, i) => (v, i)).OrderBy(t => t.v, Comparer<T>.Create((a, b) => a.CompareTo(b))).Take(count))
                Indexes.Add(i.i);
            return Indexes;
        }
        /// <summary>
        /// Returns the folder of the main module's file, which need not be the process's current
        /// directory.
        /// </summary>
        public static string ProcessWorkingDirectory()
        {
            var path = Process.GetCurrentProcess().MainModule.FileName;
            return System.IO.Path.GetDirectoryName(path);
        }
        public static IPAddress LocalHost()
        {
            var addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            // Takes the first host address whose text has four dot-separated parts, which is the
            // IPv4 form; null when none has.
            foreach (var address in addressList) if (address.ToString().Split(new char[] { '.' }).Count() == 4) return address;
            return null;
        }
        public static IPAddress ToIPAddress(string domain)
        {
            try
            {
                // Text from the first colon on is dropped as a port; a string that does not parse
                // as an address is resolved through DNS, and the first address returned is used.
                return IPAddress.Parse(domain.Split(':')[0]);
            }
            catch (Exception e)
            {
                return Dns.GetHostEntry(domain.Split(':')[0]).AddressList[0];
            }
        }
        /// <summary>
        /// When time is the default DateTime, UtcNow is used instead; the result is the span since
        /// the Unix epoch.
        /// </summary>
        public static TimeSpan ToTimeSpan(DateTime time=new DateTime()) => 
            (time==new DateTime()?DateTime.UtcNow:time)- new DateTime(1970, 1, 1);
        /// <summary>
        /// The double totals are cast to long, which drops any fraction toward zero.
        /// </summary>
        public static long ToTimestampMilliseconds(DateTime time = new DateTime()) => (long)ToTimeSpan(time == new DateTime() ? DateTime.UtcNow : time).TotalMilliseconds;
        public static long ToTimestampSeconds(DateTime time = new DateTime()) => (long)ToTimeSpan(time == new DateTime() ? DateTime.UtcNow : time).TotalSeconds;
        public static long ToTimestampMinutes(DateTime time = new DateTime()) => (long)ToTimeSpan(time == new DateTime() ? DateTime.UtcNow : time).TotalMinutes;
        public static long ToTimestampMonths(DateTime time = new DateTime())
        {
            if (time == new DateTime())
                time = DateTime.UtcNow;
            // Counts calendar months only, not elapsed time: any day in the third month of the
            // year after the epoch year gives 12 + 2 = 14.
            return (time.Year - 1970) * 12 + (time.Month -1);
        }
        public static List<(string key, string value)> ToStringPairList(SortedDictionary<string, string> dic)
        {
            List<(string, string)> Pairs = new List<(string key, string value)>();
            foreach (var i in dic)
                Pairs.Add((i.Key, i.Value));
            return Pairs;
        }
        static zaldarel()
        {
            // Keeps a Serialize.ByFunc that is already set and creates one only when it is null.
            Serialize.ByFunc = Serialize.ByFunc != null ? Serialize.ByFunc : new Serialize.CustomByFunction();
            #region NumFraction
            // Fills Cast<From, To>.To with a conversion for each pair made of Fraction and a
            // numeric type or string.
            Cast<Fraction, double>.To = (a) => a.ToDouble();
            Cast<Fraction, float>.To = (a) => (float)a.ToDouble();
            // The 16-bit targets go through the 32-bit conversions and are then narrowed by a
            // plain cast.
            Cast<Fraction, ushort>.To = (a) => (ushort)a.ToUInt32();
            Cast<Fraction, short>.To = (a) => (short)a.ToInt32();
            Cast<Fraction, uint>.To = (a) => a.ToUInt32();
            Cast<Fraction, int>.To = (a) => a.ToInt32();
            Cast<Fraction, ulong>.To = (a) => a.ToUInt64();
            Cast<Fraction, long>.To = (a) => a.ToInt64();
            Cast<Fraction, string>.To = (a) => a.ToString();
            Cast<double, Fraction>.To = (a) => Fraction.FromDoubleRounded(a);
            Cast<float, Fraction>.To = (a) => Fraction.FromDoubleRounded(a);
            // The 16-bit sources are widened to int before converting to Fraction.
            Cast<ushort, Fraction>.To = (a) => (Fraction)(int)a;
            Cast<short, Fraction>.To = (a) => (Fraction)(int)a;
            Cast<uint, Fraction>.To = (a) => (Fraction)a;
            Cast<int, Fraction>.To = (a) => (Fraction)a;
            Cast<ulong, Fraction>.To = (a) => (Fraction)a;
            Cast<long, Fraction>.To = (a) => (Fraction)a;
            Cast<string, Fraction>.To = (a) => Fraction.FromString(a);
            Num<Fraction>.Plus = (a, b) => a + b;
            Num<Fraction>.Plus = (a, b) => a + b;
            Num<Fraction>.Minus = (a, b) => a - b;
            Num<Fraction>.Multiply = (a, b) => a * b;
            Num<Fraction>.Divide = (a, b) => a / b;
            Num<Fraction>.Negative = (a) => (Fraction)0 - a;
            Num<Fraction>.Abs = (a) => Fraction.Abs(a);
            Num<Fraction>.One = (Fraction)1;
            Num<Fraction>.Rate = (a, b) => a * new Fraction(b);
            // Starts from zero and adds each Value times its Rate taken as a Fraction, the same
            // product that Rate forms.
            Num<Fraction>.DelegateRateSum = (ValueWithRates) =>
            {
                var ret =(Fraction)0;
                foreach (var (Value,Rate) in ValueWithRates)
                {
                    ret += Value * new Fraction(Rate);
                }
                return ret;
            };
            Serialize.ByFunc.Add(typeof(Fractions.Fraction), typeof(string));
            #endregion
        }
        /// <summary>
        /// Has no body; calling it only makes sure the static constructor, and with it the Fraction
        /// registrations, has run.
        /// </summary>
        public static void Init() { }
        public static IntPtr HWND()
        {
            IntPtr ptrWnd = IntPtr.Zero;
            uint uiPid = (uint)Process.GetCurrentProcess().Id;     // 当前进程 ID
            // The process ID goes in as lParam and ptrWnd is captured, so the callback can record
            // the first top-level window owned by this process.
            bool bResult = Win.EnumWindows(new Win.WNDENUMPROC((hwnd, lParam) =>  // 寻找主窗口，处理所有顶层窗口
            {
                uint uiPid = 0;
                if (Win.GetParent(hwnd) == IntPtr.Zero)        // 只检查无父窗口的窗口
                {
                    Win.GetWindowThreadProcessId(hwnd, ref uiPid);  // 获取窗口所属的进程 ID
                    if (uiPid == lParam)        // 判断是否是目标进程的窗口
                    {
                        ptrWnd = hwnd;          // 当前窗口为目标窗口，保存窗口句柄
                        Win.SetLastError(0);    // 没有错误发生
                        return false;           // 返回 false 以终止枚举所有窗口
                    }
                }
                return true;                    // 继续下一个顶层窗口
            }), uiPid);
            // A false result counts as failure only with a nonzero last error, which is why the
            // callback clears it before stopping; if no window matches, ptrWnd stays IntPtr.Zero.
            if (bResult == false && Marshal.GetLastWin32Error() != 0)
                return IntPtr.Zero;
            else
                return ptrWnd;
        }
        /// <summary>
        /// Matches on the full type name; every other type, unsigned and Boolean types included,
        /// maps to BLOB.
        /// </summary>
        public static string ToSQLiteType(this Type t) =>
            t.FullName switch
            {
                "System.Int16" => "INTEGER",
                "System.Int32" => "INTEGER",
                "System.Int64" => "INTEGER",
                "System.String" => "TEXT",
                "System.Single" => "FLOAT",
                "System.Double" => "DOUBLE",
                _ => "BLOB"
            };
    }
    /// <summary>
    /// While IsSorted is false, as after construction, Add inserts at the BinarySearch position,
    /// which assumes the items are already in order; the collection constructor copies items as
    /// given.
    /// </summary>
    public class SortedList<T> : List<T> where T : IComparable<T>
    {
        /// <summary>
        /// Once Sort, Insert or the indexer setter has run, this stays true, and from then on each
        /// Add appends and sorts the whole list.
        /// </summary>
        public bool IsSorted { get; protected set; }
        public SortedList() : base() { }
        public SortedList(int capacity) : base(capacity) { }
        public SortedList(IEnumerable<T> collection) : base(collection) { }
        public new void Sort() { IsSorted = true; base.Sort(); }
        public new void Add(T item)
        {
            if (IsSorted)
            {
                base.Add(item);
                Sort();
            }
            else
                base.Insert(zaldarel.BinarySearch(this, item), item);
        }
        public new void Insert(int index, T item)
        {
            IsSorted = true;
            base.Insert(index, item);
        }
        public new T this[int index] { get=> base[index]; set { IsSorted = true;base[index] = value; } }
    }
    public class SortedQueue<T> : Queue<T> where T:IComparable<T>
    {
        protected SortedList<T> SortedList;
        public SortedQueue() : base() { SortedList = new SortedList<T>(); }
        public SortedQueue(int capacity) : base(capacity) { SortedList = new SortedList<T>(capacity); }
        /// <summary>
        /// Sorting the mirror sets its IsSorted, so later Enqueue calls append to it and re-sort
        /// it.
        /// </summary>
        public SortedQueue(IEnumerable<T> collection) : base(collection) { SortedList = new SortedList<T>(collection); SortedList.Sort(); }
        public void Enqueue(T item) { base.Enqueue(item);SortedList.Add(item); }
        /// <summary>
        /// Removes the first equal item from the mirror, so duplicates still leave one copy for
        /// each queued item.
        /// </summary>
        public new T Dequeue() { T item =base.Dequeue(); SortedList.Remove(item);return item; }
        /// <summary>
        /// Index 0 is the smallest queued item, not the next one to dequeue.
        /// </summary>
        public T this[int index] => SortedList[index];
    }
    public class IndexedEnumerator<TEnumerable,T>:IEnumerator<T> where TEnumerable:IIndexedEnumerable<T>
    {
        TEnumerable Enumerable;
        int Index;
        public IndexedEnumerator(TEnumerable Enumerable)
        {
            this.Enumerable = Enumerable;
            // Starts before the first item, so MoveNext must be called before Current is read.
            Index = -1;
        }
        public T Current => Enumerable[Index];
        object IEnumerator.Current => Enumerable[Index];
        public void Dispose() { }
        /// <summary>
        /// Count is read on every step, so the end follows the collection's size if it changes
        /// during enumeration.
        /// </summary>
        public bool MoveNext() => ++Index < Enumerable.Count;
        public void Reset() => Index = -1;
    }
    public abstract class IndexedEnumerable<T> : IIndexedEnumerable<T>
    {
        public abstract T this[int index] { get; set; }
        public abstract int Count { get; }
#pragma warning disable CS0108 // 成员隐藏继承的成员；缺少新关键字
        public IEnumerator<T> GetEnumerator() => new IndexedEnumerator<IndexedEnumerable<T>, T>(this);
#pragma warning disable CS0108 // 成员隐藏继承的成员；缺少新关键字
        IEnumerator IEnumerable.GetEnumerator() => new IndexedEnumerator<IndexedEnumerable<T>, T>(this);
    }
}
