/*
 * Keeps a running mean of values of numeric type T without storing them. The mean is shifted by
 * each added or removed value divided by the count. The static forms update any mean the caller
 * holds.
 */
using zaldarel.Num;
using System;

namespace zaldarel
{
    public class MeanMaintainer<T>
    {
        public int Count;
        public T Mean;
        public MeanMaintainer()
        {
            Count = 0;
            Mean = Num<T>.Zero;
        }
        /// <summary>
        /// Count is incremented first so that the divisor includes the new value. For example, a
        /// mean of 2 over 2 values plus 5 gives 2 + (5 - 2)/3 = 3.
        /// </summary>
        public virtual T Add(T Value) => Add(ref Mean, Value, ++Count);
        public virtual T Remove(T Value) => Count < 1 ? throw new Exception("zaldarel MeanMaintainer Out Of Count") : Remove(ref Mean, Value, --Count);
        public static implicit operator T(in MeanMaintainer<T> x) => x.Mean;
        public override string ToString() => Mean.ToString();
        public static T Add(ref T Mean, T Value, int CountIncludeValue)
            => Mean = Num.Extension.Plus(Mean, Num.Extension.Multiply(Num.Extension.Minus(Value, Mean), 1d / CountIncludeValue));
        /// <summary>
        /// Undoes Add: removing 5 from a mean of 3 leaves 2 values and gives 3 + (3 - 5)/2 = 2.
        /// With no values left, the mean resets to zero.
        /// </summary>
        public static T Remove(ref T Mean, T Value, int CountExcludeValue)
            => CountExcludeValue == 0 ? Mean = Num<T>.Zero : Mean = Num.Extension.Plus(Mean, Num.Extension.Multiply(Num.Extension.Minus(Mean, Value), 1d / CountExcludeValue));
    }
}
