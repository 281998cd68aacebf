/*
 * Adapts a pair of caller-supplied delegates into the array, dictionary and string-keyed
 * dictionary views, so a type can be serialized without attributes. Serializing casts the instance
 * to TObject and hands back the first delegate's sequence, with each item tagged by its static
 * element type. Deserializing casts the incoming items to the element type and calls the second
 * delegate. DeserializeNew passes default(TObject) as the existing object, while DeserializeExist
 * passes the current object and replaces it with the delegate's return value. Each subclass adds a
 * narrower view on top of its base, so one instance answers every view it derives from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel;
using zaldarel.Expression;

namespace zaldarel.Serialization
{
    public static partial class Serialize
    {
        /// <summary>
        /// Do not need Attribute
        /// </summary>
        public class ByCustom
        {
            public class Serializer<TObject, TElement>: IAsArray
            {
                /// <summary>
                /// Maps an instance to its elements; a null result makes Serialize return null
                /// rather than an empty sequence.
                /// </summary>
                protected Func<TObject, IEnumerable<TElement>> _Serializer;
                /// <summary>
                /// Receives the existing object (default(TObject) on a fresh build) plus the
                /// elements, and its return value becomes the deserialized result.
                /// </summary>
                protected Func<TObject, IEnumerable<TElement>, TObject> Deserializer;

                public Serializer(Func<TObject, IEnumerable<TElement>> _Serializer, Func<TObject, IEnumerable<TElement>, TObject> Deserializer)
                {
                    this._Serializer = _Serializer;
                    this.Deserializer = Deserializer;
                }

                /// <summary>
                /// Always reports nullable and offers no count source, because only the delegates
                /// decide how many elements exist.
                /// </summary>
                bool IAsCollection.Nullable => true;
                Func<int> IAsCollection.Count => null;
                Func<object, int> IAsCollection.CountByInstance => null;


                IEnumerable<(object, Type)> IAsArray.Serialize(object o)
                {
                    var l = this._Serializer((TObject)o);
                    if (l == null)
                        return null;
                    // Each element is boxed and tagged with typeof(TElement), not its runtime
                    // type; e.g. a string element in Serializer<X, object> is reported as object.
                    return l.Select(i => (i as object, typeof(TElement)));
                }

                IEnumerable<Type> IAsArray.DeserializeType
                {
                    get
                    {
                        while (true) yield return typeof(TElement);
                    }
                }

                Func<IEnumerable<(Type, bool)>> IAsArray.DeserializeTypeRequireInitialized => null;

                /// <summary>
                /// The casts run lazily inside Select, so an element of the wrong type throws
                /// InvalidCastException only when the delegate enumerates it.
                /// </summary>
                Func<IEnumerable<object>, object> IAsArray.DeserializeNew => i => Deserializer(default, i.Select(j => (TElement)j));

                DAsArrayDeserializeExist IAsArray.DeserializeExist => DeserializeExist;

                void DeserializeExist(IEnumerable<object> enumerable, ref object o)
                {
                    // The reference is overwritten with whatever the delegate returns; for a
                    // value-type TObject the cast unboxes a copy, so the returned value is the
                    // only way changes come back.
                    o = Deserializer((TObject)o, enumerable.Select(i => (TElement)i));
                }
            }
            /// <summary>
            /// Reuses the base delegates over (TKey, TValue) tuples. The inherited IAsArray view
            /// still sees each pair as one tuple element, while IAsDictionary splits it into key
            /// and value with their static types.
            /// </summary>
            public class DictionarySerializer<TObject, TKey, TValue> : Serializer<TObject, (TKey, TValue)>, IAsDictionary
            {
                public DictionarySerializer(Func<TObject, IEnumerable<(TKey, TValue)>> _Serializer, Func<TObject, IEnumerable<(TKey, TValue)>, TObject> Deserializer) : base(_Serializer, Deserializer)
                {
                }

                IEnumerable<(object, Type, object, Type)> IAsDictionary.Serialize(object o)
                {
                    var l = this._Serializer((TObject)o);
                    if (l == null)
                        return null;

                    return l.Select(i => (i.Item1 as object, typeof(TKey), i.Item2 as object, typeof(TValue)));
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
                /// Each (object, object) pair is deconstructed and cast to (TKey, TValue) before it
                /// reaches the delegate; a null key cast to a value-type TKey throws.
                /// </summary>
                Func<IEnumerable<(object, object)>, object> IAsDictionary.DeserializeNew => i => Deserializer(default, i.Select(j => { var (a, b) = j; return ((TKey)a, (TValue)b); }));

                DAsDictionaryDeserializeExist IAsDictionary.DeserializeExist => DeserializeExist;

                void DeserializeExist(IEnumerable<(object, object)> enumerable, ref object o)
                {
                    o = Deserializer((TObject)o, enumerable.Select(i => { var (KvKey, kvValue) = i; return ((TKey)KvKey, (TValue)kvValue); }));
                }
            }
            /// <summary>
            /// Fixes the key type to string, so the string-keyed view passes keys through uncast
            /// and only the values carry a type.
            /// </summary>
            public class StringDictionarySerializer<TObject, TValue> : DictionarySerializer<TObject, string, TValue>, IAsStringDictionary
            {
                public StringDictionarySerializer(Func<TObject, IEnumerable<(string, TValue)>> _Serializer, Func<TObject, IEnumerable<(string, TValue)>, TObject> Deserializer) : base(_Serializer, Deserializer)
                {
                }

                IEnumerable<(string, object, Type)> IAsStringDictionary.Serialize(object o)
                {
                    var l = this._Serializer((TObject)o);
                    if (l == null)
                        return null;

                    return l.Select(i => (i.Item1, i.Item2 as object, typeof(TValue)));
                }

                IEnumerable<Type> IAsStringDictionary.DeserializeType
                {
                    get
                    {
                        while (true) yield return typeof(TValue);
                    }
                }

                Func<IEnumerable<(Type, bool)>> IAsStringDictionary.DeserializeTypeRequireInitialized => null;

                Func<IEnumerable<(string, object)>, object> IAsStringDictionary.DeserializeNew => i => Deserializer(default, i.Select(j => { var (a, b) = j; return (a, (TValue)b); }));

                DAsStringDictionaryDeserializeExist IAsStringDictionary.DeserializeExist => DeserializeExist;

                void DeserializeExist(IEnumerable<(string, object)> enumerable, ref object o)
                {
                    o = Deserializer((TObject)o, enumerable.Select(i => { var (Key, value) = i; return (Key, (TValue)value); }));
                }
            }
        }
    }
}
