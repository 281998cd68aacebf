/*
 * Measures how alike two point sequences are. DynamicTimeWarping frames the alignment as a
 * dynamic-programming search over index pairs into Track and Record. It walks back from the last
 * pair until Record's index reaches 0, and steps on Track's side stay inside a band around the
 * expected index gap. The generic class instead pairs the last n points of each sequence one to
 * one and averages the squared point distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel
{
    using global::zaldarel.AI;
    using global::zaldarel.Num;

    public static class TrajectorySimilarity
    {
        public static float DynamicTimeWarping<Point>(IEnumerable<Point> Track, IEnumerable<Point> Record, Func<Point, Point, float> Distance)
         => new DynamicTimeWarpingProblem<Point>(Track, Record, Distance).Distance;
        public class DynamicTimeWarpingProblem<Point> : AI.DynamicProgramming.Problem<DynamicTimeWarpingProblem<Point>.State>
        {
            IEnumerable<Point> Track, Record;
            Func<State, float> DistanceFunc;
            int LengthDifference;
            int Boundary;
            /// <summary>
            /// Returns true when A - B stays within Boundary of the length difference. For example,
            /// Track with 10 points and Record with 8 give LengthDifference 2, so from the start
            /// (9, 7) the Track step to (8, 7) has |8 - 7 - 2| = 1 &lt; 5 and is allowed.
            /// </summary>
            bool StateOutOfBoundary(State state) => Math.Abs(state.A - state.B - LengthDifference) < Boundary;
            public DynamicTimeWarpingProblem(IEnumerable<Point> Track, IEnumerable<Point> Record, Func<Point, Point, float> Distance, int Boundary = 5)
            {
                this.Track = Track;
                this.Record = Record;
                // ElementAt walks the sequence on every lookup unless it supports indexing, so
                // each distance call can cost a pass over the points.
                this.DistanceFunc = state => Distance(this.Track.ElementAt(state.A), this.Record.ElementAt(state.B));
                LengthDifference = Track.Count() - Record.Count();
                this.Boundary = Boundary;
            }
            public float GetHeuristic(State currentState) => 0;
            public State GetStartState()
            {
                return new State(Track.Count() - 1, Record.Count() - 1);
            }
            public Dictionary<State, float> GetSuccessors(State state)
            {
                Dictionary<State, float> produce;
                // Stepping B is always allowed; stepping A only within the band and while A is
                // above 0; stepping both keeps A - B, so it stays in the band.
                var succ = new State(state.A, state.B - 1);
                produce = new Dictionary<State, float> { { succ, this.DistanceFunc(succ) } };
                if (state.A != 0)
                {
                    var succA = new State(state.A - 1, state.B);
                    if (StateOutOfBoundary(succA)) produce.Add(succA, DistanceFunc(succA));
                    var succAB = new State(state.A - 1, state.B - 1);
                    produce.Add(succAB, DistanceFunc(succAB));
                }
                return produce;
            }
            public readonly struct State
            {
                public readonly int A;
                public readonly int B;
                public readonly int HashCode;
                public State(int A, int B)
                {
                    this.A = A;
                    this.B = B;
                    // The hash is computed once, when the state is built, because states serve as
                    // dictionary keys.
                    HashCode = (527 + A.GetHashCode()) * 31 + B.GetHashCode();
                }
                public override int GetHashCode() => HashCode;
                public override bool Equals(object o)
                {
                    // Casts without a type check, so comparing with an object that is not a State
                    // throws.
                    var other = (State)o;
                    if (A != other.A) return false;
                    if (B != other.B) return false;
                    return true;
                }
            }
            public bool IsGoalState(State state)
            {
                // The goal only requires Record's index to reach 0; Track's index may still be
                // above 0.
                return state.B == 0;
            }
            /// <summary>
            /// Successor costs are the distance at the destination state, so the start pair's own
            /// distance is added to the path cost here.
            /// </summary>
            public float Distance => AI.DynamicProgramming.PathCost(this) + DistanceFunc(GetStartState());
        }
    }
    public static class TrajectorySimilarity<T>
    {
        public interface IDistance
        {
            T Distance(TrajectorySimilarity<T>.IDistance distance);
        }
        public static T PairDistance<TPoint>(IEnumerable<TPoint> a, IEnumerable<TPoint> b, Func<TPoint, TPoint, T> distanceFunc)
        {
            if (a == null || b == null) throw new ArgumentNullException($"zaldarel TrajectorySimilarity PairDistance Trajectory Null a a");
            var n = Math.Min(a.Count(), b.Count());
            if (n == 0) throw new ArgumentException($"zaldarel TrajectorySimilarity PairDistance Trajectory Count 0");
            var ie = a.GetEnumerator();
            // Skips the leading extra points of the longer sequence so that the last n points are
            // paired; lengths 5 and 3 give n = 3 and skip the first 2 points of a.
            foreach (var _ in (a.Count() - n).Range())
                ie.MoveNext();
            var je = b.GetEnumerator();
            foreach (var _ in (b.Count() - n).Range())
                je.MoveNext();
            var list = new List<T>();

            while (ie.MoveNext() && je.MoveNext())
            {
                T d = distanceFunc(ie.Current, je.Current);
                // Squares each distance, so the result is a mean squared distance rather than a
                // mean distance.
                list.Add(d.Multiply(d));
            }
            return list.Mean();
        }
        public static T PairDistance<T2>(IEnumerable<T2> a, IEnumerable<T2> b) where T2 : IEnumerable<T>
        {
            if (a == null || b == null) throw new ArgumentNullException($"zaldarel TrajectorySimilarity PairDistance Trajectory Null a a");
            var n = Math.Min(a.Count(), b.Count());
            if (n == 0) throw new ArgumentException($"zaldarel TrajectorySimilarity PairDistance Trajectory Count 0");
            // The dimension is taken only from the last point of a; one-dimensional points use the
            // absolute difference of their first components.
            var dimension = a.Last().Count();
            if (dimension == 0) throw new Exception("zaldarel TrajectorySimilarity PairDistance Dimension 0");
            Func<IEnumerable<T>, IEnumerable<T>, T> L;
            if (dimension == 1)
                L = (ia, ib) => ia.ElementAt(0).Minus(ib.ElementAt(0)).Abs();
            else
                L = (ia, ib) =>
                {
                    var e_ia = ia.GetEnumerator();
                    var e_ib = ib.GetEnumerator();
                    T sum = default;
                    while (e_ia.MoveNext() && e_ib.MoveNext())
                    {
                        var d = e_ia.Current.Minus(e_ib.Current);
                        sum = sum.Plus(d.Multiply(d));
                    }
                    // Euclidean length over the components both points have; (0, 0) and (3, 4)
                    // give 5, which the loop below squares to 25.
                    return sum.Sqrt();
                };
            var ie = a.GetEnumerator();
            foreach (var _ in (a.Count() - n).Range())
                ie.MoveNext();
            var je = b.GetEnumerator();
            foreach (var _ in (b.Count() - n).Range())
                je.MoveNext();
            var list = new List<T>();
            while (ie.MoveNext() && je.MoveNext())
            {
                T d = L(ie.Current, je.Current);
                list.Add(d.Multiply(d));
            }
            return list.Mean();
        }
    }
}
