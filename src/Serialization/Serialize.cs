/*
 * Declares the contracts the serializers implement: a single-value view and three collection
 * views, namely a positional array, a key/value dictionary and a string-keyed dictionary. Each has
 * members to serialize, to list the expected types, to build a new object and to fill an existing
 * one. Implementations return null from a member when they do not offer that capability, as many
 * do for DeserializeExist and DeserializeTypeRequireInitialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel;

namespace zaldarel.Serialization
{
    public static partial class Serialize
    {
        /// <summary>
        /// One shared instance, created when this class is first initialized.
        /// </summary>
        public static Serializer Serializer = new Serializer();

        /// <summary>
        /// Passed as a value during in-place deserialization: it receives the target's current
        /// value by ref and may update or replace it.
        /// </summary>
        public delegate void DFromInitialized(ref object o);

        /// <summary>
        /// Fills or replaces the existing object o from one serialized value.
        /// </summary>
        public delegate void DAsTypeDeserializeExist(object from, ref object o);
        public interface IAsType : ISerializeAs
        {
            Func<object, object> Serialize { get; }

            Type DeserializeType { get; }
            bool RequireInitialized { get; }
            Func<object, object> DeserializeNew { get; }
            DAsTypeDeserializeExist DeserializeExist { get; }

        }
        public interface IAsCollection : ISerializeAs
        {
            bool Nullable { get; }

            /// <summary>
            /// Count gives a per-type element count, such as ByMember's member count, while
            /// CountByInstance asks a given instance; either may be null when unavailable.
            /// </summary>
            Func<int> Count { get; }
            Func<object, int> CountByInstance { get; }
        }
        
        // Array
        public delegate void DAsArrayDeserializeExist(IEnumerable<object> enumerable, ref object o);
        public interface IAsArray : IAsCollection
        {
            IEnumerable<(object Instance, Type Type)> Serialize(object o);

            /// <summary>
            /// The expected type for each position; several implementations yield it without end,
            /// so consumers take only as many as they have values for.
            /// </summary>
            IEnumerable<Type> DeserializeType { get; }
            Func<IEnumerable<(Type Type, bool RequireInitialized)>> DeserializeTypeRequireInitialized { get; }
            Func<IEnumerable<object>, object> DeserializeNew { get; }
            DAsArrayDeserializeExist DeserializeExist { get; }

        }

        //Dictionary

        public delegate void DAsDictionaryDeserializeExist(IEnumerable<(object, object)> enumerable, ref object o);
        public interface IAsDictionary : IAsCollection
        {
            IEnumerable<(object Key, Type KeyT, object Element, Type ElementType)> Serialize(object o);

            IEnumerable<(Type Key, Type Value)> DeserializeType { get; }
            Func<IEnumerable<(Type, bool, Type, bool)>> DeserializeTypeRequireInitialized { get; }
            Func<IEnumerable<(object, object)>, object> DeserializeNew { get; }
            DAsDictionaryDeserializeExist DeserializeExist { get; }

        }

        public delegate void DAsStringDictionaryDeserializeExist(IEnumerable<(string, object)> enumerable, ref object o);
        public interface IAsStringDictionary : IAsCollection
        {
            IEnumerable<(string Key, object Instance, Type Type)> Serialize(object o);
            
            IEnumerable<Type> DeserializeType { get; }
            Func<IEnumerable<(Type, bool)>> DeserializeTypeRequireInitialized { get; }
            Func<IEnumerable<(string, object)>, object> DeserializeNew { get; }
            DAsStringDictionaryDeserializeExist DeserializeExist { get; }

        }

    }
}
