/*
 * Turns values into bytes and back, with each type handled by a Binary that holds a writer
 * delegate and, optionally, delegates that build a new value or fill an existing one. The static
 * CSerializer registry creates that Binary on first request and caches it. Built-in numbers are
 * fixed width, strings and byte arrays get a null marker and a length, object values get a length
 * prefix, Nullable<T> gets a null marker, and other types are built from descriptors found in
 * Serialize.Serializer. Member types are looked up in the same registry when a delegate runs, so
 * composite values recurse through it.
 */
using System.Linq;

namespace zaldarel.Serialization
{
    /// <summary>
    /// The instance will not contian any information of how to Serialize/Deserialize, it only contain how
    /// A <see cref="Binary"/> instance can be static to Serialize/Deserailze for all time
    /// </summary>
    public class Binary
    {
        /// <summary>
        /// Shared by every Binary: all nested member writes and reads resolve through this one
        /// registry at call time.
        /// </summary>
        public static CSerializer Serializer = new CSerializer();
        /// <summary>
        /// Defers reading one member until the descriptor calls the delegate with an already
        /// existing object, which that type's DeserializeExist then fills in place. Nothing is read
        /// from Stream before that call, so the delegates must be invoked in the order the members
        /// appear in the stream.
        /// </summary>
        public class DeserializeExistMember
        {
            public System.Type Type;
            public System.IO.Stream Stream;
            public DeserializeExistMember(System.Type Type, System.IO.Stream Stream)
            {
                this.Type = Type;
                this.Stream = Stream;
            }
            public Serialize.DFromInitialized FromInitialized => DeserializeExistSingle;
            public void DeserializeExistSingle(ref object o) => Serializer[Type].DeserializeExist(Stream, ref o);
        }
        /// <summary>
        /// Writes one value to the stream; set by every constructor except the empty one.
        /// </summary>
        public System.Action<object, System.IO.Stream> SerializeFunc;
        /// <summary>
        /// Reads and returns a new value. It is left null when the descriptor cannot build one, and
        /// the Deserialize overloads that need it then throw.
        /// </summary>
        public System.Func<System.IO.Stream, object> DeserializeNew;
        public delegate void DDeserializeExsit(System.IO.Stream stream, ref object o);
        /// <summary>
        /// The base never supports filling an existing object: the getter returns null and
        /// assignments are dropped, so only ExistArray and ExistType provide it.
        /// </summary>
        public virtual DDeserializeExsit DeserializeExist { get => null; set { } }
        /// <summary>
        /// stream will never be disposed
        /// </summary>
        public void Serialize(object o, System.IO.Stream s) => SerializeFunc(o, s);
        /// <summary>
        /// Writes into a temporary MemoryStream and rewinds it so the following Read returns the
        /// bytes from the start.
        /// </summary>
        public byte[] Serialize(object o) 
        {
            using (System.IO.Stream r = new System.IO.MemoryStream())
            {
                SerializeFunc(o, r);
                r.Seek(0, System.IO.SeekOrigin.Begin);
                return r.Read();
            }
        }
        public object Deserialize(System.IO.Stream s) 
        {
            if (DeserializeNew == null)
                throw new System.Exception("zaldarel Binary: The Type Do Not Support "+nameof(DeserializeNew));
            return DeserializeNew(s);
        }
        public void Deserialize(System.IO.Stream s, ref object o) 
        {
            if (DeserializeExist == null)
                throw new System.Exception("zaldarel Binary: The Type Do Not Support " + nameof(DeserializeExist));
            DeserializeExist(s, ref o);
        }
        /// <summary>
        /// Only the bytes the type's reader consumes are used; anything after the value in the
        /// array is not checked.
        /// </summary>
        public object Deserialize(byte[] b)
        {
            if (DeserializeNew == null)
                throw new System.Exception("zaldarel Binary: The Type Do Not Support " + nameof(DeserializeNew));
            using (System.IO.Stream s = new System.IO.MemoryStream(b))
                return DeserializeNew(s);
        }
        public void Deserialize(byte[] b, ref object o)
        {
            if (DeserializeExist == null)
                throw new System.Exception("zaldarel Binary: The Type Do Not Support " + nameof(DeserializeExist));
            using (System.IO.Stream s = new System.IO.MemoryStream(b))
                DeserializeExist(s, ref o);
        }
        public Binary()
        {
        }
        public Binary(System.Action<object, System.IO.Stream> Serialize, System.Func<System.IO.Stream, object> DeserializeNew)
        {
            this.SerializeFunc = Serialize;
            this.DeserializeNew = DeserializeNew;
        }
        
