/*
 * Averages a sliding window: the buffer holds the last Range − 1 samples, and Update appends the
 * new one, takes Mean over all of them, then drops the oldest.
 */
using zaldarel.Num;

namespace zaldarel.Wave.RealTime
{
    /// <summary>
    /// 均值滤波器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MeanFilter<T> : Filter<T>
    {
        /// <summary>
        /// 缓冲区
        /// </summary>
        public System.Collections.Generic.List<T> Buffer;
        public MeanFilter(int Range = 5)
        {
            //缓冲区
            Buffer = new System.Collections.Generic.List<T>();
            // The window starts filled with default values, which weigh into the first outputs.
            foreach (var i in (Range - 1).Range())
                Buffer.Add(default);
        }

        public override T Update(T value)
        {
            this.Buffer.Add(value);

            this.Current = Buffer.Mean<T>();

            this.Buffer.RemoveAt(0);
            return Current;
        }
    }
}
