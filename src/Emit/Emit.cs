/*
 * Builds delegates that read or write a field through IL emitted into a DynamicMethod.
 * DelagateTypes splits the delegate's generic arguments into parameter and return pairs. Each pair
 * matches a delegate type with the type the field access needs. MakeDelagate loads each argument,
 * converts every pair with ConvertObject, then emits a field load or store. The MemberInfo
 * overload sends fields to the FieldInfo overload and rejects methods, properties and
 * constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;

namespace zaldarel.Emit
{
    public static class Emit
    {
        ///<param name="callParamTypeLink">[0] for delegateTypes, [1] for target transform result</param>
        public static void DelagateTypes<TDelagate>( out Type[] returnTypeLink, out Type[][] callParamTypeLink, IEnumerable<Type> targetCallTypes ) where TDelagate : Delegate
        {
            var delegateCallTypes = typeof( TDelagate ).GetGenericArguments();
            // Target types line up with the delegate's generic arguments from the start, so more
            // targets than arguments cannot be placed and raise an exception.
            if( targetCallTypes.Count() > delegateCallTypes.Length ) throw new Exception( "zaldarel Reflection DelagateTypes targetCallTypes Cannot Longer Than delegateCallTypes" );

            var IsAction = Reflection.Type<TDelagate>()== Reflection.DelagateType.Action;
            // For a Func the last generic argument is the return type, so it is left out of both
            // parameter rows.
            var len = IsAction ? delegateCallTypes.Length : delegateCallTypes.Length - 1;
            callParamTypeLink = new Type[ 2 ][] { new Type[ len ], new Type[ len ] };

            foreach( var i in callParamTypeLink[ 0 ].Index() )
            {
                if( i < targetCallTypes.Count()&&delegateCallTypes[ i ] != targetCallTypes.ElementAt(i) )
                {
                    callParamTypeLink[ 0 ][ i ] = delegateCallTypes[ i ];
                    callParamTypeLink[ 1 ][ i ] = targetCallTypes.ElementAt( i );
                }
                else callParamTypeLink[ 0 ][ i ] = callParamTypeLink[ 1 ][ i ] = delegateCallTypes[ i ];
            }

            // For an Action both return entries stay null, which MakeDelagate reads as having no
            // return value.
            returnTypeLink = new Type[2];
            if( !IsAction )
            {
                var i= delegateCallTypes.Length - 1;
                if ( i < targetCallTypes.Count()&&delegateCallTypes[ i ] != targetCallTypes.ElementAt(i) )
                    returnTypeLink = new Type[] { targetCallTypes.ElementAt( i ), delegateCallTypes[ i ] };
                else returnTypeLink = new Type[] { delegateCallTypes[ i ], delegateCallTypes[ i ] };
            }
        }
        public static void ConvertObject( this ILGenerator iLGen, params Type[] typeLink )
        {
            // typeLink[0] is the type on the evaluation stack and typeLink[1] the type wanted;
            // equal types need no instruction.
            if( typeLink[ 0 ] == typeLink[ 1 ] ) return;
            if( typeLink[ 0 ] == typeof( object ) )
            {
                // Coming from object, value types are unboxed and reference types are cast.
                if( typeLink[ 1 ].IsValueType )
                    iLGen.Emit( OpCodes.Unbox_Any, typeLink[ 1 ] );
                else iLGen.Emit( OpCodes.Castclass, typeLink[ 1 ] );
            }
            else if( typeLink[ 1 ] == typeof( object ) )
            {
                // Going into object, value types are boxed, while a reference type is cast to its
                // own type.
                if( typeLink[ 0 ].IsValueType )
                    iLGen.Emit( OpCodes.Box, typeLink[ 0 ] );
                else iLGen.Emit( OpCodes.Castclass, typeLink[ 0 ] );
            }
            else throw new Exception( "[calrarexEmit]Data type conversion is unallowed" );
        }
        public static TDelagate MakeDelagate<TDelagate>( this FieldInfo memberInfo, params Type[] targetCallTypes ) where TDelagate : Delegate
        {
            DelagateTypes<TDelagate>( out Type[] returnTypeLink, out Type[][] callParamTypeLink, targetCallTypes );
            // A Func whose resolved return type is not the field's type yields null instead of a
            // delegate.
            if( returnTypeLink[ 0 ] != null && returnTypeLink[ 0 ] != memberInfo.FieldType ) return null;

            // The true argument is restrictedSkipVisibility, which lets the emitted IL reach
            // non-public fields.
            var dynamicMethod = new DynamicMethod( "DynamicMethod", returnTypeLink[ 1 ], callParamTypeLink[ 0 ], true );
            var iLGenerator = dynamicMethod.GetILGenerator();
            // Each argument is loaded and converted from its delegate type to its target type. An
            // instance field's owner thus arrives as the declaring type, and a value arrives as
            // the field type.
            for( int i = 0; i < callParamTypeLink[ 0 ].Length; i++ ) 
            {
                iLGenerator.Emit( OpCodes.Ldarg, i );
                iLGenerator.ConvertObject( callParamTypeLink[ 0 ][ i ], callParamTypeLink[ 1 ][ i ] );
            }

            // With no value argument (none for static, only the owner for instance) the delegate
            // is a getter. Example with the Func<object, object> above on an instance int field:
            // ldarg 0, castclass Foo, ldfld, box int, ret.
            if( callParamTypeLink[ 0 ].Length == ( memberInfo.IsStatic ? 0 : 1 ) )
            {
                if( memberInfo.IsStatic ) iLGenerator.Emit( OpCodes.Ldsfld, memberInfo);
                else iLGenerator.Emit( OpCodes.Ldfld, memberInfo);
                iLGenerator.ConvertObject( returnTypeLink );
                iLGenerator.Emit( OpCodes.Ret );
                return dynamicMethod.CreateDelegate( typeof( TDelagate ) ) as TDelagate;
            }
            else if( callParamTypeLink[ 0 ].Length == ( memberInfo.IsStatic ? 1 : 2 ) )
            {
                if( memberInfo.IsStatic )
                {
                    iLGenerator.Emit( OpCodes.Stsfld, memberInfo);
                }
                else iLGenerator.Emit( OpCodes.Stfld, memberInfo);
                // A Func setter loads its last argument again and returns it.
                if( returnTypeLink[ 0 ] != null )
                    iLGenerator.Emit( OpCodes.Ldarg, callParamTypeLink[ 0 ].Length-1);
                iLGenerator.Emit( OpCodes.Ret );
                return dynamicMethod.CreateDelegate( typeof( TDelagate ) ) as TDelagate;
            }
            else return null;
        }
        public static TDelagate MakeDelagate<TDelagate>( this MemberInfo memberInfo, params Type[] targetCallTypes ) where TDelagate : Delegate
        {
            // Methods, properties and constructors are refused with an exception; any other member
            // that is not a field gives null.
            if( memberInfo is MethodInfo methodInfo ) throw new Exception( "[calrarexEmit]Error TypeInfo" );
            if( memberInfo is PropertyInfo propertyInfo ) throw new Exception( "[calrarexEmit]Error TypeInfo" );
            if( memberInfo is ConstructorInfo constructorInfo ) throw new Exception( "[calrarexEmit]Error TypeInfo" );

            if( memberInfo is FieldInfo fieldInfo ) return MakeDelagate<TDelagate>( fieldInfo, targetCallTypes );

            return null;
        }
    }
}
