using zaldarel.Num;
using System;

namespace zaldarel
{
    public class VarianceMaintainer<T> : MeanMaintainer<T>
    {
        public T Variance;
        public VarianceMaintainer() => Variance = Num<T>.Zero;
        public override T Add(T Value)
        {
            base.Add(Value);
            // The delta uses the already updated mean. Variance is then the running mean of these
            // squared deviations over Count.
            var delta = Num.Extension.Minus(Value, Mean);
            return Add(ref Variance, Num.Extension.Multiply(delta, delta), Count);
        }
        /// <summary>
        /// Removal is not supported and always throws.
        /// </summary>
        public new T Remove(T _x) => throw new Exception("zaldarel VarianceMaintainer Cannot Remove");
        /// <summary>
        /// Converts to Variance, not Mean.
        /// </summary>
        public static implicit operator T(in VarianceMaintainer<T> x) => x.Variance;
        public override string ToString() => Variance.ToString();
    }
}
