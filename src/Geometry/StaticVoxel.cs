/*
 * Two fixed-size dense voxel grids, each a flat array indexed x + y*Size.x + z*Size.x*Size.y, so x
 * varies fastest. StaticVoxel keeps one int per cell that points into a palette of distinct values
 * (PSample), with -1 marking an empty cell. Its setters turn values into palette indices through
 * PSample.IndexOf, which in both shown palettes adds values it has not seen. StaticVoxelNoSample
 * stores the values themselves and counts default(T) as empty. The palette grid's bulk Set can
 * then drop palette entries that no cell refers to any more.
 */
using System.Collections.Generic;
using System.Linq;
using zaldarel.Num;
using static zaldarel.Extension;

namespace zaldarel.Geometry {
    public partial class StaticVoxel<T> : IStaticVoxel<T> {
        /// <summary>
        /// Cells per axis. Voxel needs Size.x * Size.y * Size.z entries for the index formula to
        /// stay in range.
        /// </summary>
        [Serialize]
        public Vector<int> Size;
        /// <summary>
        /// Palette index per cell, or -1 for an empty cell.
        /// </summary>
        [Serialize]
        public int[] Voxel;
        public Voxel<T>.ISample PSample { get; set; }
        [Serialize]
        public T[] Sample {
            // Exposes the palette as an array for serialization. The setter wraps the array in a
            // new ListSample, replacing PSample whatever type it had.
            get => PSample.Array;
            protected set => PSample = new Voxel<T>.ListSample(value);
        }
        public bool IsEmpty {
            // True when every cell is -1, including a zero-size grid; the palette is not
            // consulted.
            get {
                foreach (var item in Voxel)
                    if (item != -1) return false;
                return true;
            }
        }
        Vector<int> IStaticVoxel<T>.Size => Size;
        T IVoxel<T>.this[int x, int y, int z] => this[x, y, z];
        /// <summary>
        /// Empties every cell and the palette together, so indices handed out earlier lose their
        /// meaning.
        /// </summary>
        public void Clear() {
            foreach (var item in Voxel.Index())
                Voxel[item] = -1;
            PSample.Clear();
        }
        /// <summary>
        /// The Voxel array reference is kept as given, so writes through this grid change the
        /// caller's array. Sample goes through the property and becomes a ListSample. Each index
        /// must be -1 or point into Sample.
        /// </summary>
        public StaticVoxel(in Vector<int> Size, int[] Voxel, T[] Sample) {
            this.Size = Size;
            this.Voxel = Voxel;
            this.Sample = Sample;
        }
        /// <summary>
        /// Starts with every cell empty. It uses the supplied palette object as is, or a new
        /// ListSample when none is given.
        /// </summary>
        public StaticVoxel(in Vector<int> Size, Voxel<T>.ISample Sample = null) {
            this.Size = Size;
            Voxel = new int[Size.x * Size.y * Size.z];
            foreach (var item in Voxel.Index())
                Voxel[item] = -1;
            this.PSample = Sample ?? new Voxel<T>.ListSample();
        }
        /// <summary>
        /// Returns the palette index of a cell, but maps an empty cell to 0, so the result alone
        /// cannot tell an empty cell from palette entry 0.
        /// </summary>
        public int VoxelIndex(int x, int y, int z) {
            int vi = Voxel[x + y * Size.x + z * Size.x * Size.y];
            if (vi == -1) return 0; else return vi;
        }
        public T this[int x, int y, int z] {
            get {
                // An empty cell reads as default(T) without touching the palette.
                int vi = Voxel[x + y * Size.x + z * Size.x * Size.y];
                if (vi == -1) return default; else return PSample[vi];
            }
            set {
                // Writing default(T) stores -1 because IndexOf returns -1 for it, and a new value
                // is added to the palette. The cell's previous palette entry stays even if no cell
                // uses it now.
                int vi = x + y * Size.x + z * Size.x * Size.y;
                Voxel[vi] = PSample.IndexOf(value);
            }
        }
        public T this[in Vector<int> pos] {
            get => this[pos.x, pos.y, pos.z];
            set => this[pos.x, pos.y, pos.z] = value;
        }
        public T this[in Vector<double> pos] => this[pos.x, pos.y, pos.z];
        /// <summary>
        /// Writes item's palette index into each listed position. If removeSample is true, it then
        /// removes from the palette, and returns, the previous indices that no cell references any
        /// more. Example: palette [A, B], cells [0, 0, 1, -1], Set(C, first two cells): C is
        /// appended as 2, cells become [2, 2, 1, -1], index 0 is unreferenced, and {0} is removed
        /// and returned. With removeSample false the returned set is empty.
        /// </summary>
        public HashSet<int> Set(T item, IEnumerable<Vector<int>> pos, bool removeSample = true) {
            int vi = PSample.IndexOf(item);
            HashSet<int> OriginalSampleSet = new HashSet<int>();
            foreach (var item1 in pos) {
                int i = item1.x + item1.y * Size.x + item1.z * Size.x * Size.y;
                if (removeSample) OriginalSampleSet.TryAdd(Voxel[i]);
                Voxel[i] = vi;
            }
            //更新Sample，把无voxel引用的Sample都去除
            if (removeSample == false) return OriginalSampleSet;
            // Loops over a ToArray snapshot because entries are removed from the set inside the
            // loop. -1 is never a palette entry, and any index still found in a cell is kept.
            foreach (var item1 in OriginalSampleSet.ToArray()) {
                if (item1 == -1) { OriginalSampleSet.Remove(item1); continue; }
                foreach (var item2 in Voxel) {
                    if (item2 == item1) { OriginalSampleSet.Remove(item1); break; }
                }
            }
            PSample.Remove(OriginalSampleSet);
            return OriginalSampleSet;
        }
        void IVoxel<T>.Set(IStaticVoxel<T> Operator, in Vector<int> Pos, bool EmptyAsRemove) => this.Set(Operator, in Pos, EmptyAsRemove, true);
        public IEnumerator<(Vector<int> p, T v)> GetEnumerator() => this.Range().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        IEnumerable<(Vector<int> p, T v)> IVoxel<T>.Range(in Vector<int> Min, in Vector<int> Max) => this.Range(Min, Max);
    }

