/*
 * Stores a sparse, unbounded voxel grid whose chunks hold small integer ids instead of values, and
 * resolves each id through a shared palette (PSample). An id is the palette index plus one, and 0
 * means an empty cell, so an empty cell reads as default(T). Writes go through PSample.IndexOf,
 * which adds unseen values to the palette. The position-list Set can also remove palette entries
 * that no cell uses any more. Chunk keys, local offsets and box clipping follow the same scheme as
 * Matrix3DInf.
 */
using System;
using zaldarel.Geometry;
using zaldarel.Num;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace zaldarel {
    public partial class VoxelGlobalSample<T> : IMatrix3DInf<T> {
        /// <summary>
        /// Edge length of each id chunk; changing it after cells are stored would change how their
        /// keys and offsets are worked out.
        /// </summary>
        [Serialize] public int ChunkSize;
        /// <summary>
        /// Chunks hold palette indices plus one, 0 marking an empty cell. Each cell is resolved
        /// through PSample on every read.
        /// </summary>
        [Serialize] public Dictionary<Vector<int>, Matrix3D<int>> Chunk;
        /// <summary>
        /// Palette shared by all chunks; every stored id other than 0 is one more than an index
        /// into it.
        /// </summary>
        public Matrix3DInf<T>.ISample PSample { get; set; }
        /// <summary>
        /// Serialized as the palette array. On load it is always rebuilt as a ListSample, even if a
        /// DictionarySample was in use before.
        /// </summary>
        [Serialize]
        public T[] Sample { get => PSample.Array; protected set => PSample = new Matrix3DInf<T>.ListSample(value); }
        public T this[double x, double y, double z] => this.ElementAt(x, y, z);
        public T this[in Vector<double> pos] => this[pos.x, pos.y, pos.z];
        /// <summary>
        /// Chunks and palette are cleared together, because ids left in chunks would point into an
        /// emptied palette.
        /// </summary>
        public void Clear() {
            Chunk = new Dictionary<Vector<int>, Matrix3D<int>>();
            PSample.Clear();
        }
        /// <summary>
        /// Without a palette argument, a DictionarySample is used.
        /// </summary>
        public VoxelGlobalSample(int BlockSize = 8, Matrix3DInf<T>.ISample Sample = default) {
            Chunk = new Dictionary<Vector<int>, Matrix3D<int>>();
            ChunkSize = BlockSize;
            PSample = Sample ?? new Matrix3DInf<T>.DictionarySample();
        }
        public IEnumerable<(Vector<int> pos, T value)> Range() {
            foreach (var item in Chunk)
                foreach (var j in item.Value.Range())
                    yield return (item.Key * ChunkSize + j.pos, PSample[j.value - 1]);
        }
        public IEnumerator<(Vector<int> pos, T value)> GetEnumerator() => Range().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IEnumerable<(Vector<int> pos, T value)> Range(Vector<int> Min, Vector<int> Max) {
            foreach (var item in BaseChunks(Min, Max))
                foreach (var j in Chunk[item].Range(BaseBlock(item, Min), BaseBlock(item, Max)))
                    yield return (item * ChunkSize + j.pos, PSample[j.value - 1]);
        }
        IEnumerable<(Vector<int> pos, T value)> IMatrix3DInf<T>.Range(in Vector<int> Min, in Vector<int> Max) => Range(Min, Max);
        /// <summary>
        /// Chunks are picked by Position / ChunkSize (floored) on Axis, and the local layer read
        /// is Position mod ChunkSize.
        /// </summary>
        public IEnumerable<(Vector<int> pos, T value)> Face(byte Axis, int Position) {
            // Same chunk and layer selection as Matrix3DInf.Face; only the palette lookup on
            // output differs.
            int BlockPos = Position.Mod(ChunkSize);
            System.Func<Vector<int>, bool> Judger;
            switch (Axis) {
                case 0: Judger = blockPos => blockPos.x == BlockPos; break;
                case 1: Judger = blockPos => blockPos.y == BlockPos; break;
                case 2: Judger = blockPos => blockPos.z == BlockPos; break;
                default: throw new System.Exception("不能获取无轴向的面");
            }
            foreach (var item in Chunk)
                if (item.Key[Axis] == Position.Divide(ChunkSize))
                    foreach (var j in item.Value.Face(Axis, BlockPos))
                        yield return (item.Key * ChunkSize + j.pos, PSample[j.value - 1]);
        }
        void IMatrix3DInf<T>.Set(IMatrix3D<T> Operator, in Vector<int> Pos, bool EmptyAsRemove) => Set(Operator, Pos, EmptyAsRemove);
        Vector<int> ChunkKey(int x, int y, int z) => Extension.ChunkKey(x, y, z, ChunkSize);
        /// <summary>
        /// Raw stored id at a world cell, or 0 when its chunk does not exist.
        /// </summary>
        int Id(int x, int y, int z) {
            var key = ChunkKey(x, y, z);
            return Chunk.TryGetValue(key, out var c) ? c[x - key.x * ChunkSize, y - key.y * ChunkSize, z - key.z * ChunkSize] : 0;
        }
        /// <summary>
        /// An id of 0 for a cell with no chunk returns early, so no all-empty chunk is created.
        /// </summary>
        void SetId(int x, int y, int z, int id) {
            var key = ChunkKey(x, y, z);
            if (!Chunk.TryGetValue(key, out var c)) {
                if (id == 0) return;
                Chunk.Add(key, c = new Matrix3D<int>(new Vector<int>(ChunkSize, ChunkSize, ChunkSize), 0, true));
            }
            c[x - key.x * ChunkSize, y - key.y * ChunkSize, z - key.z * ChunkSize] = id;
        }
        public T this[int x, int y, int z] {
            // Id 0 gives default; any other id n reads palette slot n - 1.
            get { var id = Id(x, y, z); return id == 0 ? default : PSample[id - 1]; }
            // IndexOf gives -1 for default, which becomes id 0, so writing default empties the
            // cell. Values that are replaced stay in the palette here.
            set => SetId(x, y, z, PSample.IndexOf(value) + 1);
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
        /// Points every listed cell at item's sample; with removeSample, the palette ids no cell
        /// references any more are removed from the palette and returned.
        /// </summary>
        public HashSet<int> Set(T item, IEnumerable<Vector<int>> pos, bool removeSample = true) {
            // New id for item; it is 0 when item is default.
            var id = PSample.IndexOf(item) + 1;
            var old = new HashSet<int>();
            foreach (var p in pos) {
                old.Add(Id(p.x, p.y, p.z));
                SetId(p.x, p.y, p.z, id);
            }
            // The empty id and the id just written are never candidates for removal.
            old.Remove(0);
            old.Remove(id);
            if (!removeSample) return new HashSet<int>();
            // Any old id still found in some chunk is kept. If ids 3 and 5 were overwritten with 5
            // and no chunk still holds 3, palette index 2 is removed and returned.
            foreach (var c in Chunk.Values) foreach (var e in c.Element) old.Remove(e);
            var re = old.Select(i => i - 1).ToHashSet();
            PSample.Remove(re);
            return re;
        }
        /// <summary>
        /// Paste copies Operator in at offset Pos, and each cell passes through the value indexer
        /// and so through the palette.
        /// </summary>
        public void Set(IMatrix3D<T> Operator, in Vector<int> Pos, bool EmptyAsRemove = true) => this.Paste(Operator, Pos, EmptyAsRemove);
    }
}
