/*
 * Declares a filter that takes each new value through Update and exposes a Current value.
 */
namespace zaldarel.Wave.RealTime
{
    public interface IFilter<T>
    {
        T Current
        {
            get;
        }
        T Update(T value);
    }
}
