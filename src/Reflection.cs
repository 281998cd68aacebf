/*
 * Provides reflection helpers and a table of casts. Reflection caches compiled getter and setter
 * delegates per member. It also keeps, per declaring type, a Buffer that pairs compiler-generated
 * backing fields with their auto-properties, so a backing field can report its property's name and
 * attributes. Objects are turned into and out of name/value dictionaries by trying
 * Serialize.ByFunc hooks first, then copying member by member through Serialize.ByMember. Cast's
 * static constructor fills the Cast<From,To>.To delegates for numeric conversions and for printing
 * reflection members as signatures. CastRule gives MethodFinder lookups that build conversion
 * delegates through Expression.Expression.MakeDelagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static zaldarel.Extension;

namespace zaldarel
{
    public static class Reflection
    {
        /// <summary>
        /// Caches one getter per member. A member that is neither a field nor a property is stored
        /// with a null delegate, so later calls for it return null without building again.
        /// </summary>
        readonly static Dictionary<MemberInfo, Func<object, object>> Getter = new Dictionary<MemberInfo, Func<object, object>>();
        readonly static Dictionary<MemberInfo, Action<object, object>> Setter = new Dictionary<MemberInfo, Action<object, object>>();
        /// <summary>
        /// Per declaring type, the backing-field-to-auto-property map built by Buffer. It is filled
        /// lazily by TryAddBuffer and read by the auto-field, declaring-name and attribute helpers.
        /// </summary>
        readonly static Dictionary<Type, Buffer> Buffers = new Dictionary<Type, Buffer>();

        /// <summary>
        /// The delegate takes the instance, typed as ReflectedType (the type the FieldInfo was
        /// obtained from), and yields the field's value as object.
        /// </summary>
        public static Func<object, object> MakeGetter(this FieldInfo memberInfo) => Expression.Expression.MakeDelagate<Func<object, object>>(memberInfo, memberInfo.ReflectedType, memberInfo.FieldType);
        public static Func<object, object> MakeGetter(this PropertyInfo memberInfo) => Expression.Expression.MakeDelagate<Func<object, object>>(memberInfo, memberInfo.ReflectedType, memberInfo.PropertyType);
        /// <summary>
        /// The as-casts pick the FieldInfo or PropertyInfo overload by the member's runtime kind.
        /// The result is built once and then served from Getter on every later call.
        /// </summary>
        public static Func<object, object> MakeGetter(this MemberInfo memberInfo)
        {
            if (!Getter.ContainsKey(memberInfo))
                Getter.Add(memberInfo, (memberInfo as FieldInfo)?.MakeGetter() ?? (memberInfo as PropertyInfo)?.MakeGetter());
            return Getter[memberInfo];
        }

        /// <summary>
        /// Same shape as the getter: an Action taking the instance and the new value, both as
        /// object.
        /// </summary>
        public static Action<object, object> MakeSetter(this FieldInfo memberInfo) => Expression.Expression.MakeDelagate<Action<object, object>>(memberInfo, memberInfo.ReflectedType, memberInfo.FieldType);
        public static Action<object, object> MakeSetter(this PropertyInfo memberInfo) => Expression.Expression.MakeDelagate<Action<object, object>>(memberInfo, memberInfo.ReflectedType, memberInfo.PropertyType);
        /// <summary>
        /// Cached in Setter just as MakeGetter caches in Getter, including a null entry for other
        /// member kinds.
        /// </summary>
        public static Action<object, object> MakeSetter(this MemberInfo memberInfo)
        {
            if (!Setter.ContainsKey(memberInfo))
                Setter.Add(memberInfo, (memberInfo as FieldInfo)?.MakeSetter() ?? (memberInfo as PropertyInfo)?.MakeSetter());
            return Setter[memberInfo];
        }
        /// <summary>
        /// Runs Init, reached through the using static import of zaldarel.Extension, before any
        /// member of this class is first used.
        /// </summary>
        static Reflection() { Init(); }

        /// <summary>
        /// Builds a type's Buffer only on first request; later calls for the same type reuse it.
        /// </summary>
        static void TryAddBuffer(Type t)
        {
            if (!Buffers.ContainsKey(t)) Buffers.Add(t, new Buffer(t));
        }

        // https://social.msdn.microsoft.com/Forums/en-US/5b2e6746-8273-4932-bec0-7544fd7eac52/how-do-i-get-a-fieldinfo-that-refers-to-an-autoproperty?forum=csharpgeneral
        public static FieldInfo GetFieldByDeclaringName(this Type t, string DeclaringName)
        {
            // An auto-property keeps its value in a private instance field named
            // <Name>k__BackingField; for Age the first lookup asks for "<Age>k__BackingField". If
            // that is absent, GetField by the plain name finds only public fields.
            return t.GetField("<" + DeclaringName + ">k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance) ?? t.GetField(DeclaringName);
        }

        public static string GetClassName(int trackBack = 1)
        {
            // Frame 0 is this method itself, so the default of 1 names the class of the direct
            // caller and 2 that of its caller. An index past the stack's end makes GetFrame return
            // null, and the next line then throws.
            var trace = new System.Diagnostics.StackTrace();
            var frame = trace.GetFrame(trackBack);
            var method = frame.GetMethod();
            return method.ReflectedType.Name;
        }

        // https://social.msdn.microsoft.com/Forums/en-US/5b2e6746-8273-4932-bec0-7544fd7eac52/how-do-i-get-a-fieldinfo-that-refers-to-an-autoproperty?forum=csharpgeneral
        public static bool IsAutoField(this MemberInfo Info)
        {
            // True only for a field that the declaring type's Buffer recorded as a
            // compiler-generated backing field. Properties and other members give false.
            var field = Info as FieldInfo;
            if (field == null) return false;
            TryAddBuffer(Info.DeclaringType);
            return Buffers[Info.DeclaringType].AutoProperty.ContainsKey(field);
        }

        public static bool IsAutoProperty(this MemberInfo Info)
        {
            // Scans the Buffer's values, so a property counts as auto only if its backing field
            // was found.
            var property = Info as PropertyInfo;
            if (property == null) return false;
            TryAddBuffer(Info.DeclaringType);
            return Buffers[Info.DeclaringType].AutoProperty.ContainsValue(property);
        }

        public static string DeclaringName(this MemberInfo Info)
        {
            // A backing field reports the property it serves: <Age>k__BackingField gives Age.
            // Ordinary fields, properties and other members give their own Name.
            if (Info is FieldInfo field) { TryAddBuffer(field.DeclaringType); return Buffers[field.DeclaringType].AutoProperty.ContainsKey(field) ? Buffers[field.DeclaringType].AutoProperty[field].Name : field.Name; }
            else if (Info is PropertyInfo property) return property.Name; return Info.Name;
        }
        public static Type DeclaringType(this MemberInfo Info)
        {
            // Returns the type of the value the member holds (FieldType or PropertyType), not the
            // type that declares it; other member kinds throw.
            if (Info is FieldInfo field) return field.FieldType;
            if (Info is PropertyInfo property) return property.PropertyType; throw new Exception("zaldarel MemberInfo Not Support");
        }

        public static Attribute DeclaringAttribute(this MemberInfo Info, Type Attribute, bool inherit = false)
        {
            // For a backing field, the attribute is read from its auto-property, so attributes
            // written on the property reach the field. Other members read their own, and a null
            // Info falls through every branch to the throw.
            if (Info is FieldInfo field) { TryAddBuffer(field.DeclaringType); return Buffers[field.DeclaringType].AutoProperty.ContainsKey(field) ? Buffers[field.DeclaringType].AutoProperty[field].GetCustomAttribute(Attribute, inherit) : field.GetCustomAttribute(Attribute, inherit); }
            if (Info is PropertyInfo property) return property.GetCustomAttribute(Attribute, inherit);
            MemberInfo member = Info; if (member != null) return member.GetCustomAttribute(Attribute, inherit); throw new Exception("zaldarel MemberInfo Not Support");
        }

        /// <summary>
        /// Gives null when the attribute is absent, since null casts to any attribute type.
        /// </summary>
        public static T DeclaringAttribute<T>(this MemberInfo Info, bool inherit = false) where T : Attribute
            => (T)Info.DeclaringAttribute(typeof(T), inherit);

        public static object GetValue(this MemberInfo Info, object o)
        {
            // Uses plain reflection, not the cached delegates from MakeGetter; other member kinds
            // throw.
            if (Info is FieldInfo field) return field.GetValue(o);
            if (Info is PropertyInfo property) return property.GetValue(o); throw new Exception("zaldarel MemberInfo Not Support");
        }

        public static void SetValue(this MemberInfo Info, object o, object value)
        {
            // A read-only property or any other member kind is ignored without error, leaving o
            // unchanged.
            if (Info is FieldInfo field) { field.SetValue(o, value); return; }
            if (Info is PropertyInfo property && property.CanWrite) { property.SetValue(o, value); return; }
        }

        /// <summary>
        /// Reference types and Nullable&lt;T&gt; give true; every other value type gives false.
        /// </summary>
        public static bool IsNullable(this Type type) { if (!type.IsValueType) return true; if (Nullable.GetUnderlyingType(type) != null) return true; return false; }
        /// <summary>
        /// A boxed Nullable&lt;T&gt; with a value boxes as its underlying type. An int? holding 5
        /// reports Int32 and gives false, so a value-type object yields true only when it is a null
        /// reference.
        /// </summary>
        public static bool IsNullable(this object o) { if (o == null) return true; return o.GetType().IsNullable(); }

        public static Type EnumerateItemType(this Type type) //https://stackoverflow.com/questions/7131292/get-type-of-items-in-an-ienumerable-instance?rq=1
        {
            // Non-enumerable types give null. List<int> and int[] yield Int32 through their
            // IEnumerable`1 interface, and string yields Char. A type implementing IEnumerable<T>
            // for two different T makes GetInterface throw AmbiguousMatchException, which is
            // caught and also returns object.
            if (!typeof(System.Collections.IEnumerable).IsAssignableFrom(type)) return null;
            // IEnumerable<T> itself lists no IEnumerable`1 interface, so it gives its own T. A
            // non-generic IEnumerable has none either, so GetInterface returns null; the resulting
            // exception is caught, and object is returned.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)) return type.GetGenericArguments()[0];
            try { return type.GetInterface("System.Collections.Generic.IEnumerable`1").GetGenericArguments()[0]; }
            catch (Exception) { return typeof(object); }
        }

        /// <summary>
        /// The DeclaredOnly default keeps inherited fields from being listed again at each derived
        /// level. Private base fields are reached only through this walk up the bases.
        /// </summary>
        public static FieldInfo[] GetFieldsRecurseBase(this Type type, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
        {
            var list = new List<FieldInfo>();
            while (type != null)
            {
                // Each level's fields are inserted reversed at index 0, so base-class fields come
                // first and each level keeps its GetFields order. Base {a, b} under Derived {c}
                // gives [c], then [b, c], then [a, b, c].
                foreach (var info in type.GetFields(bindingFlags).Reverse()) list.Insert(0, info);
                type = type.BaseType;
            }
            return list.ToArray();
        }

        /// <summary>
        /// Classifies by the delegate type's name: Action`2 gives Action and Func`1 gives Func. A
        /// name holding neither, such as Predicate`1, throws. Action is tested first, and UnKnow is
        /// never returned here.
        /// </summary>
        public static DelagateType Type<TDelagate>() where TDelagate : Delegate
        {
            if (typeof(TDelagate).Name.Contains("Action"))
                return DelagateType.Action;
            if (typeof(TDelagate).Name.Contains("Func"))
                return DelagateType.Func;
            else throw new Exception("zaldarel Reflection Cannot Identify TDelagate Type");
        }

        public enum DelagateType
        {
            UnKnow,
            Action,
            Func,
        }

        public static Dictionary<string, object> ToDictionary(this object o)
        {
            // o must not be null, because its runtime type is read first.
            var type = o.GetType();
            if (Serialize.ByFunc.IsSerializableAsSingleValue(type)) return Serialize.ByFunc.SerializeSingleValue(type, o).ToDictionary();
            if (Serialize.ByFunc.IsSerializable(type))
            {
                var dic = new Dictionary<string, object>();
                // Only the name and value of each triple are kept; a repeated name makes Add
                // throw.
                foreach (var (Name, Value, MemType) in Serialize.ByFunc.SerializeAsDictionary(o, type))
                {
                    dic.Add(Name, Value);
                }
                return dic;
            }
            var item_type = Serialize.ByMember.ItemType(type);
            // Member-by-member copy is used when ItemType reports no item type or object; each
            // member adds one entry under its name.
            if (item_type == null || item_type == typeof(object))
            {
                var dic = new Dictionary<string, object>();
                foreach (var mem in Serialize.ByMember.SerializeMemberInfo(type).arr)
                    dic.Add(mem.Name, mem.Get(in o));
                return dic;
            }
            // Reached when ItemType reports a specific item type.
            return null;
        }

        public class Buffer
        {
            public Dictionary<FieldInfo, PropertyInfo> AutoProperty { get; protected set; } = new Dictionary<FieldInfo, PropertyInfo>();

            /// <summary>
            /// Only public properties are checked. A property counts as auto when t has a private
            /// instance field with its &lt;Name&gt;k__BackingField name that carries
            /// CompilerGeneratedAttribute. Private fields of a base type are not found on t, which
            /// is why callers pass the field's own DeclaringType.
            /// </summary>
            public Buffer(Type t)
            {
                foreach (var prop in t.GetProperties())
                {
                    FieldInfo field = t.GetField("<" + prop.Name + ">k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (null != field && field.GetCustomAttribute<System.Runtime.CompilerServices.CompilerGeneratedAttribute>() != null)
                    {
                        AutoProperty.Add(field, prop);
                    }
                }
            }
        }


        public static void FromDictionary(this Dictionary<string, object> dic, Type type, ref object o)
        {
            // With no type given, o's runtime type is used; if both are null, nothing happens.
            type ??= o?.GetType(); if (type == null) return;
            // Untyped targets are not decoded; they receive the dictionary itself wrapped in a
            // Serialize.Object.
            if (type == typeof(object) || type == typeof(Serialize.Object)) { o = new Serialize.Object(SerializeType.Dictionary, dic); return; }
            if (Serialize.ByFunc.IsSerializableAsSingleValue(type))
            {
                // The dictionary is first decoded recursively into the type ByFunc names for the
                // single-value form. That object is then turned into the target.
                var info = Serialize.ByFunc.SerializeInfoSingleValue(type);
                object o_info = null;
                FromDictionary(dic, info, ref o_info);
                Serialize.ByFunc.DeserializeSingleValue(type, ref o, o_info);
                return;
            }
            if (Serialize.ByFunc.IsSerializable(type))
            {
                Serialize.ByFunc.Deserialize(type, ref o, dic);
                return;
            }
            // As in ToDictionary, only types without an item type or with object items are filled;
            // other collections leave o as it was.
            var item_type = Serialize.ByMember.ItemType(type);
            if (item_type == null || item_type == typeof(object))
            {
                var members = Serialize.ByMember.SerializeMemberInfo(type);
                var mems = members.dic;
                // A missing target is created without running any constructor, so field
                // initializers do not run and only members named in dic get values.
                if (o == null) o = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                if (o == null) throw new Exception("zaldarel Unable to Construct");
                // Each key in dic is looked up by indexer without a check, so every key must name
                // one of the serializable members.
                foreach (var pair in dic) mems[pair.Key].Set(in o, pair.Value);
                return;
            }
        }
        /// <summary>
        /// Starts from null, so the member path always creates a new instance.
        /// </summary>
        public static object FromDictionary(this Dictionary<string, object> dic, Type type) { object o = null; dic.FromDictionary(type, ref o); return o; }
        /// <summary>
        /// T is boxed into o_ref so the non-generic overload can fill or replace it; the result is
        /// then cast back into the caller's variable.
        /// </summary>
        public static void FromDictionary<T>(this Dictionary<string, object> dic, ref T o) { object o_ref = o; Reflection.FromDictionary(dic, typeof(T), ref o_ref); o = (T)o_ref; }
        /// <summary>
        /// For a value type T, an unhandled type leaves null, and the unboxing cast throws.
        /// </summary>
        public static T FromDictionary<T>(this Dictionary<string, object> dic) => (T)dic.FromDictionary(typeof(T));
    }



    public static class Cast
    {
        /// <summary>
        /// Fills the Cast tables once, before any Cast member is first used. It ends by passing
        /// Replace, on Extension's UnsafeToBuffer dictionary reached by reflection, a
        /// MethodInfo-to-string converter. That converter is keyed by the runtime's concrete
        /// MethodInfo type, taken from a throwaway lambda because that type is not public.
        /// </summary>
        static Cast()
        {
            // Each of the eight source types gets a delegate to each of double, float, ushort,
            // short, uint, int, ulong and long, 64 in all. Narrowing uses C# explicit casts, so
            // fractions drop toward zero (2.9 becomes 2), and in an unchecked context 70000 as
            // uint becomes 4464 as ushort.
            Cast<double, double>.To = r => r; Cast<double, float>.To = r => (float)r; Cast<double, ushort>.To = r => (ushort)r; Cast<double, short>.To = r => (short)r; Cast<double, uint>.To = r => (uint)r; Cast<double, int>.To = r => (int)r; Cast<double, ulong>.To = r => (ulong)r; Cast<double, long>.To = r => (long)r;
            Cast<float, double>.To = r => r; Cast<float, float>.To = r => r; Cast<float, ushort>.To = r => (ushort)r; Cast<float, short>.To = r => (short)r; Cast<float, uint>.To = r => (uint)r; Cast<float, int>.To = r => (int)r; Cast<float, ulong>.To = r => (ulong)r; Cast<float, long>.To = r => (long)r;
            Cast<ushort, float>.To = r => r; Cast<ushort, double>.To = r => r; Cast<ushort, ushort>.To = r => r; Cast<ushort, short>.To = r => (short)r; Cast<ushort, uint>.To = r => r; Cast<ushort, int>.To = r => r; Cast<ushort, ulong>.To = r => r; Cast<ushort, long>.To = r => r;
            Cast<short, float>.To = r => r; Cast<short, double>.To = r => r; Cast<short, ushort>.To = r => (ushort)r; Cast<short, short>.To = r => r; Cast<short, uint>.To = r => (uint)r; Cast<short, int>.To = r => r; Cast<short, ulong>.To = r => (ulong)r; Cast<short, long>.To = r => r;
            Cast<uint, float>.To = r => r; Cast<uint, double>.To = r => r; Cast<uint, ushort>.To = r => (ushort)r; Cast<uint, short>.To = r => (short)r; Cast<uint, uint>.To = r => r; Cast<uint, int>.To = r => (int)r; Cast<uint, ulong>.To = r => r; Cast<uint, long>.To = r => r;
            Cast<int, float>.To = r => r; Cast<int, double>.To = r => r; Cast<int, ushort>.To = r => (ushort)r; Cast<int, short>.To = r => (short)r; Cast<int, uint>.To = r => (uint)r; Cast<int, int>.To = r => r; Cast<int, ulong>.To = r => (ulong)r; Cast<int, long>.To = r => r;
            Cast<ulong, double>.To = r => r; Cast<ulong, float>.To = r => (float)r; Cast<ulong, ushort>.To = r => (ushort)r; Cast<ulong, short>.To = r => (short)r; Cast<ulong, uint>.To = r => (uint)r; Cast<ulong, int>.To = r => (int)r; Cast<ulong, ulong>.To = r => r; Cast<ulong, long>.To = r => (long)r;
            Cast<long, double>.To = r => r; Cast<long, float>.To = r => r; Cast<long, ushort>.To = r => (ushort)r; Cast<long, short>.To = r => (short)r; Cast<long, uint>.To = r => (uint)r; Cast<long, int>.To = r => (int)r; Cast<long, ulong>.To = r => (ulong)r; Cast<long, long>.To = r => r;

            // Renders a parameter like a declaration. An out int x shows as "out Int32& x" because
            // by-reference types carry a trailing &.
            Cast<ParameterInfo, string>.To = a =>
            {
                var text = (a.IsIn ? "in " : "") + (a.IsOut ? "out " : "") + a.ParameterType.Name + " " + a.Name;
                if (a.HasDefaultValue)
                {
                    // Defaults are written as JSON when ToJson succeeds; if it throws, null or the
                    // value's ToString is used instead.
                    try { text += " = " + Json.ToJson(a.DefaultValue, false, (Type)null); }
                    catch (Exception) { text += a.DefaultValue == null ? " = null" : " = " + a.DefaultValue.ToString(); }
                }
                return text;
            };
            // A private static int field count on Foo gives "static private Int32 Foo::count".
            Cast<FieldInfo, string>.To = a => (a.IsStatic ? "static " : "") + (a.IsPublic ? "public " : "") + (a.IsPrivate ? "private " : "") + a.FieldType.Name + " " + a.ReflectedType.Name + "::" + a.Name;
            // Example: "String Foo::Name { get; set; }"; a get-only property drops "set; ".
            Cast<PropertyInfo, string>.To = a => a.PropertyType.Name + " " + a.ReflectedType.Name + "::" + a.Name + " { " + (a.CanRead ? "get; " : "") + (a.CanWrite ? "set; " : "") + "}";
            Cast<MethodInfo, string>.To = a =>
            {
                // Parameters go through the ParameterInfo rule and are joined with ", ". Void
                // methods show as Void, as in "public Void Foo::Run(Int32 a)".
                var text = (a.IsStatic ? "static " : "") + (a.IsPublic ? "public " : "") + (a.IsPrivate ? "private " : "") + a.ReturnType.Name + " " + a.ReflectedType.Name + "::" + a.Name + "(";
                var parameters = a.GetParameters();
                foreach (var i in parameters.Index())
                {
                    if (i != 0) text += ", ";
                    text += parameters[i].To<ParameterInfo, string>();
                }
                return text + ")";
            };
            Cast<ConstructorInfo, string>.To = a =>
            {
                // A constructor's Name is .ctor, so a public parameterless one on Foo becomes
                // "public  Foo::.ctor()".
                var text = (a.IsStatic ? "static " : "") + (a.IsPublic ? "public " : "") + (a.IsPrivate ? "private " : "") + " " + a.ReflectedType.Name + "::" + a.Name + "(";
                var parameters = a.GetParameters();
                foreach (var i in parameters.Index())
                {
                    if (i != 0) text += ", ";
                    text += parameters[i].To<ParameterInfo, string>();
                }
                return text + ")";
            };
            // Tests Method, Property, Constructor, then Field. Any other kind, such as an event
            // Clicked, gives "UnknowMemberType: Event: Clicked".
            Cast<MemberInfo, string>.To = a => a is MethodInfo b ? b.To<MethodInfo, string>() : a is PropertyInfo d ? d.To<PropertyInfo, string>() : a is ConstructorInfo g ? (g.To<ConstructorInfo, string>()) : a is FieldInfo j ? (j.To<FieldInfo, string>()) : "UnknowMemberType: " + a.MemberType + ": " + a.Name;

            ((Dictionary<(Type, Type), Func<object, object>>)typeof(Extension).GetField("UnsafeToBuffer", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(null))
                .Replace((new Action(() => { }).Method.GetType(), typeof(string)), o => Cast<MethodInfo, string>.To((MethodInfo)o));
        }
        /// <summary>
        /// Has no body; calling it, like any static member, makes the static constructor above run
        /// first.
        /// </summary>
        public static void Init() { }

        /// <summary>
        /// Array order runs from user-defined implicit and explicit operators (static, special
        /// name) to a To&lt;Name&gt; method such as ToInt32 for Int32. Then come constructors,
        /// static Parse, methods named "to" in any case, properties, and methods whose names start
        /// with "to". Last are any static method, then any method.
        /// </summary>
        public static MethodFinder[] CastRule(Type ToT) => new []
        {
            new MethodFinder(MemberTypes.Method, true, "op_Implicit", null, true),
            new MethodFinder(MemberTypes.Method, true, "op_Explicit", null, true),
            new MethodFinder(MemberTypes.Method, false, "To"+ ToT.Name),
            new MethodFinder(MemberTypes.Constructor),
            new MethodFinder(MemberTypes.Method, true, "Parse"),
            new MethodFinder(MemberTypes.Method, false, null, s => s.ToLower() == "to"),
            new MethodFinder(MemberTypes.Property),
            new MethodFinder(MemberTypes.Method, false, null, s=>s.ToLower().StartsWith("to")),
            new MethodFinder(MemberTypes.Method, true),
            new MethodFinder(MemberTypes.Method),
        };

        /// <summary>
        /// Describes one member lookup for a conversion delegate: member kind, the static flag, an
        /// exact name, a name predicate and a special-name check.
        /// </summary>
        public struct MethodFinder
        {
            public System.Reflection.MemberTypes MemberType;
            public bool Static;
            public string MemberName;
            public Func<string, bool> NameFilter;
            public bool SpecialNameCheck;

            public MethodFinder(MemberTypes MemberType, bool Static = false, string MemberName = null, Func<string, bool> NameFilter = null, bool SpecialNameCheck = false)
            { this.MemberType = MemberType; this.Static = Static; this.MemberName = MemberName; this.NameFilter = NameFilter; this.SpecialNameCheck = SpecialNameCheck; }
            /// <summary>
            /// Typed form producing Func&lt;T, ToT&gt;; null is passed where the overload below
            /// passes from and to.
            /// </summary>
            public Func<T, ToT> MakeDelagate<T, ToT>() => Expression.Expression.MakeDelagate<Func<T, ToT>>(MemberType, Static, MemberName, NameFilter, SpecialNameCheck, null);
            /// <summary>
            /// Untyped form for types known only at run time; the delegate takes and returns
            /// object.
            /// </summary>
            public Func<object, object> MakeDelagate(Type from, Type to) => Expression.Expression.MakeDelagate<Func<object, object>>(MemberType, Static, MemberName, NameFilter, SpecialNameCheck, from, to);
        }
    }
}
