/*
 * An immutable unit quaternion of float components that represents a 3D rotation. The constructor
 * normalizes its input unless the caller says it is already unit length. The product, conjugate,
 * Euler, AngleAxis and SLerp build results whose formulas give unit length for unit inputs, so
 * they pass true, while Lerp passes false so its blend is rescaled. Dot, the four-dimensional dot
 * product, drives Angle, Lerp and SLerp; their non-positive-dot branches work toward -b, which is
 * the same rotation, to stay on the shorter arc. Equality and ordering compare raw components, so
 * q and -q differ unless RealPositived is applied first.
 */
using System;
using zaldarel.Num;
using static zaldarel.Extension;

//四元数
namespace zaldarel.Geometry.Float {
    /// <summary>
    /// Holds only the four floats. Instances built through the constructor are normalized, but
    /// default(Quaternion) is all zeros.
    /// </summary>
    public readonly struct Quaternion :
        IQuaternion<float>, IComparable<Quaternion> {

        public float x { get; }
        public float y { get; }
        public float z { get; }
        public float w { get; }
        /// <summary>
        /// Unless isNormalized is true, the components are divided by their Euclidean length, so
        /// (0, 0, 0, 2) becomes (0, 0, 0, 1). An exact length of 1 is stored unchanged, and
        /// all-zero input divides 0 by 0 and gives NaN components. With isNormalized true the
        /// values are stored as given, so the caller must already supply unit length. The default
        /// arguments give the identity (0, 0, 0, 1).
        /// </summary>
        public Quaternion(float x = 0, float y = 0, float z = 0, float w = 1, bool isNormalized = false) {
            if (isNormalized) {
                this.x = x; this.y = y; this.z = z; this.w = w;
            } else {
                float LengthSquared = x * x + y * y + z * z + w * w;
                if (LengthSquared == 1) {
                    this.x = x; this.y = y; this.z = z; this.w = w;
                } else {
                    var l = (float)Math.Sqrt(LengthSquared);
                    this.x = x / l; this.y = y / l; this.z = z / l; this.w = w / l;
                }
            }
        }

        #region Unity Quaternion
        /// <summary>
        /// Fixed component count that bounds the component loops in CompareTo and Equals.
        /// </summary>
        private int Count { get => 4; }
        private float LengthSquared {
            get => x * x + y * y + z * z + w * w;
        }
        private float Length {
            get => (float)Math.Sqrt(LengthSquared);
        }
        #endregion
        #region 运算符重载,如x*y x.xxx[i] 等
        //四元数不可 赋值修改元素 应用Normlize属性 return a new Normlized Quaternion
        public float this[int index] {
            // Indices 0 to 3 map to x, y, z, w, and any other index throws
            // IndexOutOfRangeException.
            get {
                switch (index) {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public override int GetHashCode() => (((527 + x.GetHashCode()) * 31 + y.GetHashCode()) * 31 + z.GetHashCode()) * 31 + w.GetHashCode();
        public override string ToString() => Json.ToJson(this);
        /// <summary>
        /// Plain four-dimensional dot product, with no conjugation or normalization.
        /// </summary>
        private float Dot(in Quaternion b) => x * b.x + y * b.y + z * b.z + w * b.w;   //以四维向量的形式点乘

        /// <summary>
        /// 左乘 a*b
        /// </summary>
        public static Quaternion operator *(in Quaternion a, in Quaternion b) {
            // Hamilton product with a on the left. w is a.w*b.w minus the dot of the vector parts,
            // and the vector part is a.w*b.v + b.w*a.v + a.v cross b.v. Example: Identity * q
            // returns q's components unchanged. A product of unit quaternions is unit, so
            // normalization is skipped.
            return new Quaternion(a.w * b.x + -a.z * b.y + a.y * b.z + a.x * b.w,
                                                              a.z * b.x + a.w * b.y + -a.x * b.z + a.y * b.w,
                                                              -a.y * b.x + a.x * b.y + a.w * b.z + a.z * b.w,
                                                              -a.x * b.x + -a.y * b.y + -a.z * b.z + a.w * b.w,
                                                              true);
        }
        /// <summary>
        /// The conjugate, with the vector part negated; for unit quaternions it is also the
        /// inverse, so q * q.Inversed is (0, 0, 0, 1) up to rounding. Unary minus returns this
        /// conjugate, not all four components negated.
        /// </summary>
        public Quaternion Inversed => new Quaternion(-x, -y, -z, w, true);
        /// <summary>
        /// Flipping all four signs when w is negative picks the w &gt;= 0 form of a rotation, so ==
        /// and CompareTo can treat q and -q as one. With w exactly 0 the value is kept as is.
        /// </summary>
        public Quaternion RealPositived => (w) < 0 ? new Quaternion(-x, -y, -z, -w, true) : this;  //实部为正的 带的旋转方向是一致的
        public static Quaternion operator -(in Quaternion a) => a.Inversed;
        /// <summary>
        /// Lexicographic order through the indexer: the first component whose float CompareTo is
        /// non-zero decides. (1, 0, 0, 0) sorts after (0, 1, 0, 0) because x is compared first.
        /// </summary>
        public int CompareTo(in Quaternion b) {
            int c;
            foreach (var i in global::zaldarel.Extension.Range(this.Count)) if ((c = this[i].CompareTo(b[i])) != 0) return c;
            return 0;
        }
        int IComparable<Quaternion>.CompareTo(Quaternion b) => this.CompareTo(in b);
        /// <summary>
        /// Needs the same runtime type and exactly equal floats in all four positions, with no
        /// tolerance. Values that differ only by rounding compare unequal, and a NaN component
        /// never compares equal.
        /// </summary>
        public override bool Equals(object o) {
            if (o == null || this.GetType() != o.GetType()) return false;
            else {
                var b = (Quaternion)o;
                foreach (var i in global::zaldarel.Extension.Range(this.Count)) if ((this[i] != b[i])) return false;
                return true;
            }
        }
        public static bool operator ==(in Quaternion a, in Quaternion b) => a.Equals(b);
        public static bool operator !=(in Quaternion a, in Quaternion b) => !a.Equals(b);
        #endregion
        public static Quaternion Identity { get; } = new Quaternion(0, 0, 0, 1, true);
        /// <summary> 返回欧拉角 </summary>
        public float[] EulerAngles {
            // Returns degrees ordered as [about x, about y, about z], the axes Euler reads. sine
            // is the sine of the x angle. Past 0.999 in magnitude x is near plus or minus 90
            // degrees, where y and z can no longer be told apart, so z is fixed at 0 and the y
            // angle takes the whole turn. Example: (0, 0.7071, 0, 0.7071) gives sine 0, y =
            // atan2(1, 0) = 90 and x = z = 0, so [0, 90, 0].
            get {
                float sine = 2 * (w * x - y * z);
                float[] euler;
                if (sine > 0.999) {
                    euler = new float[] {(float)Extension.ToDegree(Math.Asin(Math.Clamp(sine, -1, 1))),
                                                          (float)Extension.ToDegree(Math.Atan2(2 * (x * y - w * z), 1 - 2 * (z * z + y * y))),
                                                          0 };
                } else if (sine < -0.999) {
                    euler = new float[] {(float)Extension.ToDegree(Math.Asin(Math.Clamp(sine, -1, 1))),
                                                          (float)Extension.ToDegree(Math.Atan2(2 * (w * z - x * y), 1 - 2 * (z * z + y * y))),
                                                          0};
                } else {
                    euler = new[] {(float)Extension.ToDegree(Math.Asin(Math.Clamp(sine, -1, 1))),
                                                          (float)Extension.ToDegree(Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y))),
                                                          (float)Extension.ToDegree(Math.Atan2(2 * (w * z + x * y), 1- 2 * (x * x + z * z)))};
                }
                // asin and atan2 can return negative angles, and adding 360 maps them into [0,
                // 360). So -90 about y comes back as 270.
                foreach (var item in euler.Index()) {
                    if (euler[item] < 0) euler[item] += 360;
                }
                return euler;
            }
        }
        #region method
        //创建一个旋转角度（各轴的角度）为eulerAngles说明的四元数,后方成员是单位四元数的化简
        public static Quaternion Euler(in Vector<float> v) {
            // v.x, v.y and v.z are degrees about x, y and z, and the result is the product of the
            // three half-angle rotations in closed form. With v.z = 0 the formulas reduce to
            // (s1*c2, c1*s2, -s1*s2, c1*c2), which equals qy * qx of the single-axis quaternions
            // under operator *. Example: (0, 90, 0) gives (0, 0.7071, 0, 0.7071), and EulerAngles
            // of that returns [0, 90, 0].
            var heading = Extension.ToRadian(v.x);
            var attitude = Extension.ToRadian(v.y);
            var bank = Extension.ToRadian(v.z);

            //ZXY顺序的欧拉角
            var c1 = (float)Math.Cos(heading / 2);
            var c2 = (float)Math.Cos(attitude / 2);
            var c3 = (float)Math.Cos(bank / 2);
            var s1 = (float)Math.Sin(heading / 2);
            var s2 = (float)Math.Sin(attitude / 2);
            var s3 = (float)Math.Sin(bank / 2);

            return new Quaternion(
                s1 * c2 * c3 + c1 * s2 * s3,
                c1 * s2 * c3 - s1 * c2 * s3,
                c1 * c2 * s3 - s1 * s2 * c3,
                c1 * c2 * c3 + s1 * s2 * s3,
                true);
        }

        /// <summary> 返回两个四元数间的夹角（以角度计算） </summary>
        //夹角
        public static float Angle(in Quaternion a, in Quaternion b) {
            // acos of |dot| is half the rotation between the two. Taking the absolute value makes
            // q and -q give 0, and Min stops a rounded value above 1 from turning Acos into NaN.
            // Example: Identity against (0, 0.7071, 0, 0.7071) has dot 0.7071, acos of 45 degrees,
            // doubled to 90.
            var dot = a.Dot(in b);
            return 2 * (float)Extension.ToDegree(Math.Acos(Math.Min(Math.Abs(dot), 1f)));  //dot点积[-1,1]根据四元数的均一性,变换先后夹角不变
        }

        // Creates a rotation which rotates angle degrees around axis.
        /// <summary> 创建一个旋转（angle度，eulerAngles3D）值的一个四元数 </summary>
        public static Quaternion AngleAxis(float angle, in Vector<float> axis) {
            // Dividing sin(angle/2) by the axis length normalizes the axis within the same factor,
            // so any non-zero axis length works; a zero axis is rejected before the division.
            // Example: 180 degrees about (0, 2, 0) gives n = 0.5 and about (0, 1, 0, 0).
            angle = Extension.ToRadian(angle);
            var length = axis.Length;
            if (length == 0) throw new Exception("Axis Zero");
            var n = (float)Math.Sin(angle / 2) / length;
            return new Quaternion(
                n * axis.x,
                n * axis.y,
                n * axis.z,
                (float)Math.Cos(angle / 2),
                true);
        }

        /// <summary> 四元数插值 Between Position In Q1 and Q2 The Num Between.0f & 1f </summary>
        public static Quaternion Lerp(in Quaternion a, in Quaternion b, float t) {
            // A component-wise blend that the constructor then normalizes. When dot is not
            // positive it blends toward -b instead, since a - t*(b + a) equals a + t*(-b - a); a
            // dot of exactly 0 takes this branch. t = 0 gives a, and t = 1 gives b or -b.
            float dot = a.Dot(in b);
            if (dot > 0)
                return new Quaternion(
                a.x + t * (b.x - a.x), a.y + t * (b.y - a.y), a.z + t * (b.z - a.z), a.w + t * (b.w - a.w)
                , false);
            return new Quaternion(
                a.x - t * (b.x + a.x), a.y - t * (b.y + a.y), a.z - t * (b.z + a.z), a.w - t * (b.w + a.w)
                , false);
        }

        /// <summary> 球形插值 = 圆弧插值 </summary>
        public static Quaternion SLerp(in Quaternion a, in Quaternion b, float t) {
            // invert is the four-dimensional angle between a and b. The weights sin((1-t)θ)/sinθ
            // and sin(tθ)/sinθ keep the result on the unit sphere, so it is stored unnormalized,
            // and t is reused to hold b's weight. If sinθ is 0 the inputs are equal or opposite
            // and a is returned. Example: Identity to (0, 0.7071, 0, 0.7071) at t = 0.5 gives θ =
            // 45 degrees, both weights 0.5412, and (0, 0.3827, 0, 0.9239), a 45 degree turn about
            // y.
            var dot = a.Dot(in b);
            if (dot > 0) {
                var invert = (float)Math.Acos(Math.Min(dot, 1));
                var sinInvert = (float)Math.Sin(invert);
                if (sinInvert == 0) return a;
                var ka = (float)Math.Sin(invert * (1 - t)) / sinInvert;
                t = (float)Math.Sin(invert * t) / sinInvert;

                return new Quaternion(
                    ka * a.x + t * b.x, ka * a.y + t * b.y, ka * a.z + t * b.z, ka * a.w + t * b.w, true);
            } else {// 求反到最短弧
                // Same steps measured against -b: the angle uses -dot and the b terms are
                // subtracted.
                var invert = (float)Math.Acos(Math.Min(-dot, 1));
                var sinInvert = (float)Math.Sin(invert);
                if (sinInvert == 0) return a;
                var ka = (float)Math.Sin(invert * (1 - t)) / sinInvert;
                t = (float)Math.Sin(invert * t) / sinInvert;
                return new Quaternion(
                    ka * a.x - t * b.x, ka * a.y - t * b.y, ka * a.z - t * b.z, ka * a.w - t * b.w, true);
            }
        }
        #endregion
    }
}
