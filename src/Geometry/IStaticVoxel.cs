/*
 * A voxel grid with fixed integer dimensions, exposing Size beyond IVoxel.
 */
using zaldarel.Num;

namespace zaldarel.Geometry {
    public interface IStaticVoxel<T> : IVoxel<T> {
        Vector<int> Size { get; }
    }
}
