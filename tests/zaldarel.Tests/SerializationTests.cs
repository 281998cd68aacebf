/*
 * Round-trip tests for the zaldarel serializers: the binary and JSON stream APIs, the older Json
 * and Binary classes, run-time registrations, type conversion, reflection helpers, character
 * streams and delegate building. The sample classes before the test class cover several cases:
 * members marked with [Serialize] (Person), unmarked public fields (Plain), a struct, types that
 * choose their own wire shape (Temperature, DictObj, Scores) and types registered at run time
 * (Money, Bag). P() builds one Person whose exact binary and JSON forms are pinned in PersonHex
 * and PersonJson, and AssertAnn checks every decoded copy against it. The stream API and the older
 * Binary class must both produce PersonHex, so they share one byte format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Fractions;
using Xunit;
using zaldarel;

/// <summary>
/// Only members marked [Serialize] are written. NotSerialized is left out and comes back null after
/// a round trip rather than "x", so decoding does not run the field initializers.
/// </summary>
public class Person
{
    [Serialize] public string Name;
    /// <summary>
    /// Age is an auto-property, and the expected JSON puts it ahead of Name although Name is
    /// declared first.
    /// </summary>
    [Serialize] public int Age { get; set; }
    [Serialize] public List<int> Scores = new List<int>();
    [Serialize] public Dictionary<string, double> Weights = new Dictionary<string, double>();
    [Serialize] public int[] Tags;
    public string NotSerialized = "x";
}
/// <summary>
/// Plain has no [Serialize] marks, yet BinaryRoundTripOnStreams carries X, Y and Map.
/// </summary>
public class Plain { public int X; public string Y; public Dictionary<int, string> Map = new Dictionary<int, string>(); }
public struct Pt { public int X; public int Y; }
/// <summary>
/// Temperature is written as its bare double, so its JSON is a plain number with no object braces.
/// </summary>
public class Temperature : ISerializeAsType<double> { public double C; public Temperature(double c) { C = c; } public double Serialize => C; }
public class Money { public long Cents; }
public class Bag { public List<int> Items; }
/// <summary>
/// DictObj chooses its own key/value pairs. S is yielded only when it is non-null, which is why
/// {"A":3} has no S key.
/// </summary>
public class DictObj : ISerializeAsDictionary
{
    public int A;
    public string S;
    public IEnumerable<(string, object)> Serialize { get { yield return ("A", A); if (S != null) yield return ("S", S); } }
    /// <summary>
    /// FromPairs is marked as the builder used for decoding. It is private and static, so only
    /// reflection can reach it.
    /// </summary>
    [Deserialize]
    static object FromPairs(IEnumerable<(string k, object v)> e)
    {
        var d = new DictObj();
        // A value can arrive either as a Serialize.IObject that still needs converting to the
        // member type or as a value that is already built, so both keys handle both forms. Keys
        // other than A and S are ignored.
        foreach (var (k, v) in e)
            if (k == "A") d.A = v is Serialize.IObject o ? o.To<int>() : Convert.ToInt32(v);
            else if (k == "S") d.S = v is Serialize.IObject o ? o.To<string>() : (string)v;
        return d;
    }
}
public class Cell { public int X; public int Y { get; set; } }
/// <summary>
/// Scores is serialized as string-to-int pairs taken from D. The private constructor that takes
/// those pairs can only be reached through reflection.
/// </summary>
public class Scores : ISerializeAsDictionary<int>
{
    public Dictionary<string, int> D = new Dictionary<string, int>();
    public Scores() { }
    Scores(IEnumerable<(string, int)> e) { foreach (var (k, v) in e) D[k] = v; }
    public IEnumerable<(string, int)> Serialize => D.Select(p => (p.Key, p.Value));
}
/// <summary>
/// When O is null, the JSON writes "O":null instead of dropping the key.
/// </summary>
public class Holder { public object O; }

public class SerializationTests
{
    /// <summary>
    /// BitConverter.ToString gives upper-case hex pairs joined by dashes, which is the form of
    /// every expected byte string here.
    /// </summary>
    static string Hex(IEnumerable<byte> b) => BitConverter.ToString(b.ToArray());
    /// <summary>
    /// NotSerialized is set to "changed" so that a round trip can show it is not carried.
    /// </summary>
    static Person P() => new Person { Name = "Ann", Age = 30, Scores = { 1, 2, 3 }, Weights = { { "a", 1.5 }, { "b", 2 } }, Tags = new[] { 7, 8 }, NotSerialized = "changed" };
    const string PersonHex = "01-00-00-00-1E-01-00-00-00-03-41-6E-6E-01-00-00-00-03-00-00-00-01-00-00-00-02-00-00-00-03-01-00-00-00-02-01-00-00-00-01-61-3F-F8-00-00-00-00-00-00-01-00-00-00-01-62-40-00-00-00-00-00-00-00-01-00-00-00-02-00-00-00-07-00-00-00-08";
    const string PersonJson = "{\"Age\":30,\"Name\":\"Ann\",\"Scores\":[1,2,3],\"Weights\":{\"a\":1.5,\"b\":2},\"Tags\":[7,8]}";
    /// <summary>
    /// Checks each [Serialize] member. NotSerialized is checked separately where a test needs it.
    /// </summary>
    static void AssertAnn(Person q)
    {
        Assert.Equal(("Ann", 30), (q.Name, q.Age));
        Assert.Equal(new[] { 1, 2, 3 }, q.Scores);
        Assert.Equal(new Dictionary<string, double> { { "a", 1.5 }, { "b", 2 } }, q.Weights);
        Assert.Equal(new[] { 7, 8 }, q.Tags);
    }

    [Fact]
    public void BinaryRoundTripOnStreams()
    {
        var bytes = P().ToByteStream();
        Assert.Equal(PersonHex, Hex(bytes));
        var q = bytes.FromByteStream<Person>();
        AssertAnn(q);
        Assert.Null(q.NotSerialized);
        var plain = new Plain { X = 5, Y = "hi", Map = { { 1, "one" } } }.ToByteStream();
        Assert.Equal("01-00-00-00-05-01-00-00-00-02-68-69-01-00-00-00-01-00-00-00-01-01-00-00-00-03-6F-6E-65", Hex(plain));
        Assert.Equal("one", plain.FromByteStream<Plain>().Map[1]);
        Assert.Equal("00-00-01-02", Hex(258.ToByteStream()));
        Assert.Equal("01-00-00-00-02-61-62", Hex("ab".ToByteStream()));
        // A null has no run-time type, so the declared type is passed in to pick the encoding.
        Assert.Equal("00", Hex(((object)null).ToByteStream(typeof(string))));
        Assert.Equal("3F-F8-00-00-00-00-00-00", Hex(1.5.ToByteStream()));
        Assert.Equal("00-00-00-01-00-00-00-02", Hex(new Pt { X = 1, Y = 2 }.ToByteStream()));
        Assert.Equal(2, new byte[] { 0, 0, 0, 1, 0, 0, 0, 2 }.FromByteStream<Pt>().Y);
        Assert.Equal(new float[] { 1, 2, 3 }, new float[] { 1, 2, 3 }.ToByteStream().FromByteStream<float[]>());
    }

    [Fact]
    public void JsonOnStreams()
    {
        var p = P();
        Assert.Equal(PersonJson, p.ToJsonStream());
        // Passing true asks for indentation. Inner lists and dictionaries stay on one line, unlike
        // the older Json indent checked in OlderJson.
        var indented = p.ToJsonStream(null, true);
        Assert.Equal("{\r\n\t\"Age\": 30,\r\n\t\"Name\": \"Ann\",\r\n\t\"Scores\": [1, 2, 3],\r\n\t\"Weights\": {\"a\": 1.5, \"b\": 2},\r\n\t\"Tags\": [7, 8]\r\n}", indented);
        AssertAnn(PersonJson.FromJsonStream<Person>());
        AssertAnn(indented.FromJsonStream<Person>());
        // Integer keys are written without quotes here, while Json.ToJson quotes them in
        // OlderJson.
        Assert.Equal("{1:11,2:22}", new Dictionary<int, int> { { 1, 11 }, { 2, 22 } }.ToJsonStream());
        Assert.Equal("[1,null,3]", new List<double?> { 1, null, 3 }.ToJsonStream());
        Assert.Equal("\"a\\\"b\\\\c\\n\"", "a\"b\\c\n".ToJsonStream());
        Assert.Equal(6, "[1,2,3]".FromJsonStream<int[]>().Sum());
        Assert.Null("null".FromJsonStream<Person>());
        // The comma element must come back as a char and must not act as a separator.
        Assert.Equal(new[] { 'a', ',', 'b' }, new[] { 'a', ',', 'b' }.ToJsonStream().FromJsonStream<char[]>());
        // The string "null" is written quoted, so it reads back as text and not as a null
        // reference.
        Assert.Equal("null", "null".ToJsonStream().FromJsonStream<string>());
        Assert.Equal("null", ((byte[])null).ToJsonStream(typeof(byte[])));
        Assert.Equal("a\nb\tc\r", "a\nb\tc\r".ToJsonStream().FromJsonStream<string>());
        Assert.Equal("{\"O\":null}", new Holder().ToJsonStream());
        // Encoding through the declared interface type IList<int> still gives a plain array.
        Assert.Equal("[1,2]", new List<int> { 1, 2 }.ToJsonStream(typeof(IList<int>)));
        var s = new Scores { D = { { "a", 1 }, { "b", 2 } } };
        // Scores round-trips on both stacks, with D rebuilt from the pairs it wrote.
        Assert.Equal(s.D, s.ToJsonStream().FromJsonStream<Scores>().D);
        Assert.Equal(s.D, s.ToByteStream().FromByteStream<Scores>().D);
    }

    [Fact]
    public void SelfTestPrintsNoFail()
    {
        // Console.Out is swapped for a StringWriter to capture the self-test output. It is
        // restored in finally, so a tester that throws cannot leave later tests writing into w.
        var old = Console.Out;
        var w = new System.IO.StringWriter();
        Console.SetOut(w);
        try
        {
            zaldarel.Serialization.Tester.BinaryStream.TestAndPrintAll();
            zaldarel.Serialization.Tester.JsonStream.TestAndPrintAll();
            zaldarel.Serialization.Tester.JsonStreamIndent.TestAndPrintAll();
        }
        finally { Console.SetOut(old); }
        var lines = w.ToString().Split('\n');
        Assert.DoesNotContain(lines, l => l.Contains("Fail"));
        // One "Derialize End" line is expected from each of the three testers, so a count of 3
        // shows every run reached that point.
        Assert.Equal(3, lines.Count(l => l.Contains("Derialize End")));
    }

    [Fact]
    public void TypeDeclaringItsShape()
    {
        Assert.Equal("21.5", new Temperature(21.5).ToJsonStream());
        Assert.Equal("40-35-80-00-00-00-00-00", Hex(new Temperature(21.5).ToByteStream()));
        Assert.Equal(21.5, "21.5".FromJsonStream<Temperature>().C);
    }

    [Fact]
    public void CustomRegistration()
    {
        // Money is registered as a string: 250 cents becomes "250c", and reading strips the
        // trailing c, so "99c" gives 99.
        zaldarel.Serializer.Add<Money, string>(m => m.Cents + "c", s => new Money { Cents = long.Parse(s.TrimEnd('c')) });
        Assert.Equal("\"250c\"", new Money { Cents = 250 }.ToJsonStream());
        Assert.Equal("01-00-00-00-04-32-35-30-63", Hex(new Money { Cents = 250 }.ToByteStream()));
        Assert.Equal(99, "\"99c\"".FromJsonStream<Money>().Cents);
        // Bag is registered as a sequence of int. The reader receives either the existing Bag or
        // null, hence b ??= new Bag() before Items is replaced.
        zaldarel.Serializer.Add<Bag, int>(b => b.Items, (b, it) => { b ??= new Bag(); b.Items = it.ToList(); return b; });
        var bytes = new Bag { Items = new List<int> { 4, 5 } }.ToByteStream();
        Assert.Equal("01-00-00-00-02-00-00-00-04-00-00-00-05", Hex(bytes));
        Assert.Equal("[4,5]", new Bag { Items = new List<int> { 4, 5 } }.ToJsonStream());
        Assert.Equal(new[] { 4, 5 }, bytes.FromByteStream<Bag>().Items);
        object o = new Bag();
        // Passing o by ref decodes into the Bag already held in o. The JSON call that follows
        // refills the same object with 8 and 9.
        bytes.FromByteStream(typeof(Bag), ref o);
        Assert.Equal(new[] { 4, 5 }, ((Bag)o).Items);
        "[8,9]".FromJsonStream(typeof(Bag), ref o);
        Assert.Equal(new[] { 8, 9 }, ((Bag)o).Items);
    }

    [Fact]
    public void OlderJson()
    {
        var p = P();
        Assert.Equal(PersonJson, Json.ToJson(p));
        // Unlike the stream JSON, this indent puts each Weights entry on its own line, one tab
        // deeper.
        Assert.Equal("{\r\n\t\"Age\": 30,\r\n\t\"Name\": \"Ann\",\r\n\t\"Scores\": [1, 2, 3],\r\n\t\"Weights\": {\r\n\t\t\"a\": 1.5,\r\n\t\t\"b\": 2\r\n\t},\r\n\t\"Tags\": [7, 8]\r\n}", Json.ToJson(p, true));
        var q = Json.FromJson<Person>("{\"Name\":\"Bob\",\"Age\":4,\"Scores\":[9],\"Weights\":{\"z\":0.25},\"Tags\":[]}");
        Assert.Equal(("Bob", 4, 9, 0.25, 0), (q.Name, q.Age, q.Scores.Single(), q.Weights["z"], q.Tags.Length));
        Assert.Equal("{\"1\":\"a\"}", Json.ToJson(new Dictionary<int, string> { { 1, "a" } }));
        // A value tuple is written as a JSON array of its items.
        Assert.Equal("[1,\"x\"]", Json.ToJson((1, "x")));
        Assert.Equal(6, Json.FromJson<int[]>("[1, 2,3]").Sum());
        Assert.Null(Json.FromJson<Person>("{\"Name\":null}").Name);
        Assert.Equal("Ab", Json.FromJson<string>("\"\\u0041b\""));
        Assert.Equal("[\r\n\tnull,\r\n\t{\r\n\t\t\"X\": 0,\r\n\t\t\"Y\": 0\r\n\t}\r\n]", Json.ToJson(new List<Pt?> { null, new Pt() }, true));
        // Numbers keep the dot under a culture whose decimal separator is a comma.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // InvariantCulture is read-only, so a clone is changed to use a comma decimal separator.
        // The finally restores the thread's culture for later tests.
        var comma = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        System.Globalization.CultureInfo.CurrentCulture = comma;
        // Both writing 1.5 and parsing 2.25 must ignore the comma culture.
        try { Assert.Equal(("[1.5]", 2.25), (Json.ToJson(new[] { 1.5 }), Json.FromJson<double>("2.25"))); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void OlderBinary()
    {
        Assert.Equal("00-00-00-00-00-00-00-01", Hex(Binary.ToByte(1L)));
        Assert.Equal(256, Binary.FromByte<long>(new byte[] { 0, 0, 0, 0, 0, 0, 1, 0 }));
        // é takes two bytes in UTF-8, so this case covers a character wider than one byte.
        Assert.Equal("01-00-00-00-03-68-C3-A9", Hex("hé".ToByte()));
        var b = P().ToByte();
        Assert.Equal(PersonHex, Hex(b));
        AssertAnn(b.FromByte<Person>());
        // A null byte array decodes to a null Person instead of throwing.
        Assert.Null(((byte[])null).FromByte<Person>());
    }

    [Fact]
    public void ObjectToDictionaryAndBack()
    {
        var p = P();
        // ToDictionary holds the member values themselves; Assert.Same shows Scores is the same
        // list, not a copy.
        var d = p.ToDictionary();
        Assert.Equal(new[] { "Age", "Name", "Scores", "Tags", "Weights" }, d.Keys.OrderBy(k => k));
        Assert.Same(p.Scores, d["Scores"]);
        // Only Name and Age are given. Scores stays null instead of the initializer's empty list,
        // so this Person is also built without running initializers.
        var q = new Dictionary<string, object> { { "Name", "Z" }, { "Age", 9 } }.FromDictionary<Person>();
        Assert.Equal(("Z", 9), (q.Name, q.Age));
        Assert.Null(q.Scores);
    }

    [Fact]
    public void DictionaryShapedTypeOnTheOlderStack()
    {
        var b = new DictObj { A = 3 }.ToByte();
        // S is null here and is not yielded, so only the A pair is encoded.
        Assert.Equal("01-01-00-00-00-01-41-01-00-00-00-04-00-00-00-03", Hex(b));
        Assert.Equal(3, b.FromByte<DictObj>().A);
        // With S set, both pairs round-trip.
        Assert.Equal((3, "hi"), new DictObj { A = 3, S = "hi" }.ToByte().FromByte<DictObj>() is var r ? (r.A, r.S) : default);
        Assert.Equal("{\"A\":3}", Json.ToJson(new DictObj { A = 3 }));
        Assert.Equal(3, Json.FromJson<DictObj>("{\"A\":3}").A);
    }

    [Fact]
    public void TypeConversion()
    {
        // Converting 3.9 to int truncates it to 3. Converting 70000 to ushort wraps around: 70000
        // − 65536 = 4464.
        Assert.Equal(3, 3.9.To<double, int>());
        Assert.Equal(4464, 70000.To<int, ushort>());
        Assert.Equal(42, "42".To<string, int>());
        Assert.Equal("5", 5.To<int, string>());
        Assert.Equal(17, typeof(string).ToFunc(typeof(int))("17"));
        // Members convert to a text signature made of access, return type, declaring type, name
        // and parameters.
        Assert.Equal("public String String::Substring(Int32 startIndex)", typeof(string).GetMethod("Substring", new[] { typeof(int) }).To<MethodInfo, string>());
        Assert.Equal("public String Person::Name", typeof(Person).GetField("Name").To<FieldInfo, string>());
        // Init is called before the Fraction conversions: 1/4 gives 0.25, and the short 3 gives
        // Fraction 3.
        zaldarel.zaldarel.Init();
        Assert.Equal(0.25, Cast<Fraction, double>.To(new Fraction(1, 4)));
        Assert.Equal(new Fraction(3), Cast<short, Fraction>.To(3));
    }

    [Fact]
    public void ReflectionHelpers()
    {
        // Looking up the declared name Age finds the auto-property's hidden backing field, and
        // DeclaringName maps that field back to Age.
        var f = typeof(Person).GetFieldByDeclaringName("Age");
        Assert.Equal("<Age>k__BackingField", f.Name);
        Assert.Equal("Age", f.DeclaringName());
        Assert.True(f.IsAutoField());
        // int? and a reference type such as string count as nullable; int does not.
        Assert.Equal((false, true, true), (typeof(int).IsNullable(), typeof(int?).IsNullable(), typeof(string).IsNullable()));
        Assert.Equal(typeof(int), typeof(List<int>).EnumerateItemType());
        Assert.Null(typeof(int).EnumerateItemType());
        // A non-generic collection such as ArrayList reports object as its item type, while a
        // non-enumerable int gives null.
        Assert.Equal(typeof(object), typeof(ArrayList).EnumerateItemType());
        Assert.Equal(typeof(int), typeof(IEnumerable<int>).EnumerateItemType());
        var ageProp = typeof(Person).GetProperty("Age");
        var pp = new Person();
        // The setter and getter built from the property take the target as object, so the value 44
        // passes through both.
        Reflection.MakeSetter(ageProp)(pp, 44);
        Assert.Equal(44, Reflection.MakeGetter(ageProp)(pp));
    }

    [Fact]
    public void CharacterStreams()
    {
        var r = new zaldarel.Stream.StringReader.FromString("abc");
        // Record is called while Current is 'a'. After two more moves Current is 'c' and Recorded
        // is "ab", so recording runs from the marked char up to Current but does not include it.
        r.MoveNext(); r.Record(); r.MoveNext(); r.MoveNext();
        Assert.Equal(('c', "ab"), (r.Current, r.Recorded));
        // Reading from a byte stream decodes UTF-8, so é comes back as a single char.
        var s = new zaldarel.Stream.StringReader.FromStream(new MemoryStream(Encoding.UTF8.GetBytes("héllo")));
        var sb = new StringBuilder();
        while (s.MoveNext()) sb.Append(s.Current);
        Assert.Equal("héllo", sb.ToString());
        var w = new zaldarel.Stream.StringWriter.ToStream();
        w.Write("ab"); w.Write('c');
        Assert.Equal("abc", w.Value);
    }

    [Fact]
    public void DelegatesFromMembers()
    {
        // Field and property readers are built as Func<object, object> from the owner and member
        // types. The property setter below is built as Action<object, object>.
        Assert.Equal(5, zaldarel.Expression.Expression.MakeDelagate<Func<object, object>>(typeof(Cell).GetField("X"), typeof(Cell), typeof(int))(new Cell { X = 5 }));
        Assert.Equal(6, zaldarel.Expression.Expression.MakeDelagate<Func<object, object>>((MemberInfo)typeof(Cell).GetProperty("Y"), typeof(Cell), typeof(int))(new Cell { Y = 6 }));
        var c = new Cell();
        zaldarel.Expression.Expression.MakeDelagate<Action<object, object>>((MemberInfo)typeof(Cell).GetProperty("Y"), typeof(Cell), typeof(int))(c, 9);
        Assert.Equal(9, c.Y);
        Assert.Equal(7, zaldarel.Expression.Expression.MakeDelagate<Func<double, double, double>>(typeof(Math).GetMethod("Max", new[] { typeof(double), typeof(double) }))(2, 7));
        var ctor = typeof(DateTime).GetConstructor(new[] { typeof(int), typeof(int), typeof(int) });
        Assert.Equal(new DateTime(2020, 1, 2), zaldarel.Expression.Expression.MakeDelagate<Func<int, int, int, DateTime>>(ctor)(2020, 1, 2));
        // The constructor takes three ints, so asking for a two-int delegate type gives null
        // instead of throwing.
        Assert.Null(zaldarel.Expression.Expression.MakeDelagate<Func<int, int, DateTime>>(ctor));
        // decimal's op_Addition is found by name, and adding 1.5 and 2 gives 3.5.
        Assert.Equal(3.5m, zaldarel.Expression.Expression.MakeDelagate<Func<decimal, decimal, decimal>>(MemberTypes.Method, true, "op_Addition", null, true)(1.5m, 2m));
        // Open generic methods are closed by inference, also on constructed types.
        var first = typeof(Enumerable).GetMethods().First(m => m.Name == "First" && m.GetParameters().Length == 1);
        Assert.Equal(4, zaldarel.Expression.Expression.MakeDelagate<Func<IEnumerable<int>, int>>(first)(new[] { 4, 5 }));
        var inner = new List<int> { 6 };
        // Here First is closed over List<int>, and the very same list inside the array comes back.
        Assert.Same(inner, zaldarel.Expression.Expression.MakeDelagate<Func<IEnumerable<List<int>>, List<int>>>(first)(new[] { inner }));
    }
}
