/*
 * In the older contract, Update overwrites a caller-held estimate by reference from each
 * measurement; NullFilter copies the measurement unchanged.
 */
namespace zaldarel.Wave.RealTime.Old
{
    public abstract class Filter<T> : IFilter<T>
    {
        public abstract void Update(ref T value, T measuredValue);
    }

    /// <summary>
    /// 空过滤器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class NullFilter<T> : Filter<T>
    {
        public override void Update(ref T value, T measuredValue)
        {
            value = measuredValue;
        }
    }
}
