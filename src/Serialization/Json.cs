/*
 * Turns objects into JSON-like text and back through per-type Json entries, each holding a
 * SerializeFunc, a DeserializeNew and, in the Exist subclasses, a DeserializeExist delegate. The
 * static CSerializer registry builds one entry per Type on first lookup and caches it. The listed
 * numeric types, bool, char, string, byte arrays, object and Nullable<T> get fixed delegates.
 * Other types are shaped by the descriptor from Serialization.Serialize.Serializer as an array, a
 * typed-key dictionary, a string-keyed dictionary or a conversion to another type, and those
 * delegates look up their item types in the same registry when called. Writing passes an indent
 * level down the recursion, with NoIndent for compact text. Reading walks one IStringReader cursor
 * that must already sit on the first character, and the collection helpers yield that same cursor
 * for each item lazily, so each item has to be read to its end before the next is requested.
 */
using static zaldarel.Serialize;
using zaldarel.Stream;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static zaldarel.Serialization.Serialize;

namespace zaldarel.Serialization
{
    /// <summary>
    /// One serializer entry for a type; which constructor is used decides which delegates are
    /// filled in.
    /// </summary>
    public class Json
    {

        /// <summary>
        /// Indent sentinel for compact output; any value of 0 or more is the nesting depth of the
        /// value being written in indented mode.
        /// </summary>
        public static readonly int NoIndent = -1;
        /// <summary>
        /// Shared registry that every nested lookup in this class goes through; it is written as
        /// Json.Serializer inside the constructors because their parameter named Serializer hides
        /// it.
        /// </summary>
        public static CSerializer Serializer = new CSerializer();

        /// <summary>
        /// Writes a value to the writer at the given indent level; composite entries call the item
        /// entries' SerializeFunc recursively.
        /// </summary>
        public Action<object, Stream.IStringWriter, int> SerializeFunc;
        /// <summary>
        /// Fills an object that already exists, passed by ref, from a reader positioned on its
        /// value.
        /// </summary>
        public delegate void DDeserializeExsit(Stream.IStringReader stream, ref object o);
        /// <summary>
        /// Builds a new object from a reader positioned on its value; left null when the descriptor
        /// cannot build one, which makes the Deserialize overloads throw.
        /// </summary>
        public Func<Stream.IStringReader, object> DeserializeNew = null;
        /// <summary>
        /// The base entry has no in-place reader: the getter yields null and assignments are
        /// discarded. ExistArray, ExistDictionary and ExistStringDictionary override the getter,
        /// and ExistType stores a value chosen in its constructor.
        /// </summary>
        public virtual DDeserializeExsit DeserializeExist { get => null; set { } }


        #region ** Interface

        /// <summary>
        /// Wraps the StreamWriter in a ToStream writer; Indent true starts at depth 0, false passes
        /// NoIndent so the whole tree is written compact.
        /// </summary>
        void Serialize(object o, System.IO.StreamWriter s, bool Indent = false)
        {
            Stream.StringWriter.ToStream S = new Stream.StringWriter.ToStream(s);
            SerializeFunc(o, S, Indent ? 0 : NoIndent);
        }
        public void Serialize(object o, System.IO.Stream s, bool Indent = false)
        {
            // Disposing the StreamWriter flushes it and, by the StreamWriter default, also closes
            // s, so the caller's stream cannot be used afterwards.
            using (System.IO.StreamWriter w = new System.IO.StreamWriter(s))
                Serialize(o, w, Indent);
        }
        public string Serialize(object o, bool Indent = false)
        {
            // The ToStream writer is given no stream here; the written text is taken back from its
            // Value.
            Stream.StringWriter.ToStream S = new Stream.StringWriter.ToStream(null);
            SerializeFunc(o, S, Indent ? 0 : NoIndent);
            return S.Value;
        }
        public object Deserialize(System.IO.Stream stream)
        {
            // Both checks run before any read, so a type without DeserializeNew fails even for an
            // empty stream.
            if (DeserializeNew == null) throw new Exception("zaldarel Binary: The Type Do Not Support DeserializeNew");
            if (stream == null) throw new Exception("zaldarel Binary: Stream Is Null");
            Stream.StringReader.FromStream S = new StringReader.FromStream(stream);
            // MoveNext puts the reader on the first character, where the reading delegates expect
            // it; a stream with no characters gives null rather than an error.
            if (S.MoveNext() == false) return null;
            return DeserializeNew(S);
        }
        public void Deserialize(System.IO.Stream stream, ref object o)
        {
            if (DeserializeExist == null) throw new Exception("zaldarel Binary: The Type Do Not Support DeserializeExist");
            if (stream == null) throw new Exception("zaldarel Binary: Stream Is Null");
            Stream.StringReader.FromStream S = new StringReader.FromStream(stream);
            // An empty stream leaves o unchanged.
            if (S.MoveNext() == false) return;
            DeserializeExist(S, ref o);
        }
        public object Deserialize(string b)
        {
            if (DeserializeNew == null) throw new Exception("zaldarel Binary: The Type Do Not Support DeserializeNew");
            // Null or empty text returns null without building a reader, so the MoveNext below is
            // known to land on a character.
            if (b == null || b.Length == 0) return null;
            Stream.StringReader.FromString S = new StringReader.FromString(b);
            S.MoveNext();
            return DeserializeNew(S);
        }
        public void Deserialize(string b, ref object o)
        {
            if (DeserializeExist == null) throw new Exception("zaldarel Binary: The Type Do Not Support DeserializeExist");
            // Null or empty text leaves o unchanged.
            if (b == null || b.Length == 0) return;
            Stream.StringReader.FromString S = new StringReader.FromString(b);
            S.MoveNext();
            DeserializeExist(S, ref o);
        }
        #endregion

        #region ** Implements

        public Json() { }
        /// <summary>
        /// Used by the registry for fixed types: takes the writing and reading delegates directly
        /// and leaves DeserializeExist unsupported.
        /// </summary>
        public Json(Action<object, Stream.IStringWriter, int> Serialize, Func<Stream.IStringReader, object> DeserializeNew)
        {
            SerializeFunc = Serialize;
            this.DeserializeNew = DeserializeNew;
        }

        /// <summary>
        /// Builds a line break plus one tab per level, e.g. indent 2 gives CR LF followed by two
        /// tabs, and indent 0 gives only the line break.
        /// </summary>
        static string IndentToJson(int indent)
        {
            string s = "\r\n";
            for (int i = 0; i < indent; i++)
                s += "\t";
            return s;
        }

