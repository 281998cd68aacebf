using zaldarel.Num;

namespace zaldarel.Wave.RealTime
{
    /// <summary>
    /// 高斯滤波器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class GaussianFilter<T> : Filter<T>
    {
        /// <summary>
        /// 高斯曲线分布比率
        /// </summary>
        public double[] Rate;
        /// <summary>
        /// 缓冲区
        /// </summary>
        public System.Collections.Generic.List<T> Buffer;

        /// <summary>
        /// 高斯滤波
        /// </summary>
        /// <param name="Range"> 范围 </param>
        /// <param name="σ"> σ+ </param>
        public GaussianFilter(int Range = 5, double σ = 1)
        {
            //缓冲区
            Buffer = new System.Collections.Generic.List<T>();
            // Range - 1 zero samples are preloaded so the first Update already has a full window
            // of Range values.
            foreach (var i in (Range - 1).Range())
                Buffer.Add(Num<T>.Zero);

            //采样范围为 -σ~σ
            Rate = new double[Range];
            // The band -σ..σ is split into Range equal slices; with Range 5 and σ 1 each slice is
            // 0.4 wide.
            double minΔ = -σ,  d =(σ * 2 / Range);

            // The compound assignment advances minΔ inside the call, so each slice starts where
            // the previous one ended.
            foreach (var i in Range.Range())
                Rate[i] = zaldarel.GaussianDistributionIntegral(minΔ, (minΔ += d));

            //计算总概率
            var p = Rate.Sum();
            //本算法中总概率不等于1,需要归一化

            //将概率投射至  Range  总数
            foreach (var i in Range.Range())
                Rate[i] = Rate[i] / p;
        }

        public override T Update(T value)
        {
            this.Buffer.Add(value);

            this.Current = Num<T>.Zero;
            foreach (var i in this.Rate.Index())
                this.Current = this.Current.Plus(this.Buffer[i].Multiply(this.Rate[i]));

            // The oldest sample is dropped after weighting, so the buffer always holds Range - 1
            // values between calls.
            this.Buffer.RemoveAt(0);
            return this.Current;
        }
    }
}
