/*
 * Holds one generic marching-cubes cell: eight corner positions laid out from a position and a
 * size, plus one scalar value per corner. The values are supplied by the caller, left at their
 * defaults, or sampled from a function at each corner.
 */
using zaldarel;
using zaldarel.Geometry;
using System;
using System.Collections.Generic;

namespace CALRAREX.MarchingCube
{
    public partial class MarchingCube<T> where T : IComparable<T>
    {
        public Vector<T>[] Corners;

        /// <summary>
        /// Holds one value per corner, indexed like Corners; ClacValues writes all eight, so a
        /// supplied array shorter than 8 makes it throw.
        /// </summary>
        public T[] Values;

        private readonly Dictionary<sbyte, Vector<T>> MidpointOfEdges = new Dictionary<sbyte, Vector<T>>();


        public MarchingCube(in Vector<T> position,  in Vector<T> size, T[] values = null)
        {
            Initialize(in position, in size);
            Values = values ?? new T[8];
        }

        public MarchingCube(in Vector<T> position, in Vector<T> size, Func<Vector<T>, T> calcFunc)
        {
            Initialize(in position, in size);
            Values = new T[8];
            ClacValues(calcFunc);
        }

        /// <summary>
        /// Corners[i] = position + size * offset_i, in the corner order of MCTable.
        /// </summary>
        void Initialize(in Vector<T> position, in Vector<T> size)
        {
            Corners = new Vector<T>[8];
            var zero = zaldarel.Num.Num<T>.Zero;
            // Indices 0–3 have a y offset of zero and indices 4–7 have size.y; each ring runs
            // (0,z), (x,z), (x,0), (0,0) in x and z.
            var offsets = new[] { (zero, zero, size.z), (size.x, zero, size.z), (size.x, zero, zero), (zero, zero, zero), (zero, size.y, size.z), (size.x, size.y, size.z), (size.x, size.y, zero), (zero, size.y, zero) };
            for (int i = 0; i < 8; i++) Corners[i] = position + (Vector<T>)offsets[i];
        }

        public void ClacValues(Func<Vector<T>, T> calcFunc)
        {
            for (int i = 0; i < 8; i++)
            {
                Values[i] = calcFunc(Corners[i]);
            }
        }
    }
}
