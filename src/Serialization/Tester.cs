/*
 * Round-trip checks for serializers. A Tester holds a pair of delegates: one serializes a value as
 * a given type, and the other reads it back as that type. Test compares the result with the
 * original using Equals or a caller-supplied comparison, and TestAndPrint writes a console line
 * when the check fails. TestAndPrintAll runs a fixed set of values through one instance:
 * primitives, a Type, an enum, a class, a struct, arrays, a list, dictionaries and boxed objects.
 * Three static instances bind the delegates to the byte-stream, JSON and indented JSON extension
 * methods.
 */
using System;
using System.Collections.Generic;
using static zaldarel.Serialize;

namespace zaldarel.Serialization {
    public class Tester {
        /// <summary>
        /// Whatever Serializer returns is passed unchanged to Derializer, along with the same Type,
        /// so the two delegates must agree on that intermediate form.
        /// </summary>
        public Func<object, Type, object> Serializer;
        public Func<object, Type, object> Derializer;
        public delegate bool Equation<T>(T a, T b);
        public Tester(Func<object, Type, object> Serializer, Func<object, Type, object> Derializer) {
            this.Serializer = Serializer;
            this.Derializer = Derializer;
        }
        /// <summary>
        /// This overload relies on o.Equals. Arrays, lists and dictionaries only have reference
        /// equality, so they need the generic overload with a comparison.
        /// </summary>
        public bool Test(in object o, Type t) => o.Equals(Derializer(this.Serializer(o, t), t));
        /// <summary>
        /// A null comparison falls back to Equals. Otherwise the read-back value is cast to T,
        /// which throws InvalidCastException if Derializer returns another type.
        /// </summary>
        public bool Test<T>(in T o, Equation<T> comparison) => ((comparison == null) ? o.Equals(Derializer(this.Serializer(o, typeof(T)), typeof(T))) : comparison(o, (T) Derializer(this.Serializer(o, typeof(T)), typeof(T))));
        /// <summary>
        /// The runtime type is used, so a boxed int is tested as int. A null o throws on GetType.
        /// </summary>
        public bool Test(in object o) => Test(o, o.GetType());
        public object SerializeDerialize(in object o, Type t) => Derializer(this.Serializer(o, t), t);
        public object SerializeDerialize(in object o) => SerializeDerialize(o, o.GetType());

