namespace zaldarel
{
    using zaldarel.Geometry;
    using zaldarel.Image;
    using zaldarel.Num;
    using static Num.Extension;
    using CompareOperator;
    using Collections;
    using Simple;
    using System.Runtime.InteropServices.WindowsRuntime;
}
