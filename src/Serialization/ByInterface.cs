/*
 * Builds serializers for types that convert themselves through the ISerializeAs interface family:
 * an instance method produces the serialized value, and a constructor taking that value rebuilds
 * the object. Generate collects every implemented interface that is or extends ISerializeAsType<X>
 * and keeps those whose X has a matching constructor. It prefers constructors marked with the
 * Serialize attribute, then narrows by class level and finally by interface rank. The chosen
 * interface decides the wrapper: a single value, an array, a key/value dictionary or a
 * string-keyed dictionary. Each wrapper calls the serialize method by reflection and hands the
 * rebuilt value to the constructor, with null passing through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel;
using System.Reflection;
using System.Linq.Expressions;
using System.Collections;

namespace zaldarel.Serialization
{
    public static partial class Serialize
    {
        public class ByInterface : ISerializerGenerator
        {
            public (int, ISerializeAs) Generate(Type type)
            {
                // Returns self when it is itself a closed form of target, otherwise the first
                // closed form among its interfaces, or null. E.g. an interface I :
                // ISerializeAsType<string> with target ISerializeAsType<> gives
                // ISerializeAsType<string>.
                Func<Type, Type, Type> getInterfaceByGenericTypeIncludeSelf = (self, target) =>
                    self.IsGenericType && self.GetGenericTypeDefinition() == target ? self :
                        self.GetInterfaces()
                        .Where(j => j.IsGenericType && j.GetGenericTypeDefinition() == target)
                        .FirstOrDefault();

                //如果是Interface 肯定是一个Constructor 参数
                var potentialInterfaces = type.GetInterfaces()
                    .Select(i => (i, getInterfaceByGenericTypeIncludeSelf(i, typeof(ISerializeAsType<>))))
                    .Where(i => i.Item2 != null);

                var potentialWithConstructorInfo = potentialInterfaces
                    .Select(i =>
                    {
                        var ValueType = i.Item2.GetGenericArguments()[0];
                        // Looks for a constructor, public or not, whose single parameter is
                        // exactly X; candidates without one drop out below.
                        var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { ValueType }, null);
                        return (i.Item1, i.Item2, constructor);
                    })
                    .Where(i => i.constructor != null)
                    .ToList();

                if (potentialWithConstructorInfo.Count == 0)
                    return (-1, null);

                // The attribute narrows the choice only when at least one candidate constructor
                // carries it; otherwise all candidates stay.
                var potentialWithSerializeAttribute = potentialWithConstructorInfo.Where(i => i.constructor.GetCustomAttribute<global::zaldarel.Serialize>() != null).ToList();

                if (potentialWithSerializeAttribute.Count != 0)
                    potentialWithConstructorInfo = potentialWithSerializeAttribute;

                var potentialWithClassLevel = potentialWithConstructorInfo
                    .MinMulti(i =>
                    {
                        int classLevel = 0;
                        // The level counts base-class steps from type to the class that declares
                        // the methods mapping ISerializeAsType<X>. E.g. if A implements it and B
                        // derives from A, B scores 1, and MinMulti receives these scores.
                        var selfInterfaceDeclaringType = type.GetInterfaceMap(i.Item2).TargetMethods.Select(j => j.DeclaringType);
                        for (var self = type; self != null; self = self.BaseType)
                        {
                            if (selfInterfaceDeclaringType.Contains(self))
                                break;
                            classLevel++;
                        }
                        return classLevel;
                    });

                // Adds each interface's open generic definition so it can be ranked; a non-generic
                // interface such as ISerializeAsDictionary stays as it is.
                var potentialWithInterfaceType = potentialWithClassLevel
                    .Select(i => (i.Item1, i.Item1.IsGenericType ? i.Item1.GetGenericTypeDefinition() : i.Item1, i.Item2, i.Item3));

                // Ranks ISerializeAsType<> 0 up to the non-generic ISerializeAsDictionary 4,
                // passes the rank to MaxMulti and takes the first result; an interface outside
                // these five throws. The tuple holds the implemented interface, its definition,
                // the ISerializeAsType<X> it carries and the constructor.
                var (SerializeType, WhichInterface, TargetInterface, selectedConstructor) = potentialWithInterfaceType.MaxMulti(i =>
                    i.Item2 == typeof(ISerializeAsType<>) ? 0 :
                        (i.Item2 == typeof(ISerializeAsArray<>) ? 1 :
                        (i.Item2 == typeof(ISerializeAsDictionary<,>) ? 2 :
                        (i.Item2 == typeof(ISerializeAsDictionary<>) ? 3 :
                        (i.Item2 == typeof(ISerializeAsDictionary) ? 4 : throw new Exception("zaldarel.Serialization ByInterface Generate potentialWithInterfaceTypePriority: Cannot Match Interface"))))
                    )
                ).First();

                // The constructor's parameter type, equal to X, is the type the serialized value
                // is read as.
                var ItemType = selectedConstructor.GetParameters()[0].ParameterType;
                // The first entry of TargetMethods for ISerializeAsType<X> is taken as the
                // serialize method and invoked with no arguments.
                var serializeMethod = type.GetInterfaceMap(TargetInterface).TargetMethods[0];

                Func<object, object> Serializer = i => serializeMethod.Invoke(i, null);
                // The deserialized value becomes the constructor's only argument, so
                // MethodBase.Invoke throws if it does not fit X.
                Func<object, object> Deserializer = i => selectedConstructor.Invoke(new[] { i });

                if (WhichInterface == typeof(ISerializeAsType<>))
                    return (0, new SerializerAsType(ItemType, Serializer, Deserializer));

                // Every case past ISerializeAsType<> reads its element type from
                // ISerializeAsArray<T>, so the chosen interface must be or extend
                // ISerializeAsArray<>, or this lookup yields null.
                var SerializeItemType = getInterfaceByGenericTypeIncludeSelf(SerializeType, typeof(ISerializeAsArray<>)).GetGenericArguments()[0];
                if (WhichInterface == typeof(ISerializeAsArray<>))
                    return (0, (ISerializeAs)Activator
                        .CreateInstance(typeof(SerializerAsArray<>).MakeGenericType(SerializeItemType), ItemType, Serializer, Deserializer));

                // Both remaining branches read key and value types from ISerializeAsDictionary<K,
                // V>, which the chosen interface must therefore be or extend.
                var kv = getInterfaceByGenericTypeIncludeSelf(SerializeType, typeof(ISerializeAsDictionary<,>)).GetGenericArguments();
                var SerializeKeyType = kv[0];
                var SerializeValueType = kv[1];
                if(WhichInterface == typeof(ISerializeAsDictionary<,>))
                    return (0, (ISerializeAs)Activator
                        .CreateInstance(typeof(SerializerAsDictioanry<,>).MakeGenericType(SerializeKeyType, SerializeValueType), ItemType, Serializer, Deserializer));
                
                // ISerializeAsDictionary<> and the non-generic ISerializeAsDictionary both end
                // here, using only the value type V.
                return (0, (ISerializeAs)Activator
                    .CreateInstance(typeof(SerializerAsStringDictioanry<>).MakeGenericType(SerializeValueType), ItemType, Serializer, Deserializer));
            }

            /// <summary>
            /// Base of every wrapper here, so the array and dictionary wrappers also answer as
            /// IAsType with the raw serialized value.
            /// </summary>
            public class SerializerAsType : IAsType
            {
                protected Type Type;
                protected Func<object, object> Serializer;
                protected Func<object, object> Deserializer;

                public SerializerAsType(Type Type, Func<object, object> Serializer, Func<object, object> Deserializer)
                {
                    this.Type = Type;
                    this.Serializer = Serializer;
                    this.Deserializer = Deserializer;
                }

                /// <summary>
                /// Null maps to null in both directions, so neither reflected call ever sees a null
                /// instance.
                /// </summary>
                Func<object, object> IAsType.Serialize => i => i == null ? null : Serializer(i);

                Type IAsType.DeserializeType => Type;

                bool IAsType.RequireInitialized => false;

                Func<object, object> IAsType.DeserializeNew => i => i == null ? null : Deserializer(i);

                DAsTypeDeserializeExist IAsType.DeserializeExist => null;
            }

            public class SerializerAsArray<T> : SerializerAsType, IAsArray
            {
                public SerializerAsArray(Type Type, Func<object, object> Serializer, Func<object, object> Deserializer) : base(Type, Serializer, Deserializer)
                {
                }

                /// <summary>
                /// Casts lazily, one item at a time as the constructor enumerates, so a bad item
                /// throws InvalidCastException inside the reflected constructor call, which Invoke
                /// wraps in a TargetInvocationException.
                /// </summary>
                IEnumerable<T> IEnumerableObjectToT(object vs)
                {
                    foreach (var i in vs as System.Collections.IEnumerable)
                        yield return (T)i;
                }

                /// <summary>
                /// Hands the constructor an IEnumerable&lt;T&gt;, not a list, so the constructor's
                /// parameter type must accept that sequence.
                /// </summary>
                protected Func<object, object> ArrayDeserializer => i =>
                {
                    if (i == null) return null;
                    else return Deserializer(IEnumerableObjectToT(i));
                };

                public bool Nullable => true;

                public Func<int> Count => null;

                public Func<object, int> CountByInstance => null;

                IEnumerable<(object, Type)> SerializeExceptNull(object o)
                {
                    foreach (var i in o as System.Collections.IEnumerable)
                        yield return (i, typeof(T));
                }

                /// <summary>
                /// A null instance and a null result from the serialize method both give null;
                /// otherwise the method's result is enumerated and each item is tagged with
                /// typeof(T).
                /// </summary>
                IEnumerable<(object, Type)> IAsArray.Serialize(object o)
                {
                    if (o == null) return null;
                    else
                    {
                        var l = Serializer(o);
                        if (l == null)
                            return null;
                        return SerializeExceptNull(l);
                    }
                }

                IEnumerable<Type> IAsArray.DeserializeType
                {
                    get { while (true) yield return typeof(T); }
                }

                Func<IEnumerable<(Type, bool)>> IAsArray.DeserializeTypeRequireInitialized => null;

                Func<IEnumerable<object>, object> IAsArray.DeserializeNew => ArrayDeserializer;

                DAsArrayDeserializeExist IAsArray.DeserializeExist => null;
            }
        
            public class SerializerAsDictioanry<TKey,TValue> : SerializerAsArray<(TKey, TValue)>, IAsDictionary
            {
                public SerializerAsDictioanry(Type Type, Func<object, object> Serializer, Func<object, object> Deserializer) : base(Type, Serializer, Deserializer)
                {
                }
                IEnumerable<(object, Type, object, Type)> SerializeExceptNull(object o)
                {
                    // Each item is unboxed as the (TKey, TValue) the serialize method yields.
                    foreach ((TKey, TValue) i in o as System.Collections.IEnumerable)
                        yield return (i.Item1, typeof(TKey), i.Item2, typeof(TValue));
                }

                IEnumerable<(object, Type, object, Type)> IAsDictionary.Serialize(object o)
                {
                    if (o == null) return null;
                    else
                    {
                        var l = Serializer(o);
                        if (l == null)
                            return null;
                        return SerializeExceptNull(l);
                    }
                }

                IEnumerable<(Type, Type)> IAsDictionary.DeserializeType
                {
                    get
                    {
                        while (true) yield return (typeof(TKey), typeof(TValue));
                    }
                }

                Func<IEnumerable<(Type, bool, Type, bool)>> IAsDictionary.DeserializeTypeRequireInitialized => null;

                /// <summary>
                /// Each pair arrives as an (object, object) whose halves are cast to TKey and TValue.
                /// </summary>
                Func<IEnumerable<(object, object)>, object> IAsDictionary.DeserializeNew => i => ArrayDeserializer(i?.Select(p => ((TKey)p.Item1, (TValue)p.Item2)));

                DAsDictionaryDeserializeExist IAsDictionary.DeserializeExist => null;
            }

            /// <summary>
            /// Reuses the dictionary wrapper with string keys; the serialize method must yield
            /// boxed (string, TValue) tuples, which SerializeExceptNull unboxes directly.
            /// </summary>
            public class SerializerAsStringDictioanry<TValue> : SerializerAsDictioanry<string, TValue>, IAsStringDictionary
            {
                public SerializerAsStringDictioanry(Type Type, Func<object, object> Serializer, Func<object, object> Deserializer) : base(Type, Serializer, Deserializer)
                {
                }

                IEnumerable<(string, object, Type)> SerializeExceptNull(object o)
                {
                    foreach ((string, TValue) i in o as System.Collections.IEnumerable)
                        yield return (i.Item1, i.Item2, typeof(TValue));
                }

                IEnumerable<(string, object, Type)> IAsStringDictionary.Serialize(object o)
                {
                    if (o == null) return null;
                    else
                    {
                        var l = Serializer(o);
                        if (l == null)
                            return null;
                        return SerializeExceptNull(l);
                    }
                }

                IEnumerable<Type> IAsStringDictionary.DeserializeType
                {
                    get
                    {
                        while (true) yield return typeof(TValue);
                    }
                }

                Func<IEnumerable<(Type, bool)>> IAsStringDictionary.DeserializeTypeRequireInitialized => null;

                /// <summary>
                /// A null sequence stays null through the ?. and ArrayDeserializer; otherwise each
                /// value is cast to TValue and the pair rebuilt as a (string, TValue) tuple for the
                /// constructor.
                /// </summary>
                Func<IEnumerable<(string, object)>, object> IAsStringDictionary.DeserializeNew => i => ArrayDeserializer(i?.Select(p => (p.Item1, (TValue)p.Item2)));

                DAsStringDictionaryDeserializeExist IAsStringDictionary.DeserializeExist =>null;
            }
        }
    }
}
