/*
 * Represents a rotation as a float unit quaternion, with x, y, z as the vector part and w as the
 * scalar. It provides composition, the conjugate inverse, Euler-angle conversion both ways, the
 * angle between two rotations, axis-angle construction, and linear and spherical interpolation.
 * The constructor normalizes unless told the input already has unit length, and most operations
 * pass that flag because unit inputs give unit results. FormQuaternion works through the
 * double-precision type. Equality, ordering and hashing compare components exactly.
 */
using SixLabors.ImageSharp;
using System;

namespace zaldarel.Geometry {
	public readonly partial struct Quaternion: IQuaternion<Quaternion,float>, IComparable<Quaternion> {
		public float x { get; }
		public float y { get; }
		public float z { get; }
		public float w { get; }
		/// <summary>
		/// The defaults give the identity (0,0,0,1). Without isNormalized, each component is
		/// divided by the length, unless the squared length is exactly 1. All-zero input gives 0/0,
		/// which is NaN in float arithmetic. Example: (0,0,3,4) becomes (0,0,0.6,0.8).
		/// </summary>
		public Quaternion(float x=0f,float y=0f,float z=0f,float w=1f,bool isNormalized=false) {
			if (isNormalized) {
				this.x=x;
				this.y=y;
				this.z=z;
				this.w=w;
			} else {
				float lengthSquared = x*x+y*y+z*z+w*w;
				if (lengthSquared==1f) {
					this.x=x;
					this.y=y;
					this.z=z;
					this.w=w;
				} else {
					float length=(float)Math.Sqrt(lengthSquared);
					this.x=x/length;
					this.y=y/length;
					this.z=z/length;
					this.w=w/length;
				}
			}
		}
		private int Count => 4;
		private float LengthSquared => x*x+y*y+z*z+w*w;
		private float Length => (float)Math.Sqrt(LengthSquared);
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
		public override int GetHashCode() {
			return (((527+x.GetHashCode())*31+y.GetHashCode())*31+z.GetHashCode())*31+w.GetHashCode();
		}
		public override string ToString() => Json.ToJson(this);
		private float Dot(in Quaternion b)=>x*b.x+y*b.y+z*b.z+w*b.w;
		/// <summary>
		/// Combine <i>rotation</i> <i>b</i> into current rotation <i>a</i> and return result
		/// </summary>
		public static Quaternion operator *(in Quaternion a, in Quaternion b) {
			// This is the Hamilton product. The product of two unit quaternions is unit, so
			// isNormalized is true and no rescaling is done.
			return new Quaternion(
				a.w*b.x-a.z*b.y+a.y*b.z+a.x*b.w,
				a.z*b.x+a.w*b.y-a.x*b.z+a.y*b.w,
				-a.y*b.x+a.x*b.y+a.w*b.z+a.z*b.w,
				-a.x*b.x-a.y*b.y-a.z*b.z+a.w*b.w,true);
		}
		/// <summary>
		/// Returns the conjugate, which equals the inverse only at unit length. Unary minus below
		/// returns this conjugate rather than negating all four components.
		/// </summary>
		public Quaternion Inversed => new(-x,-y,-z,w,true);
		/// <summary>
		/// q and -q give the same rotation, so this picks the form with w &gt;= 0.
		/// </summary>
		public Quaternion RealPositived=> w<0f ? new(-x,-y,-z,-w,true) : this;
		public static Quaternion operator -(in Quaternion a) => a.Inversed;

		public int CompareTo(in Quaternion b) {
			int comparison;
			// Lexicographic order: the first differing component among x, y, z, w decides.
			foreach (int i in global::zaldarel.Extension.Range(Count)) if ((comparison=this[i].CompareTo(b[i]))!=0) return comparison;
			return 0;
		}
		int IComparable<Quaternion>.CompareTo(Quaternion b) => CompareTo(in b);

		public override bool Equals(object o) {
			if (o is null || GetType()!=o.GetType())
				return false;
			var that = (Quaternion)o;
			// Uses float !=, so a NaN component makes the quaternion unequal even to itself.
			foreach (int i in global::zaldarel.Extension.Range(Count)) if (this[i]!=that[i]) return false;
			return true;
		}
		public static bool operator==(in Quaternion a,in Quaternion b)=>a.Equals(b);
		public static bool operator!=(in Quaternion a,in Quaternion b)=>!a.Equals(b);

		public float[] EulerAngles {
        	get {
				// d is the sine of the first angle. Past +-0.999 the first and third rotations
				// line up, so the third angle is fixed at 0 and the second takes the whole turn.
				float d = 2f*(w*x-y*z);
				float[] array;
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
				// Negative angles are shifted up by 360, so each ends up in 0..360. Example: -30
				// becomes 330, and the identity gives (0, 0, 0).
				foreach (int i in array.Index()) {
					if (array[i]<0f) array[i]+=360f;
				}
				return array;
			}
		}

		/// <summary>
		/// Components are in degrees and are turned into half-angle sines and cosines. Example: v =
		/// (180, 0, 0) gives (1, 0, 0, 0), a half turn about x, and a zero vector gives the
		/// identity.
		/// </summary>
		public static Quaternion Euler(in Vector<float> v) {
			float heading = v.x.ToRadian();
			float attitude = v.y.ToRadian();
			float bank = v.z.ToRadian();
			float c1 = (float)Math.Cos(heading/2f);
			float c2 = (float)Math.Cos(attitude/2f);
			float c3 = (float)Math.Cos(bank/2f);
			float s1 = (float)Math.Sin(heading/2f);
			float s2 = (float)Math.Sin(attitude/2f);
			float s3 = (float)Math.Sin(bank/2f);
			return new Quaternion(s1*c2*c3+c1*s2*s3,c1*s2*c3-s1*c2*s3,c1*c2*s3-s1*s2*c3,c1*c2*c3+s1*s2*s3,true);
		}

		/// <summary>
		/// Returns twice the acos of |dot|, in degrees. The absolute value treats q and -q as
		/// equal, and Min keeps rounding above 1 inside Acos's domain. Example: the identity
		/// against (1,0,0,0) has dot 0, giving 180.
		/// </summary>
		public static float Angle(in Quaternion a, in Quaternion b) {
			float dot = a.Dot(b);
			return 2f*(float)Math.Acos(Math.Min(Math.Abs(dot),1f)).ToDegree();
		}

		/// <summary>
		/// angle is in degrees. Dividing by the axis length means the axis need not be unit.
		/// Example: 90 about (0,0,2) gives (0, 0, 0.7071, 0.7071).
		/// </summary>
		public static Quaternion AngleAxis(float angle, in Vector<float> axis) {
			angle=angle.ToRadian();
			float length = axis.Length;
			if (length==0f)
				throw new Exception("Axis Zero");
			float n = (float)Math.Sin(angle/2f)/length;
			return new Quaternion(n*axis.x,n*axis.y,n*axis.z,(float)Math.Cos(angle/2f),true);
		}

		/// <summary>
		/// When dot &lt;= 0 it blends toward -b, which is the same rotation reached by the shorter
		/// path. The constructor then renormalizes the blend.
		/// </summary>
		public static Quaternion Lerp(in Quaternion a, in Quaternion b, float t) {
			float dot = a.Dot(b);
			return dot>0f
				? new Quaternion(a.x+t*(b.x-a.x),a.y+t*(b.y-a.y),a.z+t*(b.z-a.z),a.w+t*(b.w-a.w))
				: new Quaternion(a.x-t*(b.x+a.x),a.y-t*(b.y+a.y),a.z-t*(b.z+a.z),a.w-t*(b.w+a.w));
		}

		/// <summary>
		/// A zero or negative dot flips b, as Lerp does. sinInvert of 0 means the inputs match up
		/// to sign, so a is returned. t is reused as b's weight.
		/// </summary>
		public static Quaternion SLerp(in  Quaternion a, in Quaternion b, float t) {
			float dot = a.Dot(b);
			if (dot>0f) {
				float invert = (float)Math.Acos(Math.Min(dot, 1));
				float sinInvert = (float)Math.Sin(invert);
				if (sinInvert==0f) return a;
				float ka = (float)Math.Sin(invert*(1f-t))/sinInvert;
				t = (float)Math.Sin(invert*t)/sinInvert;
				return new Quaternion(ka*a.x+t*b.x,ka*a.y+t*b.y,ka*a.z+t*b.z,ka*a.w+t*b.w,true);
			} else {
				float invert = (float)Math.Acos(Math.Min(-dot, 1));
				float sinInvert = (float)Math.Sin(invert);
				if (sinInvert==0f) return a;
				float ka = (float)Math.Sin(invert*(1f-t))/sinInvert;
				t = (float)Math.Sin(invert*t)/sinInvert;
				return new Quaternion(ka*a.x-t*b.x,ka*a.y-t*b.y,ka*a.z-t*b.z,ka*a.w-t*b.w,true);
			}
		}
		public float Angle(in Quaternion b) {
			float dot = Dot(b);
			return (float)(2.0*Math.Acos(Math.Min(Math.Abs(dot),1.0))).ToDegree();
		}
		public static implicit operator Double.Quaternion(in Quaternion a) => new(a.x, a.y, a.z, a.w, false);
		public static Quaternion Identity { get; } = new(0f, 0f, 0f, 1f, true);
		/// <summary>
		/// Converts all four vectors to double and delegates to the double version, including
		/// degreeDistance.
		/// </summary>
		public static Quaternion FormQuaternion(in Vector<float> fromX, in Vector<float> fromZ, in Vector<float> toX, in Vector<float> toZ, float degreeDistance = 1)
			=> Double.Quaternion.FormQuaternion(fromX.To<double>(), fromZ.To<double>(), toX.To<double>(), toZ.To<double>(), degreeDistance);
		float IQuaternion<Quaternion, float>.Angle(in Quaternion b) => Angle(b);
	}
}