        public bool TestAndPrint(in object o) {
            var r = Test(o);
            if (!r) Console.WriteLine("zaldarel.Serialization Tester Derialize Fail: " + o?.ToString() + " Type: " + o?.GetType()?.ToString());
            return r;
        }
        /// <summary>
        /// comparison defaults to null, which makes Test use Equals.
        /// </summary>
        public bool TestAndPrint<T>(in T o, Equation<T> comparison = null) {
            var r = Test(o, comparison);
            if (!r) Console.WriteLine("zaldarel.Serialization Tester Derialize Fail: " + o?.ToString() + " Type: " + o?.GetType()?.ToString());
            return r;
        }
        public void TestAndPrintAll() {
            int i32 = 123; TestAndPrint(i32);
            uint ui32 = 123; TestAndPrint(ui32);
            long i64 = 123; TestAndPrint(i64);
            ulong ui64 = 123; TestAndPrint(ui64);
            short i16 = 123; TestAndPrint(i16);
            ushort ui16 = 123; TestAndPrint(ui16);
            double f64 = 123; TestAndPrint(f64);
            float f32 = 123; TestAndPrint(f32);
            byte u8 = 123; TestAndPrint(u8);
            string str = "123"; TestAndPrint(str);
            char ch = '3'; TestAndPrint(ch);
            Type t = typeof(int); TestAndPrint(t);
            bool bo = false; TestAndPrint(bo);
            bo = true; TestAndPrint(bo);
            // The enum goes through SerializeDerialize as its runtime type, and the result is cast
            // back. The cast throws if the value returned is not that enum.
            object e = Enum.c; var e2 = (Enum) SerializeDerialize(e);
            if (!e2.Equals(Enum.c)) Console.WriteLine("zaldarel.Serialization Tester Derialize Fail: " + Enum.c.ToString() + " Type: " + e2.GetType()?.ToString());
            Class c = new Class(1, "b"); TestAndPrint(c);
            Struct s = new Struct(1, "b"); TestAndPrint(s);
            // Lengths are checked first so b[j] stays in range while a.Index() supplies the
            // indices for both arrays.
            float[] fa = new[] { (float) 1, 2, 3 }; TestAndPrint(fa, (a, b) => {
                if (a.Length != b.Length) return false;
                foreach (var j in a.Index()) {
                    if (a[j] != b[j]) return false;
                }
                return true;
            });
            // != on double? is lifted, so two nulls compare equal and a null against a number does
            // not.
            List<double?> lfa = new List<double?>(){1, 2, 3}; TestAndPrint(lfa, (a, b) => {
                if (a.Count != b.Count) return false;
                foreach (var j in a.Index()) {
                    if (a[j] != b[j]) return false;
                }
                return true;
            });
            Dictionary<int, int> di = new Dictionary<int, int> { { 1, 11 }, { 2, 22 } };
            // Each key of a is looked up in b. With equal counts, a key missing from b throws
            // KeyNotFoundException instead of returning false.
            TestAndPrint(di, (a, b) => {
                if (a.Count != b.Count) return false;
                foreach (var i in a.Keys) {
                    if (a[i] != b[i]) return false;
                }
                return true;
            });
            Dictionary<string, int> ds = new Dictionary<string, int> { { "1", 11 }, { "2", 22 } };
            TestAndPrint(ds, (a, b) => {
                if (a.Count != b.Count) return false;
                foreach (var i in a.Keys) {
                    if (a[i] != b[i]) return false;
                }
                return true;
            });
            // Here T is object, so the value is serialized as object. The comparison expects the
            // read-back value to be an IObject and converts it with To<int>() before comparing it
            // with 123.
            var o = (object) 123; TestAndPrint(o, (a, b) => a.Equals(((IObject) b).To<int>()));
            // Each element is serialized as object, so each read-back element is converted from
            // IObject before it is compared.
            var oa = new object[] { 1, 2, 3 }; TestAndPrint(oa, (a, b) => {
                if (a.Length != b.Length) return false;
                foreach (var j in a.Index()) {
                    if (!a[j].Equals(((IObject) b[j]).To<int>())) return false;
                }
                return true;
            });
            Console.WriteLine("zaldarel.Serialization Tester Derialize End");
        }
        private enum Enum : int { a = 0, b = 1, c = 2 }
        public class Class {
            private int a;
            private string b;
            public Class(int a, string b) {
                this.a = a;
                this.b = b;
            }
            /// <summary>
            /// Equality needs the exact same runtime type and equal fields; string fields compare
            /// by value.
            /// </summary>
            public override bool Equals(object o) {
                if (o == null || GetType() != o.GetType()) return false;
                var m = (Class) o;
                if (a != m.a || b != m.b) return false;
                return true;
            }
        }
        public struct Struct {
            private int a;
            private string b;
            public Struct(int a, string b) {
                this.a = a;
                this.b = b;
            }
            public override bool Equals(object o) {
                if (o == null || GetType() != o.GetType()) return false;
                var m = (Struct) o;
                if (a != m.a || b != m.b) return false;
                return true;
            }
        }
        /// <summary>
        /// Serializer produces a byte[], which Derializer casts back before decoding.
        /// </summary>
        public static Tester BinaryStream = new Tester(
            (o, t) => o.ToByteStream(t),
            (b, t) => ((byte[]) b).FromByteStream(t)
        );
        public static Tester JsonStream = new Tester(
            (o, t) => o.ToJsonStream(t),
            (b, t) => ((string) b).FromJsonStream(t)
        );
        /// <summary>
        /// Only serialization passes true for indentation. The same reader handles both indented
        /// and compact JSON text.
        /// </summary>
        public static Tester JsonStreamIndent = new Tester(
            (o, t) => o.ToJsonStream(t, true),
            (b, t) => ((string) b).FromJsonStream(t)
        );
    }
}
