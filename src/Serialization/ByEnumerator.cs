/*
 * Builds serializers for types that enumerate items. It picks a plain array view, a key/value view
 * when the items are KeyValuePair, or a string-keyed view when that key is string. Generate also
 * returns a class level: the number of steps up the base-class chain to the class that implements
 * IEnumerable of the item type, with arrays scored 0. ASerializer does the shared setup once in
 * its constructor: it picks a count source, records nullability and builds the deserializing
 * delegate. That delegate hands the items back unchanged, copies them into an array, or passes a
 * List<T> to the type's one-argument constructor. The dictionary classes rebuild KeyValuePair
 * values by writing their non-public fields on uninitialized instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel.Expression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Linq.Expressions;
using System.Collections;

namespace zaldarel.Serialization
{
    public static partial class Serialize
    {
        public class ByEnumerator : ISerializerGenerator
        {
            public (int, ISerializeAs) Generate(Type type)
            {
                var itemType = Reflection.EnumerateItemType(type);
                if (itemType == null)
                    return (-1, null);

                // Exact array types match by name: int[] gives item type System.Int32, and
                // System.Int32 plus "[]" equals System.Int32[]. A name such as System.Int32[,]
                // would not pass this test.
                if (itemType.FullName + "[]" == type.FullName)
                    return (0, new Serializer(type, itemType));

                var classLevel = 0;
                // An interface such as IEnumerable<T> or IList<T> has no interface map, so it keeps
                // level 0.
                if (!type.IsInterface)
                {
                    // Collects the classes that declare the methods implementing IEnumerable of
                    // the item type; the walk below counts steps from type until it meets one.
                    // Example: B derives from A and A declares GetEnumerator, so B scores 1 and A
                    // scores 0.
                    var selfInterfaceDeclaringType = type.GetInterfaceMap(typeof(IEnumerable<>).MakeGenericType(itemType)).TargetMethods.Select(i => i.DeclaringType);
                    for (var self = type; self != null; self = self.BaseType)
                    {
                        if (selfInterfaceDeclaringType.Contains(self))
                            break;
                        classLevel++;
                    }
                }

                ISerializeAs _ret;
                // Only KeyValuePair<,> items get a dictionary view; every other item type, tuples
                // included, uses the plain array serializer.
                if (!itemType.IsGenericType || !(itemType.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)))
                    _ret = new Serializer(type, itemType);
                else
                    _ret = itemType.GenericTypeArguments[0] == typeof(string) ? new StringDictionarySerializer(type, itemType) : (ISerializeAs)new DictionarySerializer(type, itemType);

                return (classLevel, _ret);
            }
            /// <summary>
            /// Both the array and the dictionary serializers inherit from this, so every enumerable
            /// type also answers as IAsArray, with each item tagged by the element type.
            /// </summary>
            public abstract class ASerializer : IAsArray
            {
                /// <summary>
                /// Private, so each subclass that needs a different builder keeps its own field of
                /// the same name.
                /// </summary>
                Func<IEnumerable<object>, object> DeserializeNew;
                protected abstract Type Type { get; }
                protected abstract Type ElementType { get; }

                /// <summary>
                /// Inside this constructor, Type and ElementType are the parameters, not the
                /// abstract properties. Derived classes assign the properties' backing fields only
                /// after this constructor returns, so reading the properties here would give null.
                /// </summary>
                public ASerializer(Type Type, Type ElementType)
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    var properties = Type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                    // A public instance Count property wins over Length. With neither, the
                    // one-parameter Enumerable.Count overload closed over ElementType becomes the
                    // delegate instead.
                    var countProperty = properties.FirstOrDefault(i => i.Name == "Count") ?? properties.FirstOrDefault(i => i.Name == "Length");
                    if (countProperty != null)
                        CountByInstance = Expression.Expression.MakeDelagate<Func<object, int>>(countProperty, Type, typeof(int));
                    else
                        CountByInstance = Expression.Expression.MakeDelagate<Func<object, int>>(typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)!.First(i => i.Name == "Count" && i.GetParameters().Length == 1).MakeGenericMethod(ElementType), Type, typeof(int));
#pragma warning restore CS0618 // Type or member is obsolete

                    Nullable = Reflection.IsNullable(Type);

                    // Abstract and interface targets cannot be constructed, so the incoming
                    // sequence itself is returned as the value. Arrays get a copy of exactly the
                    // incoming length. Any other type needs a public constructor that accepts the
                    // List<ElementType>, or Activator.CreateInstance throws; e.g. a List<int>
                    // target is built through its IEnumerable<int> constructor.
                    DeserializeNew = (Type.IsAbstract || Type.IsInterface) ? i => i :
                        ElementType.FullName + "[]" == Type.FullName ?
                        (enumerable => 
                        {
                            if (enumerable == null)
                                return null;
                            // Items are buffered in a List first because the incoming sequence has
                            // no known length and Array.CreateInstance needs one; IList.Add throws
                            // if an item does not fit ElementType.
                            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ElementType));
                            foreach (var i in enumerable)
                                list.Add(i);
                            var newArray = Array.CreateInstance(ElementType, list.Count);
                            list.CopyTo(newArray, 0);
                            return newArray;
                        }) :
                        (enumerable =>
                        {
                            if (enumerable == null)
                                return null;
                            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ElementType));
                            foreach (var i in enumerable)
                                list.Add(i);
                            return Activator.CreateInstance(Type, list);                            
                        });
                }

                public bool Nullable { get; set; }
                Func<int> IAsCollection.Count => null;
                public Func<object, int> CountByInstance { get; set; }
                /// <summary>
                /// Null serializes to null; otherwise the items are read lazily, each tagged with
                /// ElementType rather than its runtime type.
                /// </summary>
                IEnumerable<(object, Type)> IAsArray.Serialize(object o) => o == null ? null : SerializeExceptNull(o);
                private IEnumerable<(object, Type)> SerializeExceptNull(object o)
                {
                    foreach (var i in o as IEnumerable)
                        yield return (i, ElementType);
                }

                /// <summary>
                /// An endless sequence of ElementType, so a consumer must stop after the items it
                /// actually has.
                /// </summary>
                IEnumerable<Type> IAsArray.DeserializeType { get { while (true) yield return ElementType; } }

                Func<IEnumerable<(Type, bool)>> IAsArray.DeserializeTypeRequireInitialized => null;

                Func<IEnumerable<object>, object> IAsArray.DeserializeNew => DeserializeNew;
                /// <summary>
                /// Null here means this class offers no way to fill an existing collection in
                /// place.
                /// </summary>
                DAsArrayDeserializeExist IAsArray.DeserializeExist => null;
            }

            public class Serializer : ASerializer
            {
                protected Type _Type;
                protected Type _ElementType;

                protected override Type Type => _Type;
                protected override Type ElementType => _ElementType;

                public Serializer(Type Type, Type ElementType) : base(Type, ElementType) { _Type = Type; _ElementType = ElementType; }
            }

            public class DictionarySerializer : ASerializer, IAsDictionary
            {
                protected Type _Type;
                protected Type _ElementType;
                protected Member Key;
                protected Member Value;
                Func<IEnumerable<(object, object)>, object> DeserializeNew;

                protected override Type Type => _Type;
                protected override Type ElementType => _ElementType;

                public DictionarySerializer(Type Type, Type ElementType) : base(Type, ElementType)
                {
                    _Type = Type;
                    _ElementType = ElementType;
                    // KeyValuePair exposes read-only properties, so keys and values are read and
                    // written through its non-public instance fields named key and value; GetField
                    // returns null when no such field exists.
                    Key = new Member(_ElementType.GetField("key", BindingFlags.Instance | BindingFlags.NonPublic));
                    Value = new Member(_ElementType.GetField("value", BindingFlags.Instance | BindingFlags.NonPublic));
                    // Shadows the base builder for the IAsDictionary view; the base one, serving
                    // IAsArray, still expects whole KeyValuePair items.
                    DeserializeNew = (Type.IsAbstract || Type.IsInterface) ? i => i :
                        (enumerable =>
                        {
                            if (enumerable == null)
                                return null;
                            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ElementType));
                            foreach (var (k, v) in enumerable)
                            {
                                // Each pair starts as an uninitialized, boxed KeyValuePair with no
                                // constructor run, so setting its fields changes the very box that
                                // is then added to the list.
                                var i = FormatterServices.GetUninitializedObject(ElementType);
                                Key.Set(i, k);
                                Value.Set(i, v);
                                list.Add(i);
                            }
                            // The _Type field is already set by the time this delegate runs. The
                            // list of KeyValuePair items must fit a public one-argument
                            // constructor of the target type, or Activator.CreateInstance throws.
                            return Activator.CreateInstance(_Type, list);
                        });
                }

                private IEnumerable<(object, Type, object, Type)> SerializeExceptNull(object o)
                {
                    foreach (var i in o as IEnumerable)
                        yield return (Key.Get(i), Key.Type, Value.Get(i), Value.Type);
                }

                IEnumerable<(object, Type, object, Type)> IAsDictionary.Serialize(object o) => o == null ? null : SerializeExceptNull(o);

                IEnumerable<(Type, Type)> IAsDictionary.DeserializeType
                {
                    get
                    {
                        while (true) yield return (Key.Type, Value.Type);
                    }
                }

                Func<IEnumerable<(Type, bool, Type, bool)>> IAsDictionary.DeserializeTypeRequireInitialized => null;

                Func<IEnumerable<(object, object)>, object> IAsDictionary.DeserializeNew => DeserializeNew;

                DAsDictionaryDeserializeExist IAsDictionary.DeserializeExist => null;
            }

            /// <summary>
            /// Only chosen when the key type argument is string, which makes the string cast in
            /// SerializeExceptNull valid for every item.
            /// </summary>
            public class StringDictionarySerializer : DictionarySerializer, IAsStringDictionary
            {
                Func<IEnumerable<(string, object)>, object> DeserializeNew;

                public StringDictionarySerializer(Type Type, Type ElementType) : base(Type, ElementType)
                {
                    // A third private builder, for the string-keyed view; the two inherited
                    // builders stay in place for the array and dictionary views.
                    DeserializeNew = (Type.IsAbstract || Type.IsInterface) ? i => i :
                        (enumerable =>
                        {
                            if (enumerable == null)
                                return null;
                            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ElementType));
                            foreach (var (k, v) in enumerable)
                            {
                                var i = FormatterServices.GetUninitializedObject(ElementType);
                                Key.Set(i, k);
                                Value.Set(i, v);
                                list.Add(i);
                            }
                            return Activator.CreateInstance(_Type, list);
                        });
                }

                private IEnumerable<(string, object, Type)> SerializeExceptNull(object o)
                {
                    foreach (var i in o as IEnumerable)
                        yield return ((string)Key.Get(i), Value.Get(i), Value.Type);
                }

                IEnumerable<(string, object, Type)> IAsStringDictionary.Serialize(object o) => o == null ? null : SerializeExceptNull(o);

                /// <summary>
                /// Keys are strings, so only the value type is listed, again without end.
                /// </summary>
                IEnumerable<Type> IAsStringDictionary.DeserializeType
                {
                    get
                    {
                        while (true) yield return Value.Type;
                    }
                }

                Func<IEnumerable<(Type, bool)>> IAsStringDictionary.DeserializeTypeRequireInitialized => null;

                Func<IEnumerable<(string, object)>, object> IAsStringDictionary.DeserializeNew => DeserializeNew;

                DAsStringDictionaryDeserializeExist IAsStringDictionary.DeserializeExist => null;
            }
        }
    }
}
