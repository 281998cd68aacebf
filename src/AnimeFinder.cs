/*
 * Converts objects to and from a compact list of bytes, and keeps a per-type registry of custom
 * converters. Serializer's Add overloads store one converter per type in Serialize.Serializer.
 * Binary picks an encoding for each type: a primitive layout, a dictionary, function or
 * member-based converter, or one item at a time for enumerables. Writing runs public ToByte, then
 * ToByteWithHead, then private ToByte, and returns to ToByteWithHead for each nested value.
 * Reading mirrors this through FromByte, FromByteWithHead and private FromByte, which share one
 * StartIndex cursor passed by ref, so reader and writer must take the same branch for each type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using zaldarel.Serialization;

namespace zaldarel
{
	/// <summary>
	/// Each Add assigns Serialize.Serializer[type], so registering the same type a second time
	/// replaces the earlier converter.
	/// </summary>
	public class Serializer
	{
		public static void Add(Type TObject, Type TTarget) => Serialization.Serialize.Serializer[TObject] = new Serialization.Serialize.ByType.ExplicitSerializer(TObject, TTarget);
		/// <summary>
		/// The typed lambdas are wrapped in object-based delegates by casting, so a value of the
		/// wrong runtime type fails with an InvalidCastException when the converter is used.
		/// </summary>
		public static void Add<TObject, TTarget>(Func<TObject, TTarget> serializer, Func<TTarget, TObject> deserializer) => Serialization.Serialize.Serializer[typeof(TObject)] = new Serialization.Serialize.ByType.Serializer(typeof(TObject), typeof(TTarget), i => serializer((TObject)i), i => deserializer((TTarget)i));
		public static void Add<TObject, TElement>(Func<TObject, System.Collections.Generic.IEnumerable<TElement>> serializer, Func<TObject, System.Collections.Generic.IEnumerable<TElement>, TObject> deserializer) => Serialization.Serialize.Serializer[typeof(TObject)] = new Serialization.Serialize.ByCustom.Serializer<TObject, TElement>(serializer, deserializer);
		public static void Add<TObject, TKey, TValue>(Func<TObject, System.Collections.Generic.IEnumerable<ValueTuple<TKey, TValue>>> serializer, Func<TObject, System.Collections.Generic.IEnumerable<ValueTuple<TKey, TValue>>, TObject> deserializer) => Serialization.Serialize.Serializer[typeof(TObject)] = new Serialization.Serialize.ByCustom.DictionarySerializer<TObject, TKey, TValue>(serializer, deserializer);
		public static void Add<TObject, TValue>(Func<TObject, System.Collections.Generic.IEnumerable<ValueTuple<string, TValue>>> serializer, Func<TObject, System.Collections.Generic.IEnumerable<ValueTuple<string, TValue>>, TObject> deserializer) => Serialization.Serialize.Serializer[typeof(TObject)] = new Serialization.Serialize.ByCustom.StringDictionarySerializer<TObject, TValue>(serializer, deserializer);
		public static void Add(Type Type, params Member[] param) => Serialization.Serialize.Serializer[Type] = new Serialization.Serialize.ByMember.Serializer(Type, param);
		/// <summary>
		/// The tuple array is split into two parallel arrays, members and flags, whose positions
		/// match.
		/// </summary>
		public static void Add(Type Type, params ValueTuple<Member, bool>[] param) => Serialization.Serialize.Serializer[Type] = new Serialization.Serialize.ByMember.Serializer(Type, param.Select(i => i.Item1).ToArray(), param.Select(i => i.Item2).ToArray());
	}
	public static class Binary
	{
		/// <summary>
		/// Writes one value with its head: a null-flag byte for nullable types, then either the
		/// bare body or a four-byte count followed by the body.
		/// </summary>
		private static void ToByteWithHead(this object o, Type type, List<byte> B)
		{
			if (Reflection.IsNullable(type))
			{
				if (o == null)
				{
					// Flag 0 means null and nothing more is written for this value; flag 1 means a
					// body follows.
					B.Add(0);
					return;
				}
				B.Add(1);
				// Nullable<T> is unwrapped so the body is encoded as T.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) type = type.GenericTypeArguments[0];
			}
			// Types that pass this test are written without a count prefix, and FromByteWithHead
			// makes the same test to decide whether to read one.
			if ((Serialize.ByFunc.IsSerializableAsSingleValue(type) || global::zaldarel.Extension.IsSerializable(Serialize.ByFunc, type)) || (type != typeof(object) && type != typeof(Serialize.Object) && type != typeof(Type) &&
				type != typeof(Type).GetType() && Serialize.ByMember.ItemType(type) == null))
			{
				o.ToByte(type, B, out _);
				return;
			}
			// Four zero bytes hold the place of the count, whose value is known only after the
			// body has been written.
			var LengthIndex = B.Count;
			for (int i = 0; i < 4; i++) B.Add(0);
			o.ToByte(type, B, out var Length);
			// For object slots the body reports uint.MaxValue, so the prefix instead holds the
			// number of bytes written after the placeholder, e.g. 8 for an eight-byte body.
			if (type == typeof(object) || type == typeof(Serialize.Object)) Length = (uint)(B.Count - LengthIndex - 4);
			// The count's bytes overwrite the placeholder in place, starting at LengthIndex.
			foreach (var ar in Length.ToByte()) B[LengthIndex++] = ar;
		}
		/// <summary>
		/// Writes only the body of o as type and reports through count what the prefix should hold:
		/// UTF-8 byte length for strings and type names, entry or element count for dictionaries
		/// and enumerables, uint.MaxValue otherwise.
		/// </summary>
		private static void ToByte(this object o, Type type, List<byte> B, out uint count)
		{
			// A value of an object slot is written as FromByte reads it back: with its own head.
			if (type == typeof(object) || type == typeof(Serialize.Object)) { count = uint.MaxValue; ToByteWithHead(o, o.GetType(), B); return; }
			if (type == typeof(Type) || type == typeof(Type).GetType())
			{
				// A type is stored as the UTF-8 bytes of its FullName, and FromByte turns that
				// text back into a type with ToType.
				var b1 = System.Text.Encoding.UTF8.GetBytes(((Type)o).FullName);
				B.AddRange(b1);
				count = (uint)b1.Count();
				return;
			}
			count = uint.MaxValue;
			// Null adds no bytes here; for nullable types the flag byte already records it.
			if (o == null) return;
			// Enums are written as their underlying integer type.
			if (type.BaseType == typeof(Enum)) type = Enum.GetUnderlyingType(type);
			switch (type.FullName)
			{
				case "System.Object": B.AddRange(new byte[0]); break;
				case "System.Byte": B.Add((byte)o); break;
				// Example: 1 gives GetBytes 01 00 00 00 on a little-endian machine, reversed to 00
				// 00 00 01, so multi-byte numbers are stored big-endian whatever the platform.
				case "System.Int32": if (BitConverter.IsLittleEndian) B.AddRange(BitConverter.GetBytes((int)o).Reverse()); else B.AddRange(BitConverter.GetBytes((int)o)); break;
				case "System.Boolean": B.AddRange(BitConverter.GetBytes((bool)o)); break;
				// Char takes BitConverter's machine order without reversing, two bytes.
				case "System.Char": B.AddRange(BitConverter.GetBytes((char)o)); break;
				case "System.String":
					var b2 = System.Text.Encoding.UTF8.GetBytes((string)o);
					B.AddRange(b2);
					count = (uint)b2.Count();
					break;
				case "System.Double": if (BitConverter.IsLittleEndian) B.AddRange(BitConverter.GetBytes((double)o).Reverse()); else B.AddRange(BitConverter.GetBytes((double)o)); break;
				case "System.Single": if (BitConverter.IsLittleEndian) B.AddRange(BitConverter.GetBytes((float)o).Reverse()); else B.AddRange(BitConverter.GetBytes((float)o)); break;
				case "System.Int64": if (BitConverter.IsLittleEndian) B.AddRange(BitConverter.GetBytes((long)o).Reverse()); else B.AddRange(BitConverter.GetBytes((long)o)); break;
				case "System.Int16": if (BitConverter.IsLittleEndian) B.AddRange(BitConverter.GetBytes((short)o).Reverse()); else B.AddRange(BitConverter.GetBytes((short)o)); break;
				case "System.UInt32": if (BitConverter.IsLittleEndian) B.AddRange(BitConverter.GetBytes((uint)o).Reverse()); else B.AddRange(BitConverter.GetBytes((uint)o)); break;
				case "System.UInt64": if (BitConverter.IsLittleEndian) B.AddRange(BitConverter.GetBytes((ulong)o).Reverse()); else B.AddRange(BitConverter.GetBytes((ulong)o)); break;
				case "System.UInt16": if (BitConverter.IsLittleEndian) B.AddRange(BitConverter.GetBytes((ushort)o).Reverse()); else B.AddRange(BitConverter.GetBytes((ushort)o)); break;
				default:
					// Converters are tried in this order: dictionary, single-value function, list
					// function, member-based, and last plain enumeration.
					if (global::zaldarel.Extension.IsSerializable(Serialize.ByDictionary, type))
					{
						count = 0;
						foreach (var ar in ((ICustomSerializeAsArray)Serialize.ByDictionary).Serialize(o, type))
						{
							// Each entry supplies a value and its type and is written with its own
							// head.
							ToByteWithHead(ar.Item1, ar.Item2, B);
							count++;
						}
					}
					else if (Serialize.ByFunc.IsSerializableAsSingleValue(type))
					{
						var itemType = Serialize.ByFunc.SerializeInfoSingleValue(type);
						// The converter maps o to one value of itemType, which is written with its
						// own head and adds nothing to count.
						ToByteWithHead(Serialize.ByFunc.SerializeSingleValue(type, o), itemType, B);
					}
					else if (global::zaldarel.Extension.IsSerializable(Serialize.ByFunc, type))
						foreach (var ar in Serialize.ByFunc.SerializeAsList(o, type)) ToByteWithHead(ar.Item1, ar.Item2, B);
					else if (Serialize.ByMember.IsSerializable(type))
						foreach (var ar in Serialize.ByMember.SerializeAsList(o, type)) ToByteWithHead(ar.Item1, ar.Item2, B);
					else
					{
						var SerializeInfo = Serialize.ByMember.ItemType(type);
						// Reached when no converter matches and ByMember.ItemType reports no item
						// type.
						if (SerializeInfo == null) throw new Exception("zaldarel Binary Serialization: Object Not Enumerable");
						var Objs = o as IEnumerable;
						count = 0;
						// count ends as the number of items, e.g. three items put 3 in the prefix.
						foreach (var oo in Objs) { ToByteWithHead(oo, SerializeInfo, B); count++; }
					}
					break;
			}
		}
		public static List<byte> ToByte(this object o, Type type = null)
		{
			// With no type given, o's runtime type is used, so o must not be null in that case.
			if (type == null) type = o.GetType();
			// Nullable<T> is unwrapped here as well, so the top-level head carries no null flag
			// for it unless Reflection.IsNullable holds for T.
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) type = type.GenericTypeArguments[0];
			var B = new List<byte>();
			o.ToByteWithHead(type, B);
			return B;
		}
		/// <summary>
		/// Reads one value in the layout ToByteWithHead wrote: it takes the null flag when present,
		/// then either the body directly or a four-byte count that is passed on as ArrayCount.
		/// </summary>
		private static void FromByteWithHead(this IEnumerable<byte> b, int ByteCount, ref object o, Type type, ref int StartIndex)
		{
			if (Reflection.IsNullable(type))
			{
				var NullableByte = b.ElementAt(StartIndex++);
				// Flag 0 leaves o as it was passed in and consumes no further bytes.
				if (NullableByte == 0) return;
				if (NullableByte != 1) throw new o0IllegalDataException("NullableByte: " + NullableByte);
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) type = type.GenericTypeArguments[0];
			}
			if ((Serialize.ByFunc.IsSerializableAsSingleValue(type) || global::zaldarel.Extension.IsSerializable(Serialize.ByFunc, type)) || (type != typeof(object) && type != typeof(Serialize.Object) && type != typeof(Type) &&
				type != typeof(Type).GetType() && Serialize.ByMember.ItemType(type) == null))
			{
				b.FromByte(ByteCount, ref o, type, ref StartIndex);
				return;
			}
			object Length = null;
			// The count is read as a uint, four big-endian bytes, and limits the read of the body.
			b.FromByte(ByteCount, ref Length, typeof(uint), ref StartIndex);
			b.FromByte(ByteCount, ref o, type, ref StartIndex, (uint)Length);
		}
		/// <summary>
		/// ArrayCount uint.MaxValue means no count was stored, and collections then read until
		/// StartIndex reaches ByteCount.
		/// </summary>
		private static void FromByte(this IEnumerable<byte> b, int ByteCount, ref object o, Type type, ref int StartIndex, uint ArrayCount = uint.MaxValue)
		{
			// Object slots come back as raw bytes wrapped in Serialize.Object tagged Binary, not
			// as a concrete type.
			if (type == typeof(object) || type == typeof(Serialize.Object)) { b.FromByte(ByteCount, ref o, typeof(byte[]), ref StartIndex, ArrayCount); o = new Serialize.Object(SerializeType.Binary, o); return; }
			if (type == typeof(Type) || type == typeof(Type).GetType())
			{
				if (ByteCount - StartIndex < ArrayCount) throw new o0IllegalDataException("Out Of Bound: System.Type");
				// The slice ends at StartIndex plus ArrayCount, or at ByteCount when no count was
				// given, and the same expression moves StartIndex to that end.
				o = System.Text.Encoding.UTF8.GetString(b.Sub(StartIndex, StartIndex = ArrayCount == uint.MaxValue ? ByteCount : StartIndex + (int)ArrayCount).ToArray()).ToType();
				return;
			}
			if (type.BaseType == typeof(Enum)) type = Enum.GetUnderlyingType(type);
			switch (type.FullName)
			{
				case "System.Object": o = new object(); return;
				// Each fixed-size case checks the bytes remaining first and throws
				// o0IllegalDataException rather than read past ByteCount.
				case "System.Byte": if (ByteCount - StartIndex < 1) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName); o = b.ElementAt(StartIndex++); break;
				case "System.Int32":
					if (ByteCount - StartIndex < 4) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					// C# evaluates arguments left to right, so Sub receives the old StartIndex and
					// the advanced one, spanning exactly four bytes; Reverse undoes the writer's
					// big-endian order.
					if (BitConverter.IsLittleEndian) { o = BitConverter.ToInt32(b.Sub(StartIndex, StartIndex += 4).Reverse().ToArray(), 0); break; }
					o = BitConverter.ToInt32(b.Sub(StartIndex, StartIndex += 4).ToArray(), 0);
					break;
				case "System.Boolean": if (ByteCount - StartIndex < 1) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName); o = BitConverter.ToBoolean(b.Sub(StartIndex, StartIndex += 1).ToArray(), 0); break;
				case "System.Char": if (ByteCount - StartIndex < 2) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName); o = BitConverter.ToChar(b.Sub(StartIndex, StartIndex += 2).ToArray(), 0); break;
				case "System.Double":
					if (ByteCount - StartIndex < 8) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					if (BitConverter.IsLittleEndian) { o = BitConverter.ToDouble(b.Sub(StartIndex, StartIndex += 8).Reverse().ToArray(), 0); break; }
					o = BitConverter.ToDouble(b.Sub(StartIndex, StartIndex += 8).ToArray(), 0); break;
				case "System.Single":
					if (ByteCount - StartIndex < 4) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					if (BitConverter.IsLittleEndian) { o = BitConverter.ToSingle(b.Sub(StartIndex, StartIndex += 4).Reverse().ToArray(), 0); break; }
					o = BitConverter.ToSingle(b.Sub(StartIndex, StartIndex += 4).ToArray(), 0); break;
				case "System.Int64":
					if (ByteCount - StartIndex < 8) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					if (BitConverter.IsLittleEndian) { o = BitConverter.ToInt64(b.Sub(StartIndex, StartIndex += 8).Reverse().ToArray(), 0); break; }
					o = BitConverter.ToInt64(b.Sub(StartIndex, StartIndex += 8).ToArray(), 0); break;
				case "System.Int16":
					if (ByteCount - StartIndex < 2) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					if (BitConverter.IsLittleEndian) { o = BitConverter.ToInt16(b.Sub(StartIndex, StartIndex += 2).Reverse().ToArray(), 0); break; }
					o = BitConverter.ToInt16(b.Sub(StartIndex, StartIndex += 2).ToArray(), 0); break;
				case "System.UInt32":
					if (ByteCount - StartIndex < 4) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					if (BitConverter.IsLittleEndian) { o = BitConverter.ToUInt32(b.Sub(StartIndex, StartIndex += 4).Reverse().ToArray(), 0); break; }
					o = BitConverter.ToUInt32(b.Sub(StartIndex, StartIndex += 4).ToArray(), 0); break;
				case "System.UInt64":
					if (ByteCount - StartIndex < 8) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					if (BitConverter.IsLittleEndian) { o = BitConverter.ToUInt64(b.Sub(StartIndex, StartIndex += 8).Reverse().ToArray(), 0); break; }
					o = BitConverter.ToUInt64(b.Sub(StartIndex, StartIndex += 8).ToArray(), 0); break;
				case "System.UInt16":
					if (ByteCount - StartIndex < 2) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					if (BitConverter.IsLittleEndian) { o = BitConverter.ToUInt16(b.Sub(StartIndex, StartIndex += 2).Reverse().ToArray(), 0); break; }
					o = BitConverter.ToUInt16(b.Sub(StartIndex, StartIndex += 2).ToArray(), 0); break;
				case "System.String":
					if (ByteCount - StartIndex < ArrayCount) throw new o0IllegalDataException("Out Of Bound: " + StartIndex + ": " + type.FullName);
					// With a count the string takes exactly ArrayCount bytes; without one it takes
					// the rest of the buffer.
					o = System.Text.Encoding.UTF8.GetString(b.Sub(StartIndex, StartIndex = ArrayCount == uint.MaxValue ? ByteCount : StartIndex + (int)ArrayCount).ToArray());
					break;
				default:
					if (global::zaldarel.Extension.IsSerializable(Serialize.ByDictionary, type))
					{
						// Dictionary entries are read back as (string, object) tuples, each with
						// its own head, and the collected list is handed to Deserialize.
						Type ValueType = typeof((string, object));
						List<(string, object)> p = new List<(string, object)>();
						// Without a count, entries are read until the buffer ends; with one,
						// exactly ArrayCount entries are read.
						if (ArrayCount == uint.MaxValue)
							while (StartIndex < ByteCount)
							{
								object TheValue = null;
								b.FromByteWithHead(ByteCount, ref TheValue, ValueType, ref StartIndex);
								p.Add(((string, object))TheValue);
							}
						else
							for (long i = 0; i < ArrayCount; i++)
							{
								object TheValue = null;
								b.FromByteWithHead(ByteCount, ref TheValue, ValueType, ref StartIndex);
								p.Add(((string, object))TheValue);
							}
						((ICustomSerializeAsStringDictionary)Serialize.ByDictionary).Deserialize(type, ref o, p);
					}
					else if (Serialize.ByFunc.IsSerializableAsSingleValue(type))
					{
						var itemType = Serialize.ByFunc.SerializeInfoSingleValue(type);
						object dat = null;
						b.FromByteWithHead(ByteCount, ref dat, itemType, ref StartIndex);
						// The stored single value is decoded first, and then the converter builds
						// or fills o from it.
						Serialize.ByFunc.DeserializeSingleValue(type, ref o, dat);
					}
					else if (global::zaldarel.Extension.IsSerializable(Serialize.ByFunc, type))
					{
						var SerializeInfo = Serialize.ByFunc.SerializeInfo(type);
						Dictionary<string, object> serialize = new Dictionary<string, object>();
						// Fields are read in the order and with the types SerializeInfo gives, and
						// stored by name for Deserialize.
						foreach (var ss in SerializeInfo)
						{
							object obj = null;
							b.FromByteWithHead(ByteCount, ref obj, ss.Item2, ref StartIndex);
							serialize.Add(ss.Item1, obj);
						}
						Serialize.ByFunc.Deserialize(type, ref o, serialize);
					}
					else
					{
						var ItemType = Serialize.ByMember.ItemType(type);
						if (ItemType == null)
						{
							var Members = Serialize.ByMember.SerializeMemberInfo(type).Item1;
							// When o was passed in, its current member values go down as starting
							// values so nested objects are filled in place; otherwise a new
							// instance is made without running any constructor.
							bool TypeInfoMissing = o == null;
							var _ = o ?? (o = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type));
							foreach (var mem in Members)
							{
								object obj = TypeInfoMissing ? null : mem.Get(in o);
								b.FromByteWithHead(ByteCount, ref obj, mem.Type, ref StartIndex);
								mem.Set(in o, obj);
							}
						}
						else
						{
							// Items are collected in a List of ItemType first because the count
							// may be unknown until the buffer ends.
							var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ItemType));
							if (ArrayCount == uint.MaxValue)
								while (StartIndex < ByteCount)
								{
									object TheValue = null;
									b.FromByteWithHead(ByteCount, ref TheValue, ItemType, ref StartIndex);
									list.Add(TheValue);
								}
							else
								for (long i = 0; i < ArrayCount; i++)
								{
									object TheValue = null;
									b.FromByteWithHead(ByteCount, ref TheValue, ItemType, ref StartIndex);
									list.Add(TheValue);
								}
							// Arrays are recognised by name, e.g. System.Int32 plus "[]" matches
							// System.Int32[]; any other type needs a constructor that accepts the
							// list.
							if (ItemType.FullName + "[]" == type.FullName) { o = Array.CreateInstance(ItemType, list.Count); list.CopyTo((Array)o, 0); }
							else o = Activator.CreateInstance(type, list);
						}
					}
					break;
			}
		}

		/// <summary>
		/// A null input gives null, an input whose runtime type equals type is returned as it is,
		/// and an empty input gives null.
		/// </summary>
		public static void FromByte(this IEnumerable<byte> b, Type type, ref object o)
		{
			if (b == null) { o = null; return; }
			if (type == b.GetType()) { o = b; return; }

			int ByteCount = b.Count();
			if (ByteCount == 0) { o = null; return; }
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) type = type.GenericTypeArguments[0];
			Type EnumType = Reflection.EnumerateItemType(type);
			// Byte collections are taken as raw content with no head: byte arrays are copied, and
			// other types are built from the bytes by their constructor.
			if (EnumType == typeof(byte))
			{
				if (EnumType.FullName + "[]" == type.FullName) o = b.ToArray();
				else o = Activator.CreateInstance(type, b);
				return;
			}
			int StartIndex = 0;
			// Decoding starts at index 0 and expects the head that ToByte writes.
			b.FromByteWithHead(ByteCount, ref o, type, ref StartIndex);
		}
		public static object FromByte(this IEnumerable<byte> b, Type type)
		{
			// A null type is rejected before any byte is read.
			if (type == null) throw new Exception("zaldarel FromByte null Type");
			object o = null;
			b.FromByte(type, ref o);
			return o;
		}
		public static void FromByte<T>(this IEnumerable<byte> b, ref T o)
		{
			// The current value of o is passed in, so for member-based types an existing instance
			// is filled rather than replaced.
			object obj = o;
			b.FromByte(typeof(T), ref obj);
			o = (T)obj;
		}
		/// <summary>
		/// The boxed result is cast to T, so a null result for a non-nullable value type T throws
		/// on unboxing.
		/// </summary>
		public static T FromByte<T>(this IEnumerable<byte> b) => (T)b.FromByte(typeof(T));

		/// <summary>
		/// Thrown when the bytes cannot be decoded: too few bytes remain for a value, or a null
		/// flag is neither 0 nor 1.
		/// </summary>
		[System.Serializable]
		public class o0IllegalDataException : Exception
		{
			public o0IllegalDataException() { }
			public o0IllegalDataException(string message) : base(message) { }
			public o0IllegalDataException(string message, Exception inner) : base(message, inner) { }
		}
	}
}
