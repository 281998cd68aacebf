/*
 * A sparse, unbounded voxel grid made of cubic StaticVoxel blocks, BlockSize cells per side, held
 * in a dictionary keyed by block coordinates. Range and Face split world coordinates into a block
 * key with Divide and a local cell with Mod. They map each local cell back as key * BlockSize +
 * local, visit only blocks that can overlap the request, and yield in dictionary order rather than
 * spatial order. DictionarySample and ListSample are the two ISample palettes. Both give distinct
 * non-default values small integer ids, return -1 for default(T), reuse freed ids and trim freed
 * ids from the top.
 */
using System.Collections.Generic;
using System.Linq;
using static zaldarel.Extension;
using zaldarel.Num;

namespace zaldarel.Geometry {
    //依次记录大块
    public partial class Voxel<T> : IVoxel<T> {
        /// <summary>
        /// Key b covers world cells b * BlockSize through b * BlockSize + BlockSize - 1 on each
        /// axis.
        /// </summary>
        public Dictionary<Vector<int>, StaticVoxel<T>> Block;
        public int BlockSize;
        public T this[in Vector<double> pos] => this[pos.x, pos.y, pos.z];
        /// <summary>
        /// Drops every block by replacing the dictionary, and empties the Voxel-level palette.
        /// </summary>
        public void Clear() {
            Block = new Dictionary<Vector<int>, StaticVoxel<T>>();
            PSample.Clear();
        }
        public ISample PSample { get; set; }
        public Voxel(int BlockSize = 8, ISample Sample = null) {
            Block = new Dictionary<Vector<int>, StaticVoxel<T>>();
            this.BlockSize = BlockSize;
            this.PSample = Sample ?? new DictionarySample();
        }
        public IEnumerator<(Vector<int> p, T v)> GetEnumerator() => Range().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => ((IEnumerable<(Vector<int> p, T v)>)this).GetEnumerator();
        /// <summary>
        /// Yields each block's own enumeration unchanged, adding no key * BlockSize offset, unlike
        /// Range(Min, Max) and Face.
        /// </summary>
        IEnumerable<(Vector<int>, T)> Range() {
            foreach (var b in Block.Values)
                foreach (var item in b) yield return item;
        }
        /// <summary>
        /// Both bounds are inclusive world coordinates. On an axis where the block key is the
        /// bound's block, the local bound comes from Mod; on any other axis it spans 0 to BlockSize
        /// - 1. Example with BlockSize 8 and x from 5 to 20: key 0 gets local 5 to 7, key 1 gets 0
        /// to 7, key 2 gets 0 to 4, and keys below 0 or above 2 are skipped. As an iterator,
        /// nothing runs until enumeration.
        /// </summary>
        public IEnumerable<(Vector<int> p, T v)> Range(Vector<int> Min, Vector<int> Max) {
            foreach (var block in Block) {
                Vector<int> range_min = Min, range_max = Max;
                bool outside = false;
                for (int i = 0; i < 3; i++) {
                    // Floored division, as in Face, so negative coordinates line up too; blocks
                    // outside the bounds are skipped.
                    if (block.Key[i] < Min[i].Divide(BlockSize) || block.Key[i] > Max[i].Divide(BlockSize)) outside = true;
                    if (block.Key[i] == Min[i].Divide(BlockSize)) range_min[i] = Min[i].Mod(BlockSize);
                    else range_min[i] = 0;
                    // Max is inclusive, so an upper bound on a block start takes only that layer.
                    if (block.Key[i] == Max[i].Divide(BlockSize)) range_max[i] = Max[i].Mod(BlockSize);
                    else range_max[i] = BlockSize - 1;    //前包后闭
                }
                if (outside) continue;
                foreach (var item in block.Value.Range(range_min, range_max))
                    yield return (new Vector<int>(block.Key.x * BlockSize + item.p.x, block.Key.y * BlockSize + item.p.y, block.Key.z * BlockSize + item.p.z), item.v);
            }
        }
        IEnumerable<(Vector<int> p, T v)> IVoxel<T>.Range(in Vector<int> Min, in Vector<int> Max) => Range(Min, Max);
        /// <summary>
        /// Yields the cells in the plane Axis = Position, where 0, 1 and 2 are x, y and z, in world
        /// coordinates. Only blocks whose key on that axis is Position's block are asked for their
        /// layer at Position.Mod(BlockSize); with BlockSize 8, Position -1 selects block -1, layer
        /// 7. Because this is an iterator, an Axis above 2 throws when enumeration starts, not at
        /// the call.
        /// </summary>
        public IEnumerable<(Vector<int>, T)> Face(byte Axis, int Position) {
            int BlockPos = Position.Divide(BlockSize);
            byte i = Axis;

            System.Func<Vector<int>, bool> ContainFace;
            switch (i) {
                case 0:
                    ContainFace = (blockPos) => blockPos.x == BlockPos;
                    break;
                case 1:
                    ContainFace = (blockPos) => blockPos.y == BlockPos;
                    break;
                case 2:
                    ContainFace = (blockPos) => blockPos.z == BlockPos;
                    break;
                default:
                    throw new System.Exception("o0FaceEnumerator Axis Not Exist");
            }
            foreach (var block in Block) {
                if (ContainFace(block.Key) == false) continue;
                // The block takes its own layer; its cells are placed back at world positions.
                foreach (var item in block.Value.Face(Axis, Position.Mod(BlockSize)))
                    yield return (block.Key * BlockSize + item.Item1, item.Item2);
            }

        }
        void IVoxel<T>.Set(IStaticVoxel<T> Operator, in Vector<int> Pos, bool EmptyAsRemove) => this.Set(Operator, in Pos, EmptyAsRemove);
        /// <summary>
        /// A palette kept as two dictionaries, id to value and value to id, plus Removed, the freed
        /// ids below the highest id in use. Used ids and freed ids together fill 0 through
        /// IToT.Count + Removed.Count - 1, which the Array getter relies on for its length.
        /// </summary>
        public class DictionarySample : ISample {
            public Dictionary<int, T> IToT;
            public Dictionary<T, int> TToI;
            public HashSet<int> Removed;
            [Serialize]
            public T[] Array {
                get {
                    // Freed ids become default(T) slots, and the setter reads default entries back
                    // as freed ids, so the layout survives a round trip. A value that appears
                    // twice makes TToI.Add throw, since each value has one id.
                    T[] array = new T[IToT.Count + Removed.Count];
                    foreach (var item in IToT) array[item.Key] = item.Value;
                    return array;
                }
                protected set {
                    IToT = new Dictionary<int, T>();
                    TToI = new Dictionary<T, int>();
                    Removed = new HashSet<int>();
                    foreach (var item in value.Index()) {
                        if (value[item].IsDefault()) {
                            Removed.Add(item);
                            continue;
                        }
                        IToT.Add(item, value[item]);
                        TToI.Add(value[item], item);
                    }
                }
            }
            public void Clear() {
                IToT = new Dictionary<int, T>();
                TToI = new Dictionary<T, int>();
                Removed = new HashSet<int>();
            }
            public DictionarySample() {
                Clear();
            }
            public DictionarySample(T[] Array) => this.Array = Array;
            public T this[int i] => IToT[i];
            /// <summary>
            /// An existing value keeps its id. A new value takes a freed id in HashSet order, not
            /// necessarily the lowest, or else the next id after all current ones, and is
            /// registered in both maps.
            /// </summary>
            public int IndexOf(T value) {//确保返回值里没出现过null
                if (value.IsDefault()) return -1;
                if (TToI.ContainsKey(value)) return TToI[value];
                int id;
                if (Removed.Count > 0) {
                    id = Removed.First();
                    Removed.Remove(id);
                } else id = IToT.Count;
                IToT.Add(id, value);
                TToI.Add(value, id);
                return id;
            }
            /// <summary>
            /// Each id must be in use, or IToT[item] throws KeyNotFoundException. The trailing loop
            /// then drops freed ids from the top down until it meets one in use, so Array shrinks.
            /// Example: ids 0 A, 1 B, 2 C; Remove({2}) frees 2, the loop starts at 2, drops it,
            /// stops at 1, and Array becomes [A, B].
            /// </summary>
            public void Remove(IEnumerable<int> Is) {
                Removed.AddRange(Is);
                foreach (var item in Is) {
                    TToI.Remove(IToT[item]);
                    IToT.Remove(item);
                }
                for (int i = TToI.Count + Removed.Count - 1; i >= 0; i--)
                    if (Removed.Contains(i)) Removed.Remove(i); else break;
            }
        }
        /// <summary>
        /// A palette kept as a list whose position is the id, with default(T) entries marking freed
        /// ids.
        /// </summary>
        public class ListSample : ISample {
            public List<T> List;
            [Serialize]
            public T[] Array {
                get => List.ToArray();
                protected set => List = value.ToList();
            }
            public void Clear() => List = new List<T>();
            public ListSample() => List = new List<T>();
            public ListSample(T[] Array) => this.Array = Array;
            public T this[int i] => List[i];
            /// <summary>
            /// Finds the value with List.IndexOf. A new value fills the first default slot or else
            /// is appended. Example: [A, default, C] with a new D becomes [A, D, C] and returns 1.
            /// </summary>
            public int IndexOf(T value) {//确保返回值里没出现过null
                if (value.IsDefault()) return -1;
                int result = List.IndexOf(value);
                if (result == -1) {
                    foreach (var item in List.Index())
                        if (List[item].IsDefault()) { List[item] = value; return item; }
                    if (result == -1) {
                        result = List.Count;
                        List.Add(value);
                    }
                }
                return result;
            }
            /// <summary>
            /// Sets the freed ids to default, then cuts off trailing default entries. Example: [A,
            /// default, C] with Remove({2}) becomes [A, default, default]; the scan stops at index
            /// 0, MaxNotNull becomes 1, and RemoveRange drops two entries, leaving [A].
            /// </summary>
            public void Remove(IEnumerable<int> Is) {
                foreach (var item in Is) List[item] = default;
                int MaxNotNull = List.Count - 1;
                for (; MaxNotNull >= 0; MaxNotNull--)
                    if (List[MaxNotNull].IsDefault() == false) { break; }
                MaxNotNull += 1;
                int Count = List.Count - MaxNotNull;
                if (Count > 0) List.RemoveRange(MaxNotNull, List.Count - MaxNotNull);
            }
        }
        /// <summary>
        /// Palette contract. IndexOf finds or assigns an id, the indexer maps an id back, Remove
        /// frees ids, and Array exposes the contents.
        /// </summary>
        public interface ISample {
            int IndexOf(T value);
            T this[int i] { get; }
            void Remove(IEnumerable<int> Is);
            T[] Array { get; }
            void Clear();
        }
    }
    public class Voxel {
        /// <summary>
        /// Exposes a single solidity flag.
        /// </summary>
        public interface IIsSolid {
            bool IsSolid { get; }
        }
    }
}
