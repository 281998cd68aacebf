/*
 * Three strategies turn an object into values with declared types and back, each in list and
 * string-keyed form. CustomByDictionary handles ISerializeAsDictionary types that supply a static
 * [Deserialize] method. CustomByFunction handles types registered by member names or as one
 * converted value. CustomByMember reads [Serialize]-marked or plain fields by reflection. Each
 * scores a type through SerializablePriority, where -1 means it does not handle it, and Object
 * pairs raw data with the format tag used to decode it.
 */
using zaldarel.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace zaldarel {
	public class Serialize : System.Attribute {
		
		public static CustomByDictionary ByDictionary = new CustomByDictionary();
		public static CustomByFunction ByFunc = new CustomByFunction();
		public static CustomByMember ByMember = new CustomByMember();
		
		#region interface
		
		public interface IObject
		{
			object To(Type type);
			T To<T>();
			void To(Type type, ref object o);
		}
		
		/// <summary>
		/// Data must have the shape its tag names: bytes for Binary, a string for Json, a
		/// Dictionary&lt;string, object&gt; for Dictionary; anything else fails the cast in
		/// To&lt;T&gt;.
		/// </summary>
		public struct Object : IObject
		{
			public SerializeType Type;
			public object Data;
			
			public Object(SerializeType Type, object Data) {
				this.Type = Type;
				this.Data = Data;
			}
			
			object IObject.To(Type type) => throw new NotSupportedException();
			
			void IObject.To(Type type, ref object o) => throw new NotSupportedException();
			
			public T To<T>() {
				switch (Type)
				{
				case SerializeType.Binary: return Binary.FromByte<T>((IEnumerable<byte>)Data);
				case SerializeType.Json: return Json.FromJson<T>((string)Data);
				case SerializeType.Dictionary: return Reflection.FromDictionary<T>((Dictionary<string, object>)Data);
				}
				
				// Any other SerializeType value gives default(T), e.g. null for a class.
				return default;
			}
		}
		
		#endregion
		
		#region by dictionary
		
		/// <summary>
		/// Handles types implementing ISerializeAsDictionary: values come from its Serialize pairs
		/// and are rebuilt by a static method marked [Deserialize] on the type or a base class.
		/// </summary>
		public class CustomByDictionary : ICustomSerializeAsArray
											,ICustomSerialize
											,ICustomSerializeAsStringDictionary
		{
			/// <summary>
			/// Filled by SerializablePriority; both Deserialize methods read Info[type], so the
			/// type must have been scored first or the lookup throws KeyNotFoundException.
			/// </summary>
			private Dictionary<Type, (int Priority, Func<IEnumerable<(string k, object v)>, object> Deserialize)> Info = new Dictionary<Type, (int Priority, Func<IEnumerable<(string k, object v)>, object> Deserialize)>();
			
			public bool IsCountable => false;
			
			/// <summary>
			/// Returns -1 for types without the interface and the cached value on repeat calls; it
			/// throws when no class in the chain declares a [Deserialize] method or its delegate
			/// cannot be built.
			/// </summary>
			public int SerializablePriority(Type type) {
				if (!typeof(ISerializeAsDictionary).IsAssignableFrom(type)) return -1;
				
				if (Info.ContainsKey(type)) return Info[type].Priority;
				
				var DeclaringTypes = type.GetInterfaceMap(typeof(ISerializeAsDictionary)).TargetMethods.Select(i => i.DeclaringType);
				var SubClassPriority = 0;
				// SubClassPriority counts steps from type up to the class declaring the interface
				// methods; for C : B : A with A implementing, it reaches 2.
				for (var i = type; i != null; i = i.BaseType) {
					if (DeclaringTypes.Contains(i)) break;
					SubClassPriority += 1;
				}
				
				var MemberPriority = 0;
				// MemberPriority counts steps to the nearest class declaring a static
				// [Deserialize] method, and the smaller count wins: with that method on C in the
				// example above, min(2, 0) gives 0.
				for (var i = type; i != null; i = i.BaseType) {
					foreach (var j in i.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)) {
						if (j.GetCustomAttribute<Deserialize>() == null) continue;
						var DeserializeDelagate = global::zaldarel.Expression.Expression.MakeDelagate<Func<IEnumerable<(string k, object v)>, object>>(j);
						if (DeserializeDelagate == null) throw new Exception("zaldarel Serialize By Dictionary Deserialize Cannot MakeDelagate");
						Info.Add(type, (System.Math.Min(SubClassPriority, MemberPriority), DeserializeDelagate));
						return Info[type].Priority;
					}
					MemberPriority += 1;
				}
				
				throw new Exception("zaldarel Serialize By Dictionary Did Not Declare Deserialize");
			}
			
			/// <summary>
			/// Each pair is yielded boxed as a (string, object) tuple, tagged with its own tuple
			/// type.
			/// </summary>
			IEnumerable<(object v, Type type)> ICustomSerializeAsArray.Serialize(object o, Type type) {
				foreach (var i in (o as ISerializeAsDictionary).Serialize) yield return (i, i.GetType());
			}
			
			/// <summary>
			/// Never ends, so a caller can only take as many types as it has elements.
			/// </summary>
			IEnumerable<Type> ICustomSerializeAsArray.DeserializeType(Type type) {
				while (true) yield return typeof((string, object));
			}
			
			/// <summary>
			/// Unboxes each element back to (string, object); any other element type throws
			/// InvalidCastException.
			/// </summary>
			private IEnumerable<(string k, object v)> ICustomSerializeAsArrayDeserialize(IEnumerable<object> enumerable) {
				foreach (var i in enumerable) yield return (ValueTuple<string, object>)i;
			}
			
			void ICustomSerializeAsArray.Deserialize(Type type, ref object o, IEnumerable<object> enumerable) {
				// A null sequence gives a null object without calling the [Deserialize] method.
				o = enumerable == null? null : Info[type].Deserialize(ICustomSerializeAsArrayDeserialize(enumerable));
			}
			
			IEnumerable<(string k, object v, Type type)> ICustomSerializeAsStringDictionary.Serialize(object o, Type type) {
				// Null values report type object, since they have no runtime type.
				foreach (var (k, v) in (o as ISerializeAsDictionary).Serialize) yield return (k, v, v?.GetType() ?? typeof(object));
			}
			
			IEnumerable<Type> ICustomSerializeAsStringDictionary.DeserializeType(Type type) {
				while (true) yield return typeof(object);
			}
			
			void ICustomSerializeAsStringDictionary.Deserialize(Type type, ref object o, IEnumerable<(string k, object v)> enumerable) {
				o = enumerable == null? null : Info[type].Deserialize(enumerable);
			}
		}
		
		#endregion
		
		#region by func
		
		/// <summary>
		/// Handles explicitly registered types in two independent ways: an ordered (member name,
		/// declared type) list read and written by reflection or callbacks, or a single value
		/// converted to and from another type.
		/// </summary>
		public class CustomByFunction : ICustomSerializeAsArray
										,ICustomSerialize
										,ICustomSerializeAsStringDictionary
		{
			private Dictionary<Type, (string, Type)[]>											SerializeInfos				= new Dictionary<Type, (string, Type)[]>();
			private Dictionary<Type, Func<object, IEnumerable<object>>>							OnSerialize					= new Dictionary<Type, Func<object, IEnumerable<object>>>();
			private Dictionary<Type, Func<object, Dictionary<string, object>, object>>			OnDeserialize				= new Dictionary<Type, Func<object, Dictionary<string, object>, object>>();
			/// <summary>
			/// The three single-value tables are filled together by the Add overload that takes one
			/// Type.
			/// </summary>
			private Dictionary<Type, Type>														SerializeInfosSingleValue	= new Dictionary<Type, Type>();
			private Dictionary<Type, Func<object, object>>										OnSerializeSingleValue		= new Dictionary<Type, Func<object, object>>();
			private Dictionary<Type, Func<object, object, object>>								OnDeserializeSingleValue	= new Dictionary<Type, Func<object, object, object>>();
			
			//default registrations
			public CustomByFunction()
			{
				// These go only into the single-value tables, so SerializablePriority returns -1
				// for them while IsSerializableAsSingleValue reports true.
				Add(typeof(MemberInfo)			,typeof(string));
				Add(typeof(FieldInfo)			,typeof(string));
				Add(typeof(PropertyInfo)		,typeof(string));
				Add(typeof(ConstructorInfo)		,typeof(string));
				Add(typeof(MethodInfo)			,typeof(string));
				// Lookups use exact Type keys, so the concrete runtime class behind a delegate's
				// Method needs its own entry besides MethodInfo.
				Add(((Action)delegate{}).Method.GetType()	,typeof(string));
			}
			
			/// <summary>
			/// Dictionary.Add throws ArgumentException when the type is already registered; a null
			/// callback leaves the reflection default in place.
			/// </summary>
			public void Add(Type Type, (string, Type)[] SerializeInfos, Func<object, IEnumerable<object>> OnSerialize = null, Func<object, Dictionary<string, object>, object> OnDeserialize = null)
			{
				this.SerializeInfos.Add(Type, SerializeInfos);
				if (OnSerialize != null) this.OnSerialize.Add(Type, OnSerialize);
				if (OnDeserialize != null) this.OnDeserialize.Add(Type, OnDeserialize);
			}
			
			/// <summary>
			/// Throws KeyNotFoundException for an unregistered type; the callers' null checks only
			/// catch a registration made with a null array.
			/// </summary>
			public (string, Type)[] SerializeInfo(Type type) => SerializeInfos[type];
			
			public IEnumerable<object> Serialize(Type type, object o) {
				if (OnSerialize.ContainsKey(type)) return OnSerialize[type]?.Invoke(o);
				
				List<object> Result = new List<object>();
				
				// A name matching no instance member yields null at its position, keeping the
				// output aligned with the registration.
				foreach (var (Name, Type) in SerializeInfos[type])
					Result.Add(type.GetMember(Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).FirstOrDefault()?.GetValue(o));
				
				return Result;
			}
			
			private IEnumerable<(object v, Type type)> _SerializeAsList(object o, Type type, (string, Type)[] serializeInfo) {
				// Pairs the value at each index with the type declared at that index, not with its
				// runtime type.
				foreach (var (index, i) in Serialize(type, o).WithIndex()) yield return (i, serializeInfo[index].Item2);
			}
			
			///^ null serializeInfo
			public IEnumerable<(object v, Type type)> SerializeAsList(object o, Type type) {
				var serializeInfo = SerializeInfo(type);
				// Checked outside the iterator, so the null result is returned at once instead of
				// on first enumeration.
				if (serializeInfo == null) return null;
				return _SerializeAsList(o, type, serializeInfo);
			}
			
			private IEnumerable<(string k, object v, Type type)> _SerializeAsDictionary(object o, Type type, (string, Type)[] serializeInfo) {
				foreach (var (index, i) in Serialize(type, o).WithIndex()) yield return (serializeInfo[index].Item1, i, serializeInfo[index].Item2);
			}
			
			///^ null serializeInfo
			public IEnumerable<(string k, object v, Type type)> SerializeAsDictionary(object o, Type type) {
				var serializeInfo = SerializeInfo(type);
				if (serializeInfo == null) return null;
				return _SerializeAsDictionary(o, type, serializeInfo);
			}
			
			public void Deserialize(Type type, ref object o, Dictionary<string, object> dic) {
				// A registered callback receives the current object, possibly null, and its result
				// replaces o.
				if (OnDeserialize.ContainsKey(type)) {
					o = OnDeserialize[type]?.Invoke(o, dic);
					return;
				}
				// A missing target is created without running any constructor, so fields not
				// listed keep their default values.
				o = o ?? System.Runtime.Serialization.FormatterServices.GetSafeUninitializedObject(type);
				if (o == null) {
					o = dic;
				} else {
					// Every registered name must be a key of dic or the indexer throws
					// KeyNotFoundException; extra keys are ignored.
					foreach (var (Name, Type) in SerializeInfos[type])
						type.GetMember(Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).FirstOrDefault()?.SetValue(o, dic[Name]);
				}
			}
			
			public bool IsCountable => true;
			
			public int SerializablePriority(Type type) => SerializeInfos.ContainsKey(type)? 0 : -1;
			
			IEnumerable<(object v, Type type)> ICustomSerializeAsArray.Serialize(object o, Type type) {
				var serializeInfo = SerializeInfo(type);
				if (serializeInfo == null) return null;
				return _SerializeAsList(o, type, serializeInfo);
			}
			IEnumerable<Type> ICustomSerializeAsArray.DeserializeType(Type type) {
				foreach (var i in SerializeInfos[type]) yield return i.Item2;
			}
			/// <summary>
			/// Maps positions back to names: registration [("X", int), ("Y", int)] with input [3,
			/// 4] gives {X: 3, Y: 4} before the named Deserialize runs.
			/// </summary>
			void ICustomSerializeAsArray.Deserialize(Type type, ref object o, IEnumerable<object> enumerable) {
				var serializeInfo = SerializeInfos[type];
				var dic = new Dictionary<string, object>();
				foreach (var (index, i) in enumerable.WithIndex()) dic.Add(serializeInfo[index].Item1, i);
				Deserialize(type, ref o, dic);
			}
			
			IEnumerable<(string k, object v, Type type)> ICustomSerializeAsStringDictionary.Serialize(object o, Type type) {
				var serializeInfo = SerializeInfo(type);
				if (serializeInfo == null) return null;
				return _SerializeAsDictionary(o, type, serializeInfo);
			}
			
			IEnumerable<Type> ICustomSerializeAsStringDictionary.DeserializeType(Type type) {
				foreach(var i in SerializeInfos[type]) yield return i.Item2;
			}
			
			void ICustomSerializeAsStringDictionary.Deserialize(Type type, ref object o, IEnumerable<(string k, object v)> enumerable) {
				var dic = new Dictionary<string, object>();
				foreach (var (k, v) in enumerable) dic.Add(k, v);
				Deserialize(type, ref o, dic);
			}
			
			/// <param name="OnSerialize"> o -> value, Range should be SerializeInfos.Item2<br>Default Get From Member </param>
			/// <param name="OnDeserialize"> o, value -> o<br>Default Call SerializeInfos.Item2.to(out o) </param>
			public void Add(Type Type, Type SerializeInfos, Func<object, object> OnSerialize = null, Func<object, object, object> OnDeserialize = null) {
				// Registering the same type twice throws here, before any other table changes.
				SerializeInfosSingleValue.Add(Type, SerializeInfos);
				
				if (OnSerialize == null) OnSerialize = Extension.ToFunc(Type, SerializeInfos);
				if (OnDeserialize == null) {
					var DeserializeTo = Extension.ToFunc(SerializeInfos, Type);
					// The default ignores the existing object and returns only the converted
					// value.
					OnDeserialize = (_, value) => DeserializeTo(value);
				}
				
				OnSerializeSingleValue.Add(Type, OnSerialize);
				OnDeserializeSingleValue.Add(Type, OnDeserialize);
			}
			
			public bool IsSerializableAsSingleValue(Type type) => SerializeInfosSingleValue.ContainsKey(type);
			
			public Type SerializeInfoSingleValue(Type type) => SerializeInfosSingleValue[type];
			
			/// <summary>
			/// Throws KeyNotFoundException for unregistered types; IsSerializableAsSingleValue
			/// tells which ones are.
			/// </summary>
			public object SerializeSingleValue(Type type, object o) => OnSerializeSingleValue[type](o);
			
			public void DeserializeSingleValue(Type type, ref object o, object value) {
				o = OnDeserializeSingleValue[type](o, value);
			}
		}
		
		#endregion
		
		#region by member
		
		///<summary> Properties need Getter and Setter to create this structure </summary>
		public struct MemberWithMemberInfo : IMember {
			public MemberInfo Info;
			/// <summary>
			/// Only Type and Name carry [Serialize], so CustomByMember reading this struct stores
			/// just these two; Info and the delegates are left out.
			/// </summary>
			[Serialize] public Type Type {get;set;}
			[Serialize] public string Name {get;set;}
			
			public Func<object, object> Getter {get;set;}
			public Action<object, object> Setter {get;set;}
			
			/// <summary>
			/// Copies type, name and both delegates from a Member built once from Info; a null Name
			/// is passed on unchanged.
			/// </summary>
			public MemberWithMemberInfo(MemberInfo Info, string Name = null) {
				this.Info = Info;
				var member = new Member(Info, Name);
				Type = member.Type;
				this.Name = member.Name;
				Getter = member.Getter;
				Setter = member.Setter;
			}
			
			/// <summary>
			/// Both forward to the stored delegates, so a default-constructed instance throws
			/// NullReferenceException.
			/// </summary>
			public object Get(in object o) => Getter(o); //using same way to create getter&setter
			public void Set(in object o, object v) => Setter(o, v);
			
			object IMember.Get(in object o) => Get(o);
			void IMember.Set(in object o, object v) => Set(o, v);
		}
		
		/// <summary>
		/// Reflects over a type's class chain to choose members and caches the result per type;
		/// types that mark no member and have an item type are recorded only by that item type and
		/// get no member list.
		/// </summary>
		public class CustomByMember : ICustomSerializeAsArray
									,ICustomSerialize
									,ICustomSerializeAsStringDictionary
		{
			/// <summary>
			/// Holds every analysed type: null marks a member-serialized type, non-null is the item
			/// type from Reflection.EnumerateItemType.
			/// </summary>
			private Dictionary<Type, Type> ItemTypes {get;set;} = new Dictionary<Type, Type>();
			public Dictionary<Type, (int Priority, MemberWithMemberInfo[] arr, Dictionary<string, MemberWithMemberInfo> dic)> SerializeMemberInfos {get; protected set;}
										= new Dictionary<Type, (int Priority, MemberWithMemberInfo[] arr, Dictionary<string, MemberWithMemberInfo> dic)> ();
			
			public Type ItemType(Type type) {
				TryAddSerializeInfo(type);
				return ItemTypes[type];
			}
			
			public void Add(Type type, params MemberInfo[] memberInfos) {
				var memberWithType = new MemberWithMemberInfo[memberInfos.Length];
				foreach (var i in memberInfos.Index()) memberWithType[i] = new MemberWithMemberInfo(memberInfos[i]);
				Add(type, memberWithType);
			}
			
			/// <summary>
			/// Registers members by hand with priority 0; the null item type marks the type as
			/// member-serialized, and duplicate member names throw in memberDic.Add.
			/// </summary>
			public void Add(Type type, params MemberWithMemberInfo[] members) {
				var memberDic = new Dictionary<string, MemberWithMemberInfo>();
				foreach (var i in members) memberDic.Add(i.Name, i);
				SerializeMemberInfos.Replace(type, (0, members, memberDic));
				ItemTypes.Replace(type, null);
			}
			public (MemberWithMemberInfo[] arr, Dictionary<string, MemberWithMemberInfo> dic) SerializeMemberInfo(Type type) {
				TryAddSerializeInfo(type);
				var info = SerializeMemberInfos.TryGet(type);
				var arr = info.arr;
				var dic = info.dic;
				return (arr, dic);
			}
			
			private void TryAddSerializeInfo(Type type) {
				lock (ItemTypes) {
					if (ItemTypes.ContainsKey(type)) return;
					bool contains = false;
					var reflection = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
					var all = new List<MemberInfo>();
					var overrideProp = new HashSet<MethodInfo>(); //disctinct. reweite property will cause serialize twice
					var types = new List<Type>();
					for (var i = type; i != null; i = i.BaseType) types.Add(i);
					// Walks the chain root first; each level contributes either only its
					// [Serialize] fields and properties or, if it marks none, all its declared
					// instance fields, including backing fields of auto-properties.
					foreach (var i in ((IEnumerable<Type>)types).Reverse()) {
						bool HadAttribute = false;
						var lst = new List<MemberInfo>();
						foreach (var j in i.GetMembers(reflection)) {
							if (j is FieldInfo Field) {
								if (Field.GetCustomAttribute<Serialize>(false) != null) {
									HadAttribute = true;
									// Inserting at 0 here and again into all keeps reflection
									// order within a level while putting more derived levels in
									// front: levels Base {a} and Derived {b} give [b, a].
									lst.Insert(0, j);
								}
							} else if (j is PropertyInfo Property) {
								if (Property.GetCustomAttribute<Serialize>(false) != null) {
									HadAttribute = true;
									// Because the root level runs first, an overridden property is
									// taken from its topmost declaration and later overrides are
									// skipped.
									if (!overrideProp.Contains(Property.GetMethod.GetRuntimeBaseDefinition())) {
										if (!Property.CanRead) throw new Exception($"zaldarel TryAddSerializeInfo: {(Property as PropertyInfo).To<PropertyInfo, string>()} Do Not Have Getter");
										if (!Property.CanWrite) throw new Exception($"zaldarel TryAddSerializeInfo: {(Property as PropertyInfo).To<PropertyInfo, string>()} Do Not Have Setter");
										overrideProp.Add(Property.GetMethod.GetRuntimeBaseDefinition());
										lst.Insert(0, j);
									}
								}
							}
						}
						
						if (HadAttribute) {
							contains = true;
							foreach (var j in lst) all.Insert(0, j);
						} else {
							foreach (var j in i.GetFields(reflection).Reverse()) all.Insert(0, j);
						}
					}
					
					// With no marked member anywhere, a type that has an item type is recorded
					// only by that and returns here; otherwise its plain fields are used.
					if (!contains) {
						var Enumerate = Reflection.EnumerateItemType(type);
						ItemTypes.Add(type, Enumerate);
						if (Enumerate != null) return;
					} else ItemTypes.Add(type, null);
					
					var serializeInfo = new MemberWithMemberInfo[all.Count];
					var dic = new Dictionary<string, MemberWithMemberInfo>();
					foreach (var i in all.Index()) {
						var m = all[i];
						var name = Reflection.DeclaringName(m);
						// Derived members come first and keep the plain name, so a clashing base
						// member gets its class prefix: Derived.x and Base.x become "x" and
						// "Base.x".
						if (dic.ContainsKey(name)) name = m.ReflectedType.Name + "." + name;
						serializeInfo[i] = new MemberWithMemberInfo(m, name);
						dic.Add(name, serializeInfo[i]);
					}
					
					// Priority is the distance up to the nearest class that itself carries
					// [Serialize]: -1 when none does, 1 when only the direct base does, and
					// int.MaxValue when the type itself does.
					var SerializableIfparent = -1;
					{
						int hierarchy = 0;
						for (var i = type; i != null; i = i.BaseType) {
							if (i.GetCustomAttribute<Serialize>(false) != null) {
								SerializableIfparent = hierarchy;
								break;
							}
							hierarchy += 1;
						}
					}
					if (SerializableIfparent == 0) SerializableIfparent = int.MaxValue;
					SerializeMemberInfos.Add(type, (SerializableIfparent, serializeInfo, dic));
				}
			}
			
			public bool IsSerializable(Type type) => ItemType(type) == null;
			
			public IEnumerable<(object v, Type type)> SerializeAsList(object o, Type type) {
				foreach (var i in SerializeMemberInfo(type).arr) yield return (i.Get(o), i.Type);
			}
			
			public IEnumerable<(string k, object v, Type type)> SerializeAsDictionary(object o, Type type) {
				foreach (var i in SerializeMemberInfo(type).dic) yield return (i.Key, i.Value.Get(o), i.Value.Type);
			}
			
			
			public bool IsCountable => true;
			
			public int SerializablePriority(Type type) {
				TryAddSerializeInfo(type);
				// Types recorded by item type have no member list and score -1.
				if (!SerializeMemberInfos.ContainsKey(type)) return -1;
				else return SerializeMemberInfos[type].Priority;
			}
			
			IEnumerable<(object v, Type type)> ICustomSerializeAsArray.Serialize(object o, Type type) {
				foreach (var i in SerializeMemberInfo(type).arr) yield return (i.Get(o), i.Type);
			}
			
			IEnumerable<(string k, object v, Type type)> ICustomSerializeAsStringDictionary.Serialize(object o, Type type) {
				foreach (var i in SerializeMemberInfo(type).dic) yield return (i.Key, i.Value.Get(o), i.Value.Type);
			}
			
			public IEnumerable<Type> DeserializeType(Type type) {
				foreach (var i in SerializeMemberInfo(type).arr) yield return i.Type;
			}
			/// <summary>
			/// o is only written through member setters and never replaced, so it must already hold
			/// an instance; element i goes to member i.
			/// </summary>
			public void Deserialize(Type type, ref object o, IEnumerable<object> enumerable) {
				var arr = SerializeMemberInfo(type).arr;
				foreach (var (index, i) in enumerable.WithIndex()) arr[index].Set(o, i);
			}
			
			public void Deserialize(Type type, ref object o, IEnumerable<(string k, object v)> enumerable) {
				var dic = SerializeMemberInfo(type).dic;
				// An unknown name throws KeyNotFoundException.
				foreach (var (name, value) in enumerable) dic[name].Set(o, value);
			}
		}
		#endregion
		
	}
	
}
