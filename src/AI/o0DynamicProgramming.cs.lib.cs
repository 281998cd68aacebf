/*
 * Finds a lowest-cost path through any Problem<State> with A*, and supplies one such problem that
 * pairs a list of target strings with a list of source strings. AStar and AStarBase64 pop states
 * from a PriorityQueue ordered by cost-so-far plus heuristic, record each reached state's parent
 * and cost in a path tree, and stop at the first goal they pop. PathFinding walks that tree back
 * from goal to start, and PathCost reads it, so a search must run first. StringMatchProblem scores
 * every target/source pair once through StringMatcher's two-character window comparison. It then
 * treats each state as a one-to-one pairing and offers only swaps that raise the mean pair score,
 * so the search climbs until no swap helps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel.AI
{
    public static class DynamicProgramming
    {
        /// <summary>
        /// Runs an unlimited A* search on the problem and returns the cost stored for the goal it
        /// reached; the heuristic plays no part in that stored cost.
        /// </summary>
        public static float PathCost<State>(this Problem<State> problem)
        {
            AStar<State> a = new AStar<State>(problem);
            a.Search();

            return a.PathCost;
        }

        /// <summary>
        /// Min-priority queue that also lets an entry's priority be changed. keys holds each queued
        /// object's current priority, and sortedList maps each distinct priority to the set of
        /// objects sharing it, so its first entry is the lowest-priority bucket. The non-generic
        /// SortedList compares priorities with its default comparer, so TValue must be comparable,
        /// and an object is queued at most once.
        /// </summary>
        public class PriorityQueue<TObject, TValue>
        {
            Dictionary<object, object> keys = new Dictionary<object, object>();
            System.Collections.SortedList sortedList = new System.Collections.SortedList();

            public PriorityQueue()
            {
            }

            public void Add(TObject obj, TValue value)
            {
                if (!keys.ContainsKey(obj))
                    keys.Add(obj, value);
                else
                {
                    // Re-adding moves the object: it leaves the bucket of its old priority, and an
                    // emptied bucket is deleted so that index 0 always holds a non-empty set for
                    // Pop.
                    object val = keys[obj];
                    keys[obj] = value;
                    var objList = ((HashSet<TObject>)sortedList[val]);
                    objList.Remove(obj);
                    if (objList.Count == 0)
                        sortedList.Remove(val);
                }

                // Objects with equal priority share one HashSet; e.g. pushing A at 2, B at 2, then
                // A at 1 leaves buckets 1:{A} and 2:{B}.
                if (sortedList.ContainsKey(value))
                {
                    ((HashSet<TObject>)sortedList[value]).Add(obj);
                }
                else
                {
                    var list = new HashSet<TObject>() { obj };
                    sortedList.Add(value, list);
                }
            }
            /// <summary>
            /// Push and Update are both Add, so pushing an object already queued just changes its
            /// priority, and updating one that is not queued inserts it.
            /// </summary>
            public void Push(TObject obj, TValue value)
            {
                Add(obj, value);
            }
            public void Update(TObject obj, TValue value)
            {
                Add(obj, value);
            }
            /// <summary>
            /// Returns default when empty. Otherwise it takes the lowest priority's bucket and
            /// removes whichever object that set's enumeration yields first, so ties come out in
            /// HashSet order rather than insertion order. Removing the object from keys lets it be
            /// queued again later.
            /// </summary>
            public TObject Pop()
            {
                if (sortedList.Count == 0)
                    return default;

                var objList = ((HashSet<TObject>)sortedList.GetByIndex(0));
                TObject obj = default;

                foreach (var n in objList)
                {
                    obj = n;
                    break;
                }
                objList.Remove(obj);
                keys.Remove(obj);

                if (objList.Count == 0)
                    sortedList.RemoveAt(0);

                return obj;
            }
            public bool IsEmpty()
            {
                return sortedList.Count == 0;
            }
        }

        /// <summary>
        /// Base for both searchers: holds the problem and rebuilds a start-to-goal path from a map
        /// of each state to its parent.
        /// </summary>
        public class PathFinding<State>
        {
            public Problem<State> problem;
            public PathFinding(Problem<State> problem)
            {
                this.problem = problem;
            }

            /// <summary>
            /// Follows parent links from goalState until it meets startState, adding each parent,
            /// then reverses, so the list runs from start to goal inclusive; e.g. parents C→B and
            /// B→A with start A give [A, B, C]. Every state on the chain needs an entry, or the
            /// dictionary lookup throws.
            /// </summary>
            protected List<State> GeneratePathFromPathTree(Dictionary<State, (State,float)> pathTree,State startState,State goalState)
            {
                if (pathTree == null)
                    return null;

                var path = new List<State>();
                path.Add(goalState);

                for (var node = goalState; !node.Equals(startState); node = pathTree[node].Item1)
                {
                    path.Add(pathTree[node].Item1);
                }

                path.Reverse();

                return path;
            }
            /// <summary>
            /// Same walk for a tree keyed by each state's ToByte().ToBase64() string: the loop
            /// compares those strings rather than the states, and derives the next key from the
            /// stored parent state at each step.
            /// </summary>
            protected List<State> GeneratePathFromPathTree(Dictionary<string, (State,float)> pathTree, State startState, State goalState)
            {
                if (pathTree == null)
                    return null;
                var path = new List<State>();
                path.Add(goalState);

                var node = goalState.ToByte().ToBase64();
                var startNode = startState.ToByte().ToBase64();
                while(node !=startNode)
                {
                    path.Add(pathTree[node].Item1);
                    node = pathTree[node].Item1.ToByte().ToBase64();
                }

                path.Reverse();

                return path;
            }
        }

        /// <summary>
        /// A* over states used directly as dictionary keys. pathTree maps each reached state to its
        /// best parent so far and its cost-so-far, with the start mapped to default at cost 0.
        /// Found and GoalState report the outcome of the last Search.
        /// </summary>
        public class AStar<State> : PathFinding<State>
        {
            public State GoalState { get;protected set; } = default;
            bool Found;
            Dictionary<State, (State,float)> pathTree = null;//0:from State,1:cost

            public AStar(Problem<State> problem) : base(problem)
            {
            }

            public void Search()
            {
                Search(int.MaxValue);
            }

            /// <summary>
            /// Each call starts a fresh queue and tree, so the results describe only the latest
            /// search. StateCheckLimit caps discovered states, not expansions: the loop ends at the
            /// first check where pathTree holds more than that many entries, which can overshoot by
            /// one expansion's successors.
            /// </summary>
            public void Search(int StateCheckLimit)
            {
                var queue = new global::zaldarel.AI.DynamicProgramming.PriorityQueue<State, float>();

                var state = problem.GetStartState();
                queue.Push(state, 0.0f);
                pathTree = new Dictionary<State, (State,float)>();
                pathTree.Add(state, (default,0));
                GoalState = default;
                Found = false;

                while (!queue.IsEmpty() && pathTree.Count <= StateCheckLimit)
                {
                    var node = queue.Pop();

                    // The goal test happens when a state is popped, not when it is generated, so
                    // the first goal taken from the queue ends the search with the cost its tree
                    // entry holds at that moment.
                    if (problem.IsGoalState(node))
                    {
                        GoalState = node;
                        Found = true;
                        return;
                    }

                    foreach (var item in problem.GetSuccessors(node))
                    {
                        var childNode = item.Key;
                        // cost is the child's cost-so-far through node. The queue priority adds
                        // the heuristic, while pathTree stores cost without it, so PathCost
                        // reports the actual path cost.
                        var cost = pathTree[node].Item2 + item.Value;
                        var heuristic = problem.GetHeuristic(item.Key);
                        var heuristicCost = cost + heuristic;
                        if (!pathTree.ContainsKey(childNode))
                        {
                            pathTree.Add(childNode, (node, cost));
                            queue.Push(item.Key, heuristicCost);
                        }
                        else
                        {
                            // Adding the same heuristic to both sides reduces this to comparing
                            // path costs: the child is re-parented only when the new route is
                            // strictly cheaper, e.g. a stored 7 against a new 5. Update re-queues
                            // the child even if it was already popped, because Pop dropped it from
                            // the queue's records.
                            if (heuristicCost < pathTree[childNode].Item2 + heuristic)
                            {
                                pathTree[childNode] = (node,cost);
                                queue.Update(item.Key, heuristicCost);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns null when no goal was reached.
            /// </summary>
            public List<State> FindPath()
            {
                Search();
                if (!Found)
                    return null;

                // GetStartState is called again to anchor the walk, so it must return a state
                // matching the one searched from; for StringMatchProblem this call also clears the
                // successor cache.
                return GeneratePathFromPathTree(pathTree, problem.GetStartState(), GoalState);
            }

            /// <summary>
            /// Runs a search capped at StateCheckLimit and lists every state it discovered, whether
            /// expanded or only generated, in the tree's enumeration order.
            /// </summary>
            public List<State> VisitedState(int StateCheckLimit)
            {
                Search(StateCheckLimit);
                var lst = new List<State>();
                foreach (var kv in pathTree)
                    lst.Add(kv.Key);

                return lst;
            }

            /// <summary>
            /// Reads the cost the last search stored for GoalState, so it needs a search that left
            /// GoalState set to a state in the tree.
            /// </summary>
            public float PathCost { get => pathTree[GoalState].Item2; }
        }
        /// <summary>
        /// Same A* as AStar, but the path tree is keyed by each state's ToByte().ToBase64() string,
        /// so two state objects yielding the same string count as one state in the tree. The
        /// priority queue still holds the State objects themselves and uses their own equality.
        /// </summary>
        public class AStarBase64<State> : PathFinding<State>
        {
            public State GoalState { get; protected set; } = default;
            bool Found;
            Dictionary<string, (State,float)> pathTree = null;//0:from State 1:cost

            public AStarBase64(Problem<State> problem) : base(problem)
            {
            }

            public void Search()
            {
                Search(int.MaxValue);
            }

            public void Search(int StateCheckLimit)
            {
                var queue = new global::zaldarel.AI.DynamicProgramming.PriorityQueue<State, float>();
                var state = problem.GetStartState();
                queue.Push(state, 0.0f);
                pathTree = new Dictionary<string, (State,float)>();
                pathTree.Add(state.ToByte().ToBase64(), (default,0));
                GoalState = default;
                Found = false;

                while (!queue.IsEmpty() && pathTree.Count <= StateCheckLimit)
                {
                    var node = queue.Pop();
                    // String key of the popped state, used to read its cost-so-far from the tree.
                    var nodes = node.ToByte().ToBase64();

                    if (problem.IsGoalState(node))
                    {
                        GoalState = node;
                        Found = true;
                        return;
                    }

                    foreach (var item in problem.GetSuccessors(node))
                    {
                        var childNode = item.Key.ToByte().ToBase64();
                        var cost = pathTree[nodes].Item2 + item.Value;
                        var heuristic = problem.GetHeuristic(item.Key);
                        var heuristicCost = cost + heuristic;
                        if (!pathTree.ContainsKey(childNode))
                        {
                            pathTree.Add(childNode, (node, cost));
                            queue.Push(item.Key, heuristicCost);
                        }
                        else
                        {
                            if (heuristicCost < pathTree[childNode].Item2 + heuristic)
                            {
                                pathTree[childNode] = (node, cost);
                                queue.Update(item.Key, heuristicCost);
                            }
                        }
                    }
                }
            }

            public List<State> FindPath()
            {
                Search();
                if (!Found)
                    return null;

                return GeneratePathFromPathTree(pathTree, problem.GetStartState(), GoalState);
            }

            public List<State> VisitedState(int StateCheckLimit)
            {
                Search(StateCheckLimit);
                var lst = new List<State>();
                foreach (var kv in pathTree)
                {
                    // Each key is turned back into a state with FromBase64 then FromByte<State>,
                    // so the listed states are rebuilt from the keys rather than being the objects
                    // that were searched.
                    var ll = kv.Key.FromBase64();
                    var v =ll.FromByte<State>();
                    lst.Add(v);
                }

                return lst;
            }
        }

        /// <summary>
        /// Pairing of target indices with source indices, kept as a forward map and an inverse map.
        /// It also caches the mean score, the string pairs and the text form, and any write through
        /// the indexer clears all three caches.
        /// </summary>
        public class StringMatchState : ICloneable
        {
            [Serialize]
            protected Dictionary<int, int> _targetToSource = null;
            protected Dictionary<int, int> _sourceToTarget = null;
            protected List<string> _source=null;
            protected List<string> _target=null;

            protected float _entirePossibility = 0;
            protected List<(string,string)> _state = null;
            protected string _string = null;

            StringMatchState()
            {

            }
            ~StringMatchState()
            {

            }
            /// <summary>
            /// Starts as the identity pairing over max(target.Count, source.Count) indices, so when
            /// the lists differ in length the extra indices pair a real string with padding; e.g. 3
            /// targets and 2 sources give 0→0, 1→1 and 2→2, where source index 2 has no string.
            /// </summary>
            public StringMatchState(List<string> target,List<string> source)
            {
                _target = target;
                _source = source;
                _targetToSource = new Dictionary<int, int>();
                _sourceToTarget = new Dictionary<int, int>();
                for(int i=0,I= Math.Max(target.Count,source.Count); i < I; i++)
                {
                    _targetToSource.Add(i, i);
                    _sourceToTarget.Add(i, i);
                }
            }
            /// <summary>
            /// Sums the matcher's score for every forward pair and divides by Count, so padding
            /// pairs pull the mean down; e.g. pairs scoring 0.9, 0.6 and 0 give 0.5. Zero doubles
            /// as "not yet computed", so a state whose mean is exactly 0 recomputes on each call.
            /// </summary>
            public float EntirePossibility(StringMatchProblem.StringMatcher matcher)
            {
                if (_entirePossibility != 0f)
                    return _entirePossibility;

                var Entire = 0f;
                foreach (var item in _targetToSource)
                    Entire += matcher.GetPossibilty(item.Key, item.Value);

                Entire /= Count;
                return _entirePossibility = Entire;
            }
            public List<(string, string)> GetState()
            {
                if (_state != null)
                    return _state;

                // Turns each forward pair into its two strings, using an empty string for an index
                // past the end of its list.
                var state = new List<(string, string)>();
                foreach (var item in _targetToSource)
                    state.Add((item.Key < _target.Count ? _target[item.Key] : "", item.Value < _source.Count ? _source[item.Value] : ""));

                return _state= state;
            }
            public override string ToString()
            {
                if (_string != null)
                    return _string;

                var str = "";
                foreach (var kv in GetState())
                    str += $"{kv.ToString()}\r\n";

                _string = str;
                return str;
            }
            public List<string> source { get => _source; }
            public List<string> target { get => _target; }

            public int this[int idx]
            {
                get => _targetToSource[idx];
                // Writes both maps but keeps the reverse entry of the target's previous source, so
                // a caller restores consistency by pairing each write with a matching one, as the
                // swap in GetSuccessors does.
                set
                {
                    _targetToSource[idx] = value;
                    _sourceToTarget[value] = idx;
                    _entirePossibility = 0f;
                    _string = null;
                    _state = null;
                }
            }
            /// <summary>
            /// Returns the target that holds a source index, or -1 when that source has no entry.
            /// </summary>
            public int GeyKey(int value)
            {
                if (_sourceToTarget.ContainsKey(value))
                    return _sourceToTarget[value];
                return -1;
            }
            public int Count => _targetToSource.Count;


            /// <summary>
            /// Copies both lists and rebuilds the reverse map from the forward one; the caches
            /// start empty and are recomputed on demand.
            /// </summary>
            public object Clone()
            {
                var state = new StringMatchState();
                state._target = new List<string>(_target);
                state._source = new List<string>(_source);
                state._targetToSource = new Dictionary<int, int>();
                state._sourceToTarget = new Dictionary<int, int>();

                foreach (var item in _targetToSource)
                {
                    state._targetToSource.Add(item.Key,item.Value);
                    state._sourceToTarget.Add(item.Value,item.Key);
                }

                return state;
            }
        }
        /// <summary>
        /// Search problem over StringMatchState pairings. StringMatchState has no equality
        /// override, so the successor cache and A*'s tree tell states apart by reference, and two
        /// clones with the same pairing are separate states.
        /// </summary>
        public class StringMatchProblem : Problem<StringMatchState>
        {
            protected StringMatcher strMatcher = null;
            protected Dictionary<StringMatchState, Dictionary<StringMatchState, float>> _successorsBuffer = null;
            public StringMatchState Last { get; protected set; } = null;
            public StringMatchState Start { get; protected set; } = null;

            public StringMatchProblem()
            {

            }
            ~StringMatchProblem()
            {

            }
            /// <summary>
            /// Removes duplicate strings from each list, keeping first occurrences in order, so
            /// each index names a distinct string. It then builds the identity start state and the
            /// score tables with the given threshold.
            /// </summary>
            public StringMatchProblem(List<string> target ,List<string> source,float minPossibility)
            {
                var Target = target.Concat(new List<string>()).Distinct().ToList();
                var Source = source.Concat(new List<string>()).Distinct().ToList();
                Start = new StringMatchState(Target,Source);
                strMatcher = new StringMatcher(Target, Source, minPossibility);
            }

            /// <summary>
            /// Always 0, and every successor costs 0, so every queue priority is 0 and A* pops from
            /// a single bucket in HashSet order; the search works as a climb through improving
            /// swaps rather than an ordering by cost.
            /// </summary>
            public float GetHeuristic(StringMatchState currentState)
            {
                return 0;
            }

            /// <summary>
            /// Also resets the successor cache, so a new search does not reuse successors from an
            /// earlier one. It must run before GetSuccessors or IsGoalState, which both read that
            /// cache.
            /// </summary>
            public StringMatchState GetStartState()
            {
                _successorsBuffer = new Dictionary<StringMatchState, Dictionary<StringMatchState, float>>();
                return Start;
            }

            public Dictionary<StringMatchState, float> GetSuccessors(StringMatchState state)
            {
                if (_successorsBuffer.ContainsKey(state))
                    return _successorsBuffer[state];

                var _successors = new Dictionary<StringMatchState, float>();

                var EntirePossibility = state.EntirePossibility(strMatcher);
                // Candidate moves are the (target, source) pairs that either side lists among its
                // best matches, gathered from both tables without repeats in first-seen order.
                var ctList = new List<(int, int)>();

                foreach (var kv in strMatcher.TargetToSources)
                {
                    foreach (var source_idx in kv.Value)
                    {
                        if (!ctList.Contains((kv.Key,source_idx)))
                            ctList.Add((kv.Key, source_idx));
                    }
                }

                foreach (var kv in strMatcher.SourceToTargets)
                {
                    foreach (var target_idx in kv.Value)
                    {
                        if (!ctList.Contains((target_idx, kv.Key)))
                            ctList.Add((target_idx, kv.Key));
                    }
                }
                
                foreach (var cp in ctList)
                {
                    // A pair that is already in place yields no move.
                    if (state[cp.Item1] == cp.Item2)
                        continue;
                    // The swap gives target t source s and hands t's old source to the target that
                    // held s, found through the original state's reverse map; e.g. 0→1, 2→0 with
                    // pair (0, 0) becomes 0→0, 2→1. Candidate source indices are below
                    // source.Count, a range the identity start covers and swaps never remove, so
                    // the owner lookup finds an entry.
                    var swapped = state.Clone() as StringMatchState;
                    swapped[cp.Item1] = cp.Item2;
                    swapped[state.GeyKey( cp.Item2)] = state[cp.Item1];

                    var CpEntirePossibility = swapped.EntirePossibility(strMatcher);
                    // Only swaps that raise the mean score become successors, each at cost 0; a
                    // swap that keeps it would let the search swap back and forth.
                    if (EntirePossibility < CpEntirePossibility)
                        _successors.Add(swapped, 0);
                }

                // The result is stored even when empty, so IsGoalState and the expansion that
                // follows for the same object share one computation.
                _successorsBuffer.Add(state, _successors);
                return _successors;
            }

            /// <summary>
            /// A state is a goal when no swap raises its score. Last records the most
            /// recent state tested.
            /// </summary>
            public bool IsGoalState(StringMatchState state)
            {
                Last = state;
                return GetSuccessors(state).Count == 0;
            }

            /// <summary>
            /// Holds a score for every target/source index pair and, for each side, the indices on
            /// the other side whose score reaches the threshold.
            /// </summary>
            public class StringMatcher
            {
                /// <summary>
                /// Each index keeps at most this many best-scoring partners.
                /// </summary>
                const int kMaxMatchPair = 3;

                protected Dictionary<(int, int), float> _possibilties = null;
                protected Dictionary<int, List<int>> _targetToSources = null;
                protected Dictionary<int, List<int>> _sourceToTargets = null;

                public float GetPossibilty(int target,int source)
                {
                    if (_possibilties!=null && _possibilties.ContainsKey((target, source)))
                        return _possibilties[(target, source)];
                    return 0;
                }

                public Dictionary<int,List<int>> TargetToSources { get => _targetToSources; }
                public Dictionary<int, List<int>> SourceToTargets { get => _sourceToTargets; }

                public StringMatcher()
                {

                }
                ~StringMatcher()
                {

                }
                public StringMatcher(List<string> target, List<string> source, float minPossibility)
                {
                    // Scores every pair using two-character windows; a 3×4 input gives 12 entries,
                    // so the sort comparisons below can index any in-range pair directly.
                    _possibilties = ngramFreeMatch(target, source, 2);

                    _targetToSources = new Dictionary<int, List<int>>();
                    for (int i = 0; i < target.Count; i++)
                        _targetToSources.Add(i, new List<int>());
                    foreach (var kv in _possibilties)
                    {
                        if (kv.Value >= minPossibility)
                            _targetToSources[kv.Key.Item1].Add(kv.Key.Item2);
                    }

                    for (int i = 0; i < target.Count; i++)
                    {
                        // Sorts each target's partners by descending score (the comparison is
                        // negated) and keeps the top kMaxMatchPair. The lambda reads i while Sort
                        // runs within the same iteration, so it sees the current index.
                        _targetToSources[i].Sort(new Comparison<int>((int a, int b) =>
                        {
                            return -_possibilties[(i, a)].CompareTo(_possibilties[(i, b)]);
                        }));
                        if (_targetToSources[i].Count > kMaxMatchPair)
                            _targetToSources[i].RemoveRange(kMaxMatchPair, _targetToSources[i].Count - kMaxMatchPair);
                    }

                    // Built the same way in the other direction, so the top-three cut can keep a
                    // pair on one side's list and drop it from the other's; GetSuccessors merges
                    // both lists.
                    _sourceToTargets = new Dictionary<int, List<int>>();
                    for (int i = 0; i < source.Count; i++)
                        _sourceToTargets.Add(i, new List<int>());
                    foreach (var kv in _possibilties)
                    {
                        if (kv.Value >= minPossibility)
                        {
                            _sourceToTargets[kv.Key.Item2].Add(kv.Key.Item1);
                        }
                    }

                    for (int i = 0; i < source.Count; i++)
                    {
                        _sourceToTargets[i].Sort(new Comparison<int>((int a, int b) =>
                        {
                            return -_possibilties[(a, i)].CompareTo(_possibilties[(b, i)]);
                        }));
                        if (_sourceToTargets[i].Count > kMaxMatchPair)
                            _sourceToTargets[i].RemoveRange(kMaxMatchPair, _sourceToTargets[i].Count - kMaxMatchPair);
                    }

                }
                /// <summary>
                /// Scores each string pair by matching windows greedily. A first pass pairs each
                /// target window with the first unused source window scoring exactly 1, and a
                /// second pass pairs each remaining window with the first unused one scoring at
                /// least 0.3. The two index lists ensure each window is used at most once per side.
                /// </summary>
                protected static Dictionary<(int, int), float> ngramFreeMatch(List<string> target, List<string> source, int n = 2)
                {
                    var scoredMatrix = new Dictionary<(int, int), float>();
                    var ngramTargets = new List<string[]>();
                    var ngramSources = new List<string[]>();

                    for (int i = 0; i < target.Count; i++)
                        ngramTargets.Add(ngramSubstring(target[i], n));
                    for (int i = 0; i < source.Count; i++)
                        ngramSources.Add(ngramSubstring(source[i], n));

                    for (int t_idx = 0; t_idx < target.Count; t_idx++)
                    {
                        var t_arr = ngramTargets[t_idx];
                        for (int s_idx = 0; s_idx < source.Count; s_idx++)
                        {
                            var scoreSum = 0.0f;
                            var s_arr = ngramSources[s_idx];

                            var equalMatchIdxList = new List<int>();
                            var equalsMatchIdxList = new List<int>();

                            {
                                var i = 0;
                                while (i < t_arr.Length)
                                {
                                    if (t_arr[i] == "")
                                    {
                                        i++;
                                        continue;
                                    }
                                    if (equalMatchIdxList.Contains(i))
                                    {
                                        i++;
                                        continue;
                                    }

                                    for (int j = 0; j < s_arr.Length; j++)
                                    {
                                        if (s_arr[j] == "")
                                            continue;
                                        if (equalsMatchIdxList.Contains(j))
                                            continue;
                                        var scr = ngramGetScore(t_arr[i], s_arr[j]);
                                        if (scr == 1)
                                        {
                                            scoreSum += scr;
                                            equalMatchIdxList.Add(i);
                                            equalsMatchIdxList.Add(j);
                                            break;
                                        }
                                    }
                                    i++;
                                }
                            }

                            {
                                var i = 0;
                                while (i < t_arr.Length)
                                {
                                    if (t_arr[i] == "")
                                    {
                                        i++;
                                        continue;
                                    }
                                    if (equalMatchIdxList.Contains(i))
                                    {
                                        i++;
                                        continue;
                                    }

                                    for (int j = 0; j < s_arr.Length; j++)
                                    {
                                        if (s_arr[j] == "")
                                            continue;
                                        if (equalsMatchIdxList.Contains(j))
                                            continue;
                                        var scr = ngramGetScore(t_arr[i], s_arr[j]);
                                        if (scr >= 0.3)
                                        {
                                            scoreSum += scr;
                                            equalMatchIdxList.Add(i);
                                            equalsMatchIdxList.Add(j);
                                            break;
                                        }
                                    }
                                    i++;
                                }
                            }

                            // The sum is divided by the shorter window count plus 0.3 for each
                            // extra window. Example: "ab" gives windows \0a, ab, b\0 and "abc"
                            // gives \0a, ab, bc, c\0; the first pass finds two exact matches, the
                            // second adds 0.5 for b\0 with bc, and 2.5 / (3 + 0.3) ≈ 0.76.
                            scoreSum /= Math.Min(t_arr.Length, s_arr.Length) + 0.3f * Math.Abs(t_arr.Length - s_arr.Length);
                            scoredMatrix.Add((t_idx, s_idx), scoreSum);
                        }
                    }
                    return scoredMatrix;
                }
                /// <summary>
                /// Splits a string into overlapping windows of length n after normalising it: n-1
                /// NUL characters mark the start, the end, each run of non-alphanumeric characters
                /// and each lower-to-upper case change, and letters are then lowercased. For n=2,
                /// "aB" becomes \0a\0b\0 and gives \0a, a\0, \0b, b\0.
                /// </summary>
                protected static string[] ngramSubstring(string s, int n = 2)
                {
                    var e = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat('\0', n - 1)));
                    string res = e;

                    for (int i = 0; i < s.Length; i++)
                    {
                        if (i >= 1)
                            if (char.IsUpper(s[i]))
                                if (char.IsLower(s[i - 1]))
                                    res += res.EndsWith(e) ? "" : e;
                        if (!char.IsLetterOrDigit(s[i]))
                            res += res.EndsWith(e) ? "" : e;
                        else
                            res += (s[i]).ToString();
                    }
                    res += e;
                    res = res.ToLower();
                    var result = new List<string>();

                    int start = 0;
                    int end = n;
                    while (end <= res.Length)
                    {
                        result.Add(res.Substring(start, end - start));
                        start += 1;
                        end += 1;
                    }
                    return result.ToArray();
                }

                /// <summary>
                /// Compares two windows position by position: a mismatch counts as both differing
                /// and compared, a match of ordinary characters counts as compared, and a position
                /// where both are NUL is skipped. The score is 1 minus differing over compared, so
                /// ab/ab gives 1, ab/ac gives 0.5 and \0a/\0b gives 0.
                /// </summary>
                protected static float ngramGetScore(string a, string b)
                {
                    var diffCount = 0.0f;
                    var samCount = 0.0f;

                    for (int i = 0, I = Math.Min(a.Length, b.Length); i < I; i++)
                    {
                        if (a[i] != b[i])
                            diffCount++;
                        else if (a[i] == '\0' || b[i] == '\0')
                            continue;
                        samCount++;
                    }
                    return 1f - diffCount / samCount;
                }
            }
        }

        ///Problem which A* can solve
        public interface Problem<State>
        {
            ///start state
            State GetStartState();
            ///whether or not the state is goal
            bool IsGoalState(State state);
            ///successor states
            Dictionary<State, float> GetSuccessors(State state);
            ///heuristic to goal state from current state
            float GetHeuristic(State currentState);
        }
    }
}
