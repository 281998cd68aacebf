/*
 * Groups two small interfaces: one tells whether something is solid, and one exposes a Type value
 * of T.
 */
namespace zaldarel
{

    using System.Runtime.CompilerServices;

    public class Voxel
    {
        public interface IIsSolid
        {
            bool IsSolid { get; }
        }
        public interface IType<T>
        {
            T Type { get; }
        }
    }
}
