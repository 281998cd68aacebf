/*
 * Describes a three-dimensional grid of T values that can be read at integer or double
 * coordinates, enumerated as position-value pairs, queried by range, cleared and written in bulk.
 */
using System.Collections.Generic;

namespace zaldarel.Geometry
{
  public interface IVoxel<T> : IEnumerable<(Vector<int>, T)>
  {
    T this[int x, int y, int z] { get; }
    T this[in Vector<int> pos] { get; }
    T this[double x, double y, double z] { get; }
    T this[in Vector<double> pos] { get; }
    IEnumerable<(Vector<int>, T)> Range(in Vector<int> Min, in Vector<int> Max);
    void Clear();
    HashSet<int> Set(T item, IEnumerable<Vector<int>> pos, bool removeSample = true);
    void Set(IStaticVoxel<T> Operator, in Vector<int> Pos, bool EmptyAsRemove = true);
  }
}
