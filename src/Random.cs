/*
 * Produces pseudo-random numbers from a 56-slot table that Seed rebuilds. Each draw subtracts two
 * table entries that INext and INextP point to and writes the result back. Seed, INext and INextP
 * are the serialized state. Every public Next variant, NextDouble, NextBool and NextBytes draws
 * through InternalSample, either directly or by scaling Sample into a range.
 */
using System;

namespace zaldarel
{
    [Serializable, System.Runtime.InteropServices.ComVisible(true)]
    public class Random
    {
        const int MBIG = int.MaxValue;
        const int MSEED = 161803398;
        private int[] SeedArray;
        [Serialize]
        public int Seed
        {
            // Drawing never uses slot 0, so that slot holds the raw seed for this getter.
            get => SeedArray[0];
            set
            {
                int ii, mj, mk;
                // Math.Abs(Int32.MinValue) overflows, so that value is mapped to Int32.MaxValue.
                int subtraction = (value == Int32.MinValue) ? Int32.MaxValue : Math.Abs(value);
                mj = MSEED - subtraction;
                SeedArray = new int[56];
                SeedArray[55] = mj;
                mk = 1;
                for (int i = 1; i < 55; i++)
                {
                    // Steps through the slots with stride 21 modulo 55, so i = 1, 2, 3 fill slots
                    // 21, 42 and 8 and neighbouring values land far apart.
                    ii = (21 * i) % 55;
                    SeedArray[ii] = mk;
                    mk = mj - mk;
                    if (mk < 0) mk += MBIG;
                    mj = SeedArray[ii];
                }
                for (int k = 1; k < 5; k++)
                {
                    for (int i = 1; i < 56; i++)
                    {
                        // Four passes subtract from each slot 1..55 the slot 31 positions ahead,
                        // wrapping round, and keep every entry in [0, MBIG).
                        SeedArray[i] -= SeedArray[1 + (i + 30) % 55];
                        if (SeedArray[i] < 0) SeedArray[i] += MBIG;
                    }
                }
                SeedArray[0] = value;
            }
        }
        [Serialize]
        public int INext, INextP;
        public Random() : this(Environment.TickCount) { }
        public Random(int Seed, int INext = 0, int INextP = 21)
        {
            this.Seed = Seed;
            this.INext = INext;
            this.INextP = INextP;
        }
        protected virtual double Sample() => InternalSample() * (1.0 / MBIG);
        private int InternalSample()
        {
            int retVal;
            int localINext = INext;
            int localINextP = INextP;
            // Both positions cycle through 1..55 and skip slot 0; with the defaults 0 and 21 the
            // first draw reads slots 1 and 22.
            if (++localINext >= 56) localINext = 1;
            if (++localINextP >= 56) localINextP = 1;
            retVal = SeedArray[localINext] - SeedArray[localINextP];
            // Keeps the result in [0, MBIG).
            if (retVal == MBIG)
                retVal--;
            if (retVal < 0)
                retVal += MBIG;
            SeedArray[localINext] = retVal;
            INext = localINext;
            INextP = localINextP;
            return retVal;
        }
        public virtual int NextInt { get => InternalSample(); }
        /// <summary>
        /// One draw in [0, int.MaxValue), the same value NextInt gives.
        /// </summary>
        public virtual int Next() => InternalSample();
        private double GetSampleForLargeRange()
        {
            int result = InternalSample();

            // The parity of a second draw picks the sign, which widens the spread to (-MBIG,
            // MBIG).
            bool negative = (InternalSample() % 2 == 0) ? true : false;
            if (negative)
            {
                result = -result;
            }
            double d = result;
            // Shifts and scales the value into [0, 1): a result of -(MBIG-1) gives 0, and MBIG-1
            // gives (2*MBIG-2)/(2*MBIG-1).
            d += (int.MaxValue - 1);
            d /= 2 * (uint)int.MaxValue - 1;
            return d;
        }
        public virtual int Next(int minValue, int maxValue)
        {
            if (minValue > maxValue)
                throw new Exception("zaldarel Random ArgumentOutOfRangeException");
            long range = (long)maxValue - minValue;
            // Example: minValue -5 and maxValue 5 give range 10, and Sample()*10 truncates to
            // 0..9, so results run from -5 to 4 and maxValue is never returned; equal bounds
            // return minValue. The other branch handles ranges wider than int.MaxValue, such as
            // int.MinValue to int.MaxValue.
            if (range <= int.MaxValue)
            {
                return (int)(Sample() * range) + minValue;
            }
            else
            {
                return (int)((long)(GetSampleForLargeRange() * range) + minValue);
            }
        }
        public virtual int Next(int maxValue)
        {
            if (maxValue < 0)
                throw new Exception("zaldarel Random ArgumentOutOfRangeException");
            return (int)(Sample() * maxValue);
        }
        public bool NextBool { get => Next(2) == 1; }
        public virtual double NextDouble() => Sample();
        public virtual void NextBytes(byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            // Keeps the low eight bits of each draw.
            for (int i = 0; i < buffer.Length; i++) buffer[i] = (byte)(InternalSample() % (byte.MaxValue + 1));
        }
    }
}
