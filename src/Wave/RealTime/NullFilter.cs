/*
 * Passes samples straight through: Update stores each input as Current and returns it unchanged,
 * so Current holds the latest sample.
 */
namespace zaldarel.Wave.RealTime
{
    /// <summary>
    /// 空过滤器
    /// 
    /// 刚被Kalman求Optimal需值给Optimal,
    /// 所以这里不能使用0简化,需要用前置值做过度
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class NullFilter<T> : Filter<T>
    {
        public override T Update(T value)
        {
            T measuredValue;
            this.Current = measuredValue = value;
            return measuredValue;
        }
    }
}
