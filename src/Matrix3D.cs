/*
 * Stores a 3D grid of T in one flat array laid out x-fastest, then y, then z, with Size giving the
 * extent of each axis. Every indexer and Set call goes through Index, so the Tiling flag decides
 * whether coordinates are wrapped into the grid or used as given; IndexValid is a separate bounds
 * test. Range, Face, Paste and enumeration are handed to Extension helpers that work on this grid.
 */
using System;
using System.Collections.Generic;
namespace zaldarel
{
    using global::zaldarel.Geometry;
    using global::zaldarel.Num;
    using static Num.Extension;

    public class Matrix3D<T> : IMatrix3D<T>
    {
        #region base
        [Serialize]
        public T[] Element;

        [Serialize]
        public Vector<int> Size { get; set; }
        [Serialize]
        public bool Tiling;

        /// <summary>
        /// Keeps the given array as Element without copying it, so the caller and this grid share
        /// cells; its length is expected to be Size.x * Size.y * Size.z.
        /// </summary>
        public Matrix3D(Vector<int> Size, T[] Voxel, bool Tiling)
        {
            this.Size = Size;
            Element = Voxel;
            this.Tiling = Tiling;
        }
        public Matrix3D(in Vector<int> Size, T Init = default, bool Tiling = true)
        {
            this.Size = Size;
            Element = new T[Size.x * Size.y * Size.z];
            // A new array already holds default values, so filling is skipped in that case.
            if (!Init.IsDefault<T>())
            {
                foreach (var i in Element.Index())
                    Element[i] = Init;
            }
            this.Tiling = Tiling;
        }
        public Matrix3D(Matrix3D<T> beClone)
        {
            Size = beClone.Size;
            // Array.Clone copies only the array itself; for a reference-type T both grids point at
            // the same objects.
            Element = (T[])beClone.Element.Clone();
            Tiling = beClone.Tiling;
        }
        /// <summary>
        /// Replaces the array rather than zeroing it, so anyone still holding the old Element keeps
        /// the old contents.
        /// </summary>
        public virtual void Clear() => Element = new T[Size.x * Size.y * Size.z];
        public bool IsEmpty
        {
            get
            {
                foreach (var i in Element)
                    if (!i.IsDefault<T>()) return false;
                return true;
            }
        }
        /// <summary>
        /// Example with Size (4, 3, 2): (1, 2, 1) maps to 1 + 2*4 + 1*12 = 21. With Tiling, each
        /// coordinate is first reduced by Mod against its own axis size. Without Tiling nothing is
        /// checked, so a coordinate past its axis lands in another row or outside the array.
        /// </summary>
        public virtual int Index(int x, int y, int z) => Tiling ? x.Mod(Size.x) + y.Mod(Size.y) * Size.x + z.Mod(Size.z) * Size.x * Size.y : x + y * Size.x + z * Size.x * Size.y;
        public int Index(Vector<int> pos) => Index(pos.x, pos.y, pos.z);
        public bool IndexValid(int x, int y, int z) => x >= 0 && y >= 0 && z >= 0 && x < Size.x && y < Size.y && z < Size.z;
        public bool IndexValid(Vector<int> pos) => IndexValid(pos.x, pos.y, pos.z);
        public T this[int x, int y, int z]
        {
            get => Element[Index(x, y, z)];
            set { Element[Index(x, y, z)] = value; }
        }
        public T this[in Vector<int> pos]
        {
            get => this[pos.x, pos.y, pos.z];
            set => this[pos.x, pos.y, pos.z] = value;
        }
        public T this[double x, double y, double z] => this.ElementAt(x, y, z);

        public T this[in Vector<double> pos] => this[pos.x, pos.y, pos.z];

        #endregion

        #region ex

        /// <summary>
        /// Writes through Index, so Tiling wraps positions; always returns null, removeSample has
        /// no effect here.
        /// </summary>
        public HashSet<int> Set(T item, IEnumerable<Vector<int>> pos, bool removeSample = true)
        {
            foreach (var p in pos)
            {
                var i = Index(p);
                Element[i] = item;
            }
            return null;
        }
        /// <summary>
        /// Pastes Operator with its origin at Pos. Default cells clear the target only with
        /// EmptyAsRemove; positions outside the grid wrap with Tiling and are skipped without.
        /// </summary>
        public void Set(IMatrix3D<T> Operator, in Vector<int> Pos, bool EmptyAsRemove = true) => this.Paste(Operator, Pos, EmptyAsRemove, (x, y, z) => Tiling || IndexValid(x, y, z));
        public IEnumerator<(Vector<int> pos, T value)> GetEnumerator() => Extension.Range<T>(this).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public IEnumerable<(Vector<int> pos, T value)> Range(in Vector<int> Min, in Vector<int> Max) => Extension.Range(this, Min, Max);
        public IEnumerable<(Vector<int> pos, T value)> Face(byte Axis, int Position) => Extension.Face(this, Axis, Position);
        IEnumerable<(Vector<int> pos, T value)> IMatrix3DInf<T>.Range(in Vector<int> Min, in Vector<int> Max) => Range(Min, Max);
        #endregion
    }
}
