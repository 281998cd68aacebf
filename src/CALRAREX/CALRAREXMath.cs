namespace CALRAREX
{
    /// <summary>
    /// Mod(-7, 3) gives 2, because -7 % 3 is -1 and then 3 is added. FastRandom(x, y) keeps only
    /// the low 16 bits of each argument.
    /// </summary>
    public static class CALRAREXMath
    {
        /// <summary>
        /// Modulo that always returns a positive value (mathematically correct)
        /// In mathematics, the result of a "mod" operation should always be non-negative when the divisor is positive
        /// </summary>
        /// <returns>A non-negative integer less than <paramref name="n"/> (when <paramref name="n"/> is positive en non-zero)</returns>
        /// <see href="https://stackoverflow.com/a/1082938"/>
        public static int Mod(int k, int n) => (k %= n) < 0 ? k + n : k;

        /// <summary>
        /// 快速随机数
        /// <para>
        /// 将值 65536*x+y 作为种子
        /// </para>
        /// </summary>
        public static uint FastRandom(int x, int y) => FastRandom((uint)(((short)x << sizeof(short) * 8) + (short)y));
        /// <summary>
        /// The bits are reinterpreted, so -1 seeds the same as 4294967295.
        /// </summary>
        public static uint FastRandom(int seed) => FastRandom((uint)seed);
        public static uint FastRandom(uint seed)
        {
            // An offset, then two rounds that multiply into 64 bits and XOR the high half into the
            // low half.
            seed += 3777035285u;
            var lo = seed * 1245296397ul;
            var hi = (uint)((lo >> 32) ^ lo);
            lo = hi * 318428617ul;
            hi = (uint)((lo >> 32) ^ lo);
            return hi;
        }
    }
}
