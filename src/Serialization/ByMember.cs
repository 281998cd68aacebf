/*
 * Builds a field- and property-based serializer for ordinary classes and structs. It first rejects
 * object, Type, enums, arrays, IDictionary, a set of primitives and string. Generate walks the
 * type's base chain from the root down. A level whose declared members carry the Serialize
 * attribute contributes only those members; any other level contributes all its declared instance
 * fields. The member list decides the result: a single member on a non-nullable type becomes a
 * one-value serializer, a ValueTuple becomes a positional array, and everything else gets both
 * positional and name-keyed views. Deserializing creates the object without running a constructor
 * and assigns members directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel;
using System.Reflection;
using System.Runtime.Serialization;

namespace zaldarel.Serialization
{
    public static partial class Serialize
    {
        public class ByMember : ISerializerGenerator
        {
            public (int, ISerializeAs) Generate(Type type)
            {
                if (type == typeof(object) || type == typeof(global::zaldarel.Serialize.Object))
                    return (-1, null);

                //type is Type or RuntimeType
                if (type == typeof(Type) || type == typeof(Type).GetType())
                    return (-1, null);

                if (type.BaseType == typeof(Enum))
                    return (-1, null);
                
                var itemType = Reflection.EnumerateItemType(type);
                if (itemType != null && itemType.FullName + "[]" == type.FullName)
                    return (-1, null);

                if (typeof(System.Collections.IDictionary).IsAssignableFrom(type))
                    return (-1, null);

                // Rejected by exact full name only, so a type such as System.Decimal or
                // System.SByte still goes through member scanning.
                switch (type.FullName)
                {
                    case "System.Object":
                    case "System.Byte":
                    case "System.Int32":
                    case "System.Boolean":
                    case "System.Char":
                    case "System.Double":
                    case "System.Single":
                    case "System.Int64":
                    case "System.Int16":
                    case "System.UInt32":
                    case "System.UInt64":
                    case "System.UInt16":
                    case "System.String":
                        return (-1, null);
                    default:
                        break;
                }

                // Stays int.MaxValue when no level has an attributed member; otherwise it ends as
                // the distance from type to the most derived such level.
                int classLevel = int.MaxValue;
                var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var MemberList = new List<MemberInfo>();
                // Holds the base definition of each accepted property's getter, so an override
                // seen at a derived level maps to the same entry and is skipped, keeping the
                // base-level declaration.
                HashSet<MethodInfo> set = new HashSet<MethodInfo>();//for comparison property of base class and derived class

                var stack = new List<Type>();
                for (Type self = type; self != null; self = self.BaseType)
                    stack.Add(self);
                // After reversing, index 0 is the root class and the last index is type itself, so
                // base members are seen before overrides.
                stack.Reverse();
                
                foreach (var (Level, Self) in stack.WithIndex())
                {
                    var DirectMember = false;
                    List<MemberInfo> IndirectMemberList = new List<MemberInfo>();
                    foreach (var i in Self.GetMembers(bindingFlags))
                    {
                        if (i is FieldInfo field)
                        {
                            if (field.GetCustomAttribute<global::zaldarel.Serialize>(false) != null)
                            {
                                DirectMember = true;
                                // Inserting at the front reverses reflection order here; the later
                                // front insert into MemberList restores it.
                                IndirectMemberList.Insert(0, i);
                            }
                        }
                        else if (i is PropertyInfo property)
                        {
                            if (property.GetCustomAttribute<global::zaldarel.Serialize>(false) != null)
                            {
                                DirectMember = true;
                                // The attribute marks the level as attributed even when the
                                // property is then skipped as an override.
                                if (!set.Contains((property.GetMethod ?? property.SetMethod).GetRuntimeBaseDefinition()))
                                {
                                    // Attributed properties need both accessors, since serializing
                                    // reads them and deserializing writes them; otherwise Generate
                                    // throws.
                                    if (!property.CanRead)
                                        throw new Exception($"zaldarel TryAddSerializeInfo: {property.To<PropertyInfo, string>()} Do Not Have Getter");
                                    if (!property.CanWrite)
                                        throw new Exception($"zaldarel TryAddSerializeInfo: {property.To<PropertyInfo, string>()} Do Not Have Setter");

                                    set.Add(property.GetMethod.GetRuntimeBaseDefinition());
                                    IndirectMemberList.Insert(0, i);
                                }
                            }
                        }
                    }

                    if (DirectMember)
                    {
                        // Levels run root first, so the most derived attributed level sets the
                        // final value. E.g. with the chain object, A, B and attributes only in A,
                        // Level is 1 and classLevel is 3 - 1 - 1 = 1.
                        classLevel = stack.Count - 1 - Level;
                        foreach (var i in IndirectMemberList)
                            MemberList.Insert(0, i);
                        // An attributed level contributes none of its unmarked fields.
                        continue;
                    }

                    // Unattributed levels add every declared instance field, public or not,
                    // including compiler backing fields of auto-properties. Reversing and then
                    // front-inserting keeps reflection order within the level. Each level lands in
                    // front of the previous one, so the most derived members come first: A { a }
                    // and B : A { b } give [b, a].
                    foreach (var i in Self.GetFields(bindingFlags).Reverse())
                        MemberList.Insert(0, i);
                }
                
                // One member on a type that Reflection.IsNullable reports as not nullable is
                // serialized as that member's bare value.
                if (MemberList.Count == 1 && !Reflection.IsNullable(type))
                    return (classLevel, new SerializerAsType(type, MemberList[0]));
                // ValueTuple types match by full name and get only the positional view, without
                // names.
                if (type.FullName.StartsWith("System.ValueTuple`"))
                    return (classLevel, new SerializerAsArrayOnly(type, MemberList.ToArray()));
                return (classLevel, new Serializer(type, MemberList.ToArray()));
            }

            public class SerializerAsType : IAsType
            {
                protected readonly Type Type;
                protected readonly IMember Member;

                public SerializerAsType(Type Type, IMember Member)
                {
                    this.Type = Type;
                    this.Member = Member;
                }

                public SerializerAsType(Type Type, MemberInfo Member)
                {
                    this.Type = Type;
                    this.Member = new Member(Member);
                }
#pragma warning disable CS0618 // Type or member is obsolete
                public Func<object, object> Serialize => (i) => Member.Get(i);

                public Type DeserializeType => Member.Type;

                public bool RequireInitialized => false;

                /// <summary>
                /// GetUninitializedObject skips every constructor and field initializer, so only
                /// this one member is set and all else keeps its zero value.
                /// </summary>
                public Func<object, object> DeserializeNew => i => { var o = FormatterServices.GetUninitializedObject(Type); Member.Set(o, i); return o; };
                public DAsTypeDeserializeExist DeserializeExist => null;
#pragma warning restore CS0618 // Type or member is obsolete
            }

            public class SerializerAsArrayOnly : IAsArray
            {
                protected readonly Type Type;
                protected readonly IMember[] Member;
                /// <summary>
                /// Maps member names to members for the name-keyed view in the derived Serializer.
                /// </summary>
                protected readonly Dictionary<string, IMember> MemberDictionary;
                /// <summary>
                /// Null unless an overload that takes it is used; a non-null array switches
                /// DeserializeExist into the mode that honours DFromInitialized callbacks.
                /// </summary>
                protected readonly bool[] RequireInitialized;

                public SerializerAsArrayOnly(Type Type, params IMember[] Member)
                {
                    this.Type = Type;
                    this.Nullable = Reflection.IsNullable(Type);
                    this.Member = Member;
                    MemberDictionary = new Dictionary<string, IMember>();
                    // Dictionary.Add throws on a duplicate member name in this overload.
                    foreach (var a in Member)
                        MemberDictionary.Add(a.Name, a);
                }
                public SerializerAsArrayOnly(Type Type, params MemberInfo[] MemberInfo)
                {
                    this.Type = Type;
                    this.Nullable = Reflection.IsNullable(Type);
                    var Member = new IMember[MemberInfo.Length];
                    this.Member = Member;
                    MemberDictionary = new Dictionary<string, IMember>();
#pragma warning disable CS0618 // Type or member is obsolete
                    foreach (var i in MemberInfo.Index())
                    {
                        var member = MemberInfo[i];
                        var name = Reflection.DeclaringName(member);
                        // On a clash, the later member is prefixed with its reflected type's name.
                        // In lists from Generate that is the base-level one, e.g. field x in both
                        // B and base A gives x for B and A.x for A. A clash of the prefixed name
                        // still throws.
                        if (MemberDictionary.ContainsKey(name))
                            name = member.ReflectedType.Name + "." + name;
                        Member[i] = new Member(member, name);
                        MemberDictionary.Add(name, Member[i]);
                    }
#pragma warning restore CS0618 // Type or member is obsolete
                }
                public SerializerAsArrayOnly(Type Type, IMember[] Member, bool[] RequireInitialized) : this(Type, Member)
                {
                    this.RequireInitialized = RequireInitialized;
                }

                public SerializerAsArrayOnly(Type Type, MemberInfo[] MemberInfo, bool[] RequireInitialized) : this(Type, MemberInfo)
                {
                    this.RequireInitialized = RequireInitialized;
                }

                public bool Nullable { get; set; }
                /// <summary>
                /// A fixed count per type, the number of members, whatever the instance.
                /// </summary>
                Func<int> IAsCollection.Count => () => Member.Length;

                Func<object, int> IAsCollection.CountByInstance => null;

                IEnumerable<(object, Type)> IAsArray.Serialize(object o) => o == null ? null : SerializeExceptNull(o);
                private IEnumerable<(object, Type)> SerializeExceptNull(object o)
                {
                    foreach (var i in Member)
                        yield return (i.Get(o), i.Type);
                }


                public IEnumerable<Type> DeserializeType => Member.Select(i => i.Type);

                /// <summary>
                /// Pairs each member type with its flag by position, so the flag array must be at
                /// least as long as the member array.
                /// </summary>
                public Func<IEnumerable<(Type, bool)>> DeserializeTypeRequireInitialized => RequireInitialized == null ? null : () => Member.Index().Select(i => (Member[i].Type, RequireInitialized[i]));

                Func<IEnumerable<object>, object> IAsArray.DeserializeNew => enumerable =>
                 {
                     if (enumerable == null)
                         return null;
                     // Values are assigned by position: the i-th value goes to Member[i]. Members
                     // left without a value keep their zero value, and more values than members
                     // throws IndexOutOfRangeException.
                     var o = FormatterServices.GetUninitializedObject(Type);
                     foreach (var (i, value) in enumerable.WithIndex())
                         Member[i].Set(o, value);
                     return o;
                 };

                DAsArrayDeserializeExist IAsArray.DeserializeExist => DeserializeExist;

                /// <summary>
                /// Writes into the existing object; the reference in o is never replaced.
                /// </summary>
                void DeserializeExist(IEnumerable<object> enumerable, ref object o)
                {
                    if (enumerable == null)
                        return;
                    if (RequireInitialized == null)
                    {
                        foreach (var (i, value) in enumerable.WithIndex())
                            Member[i].Set(o, value);
                    }
                    else
                        foreach (var (i, value) in enumerable.WithIndex())
                        {
                            var member = Member[i];
                            // A DFromInitialized value is a callback rather than data. It receives
                            // the member's current value by ref and may update or replace it, and
                            // the result is written back, so nested objects can be filled in
                            // place.
                            if (value is DFromInitialized fromInitialized)
                            {
                                var _value = member.Get(o);
                                fromInitialized(ref _value);
                                member.Set(o, _value);
                            }
                            else
                                member.Set(o, value);
                        }
                }
            }

            /// <summary>
            /// Adds a name-keyed view over the same members; names come from MemberDictionary, so a
            /// clashed member is addressed by its prefixed name.
            /// </summary>
            public class Serializer : SerializerAsArrayOnly, IAsStringDictionary
            {
                public Serializer(Type Type, params IMember[] Member) : base(Type, Member) { }

                public Serializer(Type Type, params MemberInfo[] MemberInfo) : base(Type, MemberInfo) { }

                public Serializer(Type Type, IMember[] Member, bool[] RequireInitialized) : base(Type, Member, RequireInitialized) { }

                public Serializer(Type Type, MemberInfo[] MemberInfo, bool[] RequireInitialized) : base(Type, MemberInfo, RequireInitialized) { }

                IEnumerable<(string, object, Type)> IAsStringDictionary.Serialize(object o) => o == null ? null : SerializeAsDictionaryExceptNull(o);
                private IEnumerable<(string, object, Type)> SerializeAsDictionaryExceptNull(object o)
                {
                    // Each member is emitted under its Name, tagged with its declared Type.
                    foreach (var i in Member)
                        yield return (i.Name, i.Get(o), i.Type);
                }

                Func<IEnumerable<(string, object)>, object> IAsStringDictionary.DeserializeNew =>
                    enumerable =>
                    {
                        if (enumerable == null)
                            return null;
                        var o = FormatterServices.GetUninitializedObject(Type);
                        // Keys may come in any order and may be missing; missing members keep
                        // their zero value, and an unknown key throws with the key in the message.
                        foreach (var (key, value) in enumerable)
                        {
                            try
                            {
                                MemberDictionary[key].Set(o, value);
                            }
                            catch (KeyNotFoundException)
                            {
                                throw new Exception($"zaldarel ByMember Serializer Deserialize: KeyNotFoundException: " + key);
                            }
                        }
                        return o;
                    };

                DAsStringDictionaryDeserializeExist IAsStringDictionary.DeserializeExist => DeserializeExist;

                void DeserializeExist(IEnumerable<(string, object)> enumerable, ref object o)
                {
                    if (enumerable == null)
                        return;
                    // The try covers the whole loop, so any KeyNotFoundException raised inside it,
                    // including one from a setter or a callback, is reported as this exception
                    // without the key.
                    try
                    {
                        if (RequireInitialized == null)
                        {
                            foreach (var (key, value) in enumerable)
                                MemberDictionary[key].Set(o, value);
                        }
                        else
                        {
                            foreach (var (key, value) in enumerable)
                            {
                                var member = MemberDictionary[key];
                                if (value is DFromInitialized fromInitialized)
                                {
                                    var _value = member.Get(o);
                                    fromInitialized(ref _value);
                                    member.Set(o, _value);
                                }
                                else
                                    member.Set(o, value);
                            }
                        }

                    }
                    catch (KeyNotFoundException)
                    {
                        throw new Exception($"zaldarel ByMember Serializer Deserialize: KeyNotFoundException");
                    }
                }
            }

        }

    }
}
