/*
 * Declares a filter whose Update takes a measured value and can change the ref value in place.
 */
namespace zaldarel.Wave.RealTime.Old
{
    public interface IFilter<T>
    {
        void Update(ref T value, T measuredValue);
    }
}