        /// <summary>
        /// Marker byte 0 means null and 1 means a value follows; the return value tells the caller
        /// whether to stop writing.
        /// </summary>
        public static bool WriteNull(System.IO.Stream stream, object o)
        {
            if (o == null)
            {
                stream.WriteByte(0);
                return true;
            }
            else
            {
                stream.WriteByte(1);
                return false;
            }
        }
        // ReadNull assume that the stream contain only null/not-null data
        public static bool ReadNull(System.IO.Stream stream)
        {
            // End of stream and any byte other than 0 or 1 both throw, so the reader must sit
            // exactly on a marker.
            switch (stream.ReadByte())
            {
                case 0: return true;
                case 1: return false;
                case -1: throw new System.Exception("zaldarel Binary IsNull: End Of The Stream");
                default: throw new System.Exception("zaldarel Binary IsNull: Wrong Data");
            }
        }
        /// <summary>
        /// Counts use the registered int encoding, four bytes with the most significant first, e.g.
        /// 5 becomes 00 00 00 05.
        /// </summary>
        public static void WriteCount(System.IO.Stream stream, int Count) => Serializer[typeof(int)].SerializeFunc(Count, stream);
        public static int ReadCount(System.IO.Stream stream) => (int)Serializer[typeof(int)].DeserializeNew(stream);
        private static byte[] ReadCountedBytes(System.IO.Stream stream)
        {
            var count = ReadCount(stream);
            if (count < 0)
                throw new System.Exception("zaldarel Binary ReadCount: Wrong Data");
            // Checked before reading so a corrupt length fails early on seekable streams, e.g.
            // Length 10, Position 6 and count 5 leaves 4 bytes and throws EndOfStreamException.
            if (stream.CanSeek && count > stream.Length - stream.Position)
                throw new System.IO.EndOfStreamException();
            return stream.Read(count);
        }
        /// <summary>
        /// Builds a Binary for a descriptor that splits a value into typed members. The layout is
        /// an optional null marker, then a count unless the descriptor gives a fixed Count, then
        /// each member in its own type's encoding. For example, with no null marker and no fixed
        /// count, members int 1 and string "a" give 00 00 00 02, then 00 00 00 01, then 01 00 00 00
        /// 01 61.
        /// </summary>
        public Binary(Serialize.IAsArray Serializer)
        {
            this.SerializeFunc = delegate (object o, System.IO.Stream stream)
            {
                if (Serializer.Nullable && WriteNull(stream, o)) return;
                // With CountByInstance the count comes from the value and execution falls through
                // to the member loop below. With neither count source the members are listed
                // first, so their number is known before they are written.
                if (Serializer.CountByInstance != null)
                    WriteCount(stream, Serializer.CountByInstance(o));
                else if (Serializer.Count == null)
                {
                    var values = Serializer.Serialize(o).ToList();
                    WriteCount(stream, values.Count);
                    foreach (var t in values)
                    {
                        var v = t.Instance;
                        var Type = t.Type;
                        Binary.Serializer[Type].SerializeFunc(v, stream);
                    }
                    return;
                }
                // Reached with a fixed Count, where no prefix is written, or after CountByInstance
                // wrote one.
                foreach (var t in Serializer.Serialize(o))
                {
                    var v = t.Instance;
                    var Type = t.Type;
                    Binary.Serializer[Type].SerializeFunc(v, stream);
                }
            };
            // Mirrors the writer: the count is read from the stream only when Count is null,
            // otherwise taken from Count(). Take(count) bounds the member types and Select is
            // lazy, so each member is read only as the descriptor enumerates the sequence.
            this.DeserializeNew = Serializer.DeserializeNew == null ? null : delegate (System.IO.Stream stream) {
                if (Serializer.Nullable && ReadNull(stream)) return null;
                int count;
                if (Serializer.Count == null) count = ReadCount(stream);
                else count = Serializer.Count();

                // When the descriptor lists RequireInitialized members, those positions hold a
                // DeserializeExistMember delegate instead of a value, and the descriptor decides
                // when to call it.
                if (Serializer.DeserializeTypeRequireInitialized == null)
                    return Serializer.DeserializeNew(Serializer.DeserializeType.Take(count).Select(t => Binary.Serializer[t].DeserializeNew(stream)));
                else
                    return Serializer.DeserializeNew(Serializer.DeserializeTypeRequireInitialized().Take(count).Select(i => i.RequireInitialized ? new DeserializeExistMember(i.Type, stream).FromInitialized : Binary.Serializer[i.Type].DeserializeNew(stream)));
            };
        }
        /// <summary>
        /// Uses the same wire format as the IAsArray constructor, adding reading into an existing
        /// object; chosen when the descriptor supplies DeserializeExist.
        /// </summary>
        public class ExistArray : Binary
        {
            public Serialize.IAsArray Serializer;
            public override DDeserializeExsit DeserializeExist => _DeserializeExsit;
            public void _DeserializeExsit(System.IO.Stream stream, ref object o)
            {
                // A null marker returns with o left as it was.
                if (Serializer.Nullable && ReadNull(stream)) return;
                int count;
                if (Serializer.Count == null) count = ReadCount(stream);
                else count = Serializer.Count();

                if (Serializer.DeserializeTypeRequireInitialized == null)
                    Serializer.DeserializeExist(Serializer.DeserializeType.Take(count).Select(t => Binary.Serializer[t].DeserializeNew(stream)), ref o);
                else
                    Serializer.DeserializeExist(Serializer.DeserializeTypeRequireInitialized().Take(count).Select(i => i.RequireInitialized ? new DeserializeExistMember(i.Type, stream).FromInitialized : Binary.Serializer[i.Type].DeserializeNew(stream)), ref o);
            }
            public ExistArray(Serialize.IAsArray Serializer) : base(Serializer) => this.Serializer = Serializer;
        }
        /// <summary>
        /// Fills an existing object from a value converted through another type. The strategy is
        /// fixed at construction. With RequireInitialized the descriptor gets a delegate that fills
        /// its existing inner value from the stream; otherwise it gets a freshly read
        /// DeserializeType value.
        /// </summary>
        public class ExistType : Binary
        {
            public Serialize.IAsType Serializer;
            public override DDeserializeExsit DeserializeExist { get; set; }
            public void _DeserializeExsit(System.IO.Stream stream, ref object o) => Serializer.DeserializeExist(Binary.Serializer[Serializer.DeserializeType].DeserializeNew(stream), ref o);
            public void _DeserializeExsitFromInitialized(System.IO.Stream stream, ref object o) => Serializer.DeserializeExist(new Binary.DeserializeExistMember(Serializer.DeserializeType, stream).FromInitialized, ref o);
            public ExistType(Serialize.IAsType Serializer) : base(Serializer)
            {
                this.Serializer = Serializer;
                DeserializeExist = Serializer.RequireInitialized ? _DeserializeExsitFromInitialized : (DDeserializeExsit)_DeserializeExsit;
            }
        }
        /// <summary>
        /// The value is converted by the descriptor and written with the target type's Binary, so
        /// the bytes are exactly that type's encoding with nothing added. Reading runs the other
        /// way, either from a new target value or, with RequireInitialized, from a delegate that
        /// fills one.
        /// </summary>
        public Binary(Serialize.IAsType Serializer)
        {
            this.SerializeFunc = (o, stream) => Binary.Serializer[Serializer.DeserializeType].SerializeFunc(Serializer.Serialize(o), stream);
            this.DeserializeNew = Serializer.DeserializeNew == null ? null :
                Serializer.RequireInitialized ?
                stream => Serializer.DeserializeNew(new DeserializeExistMember(Serializer.DeserializeType, stream).FromInitialized) :
                (System.Func<System.IO.Stream, object>)(
                stream => Serializer.DeserializeNew(Binary.Serializer[Serializer.DeserializeType].DeserializeNew(stream)));
        }
        /// <summary>
        /// Holds the raw payload of a value written under the object type, whose runtime type is
        /// not stored; To supplies the type and hands Data to FromByteStream.
        /// </summary>
        public struct Object : global::zaldarel.Serialize.IObject
        {
            public byte[] Data;
            /// <summary>
            /// Reads the four-byte length and then that many bytes, as produced by the object
            /// writer.
            /// </summary>
            public Object(System.IO.Stream Stream) => Data = ReadCountedBytes(Stream);
            public object To(System.Type type) => Data.FromByteStream(type);
            public T To<T>() => (T)To(typeof(T));
            public void To(System.Type type, ref object o) => Data.FromByteStream(type, ref o);
        }
        /// <summary>
        /// Caches one Binary per type; the indexer builds missing entries on first use.
        /// </summary>
        public class CSerializer
        {
            System.Collections.Generic.Dictionary<System.Type, Binary> Serializer = new System.Collections.Generic.Dictionary<System.Type, Binary>();
            private Binary Add(System.Type type, Binary serializer)
            {
                // Dictionary.Add throws on a duplicate key; the getter reaches this only after
                // ContainsKey returned false for the type.
                Serializer.Add(type, serializer);
                return serializer;
            }
            public Binary this[System.Type type]
            {
                get
                {
                    Binary t;
                    if (Serializer.ContainsKey(type))
                        t = Serializer[type];
                    else
                        switch (System.Type.GetTypeCode(type))
                        {
                            case System.TypeCode.Byte:
                                // One raw byte; end of stream (-1) throws EndOfStreamException.
                                t = Add(type, new Binary(delegate(object o, System.IO.Stream stream){ stream.WriteByte((byte)o); },
                                    delegate(System.IO.Stream stream){ var m = stream.ReadByte(); if (m == -1) throw new System.IO.EndOfStreamException(); return (byte)m;}
                                ));
                                break;
                            case System.TypeCode.Boolean:
                                // True is 1 and false is 0; any other byte, including end of
                                // stream, throws.
                                t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.WriteByte((bool)o ? (byte)1 : (byte)0); },
                                    delegate (System.IO.Stream stream) {
                                        switch (stream.ReadByte())
                                        {
                                            case 0: return false;
                                            case 1: return true;
                                            default: throw new System.Exception("zaldarel Binary DeserializeNew System.Boolean: Wrong Data");
                                        }
                                    }));
                                break;
                            case System.TypeCode.Char: /* NOTE: conversion between char[] string require encoding */
                                // Two bytes in the host's byte order, with no reversal, unlike the
                                // numeric cases below.
                                t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((char)o)); },
                                    delegate (System.IO.Stream stream) { return System.BitConverter.ToChar(stream.Read(2), 0); }));
                                break;
                            case System.TypeCode.Double:
                                // Every multi-byte number is written most significant byte first.
                                // On little-endian hosts the BitConverter bytes are reversed on
                                // write and reversed again before conversion on read, so data
                                // moves between hosts of either order.
                                if (System.BitConverter.IsLittleEndian)
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((double)o).Reverse()); },
                                        delegate (System.IO.Stream stream) { return System.BitConverter.ToDouble(stream.Read(8).Reverse().ToArray(), 0); }));
                                else
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((double)o)); },
                                       delegate (System.IO.Stream stream) { return System.BitConverter.ToDouble(stream.Read(8), 0); }));
                                break;
                            case System.TypeCode.Single:
                                if (System.BitConverter.IsLittleEndian)
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((float)o).Reverse()); },
                                        delegate (System.IO.Stream stream) { return System.BitConverter.ToSingle(stream.Read(4).Reverse().ToArray(), 0); }));
                                else
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((float)o)); },
                                       delegate (System.IO.Stream stream) { return System.BitConverter.ToSingle(stream.Read(4), 0); }));
                                break;
                            case System.TypeCode.Int64:
                                if (System.BitConverter.IsLittleEndian)
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((long)o).Reverse()); },
                                        delegate (System.IO.Stream stream) { return System.BitConverter.ToInt64(stream.Read(8).Reverse().ToArray(), 0); }));
                                else
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((long)o)); },
                                       delegate (System.IO.Stream stream) { return System.BitConverter.ToInt64(stream.Read(8), 0); }));
                                break;
                            case System.TypeCode.Int32:
                                // e.g. int 258 gives BitConverter bytes 02 01 00 00 on a
                                // little-endian host, which are written reversed as 00 00 01 02.
                                if (System.BitConverter.IsLittleEndian)
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((int)o).Reverse()); },
                                        delegate (System.IO.Stream stream) { return System.BitConverter.ToInt32(stream.Read(4).Reverse().ToArray(), 0); }));
                                else
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((int)o)); },
                                       delegate (System.IO.Stream stream) { return System.BitConverter.ToInt32(stream.Read(4), 0); }));
                                break;
                            case System.TypeCode.Int16:
                                if (System.BitConverter.IsLittleEndian)
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((short)o).Reverse()); },
                                        delegate (System.IO.Stream stream) { return System.BitConverter.ToInt16(stream.Read(2).Reverse().ToArray(), 0); }));
                                else
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((short)o)); },
                                       delegate (System.IO.Stream stream) { return System.BitConverter.ToInt16(stream.Read(2), 0); }));
                                break;
                            case System.TypeCode.UInt64:
                                if (System.BitConverter.IsLittleEndian)
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((ulong)o).Reverse()); },
                                        delegate (System.IO.Stream stream) { return System.BitConverter.ToUInt64(stream.Read(8).Reverse().ToArray(), 0); }));
                                else
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((ulong)o)); },
                                       delegate (System.IO.Stream stream) { return System.BitConverter.ToUInt64(stream.Read(8), 0); }));
                                break;
                            case System.TypeCode.UInt32:
                                if (System.BitConverter.IsLittleEndian)
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((uint)o).Reverse()); },
                                        delegate (System.IO.Stream stream) { return System.BitConverter.ToUInt32(stream.Read(4).Reverse().ToArray(), 0); }));
                                else
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((uint)o)); },
                                       delegate (System.IO.Stream stream) { return System.BitConverter.ToUInt32(stream.Read(4), 0); }));
                                break;
                            case System.TypeCode.UInt16:
                                if (System.BitConverter.IsLittleEndian)
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((ushort)o).Reverse()); },
                                        delegate (System.IO.Stream stream) { return System.BitConverter.ToUInt16(stream.Read(2).Reverse().ToArray(), 0); }));
                                else
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) { stream.Write(System.BitConverter.GetBytes((ushort)o)); },
                                       delegate (System.IO.Stream stream) { return System.BitConverter.ToUInt16(stream.Read(2), 0); }));
                                break;
                            case System.TypeCode.String:
                                // Null marker, then the UTF-8 byte length rather than the char
                                // count, then the bytes, e.g. "é" gives 01, 00 00 00 02, C3 A9;
                                // null gives the single byte 00.
                                t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) {
                                    if (WriteNull(stream, o)) return;
                                    var bytes = System.Text.Encoding.UTF8.GetBytes((string)o);
                                    WriteCount(stream, bytes.Length);
                                    stream.Write(bytes);
                                }, delegate (System.IO.Stream stream)
                                {
                                    if (ReadNull(stream)) return null;
                                    var bytes = ReadCountedBytes(stream);
                                    return System.Text.Encoding.UTF8.GetString(bytes);
                                }));
                                break;
                            default:
                                // Same layout as strings without the text encoding: marker,
                                // length, raw bytes.
                                if (type == typeof(byte[]))
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream) {
                                        if (WriteNull(stream, o)) return; var Value = (byte[])o;
                                        WriteCount(stream, Value.Length);
                                        stream.Write(Value);
                                    }, delegate (System.IO.Stream stream)
                                    {
                                        if (ReadNull(stream)) return null;
                                        return ReadCountedBytes(stream);
                                    }));
                                else if (type == typeof(object) || type == typeof(global::zaldarel.Serialize.Object))
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream)
                                    {
                                        // Writes a placeholder length, encodes o with the Binary
                                        // of its runtime type, then seeks back to store the real
                                        // length and returns to the end, e.g. int 7 gives 00 00 00
                                        // 04 00 00 00 07. The stream must be seekable and written
                                        // at its end, since the length is the growth of
                                        // stream.Length, and o must be non-null for GetType.
                                        stream.Flush();
                                        var p = stream.Position;
                                        WriteCount(stream, 0);
                                        var Length = stream.Length;
                                        Binary.Serializer[o.GetType()].SerializeFunc(o, stream);
                                        stream.Position = p;
                                        WriteCount(stream, (int)(stream.Length - Length));
                                        stream.Position = stream.Length;
                                    }, delegate (System.IO.Stream stream)
                                    {
                                        return new Object(stream);
                                    }));
                                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Nullable<>))
                                {
                                    // A boxed Nullable<T> is either null or a boxed T, so after
                                    // the marker the inner type's Binary handles it, e.g. int? 5
                                    // gives 01 00 00 00 05.
                                    var NoneNullableType = type.GetGenericArguments()[0];
                                    t = Add(type, new Binary(delegate (object o, System.IO.Stream stream)
                                    {
                                        if (WriteNull(stream, o))
                                            return;
                                        Binary.Serializer[NoneNullableType].SerializeFunc(o, stream);
                                    }, delegate (System.IO.Stream stream)
                                    {
                                        if (ReadNull(stream)) return null;
                                        return Binary.Serializer[NoneNullableType].DeserializeNew(stream);
                                    }));
                                }
                                else
                                {
                                    // Other types need a descriptor. IAsArray gets ExistArray when
                                    // it can fill existing objects. An IAsType with no Serialize
                                    // but a DeserializeType shares the target type's Binary
                                    // instance, so both types map to one entry. Anything else
                                    // throws.
                                    var SerializeType = global::zaldarel.Serialization.Serialize.Serializer[type];
                                    if (SerializeType is Serialize.IAsArray AsArray)
                                        t = Add(type, AsArray.DeserializeExist == null ? new Binary(AsArray) : new Binary.ExistArray(AsArray));
                                    else if (SerializeType is Serialize.IAsType AsType)
                                        if (AsType.Serialize == null && AsType.DeserializeType != null)
                                            t = Add(type, Binary.Serializer[AsType.DeserializeType]);
                                        else
                                            t = Add(type, AsType.DeserializeExist == null ? new Binary(AsType) : new Binary.ExistType(AsType));
                                    else
                                        throw new System.Exception("zaldarel Binary: Cannot Auto Generate Serializer");
                                }
                                break;
                        }
                    return t;
                }
                set
                {
                    // Replaces or pre-registers an entry; registering before a type's first lookup
                    // stops the getter from generating one.
                    if (Serializer.ContainsKey(type))
                        Serializer[type] = value;
                    else
                        Serializer.Add(type, value);
                }
            }
        }
    }
}
