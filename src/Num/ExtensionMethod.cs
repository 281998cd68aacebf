/*
 * Gives every numeric type the same arithmetic through the static delegate fields of Num<T>, which
 * the extension methods and Num's params helpers call. Num<T>'s static constructor fills each
 * field with a stub. On first use the stub looks up an operator or named member of T, stores the
 * result in place of itself and calls it. Num's static constructor overwrites these stubs with
 * direct lambdas for bool, double, float and the integer types, and sets their One. Mean, variance
 * and weighted sums are built on Plus and Rate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Reflection.Emit;

namespace zaldarel.Num
{
    public static class Extension
    {
        /// <returns>a + b</returns>
        public static T Plus<T>   ( this T a, T b )         => Num<T>.Plus    ( a, b );
        /// <returns>a - b</returns>
        public static T Minus<T>  ( this T a, T b )         => Num<T>.Minus   ( a, b );
        /// <returns>a * b</returns>
        public static T Multiply<T>( this T a, T b )        => Num<T>.Multiply( a, b );
        /// <returns>a / b</returns>
        public static T Divide<T> ( this T a, T b )         => Num<T>.Divide  ( a, b );
        /// <returns>a % b</returns>
        public static T Mod<T>    ( this T a, T b )         => Num<T>.Mod     ( a, b );
        /// <returns>-a</returns>
        public static T Negative<T> ( this T a )            => Num<T>.Negative( a );
        /// <returns>math.abs( a )</returns>
        public static T Abs<T>      ( this T a )            => Num<T>.Abs   ( a );
        /// <returns>math.sqrt( a )</returns>
        public static T Sqrt<T>     ( this T a )            => Num<T>.Sqrt( a );
        /// <returns>a * b</returns>
        public static T Multiply<T>( this T a, double b )   => Num<T>.Rate( a, b );

        /// <returns> xa + xb + ... </returns>
        public static T Sum <T>( this IEnumerable<T> a )
        {
            // Folds from Num<T>.Zero, so an empty sequence returns Zero, which is default(T)
            // unless reassigned.
            T n = Num<T>.Zero;
            foreach( T v in a ) n = n.Plus(v);
            return n;
        }

        /// <returns> xa ratea + xb rateb + ... </returns>
        public static T Sum<T>( this IEnumerable<(T, double)> a ) => Num<T>.DelegateRateSum( a );


        /// <returns> (xa + xb + ...)/Count </returns>
        public static T Mean<T>( this IEnumerable<T> a ) => Num<T>.DelegateMean( a );

        /// <returns> <![CDATA[ ( (xa-mean)*(xa-mean) + (xb-mean)*(xb-mean) + ...)/Count ]]> </returns>
        public static T Variance<T>( this IEnumerable<T> a ) => Num<T>.DelegateVariance( a );
    }

    public static class Num
    {
        /// <returns> xa + xb + ... </returns>
        public static T Sum <T>( params T[] a ) => Extension.Sum( a );

        /// <returns> (xa + xb + ...)/Count </returns>
        public static T Mean<T>( params T[] a ) => Num<T>.DelegateMean( a );

        /// <returns> <![CDATA[ (xa-mean)*(xa-mean)/Count + (xb-mean)*(xb-mean)/Count + ... ]]> </returns>
        public static T Variance<T>( params T[] a ) => Num<T>.DelegateVariance( a );

        /// <returns> xa ratea + xb rateb + ... </returns>
        public static T Sum<T>( params (T, double)[] a ) => Num<T>.DelegateRateSum( a );

        /// <summary>
        /// Runs when Num is first touched, which Num&lt;T&gt;'s constructor forces through Init.
        /// Each assignment replaces a lookup stub, so these types skip the operator search for
        /// those operations. Unsigned types get no Negative and keep the stub.
        /// </summary>
        static Num()
        {
            // bool gets only negation (logical not) and One = true; its other operations keep the
            // operator lookup.
            Num<bool>.Negative = a => !a;
            Num<bool>.One = true;

            Num<double>.Plus = ( a, b ) => a + b;
            Num<double>.Minus = ( a, b ) => a - b;
            Num<double>.Multiply = ( a, b ) => a * b;
            Num<double>.Divide = ( a, b ) => a / b;
            // Floating-point Mod goes through o0Mod, so the remainder takes the divisor's sign,
            // while Divide stays ordinary division.
            Num<double>.Mod = ( a, b ) => o0Mod( a, b );
            Num<double>.Negative = a => -a;
            Num<double>.Abs = a => Math.Abs( a );
            Num<double>.Sqrt = a => Math.Sqrt( a );
            Num<double>.One = 1;

            Num<float>.Plus = ( a, b ) => a + b;
            Num<float>.Minus = ( a, b ) => a - b;
            Num<float>.Multiply = ( a, b ) => a * b;
            Num<float>.Divide = ( a, b ) => a / b;
            Num<float>.Mod = ( a, b ) => o0Mod( a, b );
            Num<float>.Negative = a => -a;
            Num<float>.Abs = a => Math.Abs( a );
            Num<float>.Sqrt = a => (float) Math.Sqrt( a );
            Num<float>.One = 1;

            // The ushort and short results are cast back because C# computes arithmetic on these
            // types in int.
            Num<ushort>.Plus = ( a, b ) => (ushort) (a + b);
            Num<ushort>.Minus = ( a, b ) => (ushort) (a - b);
            Num<ushort>.Multiply = ( a, b ) => (ushort) (a * b);
            Num<ushort>.Divide = ( a, b ) => (ushort) (a / b);
            Num<ushort>.Mod = ( a, b ) => (ushort) (a % b);
            Num<ushort>.Abs = a => a;
            Num<ushort>.One = 1;

            Num<short>.Plus = ( a, b ) => (short) (a + b);
            Num<short>.Minus = ( a, b ) => (short) (a - b);
            Num<short>.Multiply = ( a, b ) => (short) (a * b);
            // Signed integer types divide with o0Divide, which rounds toward negative infinity
            // instead of toward zero.
            Num<short>.Divide = ( a, b ) => (short) o0Divide( a, b );
            Num<short>.Mod = ( a, b ) => (short) o0Mod( a, b );
            Num<short>.Negative = a => (short) -a;
            Num<short>.Abs = a => Math.Abs( a );
            Num<short>.One = 1;

            Num<uint>.Plus = ( a, b ) => a + b;
            Num<uint>.Minus = ( a, b ) => a - b;
            Num<uint>.Multiply = ( a, b ) => a * b;
            Num<uint>.Divide = ( a, b ) => a / b;
            Num<uint>.Mod = ( a, b ) => a % b;
            Num<uint>.Abs = a => a;
            Num<uint>.One = 1;

            Num<int>.Plus = ( a, b ) => a + b;
            Num<int>.Minus = ( a, b ) => a - b;
            Num<int>.Multiply = ( a, b ) => a * b;
            Num<int>.Divide = ( a, b ) => o0Divide( a, b );
            Num<int>.Mod = ( a, b ) => o0Mod( a, b );
            Num<int>.Negative = a => -a;
            Num<int>.Abs = a => Math.Abs( a );
            Num<int>.One = 1;

            Num<ulong>.Plus = ( a, b ) => a + b;
            Num<ulong>.Minus = ( a, b ) => a - b;
            Num<ulong>.Multiply = ( a, b ) => a * b;
            Num<ulong>.Divide = ( a, b ) => a / b;
            Num<ulong>.Mod = ( a, b ) => a % b;
            Num<ulong>.Abs = a => a;
            Num<ulong>.One = 1;

            Num<long>.Plus = ( a, b ) => a + b;
            Num<long>.Minus = ( a, b ) => a - b;
            Num<long>.Multiply = ( a, b ) => a * b;
            Num<long>.Divide = ( a, b ) => o0Divide( a, b );
            Num<long>.Mod = ( a, b ) => o0Mod( a, b );
            Num<long>.Negative = a => -a;
            Num<long>.Abs = a => Math.Abs( a );
            Num<long>.One = 1;

            // rate
            Num<double>.Rate = ( a, b ) => a * b;
            // Rate multiplies in double and casts back, so integer results truncate toward zero:
            // int Rate(5, 0.5) is (int)2.5 = 2.
            Num<float>.Rate = ( a, b ) => (float) (a * b);
            Num<ushort>.Rate = ( a, b ) => (ushort) (a * b);
            Num<short>.Rate = ( a, b ) => (short) (a * b);
            Num<uint>.Rate = ( a, b ) => (uint) (a * b);
            Num<int>.Rate = ( a, b ) => (int) (a * b);
            Num<ulong>.Rate = ( a, b ) => (ulong) (a * b);
            Num<long>.Rate = ( a, b ) => (long) (a * b);

            // double sums value * rate directly; an empty sequence returns 0.
            Num<double>.DelegateRateSum = ValueWithRates =>
                   {
                       double o = 0;
                       foreach( var (v, r) in ValueWithRates )
                       {
                           o += r * v;
                       }
                       return o;
                   };
            // The other types go through o0Sum, which converts back once at the end instead of
            // truncating each term.
            Num<float>.DelegateRateSum = o0Sum<float>;
            Num<ushort>.DelegateRateSum = o0Sum<ushort>;
            Num<short>.DelegateRateSum = o0Sum<short>;
            Num<uint>.DelegateRateSum = o0Sum<uint>;
            Num<int>.DelegateRateSum = o0Sum<int>;
            Num<ulong>.DelegateRateSum = o0Sum<ulong>;
            Num<long>.DelegateRateSum = o0Sum<long>;
        }

        /// <summary>
        /// 显式调用 Num 静态构造函数
        /// </summary>
        public static void Init()
        {

        }

        /// <summary>
        /// Each value is converted to double, weighted and accumulated, and the total is converted
        /// back once. For int pairs (3, 0.5) and (3, 0.5) the total is 3.0 before conversion,
        /// whereas adding Rate(3, 0.5) per pair would give 1 + 1.
        /// </summary>
        static T o0Sum<T>( IEnumerable<(T, double)> ValueWithRates )
        {
            double total = 0;
            foreach( var (v, r) in ValueWithRates )
            {
                total += global::zaldarel.Extension.To<T, double>( v ) * r;
            }
            return global::zaldarel.Extension.To<double, T>( total );
        }

        /// <summary>
        /// Floored integer division: signs that agree use plain division. When the signs differ,
        /// the magnitude is shifted by one before truncating and then 1 is subtracted. So 7 / -2
        /// gives (-7 + 1) / 2 - 1 = -4 and -6 / 2 gives (-6 + 1) / 2 - 1 = -3, matching floor. A
        /// zero dividend returns 0 before any division; the long overload below follows the same
        /// rule.
        /// </summary>
        static int o0Divide( this int dividend, int divisor )
            => dividend == 0 ? 0 : dividend > 0 ?
        divisor > 0 ? dividend / divisor : ( -dividend + 1 ) / -divisor - 1 :
        divisor > 0 ? ( dividend + 1 ) / divisor - 1 : dividend / divisor;

        static long o0Divide( this long dividend, long divisor )
            => dividend == 0 ? 0 : dividend > 0 ?
        divisor > 0 ? dividend / divisor : ( -dividend + 1 ) / -divisor - 1 :
        divisor > 0 ? ( dividend + 1 ) / divisor - 1 : dividend / divisor;

        //余数与除数符号相同，或等于零
        static double o0Mod( this double dividend, double divisor )
        {
            // Zero counts with the negatives here, so a zero dividend with a positive divisor also
            // takes the adjusting branch, where r is 0 and 0 is returned. Example: -7 mod 3 is -7
            // % 3 = -1 plus 3, giving 2; 7 mod -3 is 1 + -3, giving -2.
            if( (dividend > 0) == (divisor > 0) ) return dividend % divisor;
            //结果调整到除数符号
            else { var r = dividend % divisor; return r == 0 ? 0 : r + divisor; }
        }
        static float o0Mod( this float dividend, float divisor )
        {
            if( (dividend > 0) == (divisor > 0) ) return dividend % divisor;
            //结果调整到除数符号
            else { var r = dividend % divisor; return r == 0 ? 0 : r + divisor; }
        }
        static int o0Mod( this int dividend, int divisor )
        {
            if( (dividend > 0) == (divisor > 0) ) return dividend % divisor;
            //结果调整到除数符号
            else { var r = dividend % divisor; return r == 0 ? 0 : r + divisor; }
        }
        static long o0Mod( this long dividend, long divisor )
        {
            if( (dividend > 0) == (divisor > 0) ) return dividend % divisor;
            //结果调整到除数符号
            else { var r = dividend % divisor; return r == 0 ? 0 : r + divisor; }
        }
    }

    /// <summary>
    /// 使得为使得所有数值类型都能同样执行各种数学的方法
    /// <br/>但是由于数值类型是值类型，仅提供新类型的方法不能更改原本数值类型的原始操作符进行更改
    /// </summary>
    public static class Num<T>
    {
        /// <summary>
        /// Each field is public, so assigning one replaces the operation used for T by every
        /// caller.
        /// </summary>
        public static Func<T, T, T> Plus, Minus, Multiply, Divide, Mod;
        public static Func<T, T> Negative;
        public static Func<T, T> Abs, Sqrt;
        public static Func<IEnumerable<T>, T> DelegateMean, DelegateVariance;
        /// <summary>
        /// Installs self-replacing stubs: the first call resolves the real delegate, assigns it
        /// over the field and invokes it. The lookup therefore runs once, and a missing operator
        /// throws only when that operation is first used.
        /// </summary>
        static Num()
        {
            Plus = ( a, b ) => (Plus = Operator2Param( "op_Addition" ))( a, b );
            Minus = ( a, b ) => (Minus = Operator2Param( "op_Subtraction" ))( a, b );
            Multiply = ( a, b ) => (Multiply = Operator2Param( "op_Multiply" ))( a, b );
            Divide = ( a, b ) => (Divide = Operator2Param( "op_Division" ))( a, b );
            Mod = ( a, b ) => (Mod = Operator2Param( "op_Modulus" ))( a, b );
            Negative = a => (Negative = Operator1Param( "op_UnaryNegation" ))( a );
            Abs = a => (Abs = Custom1Param( "abs" ))( a );
            Sqrt = a => (Sqrt = Custom1Param( "sqrt" ))( a );
            // If the lookup below finds no member named mean (case ignored), the lambda passed
            // here is used as the fallback.
            DelegateMean = a => (DelegateMean = CustomFunc<Func<IEnumerable<T>, T>>( "mean",
                    ValueEnumerable =>
                        {
                            // Mean scales the sum by 1 / Count through Rate, so integer types
                            // truncate, e.g. int mean of 1 and 2 is 1. Built-in types divide in
                            // double first, since 1 / Count is inexact (49 ones would give 0).
                            if( typeof( T ).IsPrimitive )
                                return Rate( One, global::zaldarel.Extension.To<T, double>( ValueEnumerable.Sum() ) / ValueEnumerable.Count() );
                            // For other types the sum is scaled by 1 / Count through T's
                            // multiply-by-double operator.
                            return Rate(ValueEnumerable.Sum(),1d/ValueEnumerable.Count());
                        } ))( a );
            DelegateVariance = a => (DelegateVariance = CustomFunc<Func<IEnumerable<T>, T>>( "variance",
                    ValueEnumerable =>
                    {
                        // Population variance, dividing by Count. It goes through the DelegateMean
                        // field, so a mean found on T is used. For doubles 1, 2, 3 the mean is 2,
                        // the squares are 1, 0, 1, and the result is 2/3.
                        var mean = DelegateMean( ValueEnumerable );
                        var sum = new T[ ValueEnumerable.Count() ];
                        foreach( var i in ValueEnumerable.Index() )
                        {
                            var minus = mean.Minus( ValueEnumerable.ElementAt( i ) );
                            sum[i] = minus.Multiply( minus );
                        }
                        return DelegateMean(sum);
                    } ))( a );
            // Rate is resolved as an op_Multiply taking T and double.
            Rate = ( a, b ) => (Rate = Operator<Func<T, double, T>>( "op_Multiply" ))( a, b );
            DelegateRateSum = a => (DelegateRateSum = CustomFunc<Func<IEnumerable<(T, double)>, T>>( "sum",
                    ValueWithRates =>
                    {
                        // The weighted-sum fallback starts from Zero and adds Rate(v, r) for each
                        // pair, so integer types truncate each term.
                        T sum = Zero;
                        foreach( var (v, r) in ValueWithRates )
                        {
                            sum = Plus( sum, Rate( v, r ) );
                        }
                        return sum;
                    } ))( a );
            // Zero and One start as default; Zero stays default(T) unless assigned from outside,
            // while One is set by Num for built-in types or by the search below.
            Zero = default;
            One = default;

            // 初始化基础数逻辑操作
            zaldarel.Init();
            // Calling the empty Num.Init forces Num's static constructor, which overwrites the
            // stubs and One for built-in types. It comes after the stub and default assignments
            // above so that they do not undo it.
            Num.Init();

            // 自动搜索类成员的数学定义
            if( One.IsDefault() ) foreach( var i in typeof( T ).GetFields( BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static ) )
                    if( i.Name.ToLower() == "one" && i.FieldType == typeof( T ) )
                    {
                        One = (T) i.GetValue( null );
                        break;
                    }

            if( One.IsDefault() ) foreach( var i in typeof( T ).GetProperties( BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static ) )
                    if( i.Name.ToLower() == "one" && i.PropertyType == typeof( T ) && i.CanRead )
                    {
                        One = (T) i.GetValue( null );
                        break;
                    }

            if( One.IsDefault() ) foreach( var i in typeof( T ).GetMethods( BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static ) )
                    if( i.Name.ToLower()=="one" && i.ReturnType == typeof( T ) && i.GetParameters().Length==0  )
                    {
                        One = (T) i.Invoke( null, null );
                        break;
                    }
        }
        /// <summary>
        /// Tries a property lookup, then a method lookup with the flag set, then with it cleared,
        /// each matching names against LowerName ignoring case; the first delegate built wins. With
        /// nothing found it returns BackUp, or throws when BackUp is null, as for Abs and Sqrt.
        /// </summary>
        static TDelagate CustomFunc<TDelagate>( string LowerName = null, TDelagate BackUp = null ) where TDelagate : Delegate
        {
            var r = global::zaldarel.Expression.Expression.MakeDelagate<TDelagate>( MemberTypes.Property, false, null, s => s.ToLower() == LowerName );
            if( r == null ) r = global::zaldarel.Expression.Expression.MakeDelagate<TDelagate>( MemberTypes.Method, true, null, s => s.ToLower() == LowerName );
            if( r == null ) r = global::zaldarel.Expression.Expression.MakeDelagate<TDelagate>( MemberTypes.Method, false, null, s => s.ToLower() == LowerName );
            if( r == null ) return BackUp ?? throw new Exception( "zaldarel Num " + LowerName + " Not Found" );
            return r;
        }
        static Func<T, T> Custom1Param( string LowerName = null ) => CustomFunc<Func<T, T>>( LowerName );
        /// <summary>
        /// 使用 zaldarel.MakeDelagate 从 T 的静态成员中查询并构建泛型方法，默认参数为 MemberTypes.Method, bOperator = true
        /// </summary>
        /// <param name="MemberName">要查询的静态成员语义名</param>
        static TDelagate Operator<TDelagate>( string MemberName = null ) where TDelagate : Delegate
        {
            // Looks up by the exact MemberName, such as op_Addition, instead of a name predicate;
            // a missing operator throws.
            var r = global::zaldarel.Expression.Expression.MakeDelagate<TDelagate>( MemberTypes.Method, true, MemberName, null, true );
            return r ?? throw new Exception( "zaldarel Num " + MemberName + " Not Found" );
        }
        static Func<T, T> Operator1Param( string MemberName = null ) => Operator<Func<T, T>>( MemberName );
        static Func<T, T, T> Operator2Param( string MemberName = null ) => Operator<Func<T, T, T>>( MemberName );

        public static Func<T, double, T> Rate;
        public static Func<IEnumerable<(T, double)>, T> DelegateRateSum;
        public static T Zero, One;
    }
}
