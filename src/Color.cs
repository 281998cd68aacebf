/*
 * An immutable RGBA colour whose four float components are clamped into 0..1 by each of its
 * constructors. Every arithmetic operator builds its result through a constructor, so results
 * saturate at the range ends instead of leaving it. Components can be read by field, by index 0..3
 * and by enumeration. Equality, ordering and hashing all work component by component in r, g, b, a
 * order. Integer inputs are scaled by 1/256.
 */
using zaldarel.Geometry2D.Float;
using zaldarel.Geometry4D;
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using SixLabors.ImageSharp;

namespace zaldarel
{
    public readonly struct Color : IIndexedEnumerable<float>, IComparable<Color>
    {
        /// <summary>
        /// Zero is transparent black, with alpha 0 unlike Black.
        /// </summary>
        public static Color Zero { get; } = new Color(0f, 0f, 0f, 0f);
        public static Color Black { get; } = new Color(0f, 0f, 0f, 1f);
        public static Color White { get; } = new Color(1f, 1f, 1f, 1f);
        public static Color Red { get; } = new Color(1f, 0f, 0f, 1f);
        public static Color Green { get; } = new Color(0f, 1f, 0f, 1f);
        public static Color Blue { get; } = new Color(0f, 0f, 1f, 1f);

        /// <summary>
        /// Each component is clamped on its own, so (1.5, -0.2, 0.3) stores (1, 0, 0.3, 1).
        /// </summary>
        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = Math.Min(Math.Max(r, 0f), 1f);
            this.g = Math.Min(Math.Max(g, 0f), 1f);
            this.b = Math.Min(Math.Max(b, 0f), 1f);
            this.a = Math.Min(Math.Max(a, 0f), 1f);
        }
        /// <summary>
        /// Reads at most four values in r, g, b, a order. Missing colour channels become 0, missing
        /// alpha becomes 1, and extra values are ignored.
        /// </summary>
        public Color(IEnumerable<float> enumable)
        {
            var e = enumable.GetEnumerator();
            r = e.MoveNext() ? Math.Min(Math.Max(e.Current, 0f), 1f) : 0f;
            g = e.MoveNext() ? Math.Min(Math.Max(e.Current, 0f), 1f) : 0f;
            b = e.MoveNext() ? Math.Min(Math.Max(e.Current, 0f), 1f) : 0f;
            a = e.MoveNext() ? Math.Min(Math.Max(e.Current, 0f), 1f) : 1f;
        }
        /// <summary>
        /// Divides by 256 rather than 255, so 255 gives about 0.996 and only 256 or more reaches 1.
        /// This is why the alpha default is 256 for full opacity.
        /// </summary>
        public Color(int r, int g, int b, int a = 256)
        {
            this.r = Math.Min(Math.Max(r / 256f, 0f), 1f);
            this.g = Math.Min(Math.Max(g / 256f, 0f), 1f);
            this.b = Math.Min(Math.Max(b / 256f, 0f), 1f);
            this.a = Math.Min(Math.Max(a / 256f, 0f), 1f);
        }
        /// <summary>
        /// Follows the same rules as the float enumerable constructor, after scaling each value by
        /// 1/256.
        /// </summary>
        public Color(IEnumerable<int> enumable)
        {
            var e = enumable.GetEnumerator();
            r = e.MoveNext() ? Math.Min(Math.Max(e.Current / 256f, 0f), 1f) : 0f;
            g = e.MoveNext() ? Math.Min(Math.Max(e.Current / 256f, 0f), 1f) : 0f;
            b = e.MoveNext() ? Math.Min(Math.Max(e.Current / 256f, 0f), 1f) : 0f;
            a = e.MoveNext() ? Math.Min(Math.Max(e.Current / 256f, 0f), 1f) : 1f;
        }

        /// <summary>
        /// Folds the four component hashes with multiplier 31 from a start of 527. Colours that are
        /// Equal have equal components and so get equal hashes.
        /// </summary>
        public override int GetHashCode() => (((527 + r.GetHashCode()) * 31 + g.GetHashCode()) * 31 + b.GetHashCode()) * 31 + a.GetHashCode();
        public override string ToString() => Json.ToJson(this, true);

        public IEnumerator<float> GetEnumerator() => new IndexedEnumerator<Color, float>(this);
        IEnumerator IEnumerable.GetEnumerator() => new IndexedEnumerator<Color, float>(this);
        public int Count => 4;
        /// <summary>
        /// Indices 0 to 3 map to r, g, b, a; any other index throws IndexOutOfRangeException.
        /// </summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return r;
                    case 1:
                        return g;
                    case 2:
                        return b;
                    case 3:
                        return a;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }

        public readonly float r;
        public readonly float g;
        public readonly float b;
        public readonly float a;

        /// <summary>
        /// Results are clamped again by the constructor, so White + Red stays White and Black −
        /// White gives (0, 0, 0, 0).
        /// </summary>
        public static Color operator +(in Color a, in Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(in Color a, in Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator +(in Color a, float b) => new Color(a.r + b, a.g + b, a.b + b, a.a + b);
        public static Color operator -(in Color a, float b) => new Color(a.r - b, a.g - b, a.b - b, a.a - b);
        public static Color operator *(in Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator *(in Color a, double b) => new Color((float) (a.r * b), (float) (a.g * b), (float) (a.b * b), (float) (a.a * b));
        public static Color operator /(in Color a, float b) => new Color(a.r / b, a.g / b, a.b / b, a.a / b);
        /// <summary>
        /// Compares lexicographically: the first component that differs decides the result, so r
        /// outweighs g, b and a.
        /// </summary>
        public int CompareTo(in Color b)
        {
            int result;
            foreach (var i in Extension.Range(Count))
            {
                if ((result = this[i].CompareTo(b[i])) != 0)
                    return result;
            }
            return 0;
        }
        int IComparable<Color>.CompareTo(Color b) => CompareTo(b);
        public override bool Equals(object o)
        {
            // The GetType check rejects anything that is not a boxed Color before the unboxing
            // cast.
            if (o == null || GetType() != o.GetType()) return false;
            Color p = (Color)o;
            foreach (var i in Extension.Range(Count))
                if (!this[i].Equals(p[i])) return false;
            return true;
        }
        public static bool operator ==(in Color a, in Color b) => a.Equals(b);
        public static bool operator !=(in Color a, in Color b) => !a.Equals(b);
        /// <summary>
        /// 只是可以解包隱含類型
        /// </summary>
        /// <param name="a"></param>
        public static implicit operator Vector<float>(in Color a) => new Vector<float>(a.r, a.g, a.b, a.a);
    }
}
