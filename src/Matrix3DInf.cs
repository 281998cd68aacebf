/*
 * Stores a sparse, unbounded 3D grid of T in cubic chunks, keyed by chunk coordinate, and creates
 * a chunk only when a non-default value is written into it. The integer indexer splits a world
 * position into a chunk key and a local offset, and the Range and Face enumerators add key *
 * ChunkSize back onto each local position they read. Box reads go through BaseChunks and BaseBlock
 * to find the chunks that meet the box and their local bounds. The nested samples are palettes
 * that map values to small integer indices and give freed slots out again; VoxelGlobalSample uses
 * them.
 */
using zaldarel.Geometry;
using zaldarel.Num;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace zaldarel {
    public partial class Matrix3DInf<T> : IMatrix3DInf<T> {
        /// <summary>
        /// Edge length of every chunk, so each chunk holds ChunkSize³ cells; local offsets on each
        /// axis run from 0 to ChunkSize - 1.
        /// </summary>
        [Serialize] public readonly int ChunkSize;
        /// <summary>
        /// Chunk coordinate to chunk. A key k covers world cells k * ChunkSize up to (k + 1) *
        /// ChunkSize - 1 on each axis.
        /// </summary>
        [Serialize] public Dictionary<Vector<int>, Matrix3D<T>> Chunk;
        /// <summary>
        /// Builds a fresh chunk filled with default(T) on each access, so every call gives a
        /// separate chunk.
        /// </summary>
        Matrix3D<T> NewChunk => new Matrix3D<T>(new Vector<int>(ChunkSize, ChunkSize, ChunkSize), default(T), true);

        public Matrix3DInf(int ChunkSize = 8) {
            Chunk = new Dictionary<Vector<int>, Matrix3D<T>>();
            this.ChunkSize = ChunkSize;
        }
        /// <summary>
        /// Drops every chunk by replacing the dictionary, and keeps ChunkSize.
        /// </summary>
        public void Clear() => Chunk = new Dictionary<Vector<int>, Matrix3D<T>>();
        public T this[double x, double y, double z] => this.ElementAt(x, y, z);
        public T this[in Vector<double> pos] => this[pos.x, pos.y, pos.z];
        /// <summary>
        /// Turns each local position back into world space. With size 8, local (3, 0, 5) in chunk
        /// (2, 0, -1) becomes (19, 0, -3).
        /// </summary>
        public IEnumerable<(Vector<int> pos, T value)> Range() {
            foreach (var item in Chunk)
                foreach (var j in item.Value.Range())
                    yield return (item.Key * ChunkSize + j.pos, j.value);
        }
        public IEnumerator<(Vector<int> pos, T value)> GetEnumerator() => Range().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Only chunks that already exist are visited, and BaseBlock clips the box to each chunk
        /// before that chunk's own Range is called.
        /// </summary>
        public IEnumerable<(Vector<int> pos, T value)> Range(Vector<int> Min, Vector<int> Max) {
            foreach (var item in BaseChunks(Min, Max))
                foreach (var j in Chunk[item].Range(BaseBlock(item, Min), BaseBlock(item, Max)))
                    yield return (item * ChunkSize + j.pos, j.value);
        }
        IEnumerable<(Vector<int> pos, T value)> IMatrix3DInf<T>.Range(in Vector<int> Min, in Vector<int> Max) => Range(Min, Max);
        /// <summary>
        /// A slice only touches chunks whose key on Axis equals Position / ChunkSize (floored).
        /// Inside those chunks it reads local layer Position mod ChunkSize, so with size 8,
        /// Position 19 reads layer 3 of chunk 2 and Position -1 layer 7 of chunk -1.
        /// </summary>
        public IEnumerable<(Vector<int> pos, T value)> Face(byte Axis, int Position) {
            // Local layer on the chosen axis; the chunks are then filtered by
            // Position.Divide(ChunkSize) on that same axis.
            int BlockPos = Position.Mod(ChunkSize);
            Func<Vector<int>, bool> Judger;
            switch (Axis) {
                case 0: Judger = blockPos => blockPos.x == BlockPos; break;
                case 1: Judger = blockPos => blockPos.y == BlockPos; break;
                case 2: Judger = blockPos => blockPos.z == BlockPos; break;
                default: throw new Exception("不能获取无轴向的面");
            }
            foreach (var item in Chunk)
                if (item.Key[Axis] == Position.Divide(ChunkSize))
                    foreach (var j in item.Value.Face(Axis, BlockPos))
                        yield return (item.Key * ChunkSize + j.pos, j.value);
        }
        void IMatrix3DInf<T>.Set(IMatrix3D<T> Operator, in Vector<int> Pos, bool EmptyAsRemove) => Set(Operator, Pos, EmptyAsRemove);
        /// <summary>
        /// Chunk key of a world cell; the indexers take the local offset as the world coordinate
        /// minus key * ChunkSize.
        /// </summary>
        Vector<int> ChunkKey(int x, int y, int z) => Extension.ChunkKey(x, y, z, ChunkSize);
        /// <summary>
        /// A missing chunk reads as default; a write creates the chunk unless the value is default.
        /// </summary>
        public T this[int x, int y, int z] {
            get {
                var key = ChunkKey(x, y, z);
                // A cell in a chunk that does not exist reads as default, and reading never adds a
                // chunk.
                return Chunk.TryGetValue(key, out var c) ? c[x - key.x * ChunkSize, y - key.y * ChunkSize, z - key.z * ChunkSize] : default;
            }
            set {
                var key = ChunkKey(x, y, z);
                if (!Chunk.TryGetValue(key, out var c)) {
                    // Writing default where no chunk exists returns early, so clearing empty space
                    // does not allocate a chunk.
                    if (value.IsDefault()) return;
                    Chunk.Add(key, c = NewChunk);
                }
                // Local offset, e.g. x = 19 with key.x = 2 and size 8 gives 3.
                c[x - key.x * ChunkSize, y - key.y * ChunkSize, z - key.z * ChunkSize] = value;
            }
        }
        public T this[in Vector<int> pos] {
            get => this[pos.x, pos.y, pos.z];
            set => this[pos.x, pos.y, pos.z] = value;
        }
        /// <summary>
        /// Keys of the existing chunks that meet the box Min (inclusive) to Max (exclusive).
        /// </summary>
        public IEnumerable<Vector<int>> BaseChunks(Vector<int> Min, Vector<int> Max) => Extension.ChunksMeeting(Chunk.Keys, ChunkSize, Min, Max);
        /// <summary>
        /// pos in the chunk's own coordinates, clamped to 0..ChunkSize per axis.
        /// </summary>
        public Vector<int> BaseBlock(Vector<int> chunk, Vector<int> pos) => Extension.InChunk(chunk, pos, ChunkSize);
        /// <summary>
        /// Writes item at every listed position through the indexer. This grid keeps no palette, so
        /// removeSample has no effect and the result is null.
        /// </summary>
        public HashSet<int> Set(T item, IEnumerable<Vector<int>> pos, bool removeSample = true) {
            foreach (var p in pos) this[p] = item;
            return null;
        }
        /// <summary>
        /// Paste copies Operator into this grid at offset Pos; EmptyAsRemove is handed on to it
        /// unchanged.
        /// </summary>
        public void Set(IMatrix3D<T> Operator, in Vector<int> Pos, bool EmptyAsRemove = true) => this.Paste(Operator, Pos, EmptyAsRemove);
        /// <summary>
        /// Palette that keeps IToT and TToI as exact inverses. Removed holds the freed indices
        /// below the top, so the live keys plus Removed fill 0 to IToT.Count + Removed.Count - 1.
        /// </summary>
        public class DictionarySample : ISample {
            public Dictionary<int, T> IToT;
            public Dictionary<T, int> TToI;
            public HashSet<int> Removed;
            [Serialize]
            public T[] Array {
                get {
                    // The array spans every index, live or freed, and freed slots are left as
                    // default(T).
                    var re = new T[IToT.Count + Removed.Count];
                    foreach (var item in IToT) re[item.Key] = item.Value;
                    return re;
                }
                protected set {
                    IToT = new Dictionary<int, T>();
                    TToI = new Dictionary<T, int>();
                    Removed = new HashSet<int>();
                    // A default entry marks a freed slot, so it goes into Removed instead of the
                    // maps.
                    foreach (var i in value.Index()) if (value[i].IsDefault()) {
                            Removed.Add(i);
                        } else {
                            IToT.Add(i, value[i]);
                            TToI.Add(value[i], i);
                        }
                }
            }
            public void Clear() {
                IToT = new Dictionary<int, T>();
                TToI = new Dictionary<T, int>();
                Removed = new HashSet<int>();
            }
            public DictionarySample() => Clear();
            public DictionarySample(T[] Array) => this.Array = Array;
            public T this[int i] => IToT[i];
            /// <summary>
            /// Default always gets -1. A known value gets its current index, and a new one takes a
            /// freed slot if there is one. Otherwise it takes IToT.Count, which is the next index
            /// when Removed is empty, because the live keys then run from 0 without gaps.
            /// </summary>
            public int IndexOf(T value) {
                if (value.IsDefault()) return -1;
                if (TToI.ContainsKey(value)) return TToI[value];
                int re;
                if (Removed.Count > 0) {
                    re = Removed.First();
                    Removed.Remove(re);
                } else re = IToT.Count;
                IToT.Add(re, value);
                TToI.Add(value, re);
                return re;
            }
            /// <summary>
            /// Frees the given indices and then trims freed slots from the top so that the Array
            /// shrinks.
            /// </summary>
            public void Remove(IEnumerable<int> Is) {
                Removed.AddRange(Is);
                foreach (var item in Is) {
                    TToI.Remove(IToT[item]);
                    IToT.Remove(item);
                }
                // Walks down from the highest index while it is freed. If 0, 1 and 2 are live and
                // 2 is removed, i starts at 2, drops 2 from Removed and stops at 1, so Array then
                // has length 2.
                for (int i = TToI.Count + Removed.Count - 1; i >= 0; i--)
                    if (Removed.Contains(i))
                        Removed.Remove(i);
                    else break;
            }
        }
        /// <summary>
        /// Palette kept as a plain list in which a default entry marks a free slot; the index of a
        /// value is its list position.
        /// </summary>
        public class ListSample : ISample {
            public List<T> List;
            [Serialize]
            public T[] Array { get => List.ToArray(); protected set => List = value.ToList(); }
            public void Clear() => List = new List<T>();
            public ListSample() => List = new List<T>();
            public ListSample(T[] Array) => this.Array = Array;
            public T this[int i] => List[i];
            /// <summary>
            /// Default always gets -1. A value already present gets its first position, and
            /// otherwise the value goes into the first default slot or onto the end.
            /// </summary>
            public int IndexOf(T value) {
                if (value.IsDefault()) return -1;
                int re = List.IndexOf(value);
                if (re == -1) {
                    // Reuses the lowest hole before growing the list.
                    foreach (var i in List.Index())
                        if (List[i].IsDefault()) {
                            List[i] = value;
                            return i;
                        }
                    if (re == -1) {
                        re = List.Count;
                        List.Add(value);
                    }
                }
                return re;
            }
            /// <summary>
            /// Sets the listed slots to default, then cuts off the run of default entries at the
            /// end. For [a, b, c] with 2 removed, j stops at 1 and one entry is cut.
            /// </summary>
            public void Remove(IEnumerable<int> Is) {
                foreach (var i in Is) List[i] = default;
                int j = List.Count - 1;
                for (; j >= 0; j--)
                    if (!List[j].IsDefault()) break;
                j++;
                int count = List.Count - j;
                if (count > 0) List.RemoveRange(j, List.Count - j);
            }
        }
        /// <summary>
        /// Palette contract used by VoxelGlobalSample: IndexOf both looks up and adds, the indexer
        /// reads by index, and Remove frees indices.
        /// </summary>
        public interface ISample {
            int IndexOf(T value);
            T this[int i] { get; }
            void Remove(IEnumerable<int> Is);
            T[] Array { get; }
            void Clear();
        }
    }
}
