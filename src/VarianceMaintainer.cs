/*
 * Extends the running mean with a running population variance, updated from each added value by
 * Welford's method. Removing a value is not supported.
 */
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
            // The old mean is captured before base.Add, because the delta needs both the old mean
            // and the new mean.
            var oldMean = Mean;
            base.Add(Value);
            // Welford: (x - old mean)(x - new mean); Variance is the running mean of these over
            // Count.
            var delta = Num.Extension.Multiply(Num.Extension.Minus(Value, oldMean), Num.Extension.Minus(Value, Mean));
            return Add(ref Variance, delta, Count);
        }
        public new T Remove(T _x) => throw new Exception("zaldarel VarianceMaintainer Cannot Remove");
        public static implicit operator T(in VarianceMaintainer<T> x) => x.Variance;
        public override string ToString() => Variance.ToString();
    }
}
