/*
 * Starts a record list holding one Num<T>.Zero and a last slope of Num<T>.Zero.
 */
using zaldarel.Num;

namespace zaldarel.Wave.RealTime
{
    public class PeakAnalyzer<T> where T : System.IComparable<T>
    {
        System.Collections.Generic.List<T> Record;
        T LastSlope;
        public PeakAnalyzer()
        {
            Record = new System.Collections.Generic.List<T>() { Num<T>.Zero };
            LastSlope = Num<T>.Zero;
        }
    }
}
