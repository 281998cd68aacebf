using zaldarel.Num;

namespace zaldarel.Wave.RealTime
{
    /// <summary>
    /// 排水面积分析器 -> 谷值检测器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ValleyAnalyzer<T> where T : System.IComparable<T>
    {
        System.Collections.Generic.List<T> Record;
        T LastSlope;
        public ValleyAnalyzer()
        {
            Record = new System.Collections.Generic.List<T>() { Num<T>.Zero };
            LastSlope = Num<T>.Zero;
        }

        /// <summary>
        /// 排水面积  计算
        /// </summary>
        public T Area(System.Collections.Generic.List<T> Record)
        {
            //公式:   (Θ为积分积分符) f(t) = Θab f(x)dx ≈ ((b-a)/n)∑aΘb f(xi)

            var Rise = Record[Record.Count - 1].Minus(Record[0]);
            // With 5 samples dN is 4 and the line at i = 2 is first + (last - first) × 0.5.
            var dN = Record.Count - 1.0;

            T S = Num<T>.Zero;  //累积值计算

            // Needs at least 3 samples to add anything; with fewer than 2, Record[0] or the count
            // makes the result meaningless.
            for (int i = 1; i < dN; i++) //首尾不计,所以首项为0*系数=0 尾项为-系数*尾值=-尾值
                S = S.Plus((Record[0].Plus(Rise.Multiply(i / dN))) .Minus( Record[i]));

            return S;
        }
    }

}
