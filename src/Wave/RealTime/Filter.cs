/*
 * Subclasses feed each sample to Update and keep the result in Current, which the implicit
 * conversion to T returns.
 */
namespace zaldarel.Wave.RealTime
{
    public abstract class Filter<T> : IFilter<T>
    {
        public abstract T Update(T value);
        public T Current { get; set; }

        /// <summary>
        /// 隐式转换,可以直接当成T类型数据使用
        /// </summary>
        /// <param name="a"></param>
        public static implicit operator T(in Filter<T> a)
            => a.Current;
    }
}
