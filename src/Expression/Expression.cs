/*
 * Builds compiled delegates of a caller-chosen delegate type that call a method, run a
 * constructor, read or write a property, or read or write a field. DelagateTypes turns the
 * delegate's generic arguments and optional target types into conversion chains. DelagateParam
 * declares the delegate's parameters together with their converted forms. ExpressionParameters
 * picks the instance argument, closes generic methods through FillGenericArguments, and hands the
 * rest to ExpressionCallParameter, which binds arguments to parameters by type. CompileExpression
 * converts the result back and compiles; an unmatched member yields null, and the MemberTypes
 * overload searches public members for one that builds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System;
using System.Reflection;
using Expr = System.Linq.Expressions.Expression;

namespace zaldarel.Expression
{
    /// <summary>
    /// All helpers are static and share no state; the pieces built for one delegate pass between
    /// them through out and ref parameters.
    /// </summary>
    public static class Expression
    {
        /// <summary>
        /// 递归构建委托参数转换return回退构建
        /// </summary>
        /// <param name="types"></param>
        /// <param name="UnknowGenericArguments"></param>
        /// <param name="genericType"></param>
        /// <param name="targetType"></param>
        /// <returns></returns>
        static bool FillGenericArguments(Type[] types, HashSet<int> UnknowGenericArguments, Type genericType, Type targetType)
        {
            // A bare generic parameter still unresolved takes the target type at its position,
            // a constructed generic type too; a parameter already filled is left as it is.
            if (!genericType.IsGenericType
                && genericType.IsGenericParameter
                && UnknowGenericArguments.Contains(genericType.GenericParameterPosition))
            {
                // Example: for a method type parameter T at position 0 matched against int,
                // types[0] becomes int and 0 leaves the unknown set, so a later match of T against
                // another type falls through and changes nothing.
                types[genericType.GenericParameterPosition] = targetType;
                UnknowGenericArguments.Remove(genericType.GenericParameterPosition);

                return true;
            }
            else if (genericType.IsGenericType
                && targetType.IsGenericType
                && genericType.GetGenericTypeDefinition() == targetType.GetGenericTypeDefinition()
                && genericType.ContainsGenericParameters)
            {
                // The type arguments are walked pairwise and the lengths agree because both types
                // share one definition; Dictionary<K, List<V>> against Dictionary<string,
                // List<int>> fills K with string and, by recursion, V with int.
                var genericTypes = genericType.GenericTypeArguments;
                var targetTypes = targetType.GenericTypeArguments;

                var rs = false;

                foreach (var i in genericTypes.Index())
                    if (FillGenericArguments(types, UnknowGenericArguments, genericTypes[i], targetTypes[i]))
                    {
                        // rs reports whether anything in this subtree was filled, and the loop
                        // stops early once no position is left unknown.
                        rs = true;
                        if (UnknowGenericArguments.Count == 0)
                            break;
                    }

                return rs;
            }

            // Non-generic types, mismatched generic definitions, closed generic types and already
            // filled parameters contribute nothing.
            return false;
        }
        /// <summary>
        /// 构建类型转换
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="typeLink"></param>
        /// <returns></returns>
        static Expr ConvertOrUnBox(Expr expression, Type[] typeLink)
        {
            // A chain of fewer than two types means no conversion; this also covers the null
            // return chain of an Action delegate.
            if (typeLink is null || typeLink.Length < 2)
                return   expression;

            var inType = typeLink[0];
            for (var i = 1; i < typeLink.Length; i++)
            {
                var outType = typeLink[i];
                // A step from a reference type to a value type it can hold unboxes, e.g. {object,
                // int} gives Unbox(x, int); every other step, value-to-reference included, is an
                // Expression.Convert.
                if (outType.IsValueType && !inType.IsValueType && inType.IsAssignableFrom(outType))
                    expression = Expr.Unbox(expression, outType);
                else
                    expression = Expr.Convert(expression, outType);

                // Each step starts from the previous step's output type, so {object, long, int}
                // first unboxes to long and then converts to int.
                inType = outType;
            }
            return expression;
        }
        /// <summary>
        /// 构建委托 类型信息
        /// </summary>
        /// <typeparam name="TDelagate"></typeparam>
        /// <param name="returnTypeLink"></param>
        /// <param name="callParamTypeLink"></param>
        /// <param name="targetCallTypes"></param>
        static void DelagateTypes<TDelagate>(out Type[] returnTypeLink, out Type[][] callParamTypeLink, IEnumerable<Type> targetCallTypes)
    where TDelagate : Delegate
        {
            Type targetType;
            //构建表达式转换数组
            var delegateCallTypes = typeof(TDelagate).GetGenericArguments();
            // Target types line up by position with the delegate's generic arguments: parameters
            // first, then the return type for non-Action delegates. Supplying more targets than
            // there are arguments throws.
            if (targetCallTypes.Count() > delegateCallTypes.Length)
                throw new Exception("zaldarel Reflection DelagateTypes targetCallTypes Cannot Longer Than delegateCallTypes");

            // Action delegates have no return slot, so every generic argument is a parameter; for
            // other delegates the last argument is the return type.
            bool isActionDelegate = Reflection.Type<TDelagate>() == Reflection.DelagateType.Action;

            //创建函数入参类型传递 / 转换 信息
            callParamTypeLink = new Type[isActionDelegate ? delegateCallTypes.Length : delegateCallTypes.Length - 1][];
            // Each parameter chain runs from the delegate's type to the member's type: {delegate,
            // target} when a different target is given, else just {delegate}. Example:
            // Func<object,string,int> with targets (Foo) gives {object, Foo} and {string}.
            foreach (var i in callParamTypeLink.Index())
                if (i < targetCallTypes.Count() && (targetType = targetCallTypes.ElementAt(i)) != delegateCallTypes[i])
                    callParamTypeLink[i] = new Type[] {
                        delegateCallTypes[i],       //委托类型 = 方法传入类型
                        targetType                  //方法输入类型
                    };
                else
                    callParamTypeLink[i] = new Type[] { delegateCallTypes[i] };

            if (isActionDelegate)
                returnTypeLink = null;
            else
            {
                // The return chain runs the other way, from what the member returns to what the
                // delegate returns; in the example above no third target is given, so it is just
                // {int}.
                var i = delegateCallTypes.Length - 1;
                //创建函数返回类型传递 / 转换信息
                if (i < targetCallTypes.Count() && (targetType = targetCallTypes.ElementAt(i)) != delegateCallTypes[i])
                    returnTypeLink = new Type[] {
                        targetType,                //方法返回类型 
                        delegateCallTypes[i]       //委托类型 = 方法返回传出类型
                    };
                else
                    returnTypeLink = new Type[] { delegateCallTypes[i] };
            }
        }
        /// <summary>
        /// 构建委托参数
        /// </summary>
        /// <typeparam name="TDelagate"></typeparam>
        /// <param name="callParamTypeLink"></param>
        /// <param name="expDelegateParams"></param>
        /// <param name="unassignedCallParams"></param>
        static void DelagateParam<TDelagate>(Type[][] callParamTypeLink, out ParameterExpression[] expDelegateParams, out List<(Type type, Expr param)> unassignedCallParams)
        {
            // Each delegate parameter is declared with its chain's first type, and its converted
            // form, typed as the chain's last type, is queued for matching; both collections
            // follow the delegate's parameter order.
            expDelegateParams = new ParameterExpression[callParamTypeLink.Length];
            unassignedCallParams = new List<(Type type, Expr param)>();

            foreach (var i in callParamTypeLink.Index())
            {
                var ptl = callParamTypeLink[i];
                //定义委托参数
                expDelegateParams[i] = Expr.Parameter(ptl[0]);

                //委托回退类型传递
                unassignedCallParams.Add((ptl.Last(), ConvertOrUnBox(expDelegateParams[i], ptl)));
            }
        }


        /// <summary>
        /// 构建方法参数
        /// </summary>
        /// <param name="parameterInfos"></param>
        /// <param name="unassignedCallParams"></param>
        static Expr[] ExpressionCallParameter(ParameterInfo[] parameterInfos, List<(Type type, Expr param)> unassignedCallParams)
        {
            // Arguments bind by type, not by position: each member parameter takes the first
            // still-unassigned argument of its type, so a method (int a, string b) accepts a
            // delegate taking (string, int).
            var expCallParams = new Expr[parameterInfos.Length];

            //构建基础方法参数
            foreach (var i in expCallParams.Index())
            {
                var type = parameterInfos[i].ParameterType;
                // For ref and out parameters the element type is compared, so an int argument can
                // fill a ref int parameter.
                var refType = parameterInfos[i].ParameterType.IsByRef
                              ? parameterInfos[i].ParameterType.GetElementType()
                              : null;

                foreach (var j in unassignedCallParams.Index())
                    if (type == unassignedCallParams[j].type || (refType != null && refType == unassignedCallParams[j].type))
                    {
                        expCallParams[i] = unassignedCallParams[j].param;
                        // Removing the matched argument stops two parameters of the same type from
                        // sharing one argument; the break is needed because the list being walked
                        // has just changed.
                        unassignedCallParams.RemoveAt(j);
                        break;
                    }

                if (expCallParams[i] is null)
                {
                    // An unmatched parameter falls back to its declared default; a required
                    // parameter with no argument makes the whole match fail.
                    if (parameterInfos[i].HasDefaultValue)
                        expCallParams[i] = (Expr.Constant(parameterInfos[i].DefaultValue));
                    else
                        return null;
                }
            }

            // Every delegate argument must be used; a leftover means the delegate has more inputs
            // than the member accepts.
            if(unassignedCallParams.Count != 0) return null;

            return expCallParams;
        }
        /// <summary>
        /// 构建方法参数
        /// </summary>
        /// <param name="memberInfo"></param>
        /// <param name="returnTypeLink"></param>
        /// <param name="callParamTypeLink"></param>
        /// <param name="unassignedCallParams"></param>
        /// <param name="expCallInstance"></param>
        /// <param name="expCallParams"></param>
        static bool ExpressionParameters(ref MethodInfo memberInfo, Type[] returnTypeLink, Type[][] callParamTypeLink, List<(Type type, Expr param)> unassignedCallParams, out Expr expCallInstance, out Expr[] expCallParams)
        {
            //构建Param类型判断

            List<Type> inTypes = new List<Type>(callParamTypeLink.Length);
            // inTypes mirrors unassignedCallParams index for index and holds the type each
            // argument has after its conversions.
            foreach (var parms in callParamTypeLink)
                inTypes.Add(parms.Last());


            #region 构建方法实例
            if (!memberInfo.IsStatic)
            {
                // An instance method takes its target from the first argument whose type equals
                // the reflected type exactly; a base or derived type does not match.
                var i = inTypes.IndexOf(memberInfo.ReflectedType);
                if (i == -1)
                {
                    expCallInstance = null;
                    expCallParams = null;
                    return false;
                }
                expCallInstance = unassignedCallParams[i].param;

                // Both lists drop the same index so they stay aligned. The instance type therefore
                // takes no part in the generic inference below.
                inTypes.RemoveAt(i);
                unassignedCallParams.RemoveAt(i);
            }
            else
                expCallInstance = null;
            #endregion

            #region 构建方法参数

            var parameterInfos = memberInfo.GetParameters();

            // An open generic method is closed by inferring each type argument, first from the
            // delegate's return type and then from the argument types.
            if (memberInfo.IsGenericMethodDefinition)
            {
                var genericArgs = memberInfo.GetGenericArguments();
                var passGenericArgs = new Type[genericArgs.Length];

                var UnknowGenericArguments = new HashSet<int>();
                foreach (var i in genericArgs.Index())
                    UnknowGenericArguments.Add(i);

                // The first entry of the return chain is the type the member itself must return.
                Type returnType = returnTypeLink is null ? null : returnTypeLink[0];
               
                #region 尝试返回构建泛型
                // Example: for List<T> Make<T>() and a Func<List<int>>, T is filled with int here,
                // before any argument is consulted.
                if (!(returnType == null) && FillGenericArguments(passGenericArgs, UnknowGenericArguments, memberInfo.ReturnType, returnType))
                {

                }
                #endregion

                #region 更普遍地构建泛型
                // Remaining unknowns are inferred by pairing each member parameter with an
                // argument type that fills something. Removals here touch only inTypes, so they do
                // not change which argument later binds to which parameter.
                if (UnknowGenericArguments.Count != 0 && inTypes.Count != 0)
                {
                    foreach (var param in parameterInfos)
                    {
                        var type = param.ParameterType.IsByRef
                                   ? param.ParameterType.GetElementType()
                                   : param.ParameterType;

                        var finished = false;
                        // Each member parameter tries the remaining argument types in order, and
                        // only the first one that fills a type argument is used and removed.
                        foreach (var outType in inTypes)
                            if (FillGenericArguments(passGenericArgs, UnknowGenericArguments, type, outType))
                            {
                                // The break right after Remove is required, because continuing to
                                // enumerate a list that has just changed would throw.
                                inTypes.Remove(outType);
                                if (UnknowGenericArguments.Count == 0 || inTypes.Count == 0)
                                    finished = true;
                                break;//重新循环
                            }

                        //继续跳出参数
                        if (finished)
                            break;
                    }
                }
                #endregion

                //构建未知泛型
                if (UnknowGenericArguments.Count != 0)
                {
                    // Any type argument still unknown means the method cannot be closed, so the
                    // match fails.
                    expCallParams = null;
                    return false;
                }

                //实例化这样的方法
                memberInfo = memberInfo.MakeGenericMethod(passGenericArgs);
                // The closed method's parameters carry the inferred types.
                parameterInfos = memberInfo.GetParameters();
            }

            

            // The parameters, those of the closed method when it was generic, are matched against
            // the arguments left over after the instance was taken.
            expCallParams = ExpressionCallParameter(parameterInfos, unassignedCallParams);
            if (expCallParams is null)
                return false;
            #endregion

            return true;
        }
        /// <summary>
        /// 编译表达式
        /// </summary>
        /// <typeparam name="TDelagate"></typeparam>
        /// <param name="returnTypeLink"></param>
        /// <param name="Call"></param>
        /// <param name="expDelegateParams"></param>
        static TDelagate CompileExpression<TDelagate>(Type[] returnTypeLink, Expr Call, ParameterExpression[] expDelegateParams)
    where TDelagate : Delegate
           => Expr.Lambda<TDelagate>(ConvertOrUnBox(Call, returnTypeLink), expDelegateParams).Compile();

        /// <summary>
        /// 构建函数委托
        /// </summary>
        /// <typeparam name="TDelagate"></typeparam>
        /// <param name="memberInfo"></param>
        /// <param name="targetCallTypes"></param>
        public static TDelagate MakeDelagate<TDelagate>(this MethodInfo memberInfo, params Type[] targetCallTypes)
    where TDelagate : Delegate
        {
            //构造委托转换
            DelagateTypes<TDelagate>(out var returnTypeLink, out var callParamTypeLink, targetCallTypes);
            DelagateParam<TDelagate>(callParamTypeLink, out var expDelegateParams, out var unassignedCallParams);


            // memberInfo is passed by ref so a generic method definition comes back closed; the
            // return check and the call below then use the closed form.
            if (!ExpressionParameters(ref memberInfo, returnTypeLink, callParamTypeLink, unassignedCallParams, out var expCallInstance, out var expCallParams))
                return null;

            // The member's return type must equal the first return-chain type exactly; a subtype
            // or a convertible type is refused. Action delegates skip this check.
            if (returnTypeLink != null && returnTypeLink[0] != memberInfo.ReturnType)
                return null;

            //构建方法表达式
            var CALL = memberInfo.IsStatic ? Expr.Call(memberInfo, expCallParams) : Expr.Call(expCallInstance, memberInfo, expCallParams);
            // The call result passes through the return chain, e.g. {int, object} boxes an int
            // result for a delegate returning object.
            return CompileExpression<TDelagate>(returnTypeLink, CALL, expDelegateParams);
        }
        /// <summary>
        /// 转换构造函数委托
        /// </summary>
        /// <typeparam name="TDelagate"></typeparam>
        /// <param name="memberInfo"></param>
        /// <param name="targetCallTypes"></param>
        public static TDelagate MakeDelagate<TDelagate>(this ConstructorInfo memberInfo, params Type[] targetCallTypes)
    where TDelagate : Delegate
        {
            //构造转换信息
            DelagateTypes<TDelagate>(out var returnTypeLink, out var callParamTypeLink, targetCallTypes);
            //构造常规参数
            DelagateParam<TDelagate>(callParamTypeLink, out var expDelegateParams, out var unassignedCallParams);

            // The constructed type must be exactly the first return-chain type. For an Action
            // delegate the chain is null, which never equals a type, so constructors need a
            // Func-shaped delegate.
            if (memberInfo.ReflectedType != (returnTypeLink is null ? null : returnTypeLink[0]))
                return null;

            //构建构造参数
            var expCallParams = ExpressionCallParameter(memberInfo.GetParameters(), unassignedCallParams);

            // Constructor arguments bind by type through the same matcher as methods, defaults
            // included; there is no instance to pick.
            if (expCallParams is null)
                return null;

            var CTOR = Expr.New(memberInfo, expCallParams);
            return CompileExpression<TDelagate>(returnTypeLink, CTOR, expDelegateParams);
        }

        /// <summary>
        /// Builds a getter delegate from the property's get accessor, whose parameters decide which
        /// argument is the instance and which are indexer arguments.
        /// </summary>
        public static TDelagate MakeDelagateGet<TDelagate>(this PropertyInfo memberInfo, params Type[] targetCallTypes)
    where TDelagate : Delegate
        {
            //构造转换信息
            DelagateTypes<TDelagate>(out var returnTypeLink, out var callParamTypeLink, targetCallTypes);
            //构造常规参数
            DelagateParam<TDelagate>(callParamTypeLink, out var expDelegateParams, out var unassignedCallParams);

            Type returnType = returnTypeLink is null ? null : returnTypeLink[0];
            // When the delegate has a return type it must be exactly the property type; an Action
            // skips this check.
            if(returnType != null &&  returnType != memberInfo.PropertyType) 
                return null;
            
            if (!memberInfo.CanRead)
                return null;

            // The get accessor stands in for the property, so the shared matcher can choose the
            // instance and the index arguments.
            var memberGetInfo = memberInfo.GetMethod; //使用Get Method构建Parameters

            if (!ExpressionParameters(ref memberGetInfo, returnTypeLink, callParamTypeLink, unassignedCallParams, out var expCallInstance, out var expCallParams))
                return null;

            // With arguments, Expression.Property reads an indexer; with none, it is a plain
            // property read.
            var property = (!memberGetInfo.IsStatic)
                           ? Expr.Property(expCallInstance, memberInfo, expCallParams)
                           : Expr.Property(null, memberInfo, expCallParams);

            return CompileExpression<TDelagate>(returnTypeLink, property, expDelegateParams);
        }
        /// <summary>
        /// Builds a setter delegate from the set accessor, whose last parameter is the assigned
        /// value and whose earlier parameters are indexer arguments.
        /// </summary>
        public static TDelagate MakeDelagateSet<TDelagate>(this PropertyInfo memberInfo, params Type[] targetCallTypes)
    where TDelagate : Delegate
        {
            //构造转换信息
            DelagateTypes<TDelagate>(out var returnTypeLink, out var callParamTypeLink, targetCallTypes);
            //构造常规参数
            DelagateParam<TDelagate>(callParamTypeLink, out var expDelegateParams, out var unassignedCallParams);

            Type returnType = returnTypeLink is null ? null : returnTypeLink[0];
            if(returnType != null && returnType != memberInfo.PropertyType) //如果有返回参数类型不对
                return null;
            
            if (!memberInfo.CanWrite)
                return null;

            var memberSetInfo = memberInfo.SetMethod; //使用set Method构建Parameters

            // The accessor's value parameter is matched by type too, so the delegate must supply
            // an argument that reaches exactly the property type after its conversions.
            if (!ExpressionParameters(ref memberSetInfo, returnTypeLink, callParamTypeLink, unassignedCallParams, out var expCallInstance, out var expCallParams))
                return null;

            if (expCallParams.Length is 0)
                return null;

            // Example: Action<Foo,int> on Foo.X uses Foo as the instance and the int argument as
            // the value, leaving no indexer arguments.
            var value = expCallParams.Last(); //set param = value
            // The arguments before the value are the indexer arguments.
            expCallParams = expCallParams.Sub(0, expCallParams.Length - 1).ToArray(); // -value = func(index)

            Expr property = (!memberSetInfo.IsStatic)
                           ? Expr.Property(expCallInstance, memberInfo, expCallParams)
                           : Expr.Property(null, memberInfo, expCallParams);

            // The assignment yields the assigned value, so a Func-shaped delegate returns it
            // through the return chain and an Action drops it.
            property = Expr.Assign(property, value);

            return CompileExpression<TDelagate>(returnTypeLink, property, expDelegateParams);
        }

        /// <summary>
        /// 以field创建委托 (实例构建后静态属性不可通过委托修改)
        /// </summary>
        /// <typeparam name="TDelagate"></typeparam>
        /// <param name="memberInfo"></param>
        /// <param name="targetCallTypes"></param>
        public static TDelagate MakeDelagate<TDelagate>(this FieldInfo memberInfo, params Type[] targetCallTypes)
    where TDelagate : Delegate
        {
            //构造转换信息
            DelagateTypes<TDelagate>(out var returnTypeLink, out var callParamTypeLink, targetCallTypes);
            // The delegate's parameter count picks the operation. No arguments for a static field,
            // or one instance argument, reads the field; one more argument than that writes it;
            // any other count fails.
            Type returnType = returnTypeLink is null ? null : returnTypeLink[0];

            //构造变量
            if (callParamTypeLink.Length == (memberInfo.IsStatic ? 0u : 1u))
            {
                // Reading needs a return type equal to the field type, so an Action of this shape
                // fails.
                if (returnType == null || returnType != memberInfo.FieldType)
                    return null;

                ParameterExpression[] expDelegateParams = new ParameterExpression[callParamTypeLink.Length];

                Expr Property;
                if (memberInfo.IsStatic)
                    Property = Expr.Field(null, memberInfo);
                else
                {
                    // The instance argument must reach exactly the field's reflected type after
                    // its conversions.
                    if (callParamTypeLink[0].Last() != memberInfo.ReflectedType)
                        return null;
                    // Parameters are declared here from each chain's first type, and the
                    // conversions are applied in place instead of going through DelagateParam.
                    expDelegateParams[0] = Expr.Parameter(callParamTypeLink[0][0]);
                    Property = Expr.Field(ConvertOrUnBox(expDelegateParams[0], callParamTypeLink[0]), memberInfo);
                }

                return CompileExpression<TDelagate>(returnTypeLink, Property, expDelegateParams);
            }
            else if (callParamTypeLink.Length == (memberInfo.IsStatic ? 1u : 2u))
            {
                // Writing also allows a Func that returns the assigned value, but only when that
                // return type is the field type.
                if (returnType != null && returnType != memberInfo.FieldType)
                    return null;
                
                //构建委托参数
                ParameterExpression[] expDelegateParams = new ParameterExpression[callParamTypeLink.Length];
                foreach (var i in expDelegateParams.Index())
                    expDelegateParams[i] = Expr.Parameter(callParamTypeLink[i][0]);

                Expr method;
                // A static field takes its single argument as the value.
                if (memberInfo.IsStatic)
                {
                    if (callParamTypeLink[0].Last() != memberInfo.FieldType)
                        return null;

                    method = Expr.Assign(
                            Expr.Field(null, memberInfo),
                            ConvertOrUnBox(expDelegateParams[0], callParamTypeLink[0]));
                }
                else if (callParamTypeLink[0].Last() == memberInfo.ReflectedType)
                {
                    if (callParamTypeLink[1].Last() != memberInfo.FieldType)
                        return null;

                    // Example: Action<Foo,int> on instance field Foo.N assigns arg1 to arg0.N.
                    // Action<int,Foo> fails the test above and reaches the next branch, which
                    // assigns arg0 to arg1.N.
                    method = Expr.Assign(                //赋值操作
                                    Expr.Field(          //成员访问 -> 成员访问
                                            (
                                            ConvertOrUnBox (expDelegateParams[0], callParamTypeLink[0])
                                            ), 
                                            memberInfo), //成员
                                
                                                ConvertOrUnBox(expDelegateParams[1], callParamTypeLink[1])
                                    );
                }
                else if (callParamTypeLink[1].Last() == memberInfo.ReflectedType)
                {
                    if (callParamTypeLink[0].Last() != memberInfo.FieldType)
                        return null;

                    method = Expr.Assign(
                                    Expr.Field(ConvertOrUnBox(expDelegateParams[1], callParamTypeLink[1]), memberInfo), 
                                    ConvertOrUnBox(expDelegateParams[0], callParamTypeLink[0]));
                }
                else
                    return null;

                return CompileExpression<TDelagate>(returnTypeLink, method, expDelegateParams);
            }
            else
                return null;
        }

        /// <summary>
        /// A PropertyInfo gives its getter for a Func delegate and its setter for an Action.
        /// </summary>
        public static TDelagate MakeDelagate<TDelagate>(this MemberInfo memberInfo, params Type[] targetCallTypes)
            where TDelagate : Delegate
        {
            if (memberInfo is MethodInfo method)
                return method.MakeDelagate<TDelagate>(targetCallTypes);

            if (memberInfo is PropertyInfo property)
                return Reflection.Type<TDelagate>() == Reflection.DelagateType.Action
                    ? property.MakeDelagateSet<TDelagate>(targetCallTypes)
                    : property.MakeDelagateGet<TDelagate>(targetCallTypes);

            if (memberInfo is ConstructorInfo ctor)
                return ctor.MakeDelagate<TDelagate>(targetCallTypes);

            if (memberInfo is FieldInfo field)
                return field.MakeDelagate<TDelagate>(targetCallTypes);

            // Any other kind of member, such as an event or a nested type, yields null.
            return null;
        }

        /// <summary>
        /// Searches the generic arguments of TDelagate (each replaced by the target type at its
        /// position, if given) for public members of kind memberType, static or instance, named
        /// MemberName and passing NameFilter (each if given), special-named if SpecialNameCheck;
        /// returns the first one that builds into the delegate, else null.
        /// </summary>
        public static TDelagate MakeDelagate<TDelagate>(MemberTypes memberType, bool Static = false, string MemberName = null, Func<string, bool> NameFilter = null, bool SpecialNameCheck = false, params Type[] targetCallTypes)
            where TDelagate : Delegate
        {
            // A null target array is treated as empty so the index test below works.
            targetCallTypes ??= new Type[0];
            // Example: Func<object,int> with targets (string) searches string, then int. A null
            // target keeps the delegate's own argument, and Distinct stops a type listed twice
            // from being searched twice.
            var types = typeof(TDelagate).GetGenericArguments().Select((t, i) => i < targetCallTypes.Length && targetCallTypes[i] != null ? targetCallTypes[i] : t).Distinct();
            // Only public members are searched, either static or instance, never both in one
            // search.
            var flags = BindingFlags.Public | (Static ? BindingFlags.Static : BindingFlags.Instance);
            foreach (var type in types)
                foreach (var member in type.GetMembers(flags))
                {
                    if (member.MemberType != memberType) continue;
                    if (MemberName != null && member.Name != MemberName) continue;
                    if (NameFilter != null && !NameFilter(member.Name)) continue;
                    // Only methods and constructors flagged special-name, such as property
                    // accessors and operators, pass; properties and fields never do.
                    if (SpecialNameCheck && !(member is MethodBase m && m.IsSpecialName)) continue;
                    // Failures thrown while building a candidate are swallowed so the search goes
                    // on with the next member.
                    try
                    {
                        // The full target list is passed on, so each candidate is matched with the
                        // same conversions that chose which types to search.
                        var d = member.MakeDelagate<TDelagate>(targetCallTypes);
                        if (d != null) return d;
                    }
                    catch (Exception) { }
                }
            // Null when no member of any searched type builds into the delegate.
            return null;
        }
    }
}
