/*
 * Holds a float quaternion using the same product, Euler, axis-angle and interpolation formulas as
 * Quaternion, but with different construction and sign rules. The public constructors always
 * normalize. The private one normalizes only when its flag is true, and most operations pass
 * false. Unary minus applies Num.Extension.Negative to each component instead of conjugating,
 * while Inverse() returns the conjugate. Lerp is the only operation here that asks for
 * renormalization. Equality and ordering work component by component.
 */
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;

namespace zaldarel.Geometry {
	public readonly struct QuaternionFloatOld: IComparable<QuaternionFloatOld> {
		public readonly float x;
		public readonly float y;
		public readonly float z;
		public readonly float w;
		/// <summary>
		/// Always divides by the length, even when it is already 1. w defaults to 0, not 1, and
		/// all-zero input gives NaN components.
		/// </summary>
		public QuaternionFloatOld(float x=0f,float y=0f,float z=0f,float w=0f) {
			var length = (float)Math.Sqrt(x*x+y*y+z*z+w*w);
			this.x=x/length;
			this.y=y/length;
			this.z=z/length;
			this.w=w/length;
		}
		/// <summary>
		/// Reads up to four values in order. A missing x, y or z becomes 0, a missing fourth value
		/// uses the w argument, and extra values are ignored; the result is then normalized.
		/// Example: {3, 4} with w = 0 gives (0.6, 0.8, 0, 0).
		/// </summary>
		public QuaternionFloatOld(IEnumerable<float> enumable,float w=0f) {
			var iterator = enumable.GetEnumerator();
			x=iterator.MoveNext() ? iterator.Current : 0f;
			y=iterator.MoveNext() ? iterator.Current : 0f;
			z=iterator.MoveNext() ? iterator.Current : 0f;
			// this.w is needed because the parameter w hides the field.
			this.w=iterator.MoveNext() ? iterator.Current : w;
			var length = Length;
			x/=length;
			y/=length;
			z/=length;
			this.w/=length;
		}
		/// <summary>
		/// When Normalize is true it divides by the length; when false it stores the components as
		/// given. Identity, products and the conjugate use false to avoid rescaling.
		/// </summary>
		private QuaternionFloatOld(float x,float y,float z,float w,bool Normalize) {
			if (Normalize) {
				var len = (float)Math.Sqrt(x*x+y*y+z*z+w*w);
				this.x=x/len;
				this.y=y/len;
				this.z=z/len;
				this.w=w/len;
			} else {
				this.x=x;
				this.y=y;
				this.z=z;
				this.w=w;
			}
		}
		public override int GetHashCode() {
			return (((527+x.GetHashCode())*31+y.GetHashCode())*31+z.GetHashCode())*31+w.GetHashCode();
		}
		private int Count => 4;
		private float LengthSquared => x*x+y*y+z*z+w*w;
		private float Length => (float)Math.Sqrt(LengthSquared);
		/// <summary>
		/// Wraps the three degree values from GetEulerAngles in a vector.
		/// </summary>
		public Vector<float> EulerAngles => new(GetEulerAngles());
		/// <summary>
		/// Stored without normalizing, since (0,0,0,1) already has length 1.
		/// </summary>
		public static QuaternionFloatOld Identity { get; } = new(0f,0f,0f,1f,false);
		public float this[int index] {
			get {
				switch (index) {
					case 0:
						return x;
					case 1:
						return y;
					case 2:
						return z;
					case 3:
						return w;
					default:
						throw new IndexOutOfRangeException();
				}
			}
		}
		public float Dot(in QuaternionFloatOld b)=>x*b.x+y*b.y+z*b.z+w*b.w;
		/// <summary>
		/// Returns the conjugate, which equals the inverse only when the length is 1.
		/// </summary>
		public QuaternionFloatOld Inverse() => new(-x,-y,-z,w,false);
		/// <summary>
		/// Picks the sign with w &gt;= 0 for the same rotation, using the unary minus below.
		/// </summary>
		public QuaternionFloatOld RealPositived() => w<0f ? -this : this;
		public override string ToString() => Json.ToJson(this);
		
        /// <summary>
        /// Same Hamilton product as Quaternion's, stored without renormalizing.
        /// </summary>
        public static QuaternionFloatOld operator*(in QuaternionFloatOld a,in QuaternionFloatOld b) {
			return new QuaternionFloatOld(
				a.w*b.x-a.z*b.y+a.y*b.z+a.x*b.w,
				a.z*b.x+a.w*b.y-a.x*b.z+a.y*b.w,
				-a.y*b.x+a.x*b.y+a.w*b.z+a.z*b.w,
				-a.x*b.x-a.y*b.y-a.z*b.z+a.w*b.w,false);
		}
		public static QuaternionFloatOld operator-(in QuaternionFloatOld a) => new(
			Num.Extension.Negative(a.x),
			Num.Extension.Negative(a.y),
			Num.Extension.Negative(a.z),
			Num.Extension.Negative(a.w),false);

		public int CompareTo(in QuaternionFloatOld b) {
			int comparison;
			// The first differing component decides. Example: (0,5,0,0) sorts before (1,0,0,0).
			foreach (int i in global::zaldarel.Extension.Range(Count)) if ((comparison=this[i].CompareTo(b[i]))!=0) return comparison;
			return 0;
		}
		int IComparable<QuaternionFloatOld>.CompareTo(QuaternionFloatOld b) => CompareTo(in b);
		public static bool operator>(in QuaternionFloatOld a,in QuaternionFloatOld b) => a.CompareTo(b) == 1;
		public static bool operator<(in QuaternionFloatOld a,in QuaternionFloatOld b) => a.CompareTo(b) == -1;
		public static bool operator>=(in QuaternionFloatOld a,in QuaternionFloatOld b) => a.CompareTo(b) != -1;
		public static bool operator<=(in QuaternionFloatOld a,in QuaternionFloatOld b) => a.CompareTo(b) != 1;
		public override bool Equals(object o) {
			if (o is null || GetType() != o.GetType())
				return false;
			var that = (QuaternionFloatOld)o;
			// float.Equals treats NaN as equal to NaN, so a NaN quaternion equals itself here,
			// unlike Quaternion's != test.
			foreach (int i in global::zaldarel.Extension.Range(Count)) if (!this[i].Equals(that[i])) return false;
			return true;
		}
		public static bool operator==(in QuaternionFloatOld a,in QuaternionFloatOld b)=>a.Equals(b);
		public static bool operator!=(in QuaternionFloatOld a,in QuaternionFloatOld b)=>!a.Equals(b);

		private float[] GetEulerAngles() {
			float d = 2f*(w*x-y*z);
			float[] array;
			// Same near-gimbal-lock handling as Quaternion.EulerAngles: near d = +-1 the third
			// angle is fixed at 0.
			if (d>0.999) {
				array=new[] {
					(float)Math.Asin(Math.Clamp(d, -1, 1)).ToDegree(),
					(float)Math.Atan2(2f*(x*y-w*z),1f-2f*(z*z+y*y)).ToDegree(),
					0f
				};
			} else if (d<-0.999) {
				array=new[] {
					(float)Math.Asin(Math.Clamp(d, -1, 1)).ToDegree(),
					(float)Math.Atan2(2f*(w*z-x*y),1f-2f*(z*z+y*y)).ToDegree(),
					0f
				};
			} else {
				array=new[] {
					(float)Math.Asin(Math.Clamp(d, -1, 1)).ToDegree(),
					(float)Math.Atan2(2f*(w*y+x*z),1f-2f*(x*x+y*y)).ToDegree(),
					(float)Math.Atan2(2f*(w*z+x*y),1f-2f*(x*x+z*z)).ToDegree()
				};
			}
			foreach (int i in array.Index()) {
				if (array[i]<0f) array[i]+=360f;
			}
			return array;
		}
		/// <summary>
		/// Same half-angle formula as Quaternion.Euler. The result is not rescaled because a
		/// product of three unit rotations is unit.
		/// </summary>
		public static QuaternionFloatOld Euler(in Vector<float> v) {
			float heading = v.x.ToRadian();
			float attitude = v.y.ToRadian();
			float bank = v.z.ToRadian();
			float c1 = (float)Math.Cos(heading/2f);
			float c2 = (float)Math.Cos(attitude/2f);
			float c3 = (float)Math.Cos(bank/2f);
			float s1 = (float)Math.Sin(heading/2f);
			float s2 = (float)Math.Sin(attitude/2f);
			float s3 = (float)Math.Sin(bank/2f);
			return new QuaternionFloatOld(s1*c2*c3+c1*s2*s3,c1*s2*c3-s1*c2*s3,c1*c2*s3-s1*s2*c3,c1*c2*c3+s1*s2*s3,false);
		}

		/// <summary>
		/// Takes degrees. The axis is scaled by sin(angle/2)/length, so any non-zero axis works; a
		/// zero-length axis throws.
		/// </summary>
		public static QuaternionFloatOld AngleAxis(float angle, in Vector<float> axis) {
			angle=angle.ToRadian();
			float length = axis.Length;
			if (length==0f)
				throw new Exception("Axis Zero");
			float n = (float)Math.Sin(angle/2f)/length;
			return new QuaternionFloatOld(n*axis.x,n*axis.y,n*axis.z,(float)Math.Cos(angle/2f),false);
		}

		/// <summary>
		/// Blends toward b, or toward -b when dot &lt;= 0, and renormalizes the result.
		/// </summary>
		public static QuaternionFloatOld Lerp(in QuaternionFloatOld a, in QuaternionFloatOld b, float t) {
			float dot = a.Dot(b);
			return dot>0f
				? new(a.x+t*(b.x-a.x),a.y+t*(b.y-a.y),a.z+t*(b.z-a.z),a.w+t*(b.w-a.w),true)
				: new(a.x-t*(b.x+a.x),a.y-t*(b.y+a.y),a.z-t*(b.z+a.z),a.w-t*(b.w+a.w),true);
		}

		/// <summary>
		/// A zero or negative dot interpolates toward -b. Identical or opposite inputs (sinInvert
		/// 0) return a unchanged.
		/// </summary>
		public static QuaternionFloatOld SLerp(in  QuaternionFloatOld a, in QuaternionFloatOld b, float t) {
			float dot = a.Dot(b);
			if (dot>0f) {
				float invert = (float)Math.Acos(Math.Min(dot, 1));
				float sinInvert = (float)Math.Sin(invert);
				if (sinInvert==0f) return a;
				float ka = (float)Math.Sin(invert*(1f-t))/sinInvert;
				t = (float)Math.Sin(invert*t)/sinInvert;
				return new(ka*a.x+t*b.x,ka*a.y+t*b.y,ka*a.z+t*b.z,ka*a.w+t*b.w,false);
			} else {
				float invert = (float)Math.Acos(Math.Min(-dot, 1));
				float sinInvert = (float)Math.Sin(invert);
				if (sinInvert==0f) return a;
				float ka = (float)Math.Sin(invert*(1f-t))/sinInvert;
				t = (float)Math.Sin(invert*t)/sinInvert;
				return new(ka*a.x-t*b.x,ka*a.y-t*b.y,ka*a.z-t*b.z,ka*a.w-t*b.w, false);
			}
		}

	}
}
