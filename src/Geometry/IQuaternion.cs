/*
 * Read-only x, y, z, w components, implemented by Float.Quaternion for float.
 */
namespace zaldarel.Geometry {
    internal interface IQuaternion<T> {
        T x { get; }
        T y { get; }
        T z { get; }
        T w { get; }
    }
}