        /// <summary>
        /// Chooses the multiline layout for an array shape. When a Count delegate is present and
        /// returns more than one, any declared item type whose TypeCode is Object turns it on, e.g.
        /// types (int, string) stay on one line but (int, a class) go multiline; a single item
        /// never does. With only a per-instance count, just the first declared type is checked, and
        /// object is assumed when none is declared, which also means multiline.
        /// </summary>
        public bool DoIndent(IAsArray Serializer)
        {
            bool doIndent = false;
            if (Serializer.Count != null)
            {
                if (Serializer.Count() > 1)
                    foreach (var i in Serializer.DeserializeType)
                        if (System.Type.GetTypeCode(i) == TypeCode.Object)
                        {
                            doIndent = true;
                            break;
                        }
            }
            else if (Serializer.CountByInstance != null)
            {
                System.Type First = Serializer.DeserializeType.FirstOrDefault() ?? typeof(object);
                if (System.Type.GetTypeCode(First) == TypeCode.Object)
                    doIndent = true;
            }
            return doIndent;
        }
        public Json(IAsArray Serializer)
        {
            bool doIndent = DoIndent(Serializer);
            // Compact mode keeps NoIndent for the whole subtree; the single-line indented mode
            // passes the same indent to items, and only the multiline mode raises it by one.
            SerializeFunc = delegate (object o, Stream.IStringWriter stream, int indent)
            {
                // Only nullable shapes write a null token here; otherwise a null o is handed to
                // the descriptor's Serialize.
                if (Serializer.Nullable && WriteNull(stream, o)) return;
                // Each item carries the value and the type whose registry entry writes it.
                var e = Serializer.Serialize(o).GetEnumerator();
                stream.Write('[');
                if (indent == NoIndent)
                {//No   Indent	: [a]
                    if (e.MoveNext())
                    {
                        // Items of different types in one array are each written by their own
                        // entry, looked up per item.
                        Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, indent);
                        while (e.MoveNext())
                        {
                            stream.Write(',');
                            Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, indent);
                        }
                    }
                    stream.Write(']');
                }
                else if (!doIndent)
                {//Indent : [a, b, c]
                    if (e.MoveNext())
                    {
                        Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, indent);
                        while (e.MoveNext())
                        {
                            // Comma and space between items, e.g. [1, 2, 3], for any indent other
                            // than NoIndent.
                            stream.Write(", ");
                            Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, indent);
                        }
                    }
                    stream.Write(']');
                }
                else
                {//Indent : [\r\n a, \r\n b, \r\n c \r\n]
                    // Example at indent 0 with items a and b: the bracket, CR LF tab a, a comma,
                    // CR LF tab b, CR LF, then the closing bracket. Nested values are written at
                    // level, so their own brackets close one tab further in.
                    if (e.MoveNext())
                    {//Content Have Any Members, Instance Not Empty
                        int level = indent + 1;
                        stream.Write(IndentToJson(level));
                        Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, level);
                        while (e.MoveNext())
                        {//Other Next Members, But can Empty
                            stream.Write(',');
                            stream.Write(IndentToJson(level));
                            Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, level);
                        }
                        // The closing bracket goes on its own line at the parent's depth; for an
                        // empty instance this step is skipped and [] is written.
                        stream.Write(IndentToJson(indent));
                    }
                    //Indent : [] //No Members / Instance Is Empty
                    stream.Write(']');
                }
            };
            // No reader is installed when the descriptor cannot build a new instance.
            if (Serializer.DeserializeNew == null)
                DeserializeNew = null;
            else DeserializeNew = delegate (Stream.IStringReader stream)
            {
                var s = ReadArray(stream);
                // A bare null token gives null; any other bare token makes ReadArray throw.
                if (s == null) return null;
                if (Serializer.DeserializeTypeRequireInitialized == null)
                {//For Auto List Use
                    // Item types are matched by position, one MoveNext per item, with object used
                    // for items past the declared types. The lazy Select captures this enumerator,
                    // so the sequence has to be walked once and in order.
                    var types = Serializer.DeserializeType.GetEnumerator();
                    return Serializer.DeserializeNew(s.Select(a => Json.Serializer[types.MoveNext() ? types.Current : typeof(object)].DeserializeNew(a)));
                }
                else
                {//ForCustom Use
                    var types = Serializer.DeserializeTypeRequireInitialized().GetEnumerator();
                    // A true flag passes a DeserializeExistMember callback instead of a value,
                    // letting the descriptor create the item and have it filled in place. The
                    // callback reads from the shared reader, so it has to be invoked before the
                    // next item is requested.
                    return Serializer.DeserializeNew(s.Select(a => types.MoveNext() ? (types.Current.Item2 ?
                        new DeserializeExistMember(types.Current.Item1, a).FromInitialized :
                        Json.Serializer[types.Current.Item1].DeserializeNew(a))
                        : Json.Serializer[typeof(object)].DeserializeNew(a)));
                }
            };
        }

        /// <summary>
        /// Same rule as the array version, but only the value type of each declared key/value pair
        /// is checked, so key types never affect layout. A missing first value type counts as
        /// object.
        /// </summary>
        public bool DoIndent(IAsDictionary Serializer)
        {
            bool doIndent = false;
            if (Serializer.Count != null)
            {
                if (Serializer.Count() > 1)
                    foreach (var v in Serializer.DeserializeType)
                        if (System.Type.GetTypeCode(v.Value) == TypeCode.Object)
                        {
                            doIndent = true;
                            break;
                        }
            }
            else if (Serializer.CountByInstance != null)
            {
                System.Type First = Serializer.DeserializeType.FirstOrDefault().Value ?? typeof(object);
                if (System.Type.GetTypeCode(First) == TypeCode.Object)
                    doIndent = true;
            }
            return doIndent;
        }
        /// <summary>
        /// The reader yields keys and values alternately, because ArrayFromJsonCollection treats a
        /// colon like a comma. Tuple elements evaluate left to right, so the key is read fully
        /// before the enumerator moves on to its value, and a key with nothing after it gets a null
        /// Element. E.g. {1:"a",2:"b"} with types (int, string) yields (1, "a") and (2, "b"); pairs
        /// past the declared types are read as object.
        /// </summary>
        public IEnumerable<(object Key, object Element)> DeserializeNewMembers(IEnumerable<IStringReader> readJson, IAsDictionary Serializer)
        {
            var typesEnumerator = Serializer.DeserializeType.GetEnumerator();
            var reader = readJson.GetEnumerator();
            while (reader.MoveNext())
            {
                if (typesEnumerator.MoveNext())
                    yield return (
                        Key: Json.Serializer[typesEnumerator.Current.Key].DeserializeNew(reader.Current),
                        Element: reader.MoveNext() ? Json.Serializer[typesEnumerator.Current.Value].DeserializeNew(reader.Current) : null
                    );
                else yield return (
                       Key: Json.Serializer[typeof(object)].DeserializeNew(reader.Current),
                       Element: reader.MoveNext() ? Json.Serializer[typeof(object)].DeserializeNew(reader.Current) : null
                   );
            }
        }
        /// <summary>
        /// Like DeserializeNewMembers, but each declared entry carries separate flags for key and
        /// value; a true flag substitutes a DeserializeExistMember callback bound to that item's
        /// reader, which must be called before the next item is read.
        /// </summary>
        public IEnumerable<(object Key, object Element)> DeserializeExistMembers(IEnumerable<IStringReader> readJson, IAsDictionary Serializer, IEnumerable<(Type Type, bool RequireInitialized, Type SubType, bool SubRequireInitialized)> EnumerableTypes)
        {
            var typesEnumerator = EnumerableTypes.GetEnumerator();
            var reader = readJson.GetEnumerator();
            while (reader.MoveNext())
            {
                if (typesEnumerator.MoveNext())
                    yield return (
                        Key: (typesEnumerator.Current.RequireInitialized ?
                        new DeserializeExistMember(typesEnumerator.Current.Type, reader.Current).FromInitialized :
                        Json.Serializer[typesEnumerator.Current.Type].DeserializeNew(reader.Current)),
                        Element: reader.MoveNext() ? (typesEnumerator.Current.SubRequireInitialized ?
                        new DeserializeExistMember(typesEnumerator.Current.SubType, reader.Current).FromInitialized :
                        Json.Serializer[typesEnumerator.Current.SubType].DeserializeNew(reader.Current)) : null
                    );
                else yield return (
                       Key: Json.Serializer[typeof(object)].DeserializeNew(reader.Current),
                       Element: reader.MoveNext() ? Json.Serializer[typeof(object)].DeserializeNew(reader.Current) : null
                   );
            }
        }
        /// <summary>
        /// Same three layouts as the array shape, writing key and value for each entry.
        /// </summary>
        public Json(IAsDictionary Serializer)
        {
            bool doIndent = DoIndent(Serializer);
            SerializeFunc = delegate (object o, Stream.IStringWriter stream, int indent)
            {
                if (Serializer.Nullable && WriteNull(stream, o)) return;
                // Each item carries a key with its type and a value with its type.
                var e = Serializer.Serialize(o).GetEnumerator();
                stream.Write('{');//开始
                if (indent == NoIndent)
                {//No   Indent	: {a}
                    if (e.MoveNext())
                    {
                        // Keys are always written with NoIndent, even in multiline mode, so a
                        // composite key stays on its entry's line. Key and value are joined by a
                        // colon here and by colon-space in both indented modes.
                        Json.Serializer[e.Current.KeyT].SerializeFunc(e.Current.Key, stream, NoIndent);
                        stream.Write(':');
                        Json.Serializer[e.Current.ElementType].SerializeFunc(e.Current.Element, stream, indent);
                        while (e.MoveNext())
                        {//中间
                            stream.Write(',');
                            Json.Serializer[e.Current.KeyT].SerializeFunc(e.Current.Key, stream, NoIndent);
                            stream.Write(':');
                            Json.Serializer[e.Current.ElementType].SerializeFunc(e.Current.Element, stream, indent);
                        }
                    }
                    stream.Write('}');//结束
                }
                else if (doIndent == false)
                {//Indent : {a: x, b: y, c: z}
                    if (e.MoveNext())
                    {
                        Json.Serializer[e.Current.KeyT].SerializeFunc(e.Current.Key, stream, NoIndent);
                        stream.Write(": ");
                        Json.Serializer[e.Current.ElementType].SerializeFunc(e.Current.Element, stream, indent);
                        while (e.MoveNext())
                        {//中间
                            stream.Write(", ");
                            Json.Serializer[e.Current.KeyT].SerializeFunc(e.Current.Key, stream, NoIndent);
                            stream.Write(": ");
                            Json.Serializer[e.Current.ElementType].SerializeFunc(e.Current.Element, stream, indent);
                        }
                    }
                    stream.Write('}');//结束
                }
                else
                {//Indent : {\r\n a: x, \r\n b: y, \r\n c: z \r\n}
                    // Example at indent 0 with the single entry 1 to x: the brace, CR LF tab 1: x,
                    // CR LF, then the closing brace.
                    if (e.MoveNext())
                    {//开始
                        int level = indent + 1;
                        stream.Write(IndentToJson(level));
                        Json.Serializer[e.Current.KeyT].SerializeFunc(e.Current.Key, stream, NoIndent);
                        stream.Write(": ");
                        Json.Serializer[e.Current.ElementType].SerializeFunc(e.Current.Element, stream, level);
                        while (e.MoveNext())
                        {//中间
                            stream.Write(',');
                            stream.Write(IndentToJson(level));
                            Json.Serializer[e.Current.KeyT].SerializeFunc(e.Current.Key, stream, NoIndent);
                            stream.Write(": ");
                            Json.Serializer[e.Current.ElementType].SerializeFunc(e.Current.Element, stream, level);
                        }
                        stream.Write(IndentToJson(indent));
                    }
                    stream.Write('}');//结束
                }
            };
            if (Serializer.DeserializeNew == null)
                DeserializeNew = null;
            else DeserializeNew = delegate (Stream.IStringReader stream)
            {
                // Typed keys are read through ReadArray rather than ReadStringDictionary, since a
                // key may be any value; the member helpers then rebuild the pairs.
                var s = ReadArray(stream);
                if (s == null) return null;
                if (Serializer.DeserializeTypeRequireInitialized == null)
                    return Serializer.DeserializeNew(DeserializeNewMembers(s, Serializer));
                else return Serializer.DeserializeNew(
                        DeserializeExistMembers(s, Serializer, Serializer.DeserializeTypeRequireInitialized()));
            };
        }

        /// <summary>
        /// Same layout rule, with the declared value types given directly as types.
        /// </summary>
        public bool DoIndent(IAsStringDictionary Serializer)
        {
            bool doIndent = false;
            if (Serializer.Count != null)
            {
                if (Serializer.Count() > 1)
                    foreach (var v in Serializer.DeserializeType)
                        if (System.Type.GetTypeCode(v) == TypeCode.Object)
                        {
                            doIndent = true;
                            break;
                        }
            }
            else if (Serializer.CountByInstance != null)
            {
                System.Type First = Serializer.DeserializeType.FirstOrDefault() ?? typeof(object);
                if (System.Type.GetTypeCode(First) == TypeCode.Object)
                    doIndent = true;
            }
            return doIndent;
        }
        /// <summary>
        /// Unlike the typed-key shape, keys are written through the string entry, so they are
        /// always quoted and escaped, and reading pairs each key's text with its value reader.
        /// </summary>
        public Json(IAsStringDictionary Serializer)
        {
            bool doIndent = DoIndent(Serializer);
            SerializeFunc = delegate (object o, Stream.IStringWriter stream, int indent)
            {
                if (Serializer.Nullable && WriteNull(stream, o)) return;
                // Each item carries a string key, a value and the value's type.
                var e = Serializer.Serialize(o).GetEnumerator();
                stream.Write('{');//开始
                if (indent == NoIndent)
                {//No   Indent	: {"a":x}
                    if (e.MoveNext())
                    {
                        Json.Serializer[typeof(string)].SerializeFunc(e.Current.Key, stream, NoIndent);
                        stream.Write(':');
                        Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, indent);
                        while (e.MoveNext())
                        {//中间
                            stream.Write(',');
                            Json.Serializer[typeof(string)].SerializeFunc(e.Current.Key, stream, NoIndent);
                            stream.Write(':');
                            Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, indent);
                        }
                    }
                    stream.Write('}');//结束
                }
                else if (doIndent == false)
                {//Indent : {a: x, b: y, c: z}
                    if (e.MoveNext())
                    {
                        Json.Serializer[typeof(string)].SerializeFunc(e.Current.Key, stream, NoIndent);
                        stream.Write(": ");
                        Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, indent);
                        while (e.MoveNext())
                        {//中间
                            stream.Write(", ");
                            Json.Serializer[typeof(string)].SerializeFunc(e.Current.Key, stream, NoIndent);
                            stream.Write(": ");
                            Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, indent);
                        }
                    }
                    stream.Write('}');//结束
                }
                else
                {//Indent : {\r\n a: x, \r\n b: y, \r\n c: z \r\n}
                    if (e.MoveNext())
                    {//开始
                        int level = indent + 1;
                        stream.Write(IndentToJson(level));
                        Json.Serializer[typeof(string)].SerializeFunc(e.Current.Key, stream, NoIndent);
                        stream.Write(": ");
                        Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, level);
                        while (e.MoveNext())
                        {//中间
                            stream.Write(',');
                            stream.Write(IndentToJson(level));
                            Json.Serializer[typeof(string)].SerializeFunc(e.Current.Key, stream, NoIndent);
                            stream.Write(": ");
                            Json.Serializer[e.Current.Type].SerializeFunc(e.Current.Instance, stream, level);
                        }
                        stream.Write(IndentToJson(indent));
                    }
                    stream.Write('}');//结束
                }
            };
            if (Serializer.DeserializeNew == null)
                DeserializeNew = null;
            else DeserializeNew = delegate (Stream.IStringReader stream)
            {
                // ReadStringDictionary yields (key, reader) pairs; a bare null token gives null.
                var s = ReadStringDictionary(stream);
                if (s == null) return null;
                if (Serializer.DeserializeTypeRequireInitialized == null)
                {//For Auto List Use
                    // Value types are taken by position in the input, not looked up by key name;
                    // entries past the declared types are read as object.
                    var types = Serializer.DeserializeType.GetEnumerator();
                    return Serializer.DeserializeNew(s.Select(a => (a.Item1, Json.Serializer[types.MoveNext() ? types.Current : typeof(object)].DeserializeNew(a.Item2))));
                }
                else
                {//ForCustom Use
                    var types = Serializer.DeserializeTypeRequireInitialized().GetEnumerator();
                    // A true flag puts a callback in place of the value; the key text is kept as
                    // read either way.
                    return Serializer.DeserializeNew(s.Select(a => types.MoveNext() ? (types.Current.Item2 ?
                        (a.Item1, (object)new DeserializeExistMember(types.Current.Item1, a.Item2).FromInitialized) :
                        (a.Item1, Json.Serializer[types.Current.Item1].DeserializeNew(a.Item2)))
                        : (a.Item1, Json.Serializer[typeof(object)].DeserializeNew(a.Item2))));
                }
            };
        }
        /// <summary>
        /// A conversion shape: Serialize turns o into a value of DeserializeType, which that type's
        /// entry writes. Reading goes the other way, building the intermediate value and passing it
        /// to the descriptor's DeserializeNew.
        /// </summary>
        public Json(IAsType Serializer)
        {
            SerializeFunc = delegate (object o, Stream.IStringWriter stream, int indent)
            {
                // No null check here; a null o is passed straight to Serialize.
                Json.Serializer[Serializer.DeserializeType].SerializeFunc(Serializer.Serialize(o), stream, indent);
            };
            // With RequireInitialized the descriptor receives a callback instead of a value and
            // fills an intermediate it creates itself.
            if (Serializer.DeserializeNew == null)
                DeserializeNew = null;
            else if (Serializer.RequireInitialized)
                DeserializeNew = (stream) => Serializer.DeserializeNew(new DeserializeExistMember(Serializer.DeserializeType, stream).FromInitialized);
            else DeserializeNew = (stream) => Serializer.DeserializeNew(Json.Serializer[Serializer.DeserializeType].DeserializeNew(stream));
        }
        #endregion

        #region ** Tools
        /// <summary>
        /// Skips leading space, then dispatches on the first character. Any of [ ( { opens a
        /// collection whose items come back as readers; a quoted value has its unescaped content
        /// parsed again as an array; a bare token gives null if it reads null in any case and
        /// throws otherwise. The returned sequence is lazy and shares c.
        /// </summary>
        public static IEnumerable<Stream.IStringReader> ReadArray(Stream.IStringReader c)
        {
            Reader.SkipSpace(c);
            string Current;
            switch (c.Current)
            {
                case '[':
                case '(':
                case '{':
                    return Reader.ArrayFromJsonCollection(c);
                case '"':
                    return Reader.ArrayFromJsonString(c);
                default:
                    Current = Reader.StringFromJsonObject(c); if (Current.ToLower() == "null") return null; else throw new Exception("zaldarel ReadArray Cannot Cast Object To Array");
            }
        }
        /// <summary>
        /// Advances past one value of any kind without building it: past the closer for a
        /// collection or quoted string, onto the ending delimiter for a bare token.
        /// </summary>
        public static void ReadNull(Stream.IStringReader c)
        {
            Reader.SkipSpace(c);
            switch (c.Current)
            {
                case '[':
                case '(':
                case '{':
                    Reader.NullFromJsonCollection(c);
                    break;
                case '"':
                    Reader.NullFromJsonString(c);
                    break;
                default:
                    Reader.NullFromJsonObject(c);
                    break;
            }
        }
        /// <summary>
        /// Same dispatch as ReadArray, but the items come back as (key, value reader) pairs.
        /// </summary>
        public static IEnumerable<(string Key, IStringReader Element)> ReadStringDictionary(Stream.IStringReader c)
        {
            Reader.SkipSpace(c);
            string Current;
            switch (c.Current)
            {
                case '[':
                case '(':
                case '{':
                    return Reader.StringDictionaryFromJsonCollection(c);
                case '"':
                    return Reader.StringDictionaryFromJsonString(c);
                default:
                    Current = Reader.StringFromJsonObject(c); if (Current.ToLower() == "null") return null; else throw new Exception("zaldarel ReadArray Cannot Cast Object To Array");
            }
        }
        /// <summary>
        /// A quoted value returns its unescaped content. A collection or bare token is skipped
        /// after c.Record() marks the reader, and the result then comes from c.Recorded; the
        /// numeric entries parse that result.
        /// </summary>
        public static string ReadStringWithoutCheckingNull(Stream.IStringReader c)
        {
            Reader.SkipSpace(c);
            switch (c.Current)
            {
                case '[':
                case '(':
                case '{':
                    c.Record();
                    Reader.NullFromJsonCollection(c);
                    break;
                case '"':
                    return Reader.StringFromJsonString(c);
                default:
                    c.Record();
                    Reader.NullFromJsonObject(c);
                    break;
            }
            return c.Recorded;
        }
        /// <summary>
        /// A bare token reading null in any case becomes a C# null; a quoted "null" stays a string.
        /// </summary>
        public static string ReadString(Stream.IStringReader c)
        {
            // Quotedness is checked before reading because ReadStringWithoutCheckingNull consumes
            // the quote; the length test avoids lowercasing longer strings.
            Reader.SkipSpace(c);
            var quoted = c.Current == '"';
            var s = ReadStringWithoutCheckingNull(c);
            return !quoted && s.Length == 4 && s.ToLower() == "null" ? null : s;
        }

        /// <summary>
        /// For a null o, writes the null token and returns true so the caller can return at once;
        /// otherwise writes nothing.
        /// </summary>
        public static bool WriteNull(Stream.IStringWriter stream, object o)
        {
            if (o == null)
            {
                stream.Write("null");
                return true;
            }
            return false;
        }

        #endregion

        #region ** Sub Classes

        /// <summary>
        /// Binds a type to the reader positioned on one item, so the consumer can later fill an
        /// object it created through that type's DeserializeExist.
        /// </summary>
        public class DeserializeExistMember
        {
            public System.Type Type;
            public IStringReader Stream;
            public DeserializeExistMember(System.Type Type, IStringReader Stream)
            {
                this.Type = Type; this.Stream = Stream;
            }
            public DFromInitialized FromInitialized => DeserializeExistSingle;
            /// <summary>
            /// Reads from Stream when invoked, so it must run while the shared reader still sits on
            /// this item; if the type's entry has no DeserializeExist, invoking the null delegate
            /// throws NullReferenceException.
            /// </summary>
            public void DeserializeExistSingle(ref object o) => Json.Serializer[Type].DeserializeExist(Stream, ref o);
        }

        /// <summary>
        /// Adds in-place reading to the array shape; the base constructor still sets SerializeFunc
        /// and DeserializeNew.
        /// </summary>
        public class ExistArray : Json
        {
            public IAsArray Serializer;
            public override DDeserializeExsit DeserializeExist => _DeserializeExsit;
            /// <summary>
            /// Mirrors the base array reader but hands the items to the descriptor's
            /// DeserializeExist with ref o; a bare null token returns and leaves o as it was.
            /// </summary>
            public void _DeserializeExsit(Stream.IStringReader stream, ref object o)
            {
                var s = ReadArray(stream);
                if (s == null) return;
                if (Serializer.DeserializeTypeRequireInitialized == null)
                {//For Auto List Use
                    var types = Serializer.DeserializeType.GetEnumerator();
                    Serializer.DeserializeExist(s.Select(a => Json.Serializer[types.MoveNext() ? types.Current : typeof(object)].DeserializeNew(a)), ref o);
                }
                else
                {//ForCustom Use
                    var types = Serializer.DeserializeTypeRequireInitialized().GetEnumerator();
                    Serializer.DeserializeExist(s.Select(a => types.MoveNext() ? (types.Current.Item2 ?
                        new DeserializeExistMember(types.Current.Item1, a).FromInitialized :
                        Json.Serializer[types.Current.Item1].DeserializeNew(a))
                        : Json.Serializer[typeof(object)].DeserializeNew(a)), ref o);
                }
            }
            /// <summary>
            /// The base constructor runs first, so this field is set after the base delegates
            /// exist; those delegates capture the parameter, not the field.
            /// </summary>
            public ExistArray(IAsArray Serializer) : base(Serializer) => this.Serializer = Serializer;
        }
        /// <summary>
        /// Adds in-place reading to the typed-key dictionary shape, reusing the base member
        /// helpers; a bare null token leaves o as it was.
        /// </summary>
        public class ExistDictionary : Json
        {
            public IAsDictionary Serializer;
            public override DDeserializeExsit DeserializeExist => _DeserializeExsit;
            public void _DeserializeExsit(Stream.IStringReader stream, ref object o)
            {
                var s = ReadArray(stream);
                if (s == null) return;
                if (Serializer.DeserializeTypeRequireInitialized == null)
                    Serializer.DeserializeExist(DeserializeNewMembers(s, Serializer), ref o);
                else Serializer.DeserializeExist(DeserializeExistMembers(s, Serializer, Serializer.DeserializeTypeRequireInitialized()), ref o);
            }
            public ExistDictionary(IAsDictionary Serializer) : base(Serializer) => this.Serializer = Serializer;
        }
        /// <summary>
        /// Adds in-place reading to the string-keyed shape; value types match entries by position,
        /// as in the base reader.
        /// </summary>
        public class ExistStringDictionary : Json
        {
            public IAsStringDictionary Serializer;
            public override DDeserializeExsit DeserializeExist => _DeserializeExsit;
            public void _DeserializeExsit(Stream.IStringReader stream, ref object o)
            {
                var s = ReadStringDictionary(stream);
                if (s == null) return;
                if (Serializer.DeserializeTypeRequireInitialized == null)
                {//For Auto List Use
                    var types = Serializer.DeserializeType.GetEnumerator();
                    Serializer.DeserializeExist(s.Select(a => (a.Item1, Json.Serializer[types.MoveNext() ? types.Current : typeof(object)].DeserializeNew(a.Item2))), ref o);
                }
                else
                {//ForCustom Use
                    var types = Serializer.DeserializeTypeRequireInitialized().GetEnumerator();
                    Serializer.DeserializeExist(s.Select(a => types.MoveNext() ? (types.Current.Item2 ?
                        (a.Item1, (object)new DeserializeExistMember(types.Current.Item1, a.Item2).FromInitialized) :
                        (a.Item1, Json.Serializer[types.Current.Item1].DeserializeNew(a.Item2)))
                        : (a.Item1, Json.Serializer[typeof(object)].DeserializeNew(a.Item2))), ref o);
                }
            }
            public ExistStringDictionary(IAsStringDictionary Serializer) : base(Serializer) => this.Serializer = Serializer;
        }
        /// <summary>
        /// Adds in-place reading to the conversion shape; unlike the other Exist classes, the
        /// delegate is stored once, chosen in the constructor.
        /// </summary>
        public class ExistType : Json
        {
            public IAsType Serializer;
            /// <summary>
            /// Overriding with a setter makes the assignment stick, where the base property would
            /// discard it.
            /// </summary>
            public override DDeserializeExsit DeserializeExist { get; set; } = null;
            /// <summary>
            /// Reads a new value of DeserializeType and passes it to the descriptor to apply to o.
            /// </summary>
            public void _DeserializeExsit(Stream.IStringReader stream, ref object o)
                => Serializer.DeserializeExist(Json.Serializer[Serializer.DeserializeType].DeserializeNew(stream), ref o);
            /// <summary>
            /// Passes a callback so the descriptor can fill an intermediate it creates itself.
            /// </summary>
            public void _DeserializeExsitFromInitialized(Stream.IStringReader stream, ref object o)
                => Serializer.DeserializeExist(new DeserializeExistMember(Serializer.DeserializeType, stream).FromInitialized, ref o);
            public ExistType(IAsType Serializer) : base(Serializer)
            {
                this.Serializer = Serializer;
                DeserializeExist = Serializer.RequireInitialized ? _DeserializeExsitFromInitialized : _DeserializeExsit;
            }
        }
        /// <summary>
        /// Holds the text of one value read with ReadString so the target type can be chosen later;
        /// a quoted value keeps its unescaped content without quotes, and a bare null token leaves
        /// s null.
        /// </summary>
        public struct Object : IObject
        {
            public string s;
            public Object(Stream.IStringReader stream)
            {
                s = ReadString(stream);
            }
            /// <summary>
            /// The reader is looked up first, so an unsupported type throws even when s is null;
            /// null or empty text then gives null, and otherwise s is parsed from its start with a
            /// fresh reader. E.g. the text 12 taken from a quoted "12" converts with
            /// To(typeof(int)) to 12.
            /// </summary>
            public object To(Type tyoe)
            {
                var F = Serializer[tyoe].DeserializeNew;
                if (F == null) throw new Exception("zaldarel Json: The Type Do Not Support DeserializeNew");
                if (s == null || s.Length == 0) return null;
                Stream.StringReader.FromString S = new StringReader.FromString(s);
                S.MoveNext();
                return F(S);
            }
            /// <summary>
            /// Casts the boxed result; for a value type T, a null result fails the unboxing cast.
            /// </summary>
            public T To<T>() => (T)To(typeof(T));
            /// <summary>
            /// In-place form of To; null or empty text leaves o unchanged.
            /// </summary>
            public void To(Type tyoe, ref object o)
            {
                var F = Serializer[tyoe].DeserializeExist;
                if (F == null) throw new Exception("zaldarel Json: The Type Do Not Support DeserializeExist");
                if (s == null || s.Length == 0) return;
                Stream.StringReader.FromString S = new StringReader.FromString(s);
                S.MoveNext();
                F(S, ref o);
            }
        }
        #endregion

        #region** "Reader"-«Writer»
        /// <summary>
        /// Character-level scanners over an IStringReader. Apart from at end of input, they leave
        /// the reader on the first character they did not consume, which is what lets them be
        /// chained.
        /// </summary>
        public class Reader
        {
            /// <summary>
            /// Yields the characters of a quoted string, with the reader starting on the opening
            /// quote. A backslash passes the next character on unchanged, e.g. \" gives " and \n
            /// gives n. It stops after the closing quote, leaving the reader past it, or at end of
            /// input.
            /// </summary>
            /// <summary>
            /// The character that an escape letter stands for, as JsonToStream writes them; any
            /// other character stands for itself.
            /// </summary>
            static char Unescape(char c) => c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', 'f' => '\f', 'b' => '\b', _ => c };
            /// <summary>
            /// Lazy: c advances only as characters are pulled, so a caller that stops early leaves
            /// c inside the string. Escapes go through Unescape, e.g. a backslash followed by t
            /// yields a tab.
            /// </summary>
            public static IEnumerable<char> EnumerateCharFromJsonString(Stream.IStringReader c)
            {
                while (c.MoveNext())
                    switch (c.Current)
                    {
                        case '\\':
                            if (c.MoveNext() == false) yield break;
                            yield return Unescape(c.Current);
                            break;
                        case '\"':
                            // The closing quote is stepped over; reaching end of input right after
                            // it is not an error.
                            if (c.MoveNext()) { }
                            yield break;
                        default:
                            yield return c.Current;
                            break;
                    }
            }

            /// <summary>
            /// The string's content is read through a second reader and parsed as an array, e.g.
            /// the quoted text [1,2] gives items 1 and 2, and empty content gives null. The outer
            /// reader advances only as the items are consumed.
            /// </summary>
            public static IEnumerable<IStringReader> ArrayFromJsonString(Stream.IStringReader c)
            {
                var reader = new StringReader.FromEnumerator(EnumerateCharFromJsonString(c));
                return reader.MoveNext() ? ReadArray(reader) : null;
            }
            /// <summary>
            /// Yields c itself, positioned on each item, and never moves over an item, so the
            /// consumer must read each one before asking for the next, or the same item is yielded
            /// again. Colons and commas count alike, and an item may start with space, which the
            /// item readers skip themselves. Any closer ends the list, and c is stepped past it.
            /// </summary>
            public static IEnumerable<IStringReader> ArrayFromJsonCollection(Stream.IStringReader c)
            {
                c.MoveNext();
                while (true)
                {
                    SkipSpace(c);
                    switch (c.Current)
                    {
                        case ')':
                        case ']':
                        case '}':
                            c.MoveNext();
                            yield break;
                        case ':':
                        case ',':
                            if (c.MoveNext())
                            {
                                yield return c;
                                break;
                            }
                            yield break;
                        default:
                            yield return c;
                            break;
                    }
                }
            }

            //«public--require for CTable--»
            public static void SkipSpace(Stream.IStringReader c)
            {
                do
                {
                    switch (c.Current)
                    {
                        case ' ':
                        case '\n':
                        case '\r':
                        case '\t':
                        case '\f':
                            break;
                        default:
                            return;
                    }
                } while (c.MoveNext());
            }

            /// <summary>
            /// Moves to the delimiter ending a bare token without consuming it, so the enclosing
            /// loop sees the comma, colon or closer.
            /// </summary>
            public static void NullFromJsonObject(Stream.IStringReader c)
            {
                do
                {
                    switch (c.Current)
                    {
                        case ' ':
                        case '\n':
                        case '\r':
                        case '\t':
                        case '\f':
                        case ']':
                        case '}':
                        case ',':
                        case ':':
                        case ')':
                            return;
                        default:
                            break;
                    }
                } while (c.MoveNext());
            }
            /// <summary>
            /// Starts on the opening quote; a backslash skips the next character, so an escaped
            /// quote does not end the string.
            /// </summary>
            public static void NullFromJsonString(Stream.IStringReader c)
            {
                while (c.MoveNext())
                    switch (c.Current)
                    {
                        case '\\':
                            if (c.MoveNext() == false) return;
                            break;
                        case '\"':
                            if (c.MoveNext()) { }
                            return;
                        default:
                            break;
                    }
            }
            /// <summary>
            /// Skips a collection, recursing through ReadNull for nested values; any of ] } )
            /// closes it, whatever the opener was.
            /// </summary>
            public static void NullFromJsonCollection(Stream.IStringReader c)
            {
                c.MoveNext();
                while (true)
                {
                    SkipSpace(c);
                    switch (c.Current)
                    {
                        case ']':
                        case '}':
                        case ')':
                            c.MoveNext();
                            return;
                        case ',':
                        case ':':
                            if (c.MoveNext()) break;
                            return;
                        default:
                            ReadNull(c);
                            break;
                    }
                }
            }

            public static IEnumerable<(string Key, IStringReader Element)> StringDictionaryFromJsonString(Stream.IStringReader c)
            {
                var reader = new StringReader.FromEnumerator(EnumerateCharFromJsonString(c));
                return reader.MoveNext() ? ReadStringDictionary(reader) : null;
            }
            /// <summary>
            /// Walks a collection as key, colon, value. A key is read with ReadString at the start
            /// or after a comma; a colon yields the pending key with c on the value, which the
            /// consumer must read before continuing, then clears the key, so a value without a key
            /// gets null. E.g. {"a":1,"b":2} yields ("a", reader at 1) and ("b", reader at 2).
            /// </summary>
            public static IEnumerable<(string, IStringReader)> StringDictionaryFromJsonCollection(Stream.IStringReader c)
            {
                c.MoveNext();
                string CurrentKey = null;
                while (true)
                {
                    SkipSpace(c);
                    switch (c.Current)
                    {
                        case ']':
                        case '}':
                        case ')':
                            c.MoveNext();
                            yield break;
                        case ',':
                            if (c.MoveNext()) CurrentKey = ReadString(c);
                            else yield break;
                            break;
                        case ':':
                            if (c.MoveNext()) yield return (CurrentKey, c);
                            else yield break;
                            CurrentKey = null;
                            break;
                        default:
                            CurrentKey = ReadString(c);
                            break;
                    }
                }
            }
            /// <summary>
            /// Collects characters up to a space or delimiter and leaves c on it, e.g. null] gives
            /// null with c on the bracket; at end of input the whole rest is returned.
            /// </summary>
            public static string StringFromJsonObject(Stream.IStringReader c)
            {
                string Current = "";
                do
                {
                    switch (c.Current)
                    {
                        case ' ':
                        case '\n':
                        case '\r':
                        case '\t':
                        case '\f':
                        case ']':
                        case '}':
                        case ',':
                        case ':':
                        case ')':
                            return Current;
                        default:
                            Current += c.Current.ToString();
                            break;
                    }
                } while (c.MoveNext());
                return Current;
            }
            /// <summary>
            /// Buffered form of EnumerateCharFromJsonString; an unterminated string or a trailing
            /// backslash returns the characters read so far.
            /// </summary>
            public static string StringFromJsonString(Stream.IStringReader c)
            {
                List<char> R = new List<char>();
                while (c.MoveNext())
                    switch (c.Current)
                    {
                        case '\\':
                            if (c.MoveNext() == false) return new string(R.ToArray());
                            R.Add(Unescape(c.Current));
                            break;
                        case '\"':
                            if (c.MoveNext()) { }
                            return new string(R.ToArray());
                        default:
                            R.Add(c.Current);
                            break;
                    }
                return new string(R.ToArray());
            }
        }
        /// <summary>
        /// Writer-side helper used by the char, string and byte array entries.
        /// </summary>
        public class Writer
        {
            /// <summary>
            /// Escapes text on its way to the wrapped writer; the quotes around a string are
            /// written on the raw writer, not through this one, so they stay unescaped.
            /// </summary>
            public class JsonToStream : Stream.IStringWriter
            {
                public Stream.IStringWriter s;
                /// <summary>
                /// A null writer is replaced by a fresh ToStream, whose text is then read through
                /// Value.
                /// </summary>
                public JsonToStream(Stream.IStringWriter s) { this.s = s ?? new StringWriter.ToStream(null); }
                public string Value => s.Value;
                public void Write(char value)
                {
                    // Backslash, quote and the five control characters listed become two-character
                    // escapes that Unescape maps back; any other character, including other
                    // control characters, is written as it is.
                    switch (value)
                    {
                        case '\\':
                            s.Write(@"\\");
                            break;
                        case '\n':
                            s.Write(@"\n");
                            break;
                        case '\t':
                            s.Write(@"\t");
                            break;
                        case '\r':
                            s.Write(@"\r");
                            break;
                        case '\f':
                            s.Write(@"\f");
                            break;
                        case '\b':
                            s.Write(@"\b");
                            break;
                        case '\"':
                            s.Write(@"\""");
                            break;
                        default:
                            s.Write(value);
                            break;
                    }
                }
                public void Write(string value)
                {
                    foreach (var c in value)
                        Write(c);
                }
            }
        }
        #endregion

        /// <summary>
        /// Cache of Json entries keyed by Type; entries are created on first lookup and reused
        /// after that.
        /// </summary>
        public class CSerializer
        {
            Dictionary<Type, Json> Serializer = new Dictionary<Type, Json>();

            Json Add(Type type, Json serializer)
            {
                // Dictionary.Add throws for a type already present, which the indexer avoids by
                // calling this only after a ContainsKey miss.
                Serializer.Add(type, serializer);
                return serializer;
            }
            /// <summary>
            /// On a miss, picks a builder from the type's TypeCode; types without a fixed entry
            /// fall to the descriptor from Serialization.Serialize.
            /// </summary>
            public Json this[Type type]
            {
                get
                {
                    Json JsonSerializer;
                    if (Serializer.ContainsKey(type)) JsonSerializer = Serializer[type];
                    else switch (System.Type.GetTypeCode(type))
                        {
                            case TypeCode.Byte:
                                // The integer entries use ToString() and Parse without a culture
                                // argument, so they follow the current culture; a bare null token
                                // reads as a C# null.
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((byte)o).ToString()),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return byte.Parse(s); }
                                    )
                                );
                                break;
                            case TypeCode.Boolean:
                                // Reads the token, quoted or bare, and matches it in any case:
                                // true, false, and null, which gives false; anything else throws.
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((bool)o) ? "true" : "false"),
                                    DeserializeNew: (stream) =>
                                    {
                                        string Current;
                                        Current = ReadStringWithoutCheckingNull(stream);
                                        //忽略大小写
                                        if (Current.Length == 4)
                                            switch (Current.ToLower())
                                            {
                                                case "true": return true;
                                                case "null": return false;
                                            }
                                        else if (Current.Length == 5)
                                            if (Current.ToLower() == "false") return false;
                                        throw new Exception("Json Derializer Boolean: Convert Bool Fail");
                                    }
                                    )
                                );
                                break;
                            case TypeCode.Char:
                                // Reading unescapes and requires exactly one character, e.g. "a"
                                // gives 'a' and "ab" throws.
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) =>
                                    {
                                        // The char is quoted and escaped, as a string of length 1.
                                        stream.Write('\"');
                                        // The char goes through the escaping writer, so a quote or
                                        // backslash becomes an escape, while the surrounding
                                        // quotes are written raw.
                                        new Writer.JsonToStream(stream).Write(((char)o));
                                        stream.Write('\"');
                                    },

                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; if (s.Length != 1) throw new Exception("Json Derializer Char: Json Length Not 1"); return s[0]; }
                                    )
                                );
                                break;
                            case TypeCode.Double:
                                // The floating-point entries use the invariant culture both ways,
                                // so the decimal separator is a period.
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((double)o).ToString(CultureInfo.InvariantCulture)),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return double.Parse(s, CultureInfo.InvariantCulture); }
                                    )
                                );
                                break;
                            case TypeCode.Single:
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((float)o).ToString(CultureInfo.InvariantCulture)),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return float.Parse(s, CultureInfo.InvariantCulture); }
                                    )
                                );
                                break;
                            case TypeCode.Int64:
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((long)o).ToString()),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return long.Parse(s); }
                                    )
                                );
                                break;
                            case TypeCode.Int32:
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((int)o).ToString()),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return int.Parse(s); }
                                    )
                                );
                                break;
                            case TypeCode.Int16:
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((short)o).ToString()),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return short.Parse(s); }
                                    )
                                );
                                break;
                            case TypeCode.UInt64:
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((ulong)o).ToString()),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return ulong.Parse(s); }
                                    )
                                );
                                break;
                            case TypeCode.UInt32:
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((uint)o).ToString()),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return uint.Parse(s); }
                                    )
                                );
                                break;
                            case TypeCode.UInt16:
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) => stream.Write(((ushort)o).ToString()),
                                    DeserializeNew: (stream) => { var s = ReadString(stream); if (s == null) return null; return ushort.Parse(s); }
                                    )
                                );
                                break;
                            case TypeCode.String:
                                // Null writes the null token, and other text is quoted and
                                // escaped. Reading uses ReadString, so a bare null gives a C# null
                                // while a quoted one stays text.
                                JsonSerializer = Add(type,
                                    new Json
                                    (
                                    Serialize: (o, stream, indent) =>
                                    {
                                        if (WriteNull(stream, o)) return;
                                        stream.Write('\"');
                                        new Writer.JsonToStream(stream).Write((string)o);
                                        stream.Write('\"');
                                    },
                                    DeserializeNew: (stream) => { return ReadString(stream); }
                                    )//其他和Object使用同一个读法
                                );
                                break;
                            default:
                                // Byte arrays are written as base64 through the escaping writer
                                // with no quotes around it, and read back with ReadString, which
                                // takes the quoted or bare form.
                                if (type == typeof(byte[]))//Bytes
                                {
                                    JsonSerializer = Add(type,
                                        new Json
                                        (
                                        Serialize: (o, stream, indent) => { if (!WriteNull(stream, o)) new Writer.JsonToStream(stream).Write(((byte[])o).ToBase64()); },
                                        DeserializeNew: (stream) => ReadString(stream).FromBase64()
                                        )
                                    );
                                }
                                else if (type == typeof(object) || type == typeof(global::zaldarel.Serialize.Object))
                                {
                                    // Writing dispatches on the runtime type of o; reading keeps
                                    // the raw value in an Object struct for later conversion with
                                    // To.
                                    JsonSerializer = Add(type,
                                        new Json((o, stream, indent) => { if (o == null) stream.Write("null"); else Json.Serializer[o.GetType()].SerializeFunc(o, stream, indent); },
                                        (stream) => new Object(stream))
                                    );
                                }
                                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                                {
                                    // Nullable<T> delegates to the entry for T; on reading, the
                                    // value goes through Object, so a null token yields null
                                    // without being parsed as T.
                                    var NoneNullableType = type.GetGenericArguments()[0];
                                    JsonSerializer = Add(type, new Json((o, stream, indent) =>
                                    {
                                        if (o == null) { stream.Write("null"); return; }
                                        var F = Json.Serializer[NoneNullableType].SerializeFunc;
                                        F(o, stream, indent);
                                    }, stream =>
                                    {
                                        var v = new Object(stream);
                                        return v.To(NoneNullableType);
                                    }));
                                }
                                else
                                {
                                    // The descriptor's shape decides the entry. The checks run in
                                    // this order, so a descriptor implementing several shape
                                    // interfaces is treated as the first one matched; an Exist
                                    // subclass is used when the descriptor supports
                                    // DeserializeExist.
                                    var a = Serialization.Serialize.Serializer[type];
                                    if (a is IAsStringDictionary _asDictionary)
                                        JsonSerializer = (_asDictionary.DeserializeExist == null) ? Add(type, new Json(_asDictionary))
                                            : Add(type, new ExistStringDictionary(_asDictionary));
                                    else if (a is IAsDictionary asDictionary)
                                        JsonSerializer = (asDictionary.DeserializeExist == null) ? Add(type, new Json(asDictionary))
                                            : Add(type, new ExistDictionary(asDictionary));
                                    else if (a is IAsArray asArray)
                                    {
                                        JsonSerializer = (asArray.DeserializeExist == null) ? Add(type, new Json(asArray))
                                            : Add(type, new ExistArray(asArray));
                                    }
                                    else if (a is IAsType asType)
                                    {
                                        // A conversion with no Serialize but a target type is an
                                        // alias: the target type's entry itself is stored under
                                        // this type too.
                                        if (asType.Serialize == null && asType.DeserializeType != null) JsonSerializer = Add(type, Json.Serializer[asType.DeserializeType]);
                                        else JsonSerializer = (asType.DeserializeExist == null) ? Add(type, new Json(asType))
                                            : Add(type, new ExistType(asType));
                                    }
                                    else throw new Exception("zaldarel Binary: Cannot Auto Generate Serializer");
                                }
                                break;
                        }
                    return JsonSerializer;
                }
                set
                {
                    // Replaces or adds an entry, so a custom entry set before the first lookup
                    // stops one being built. Composite entries index the registry on each call, so
                    // a replacement applies to them at once, while an alias stored for a
                    // conversion shape keeps the instance it was given.
                    if (Serializer.ContainsKey(type))
                        Serializer[type] = value;
                    else Serializer.Add(type, value);
                }
            }
        }
    }
}