    public partial class StaticVoxelNoSample<T> : IStaticVoxel<T> {
        [Serialize]
        public Vector<int> Size;
        [Serialize]
        public T[] Voxel;
        public IEnumerator<(Vector<int> p, T v)> GetEnumerator() => this.Range().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        IEnumerable<(Vector<int> p, T v)> IVoxel<T>.Range(in Vector<int> Min, in Vector<int> Max) => this.Range(Min, Max);

        /// <summary>
        /// True when every cell equals default(T).
        /// </summary>
        public bool IsEmpty {
            get {
                foreach (var item in Voxel)
                    if (!item.IsDefault()) return false;
                return true;
            }
        }
        Vector<int> IStaticVoxel<T>.Size => Size;
        T IVoxel<T>.this[int x, int y, int z] => this[x, y, z];
        public void Clear() {
            foreach (var item in Voxel.Index())
                Voxel[item] = default;
        }
        /// <summary>
        /// Keeps the array reference as given.
        /// </summary>
        public StaticVoxelNoSample(in Vector<int> Size, T[] Voxel) {
            this.Size = Size;
            this.Voxel = Voxel;
        }
        /// <summary>
        /// The new array starts with every cell at default(T), which IsEmpty counts as empty.
        /// </summary>
        public StaticVoxelNoSample(in Vector<int> Size) {
            this.Size = Size;
            Voxel = new T[Size.x * Size.y * Size.z];
        }
        public T this[int x, int y, int z] {
            get {
                return Voxel[x + y * Size.x + z * Size.x * Size.y];
            }
            set {
                Voxel[x + y * Size.x + z * Size.x * Size.y] = value;
            }
        }
        public T this[in Vector<int> pos] {
            get => this[pos.x, pos.y, pos.z];
            set => this[pos.x, pos.y, pos.z] = value;
        }
        public T this[in Vector<double> pos] => this[pos.x, pos.y, pos.z];
        /// <summary>
        /// Assigns item directly to each position. With no palette, removeSample has no effect and
        /// null is returned.
        /// </summary>
        public HashSet<int> Set(T item, IEnumerable<Vector<int>> pos, bool removeSample = true) {
            foreach (var item1 in pos) {
                int i = item1.x + item1.y * Size.x + item1.z * Size.x * Size.y;
                Voxel[i] = item;
            }
            return null;
        }
        void IVoxel<T>.Set(IStaticVoxel<T> Operator, in Vector<int> Pos, bool EmptyAsRemove) => this.Set(Operator, in Pos, EmptyAsRemove, true);
    }
}
