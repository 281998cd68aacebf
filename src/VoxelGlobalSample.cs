using zaldarel.Geometry;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace zaldarel {
    public partial class VoxelGlobalSample<T> : IMatrix3DInf<T> {
        [Serialize] public int ChunkSize;
        /// <summary>
        /// Chunks hold palette indices, not values. Each cell is resolved through PSample on every
        /// read.
        /// </summary>
        [Serialize] public Dictionary<Vector<int>, Matrix3D<int>> Chunk;
        /// <summary>
        /// Indices stored in chunks are only meaningful against this palette, so the two must be
        /// swapped or cleared together.
        /// </summary>
        public Matrix3DInf<T>.ISample PSample { get; set; }
        [Serialize]
        public T[] Sample { get => PSample.Array; protected set => PSample = new Matrix3DInf<T>.ListSample(value); }
        public T this[double x, double y, double z] => this.ElementAt(x, y, z);
        public T this[in Vector<double> pos] => this[pos.x, pos.y, pos.z];
        /// <summary>
        /// Both are reset together so that no chunk is left holding an index into an emptied
        /// palette.
        /// </summary>
        public void Clear() {
            Chunk = new Dictionary<Vector<int>, Matrix3D<int>>();
            PSample.Clear();
        }
        public VoxelGlobalSample(int BlockSize = 8, Matrix3DInf<T>.ISample Sample = default) {
            Chunk = new Dictionary<Vector<int>, Matrix3D<int>>();
            ChunkSize = BlockSize;
            // With no palette given, a DictionarySample is used.
            PSample = Sample ?? new Matrix3DInf<T>.DictionarySample();
        }
        public IEnumerable<(Vector<int> pos, T value)> Range() {
            // World position is chunk key times ChunkSize plus the local position, the same as in
            // Matrix3DInf.
            foreach (var item in Chunk)
                foreach (var j in item.Value.Range())
                    yield return (item.Key * ChunkSize + j.pos, PSample[j.value]);
        }
        public IEnumerator<(Vector<int> pos, T value)> GetEnumerator() => Range().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IEnumerable<(Vector<int> pos, T value)> Range(Vector<int> Min, Vector<int> Max) {
            foreach (var item in BaseChunks(Min, Max))
                foreach (var j in Chunk[item].Range(BaseBlock(item, Min), BaseBlock(item, Max)))
                    yield return (item * ChunkSize + j.pos, PSample[j.value]);
        }
        IEnumerable<(Vector<int> pos, T value)> IMatrix3DInf<T>.Range(in Vector<int> Min, in Vector<int> Max) => Range(Min, Max);
        /// <summary>
        /// Chunks are picked by Position / ChunkSize on Axis, and the local layer read is Position
        /// % ChunkSize.
        /// </summary>
        public IEnumerable<(Vector<int> pos, T value)> Face(byte Axis, int Position) {
            int BlockPos = Position % ChunkSize;
            System.Func<Vector<int>, bool> Judger;
            switch (Axis) {
                case 0: Judger = blockPos => blockPos.x == BlockPos; break;
                case 1: Judger = blockPos => blockPos.y == BlockPos; break;
                case 2: Judger = blockPos => blockPos.z == BlockPos; break;
                default: throw new System.Exception("不能获取无轴向的面");
            }
            foreach (var item in Chunk)
                if (item.Key[Axis] == Position / ChunkSize)
                    foreach (var j in item.Value.Face(Axis, BlockPos))
                        yield return (item.Key * ChunkSize + j.pos, PSample[j.value]);
        }
        void IMatrix3DInf<T>.Set(IMatrix3D<T> Operator, in Vector<int> Pos, bool EmptyAsRemove) => Set(Operator, Pos, EmptyAsRemove);
    }
}
