/*
 * Stores a 3D grid as palette indices: the inherited int cells point into PSample, and -1 marks an
 * empty cell. The T indexers translate between values and indices through PSample, while IsEmpty,
 * Clear and Set are reworked around the -1 marker. The new enumeration members hide the base int
 * ones, so iteration yields T values. Set with removeSample drops palette entries that no cell
 * uses any more.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel
{
    using global::zaldarel.Geometry;
    using global::zaldarel.Num;
    using static Num.Extension;

    public class StaticVoxelSampled<T> : Matrix3D<int>, IMatrix3D<T>
    {
        public Matrix3DInf<T>.ISample PSample { get; set; }
        [Serialize]
        public T[] Sample { get => PSample.Array; protected set => PSample = new Matrix3DInf<T>.ListSample(value); }
        /// <summary>
        /// Hides the base check, which treats 0 as empty, because 0 is a real palette index here.
        /// </summary>
        public new bool IsEmpty
        {
            get
            {
                foreach (var i in Element)
                    if (i != -1) return false;
                return true;
            }
        }
        public override void Clear()
        {
            foreach (var i in Element.Index())
                Element[i] = -1;
            PSample.Clear();
        }
        public StaticVoxelSampled(in Vector<int> Size, int[] Voxel, T[] Sample, bool Tiling) : base(Size, Voxel, Tiling) => this.Sample = Sample;
        /// <summary>
        /// Passing -1 as the initial value fills every cell with the empty marker.
        /// </summary>
        public StaticVoxelSampled(in Vector<int> Size, Matrix3DInf<T>.ISample Sample = default) : base(Size, -1) => PSample = Sample ?? new Matrix3DInf<T>.ListSample();

        public int VoxelIndex(int x, int y, int z)
        {
            var i = Element[Index(x, y, z)];
            // An empty cell and a cell holding palette entry 0 both give 0.
            if (i == -1) return 0; else return i;
        }
        public new T this[int x, int y, int z]
        {
            get
            {
                var i = Element[Index(x, y, z)];
                if (i == -1) return default; else return PSample[i];
            }
            set
            {
                var i = Index(x, y, z);
                // Stores whatever index PSample.IndexOf gives for value; reading the cell back
                // returns PSample at that index.
                Element[i] = PSample.IndexOf(value);
            }
        }
        public T this[in Vector<int> pos]
        {
            get => this[pos.x, pos.y, pos.z];
            set => this[pos.x, pos.y, pos.z] = value;
        }
        public T this[double x, double y, double z] => this.ElementAt<T>(x, y, z);
        public T this[in Vector<double> pos] => this[pos.x, pos.y, pos.z];

        #region base
        public HashSet<int> Set(T item, IEnumerable<Vector<int>> pos, bool removeSample = true)
        {
            var s = PSample.IndexOf(item);
            var removeSamples = new HashSet<int>();
            foreach (var p in pos)
            {
                var i = Index(p);
                // Records each overwritten index before the write, including -1 for empty cells,
                // which is dropped afterwards.
                if (removeSample)
                    removeSamples.TryAdd(Element[i]);
                Element[i] = s;
            }
            // With removeSample false nothing was recorded, so an empty set comes back.
            if (!removeSample) return removeSamples;
            removeSamples.Remove(-1);
            // A candidate stays in the set only if no cell still holds it, at the cost of one full
            // grid scan per candidate. For example, overwriting cells that held 3 and 5 while
            // another cell still holds 5 removes and returns only 3.
            foreach (var r in removeSamples.ToArray())
            {
                foreach (var e in Element)
                    if (e == r)
                    {
                        removeSamples.Remove(r);
                        break;
                    }
            }
            PSample.Remove(removeSamples);
            return removeSamples;
        }
        void IMatrix3DInf<T>.Set(IMatrix3D<T> Operator, in Vector<int> Pos, bool EmptyAsRemove)
        {
            Extension.Set(this, PSample, Operator, Pos, EmptyAsRemove, true);
        }
        public new IEnumerator<(Vector<int> pos, T value)> GetEnumerator() => Extension.Range<T>(this).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public new IEnumerable<(Vector<int> pos, T value)> Range(in Vector<int> Min, in Vector<int> Max) => Extension.Range<T>(this, Min, Max);
        public new IEnumerable<(Vector<int> pos, T value)> Face(byte Axis, int Position) => Extension.Face<T>(this, Axis, Position);
        IEnumerable<(Vector<int> pos, T value)> IMatrix3DInf<T>.Range(in Vector<int> Min, in Vector<int> Max) => Range(Min, Max);
        #endregion
    }
}
