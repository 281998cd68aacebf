/*
 * Represents a rotation in 3D as an immutable double-precision unit quaternion. Its constructor
 * scales the four components to length one unless the caller says they already are. The product,
 * conjugate, AngleAxis, Euler and SLerp keep unit length, so they pass isNormalized to skip that
 * scaling. Lerp and the FormQuaternion branches let the constructor normalise instead. Euler,
 * EulerAngles, Angle and AngleAxis take or give degrees, converting through Extension. Comparison
 * and equality work component by component, so q and -q are not equal even though they stand for
 * the same rotation.
 */
using System;

namespace zaldarel.Geometry.Double
{
	public readonly struct Quaternion : IQuaternion<Quaternion, double>, IComparable<Quaternion>
	{
		public double x { get; }
		public double y { get; }
		public double z { get; }
		public double w { get; }

		/// <summary>
		/// With default arguments this is the identity. An input with squared length exactly 1 is
		/// kept as is, and otherwise each part is divided by the length, so (0, 0, 0, 2) becomes
		/// (0, 0, 0, 1). Because this is a struct, new Quaternion() with no arguments and default
		/// both give all zeros, not the identity.
		/// </summary>
		public Quaternion(double x = 0, double y = 0, double z = 0, double w = 1, bool isNormalized = false)
		{
			if (isNormalized)
			{
				this.x = x;
				this.y = y;
				this.z = z;
				this.w = w;
			}
			else
			{
				double mm = x * x + y * y + z * z + w * w;
				if (mm == 1.0)
				{
					this.x = x;
					this.y = y;
					this.z = z;
					this.w = w;
				}
				else
				{
					mm = Math.Sqrt(mm);
					this.x = x / mm;
					this.y = y / mm;
					this.z = z / mm;
					this.w = w / mm;
				}
			}
		}

		int Count => 4;

		/// <summary>
		/// Orders lexicographically: it returns the first nonzero comparison of this[i] with b[i]
		/// over the indices that Count.Range() yields.
		/// </summary>
		public int CompareTo(in Quaternion b)
		{
			int compare;
			foreach (int i in Count.Range())
			{
				if ((compare = this[i].CompareTo(b[i])) != 0)
				{
					return compare;
				}
			}
			return 0;
		}

		int IComparable<Quaternion>.CompareTo(Quaternion b)
		{
			return CompareTo(b);
		}

		/// <summary>
		/// Uses exact component equality with no tolerance, so a value that differs only by
		/// rounding is unequal, and any NaN part makes a value unequal to itself.
		/// </summary>
		public override bool Equals(object? o)
		{
			if (o == null || GetType() != o.GetType())
			{
				return false;
			}

			Quaternion vect = (Quaternion)o;
			foreach (int i in Count.Range())
			{
				if (this[i] != vect[i])
				{
					return false;
				}
			}
			return true;
		}

		public static bool operator ==(in Quaternion a, in Quaternion b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(in Quaternion a, in Quaternion b)
		{
			return !a.Equals(b);
		}

		public double this[int index]
		{
			get
			{
				switch (index)
				{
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

		double LengthSquared => x * x + y * y + z * z + w * w;

		double Length => Math.Sqrt(LengthSquared);

		public override int GetHashCode()
		{
			// The seed 527 is 17 * 31, and each component is then folded in with multiplier 31 in
			// x, y, z, w order.
			return (((527 + x.GetHashCode()) * 31 + y.GetHashCode()) * 31 + z.GetHashCode()) * 31 + w.GetHashCode();
		}

		public override string ToString()
		{
			return Json.ToJson(this);
		}

		double Dot(in Quaternion b)
		{
			return x * b.x + y * b.y + z * b.z + w * b.w;
		}

		/// <summary>
		/// Computes the Hamilton product a * b. The result is flagged as normalised because the
		/// product of two unit quaternions has unit length, so non-unit inputs pass through
		/// unscaled.
		/// </summary>
		public static Quaternion operator *(in Quaternion a, in Quaternion b)
		{
			return new Quaternion(
				a.w * b.x - a.z * b.y + a.y * b.z + a.x * b.w,
				a.z * b.x + a.w * b.y - a.x * b.z + a.y * b.w,
				-a.y * b.x + a.x * b.y + a.w * b.z + a.z * b.w,
				-a.x * b.x - a.y * b.y - a.z * b.z + a.w * b.w,
				true
			);
		}

		/// <summary>
		/// The conjugate, which equals the inverse only for unit quaternions.
		/// </summary>
		public Quaternion Inversed => new(
			-x, -y, -z,
			w,
			true
		);

		/// <summary>
		/// Negating all four parts gives the same rotation, so this picks the form whose w is at or
		/// above zero.
		/// </summary>
		public Quaternion RealPositived => w < 0 ? new(-x, -y, -z, -w, true) : this;

		/// <summary>
		/// Unary minus returns the conjugate, not the negation of all four parts.
		/// </summary>
		public static Quaternion operator -(in Quaternion a)
		{
			return a.Inversed;
		}

		public double[] EulerAngles
		{
			get
			{
				// Near plus or minus one the pitch hits gimbal lock, so the third angle is fixed
				// at zero and the second takes up the whole turn. Rounding can push t just past
				// one, so Asin gets it clamped.
				double t = 2.0 * (w * x - y * z);
				double[] EulerAngle;
				if (t > 0.999)
				{
					EulerAngle = new double[] { Extension.ToDegree(Math.Asin(Math.Clamp(t, -1, 1))), Extension.ToDegree(Math.Atan2(2.0 * (x * y - w * z), 1.0 - 2.0 * (z * z + y * y))), 0 };
				}
				else if (t < -0.999)
				{
					EulerAngle = new double[] { Extension.ToDegree(Math.Asin(Math.Clamp(t, -1, 1))), Extension.ToDegree(Math.Atan2(2.0 * (w * z - x * y), 1.0 - 2.0 * (z * z + y * y))), 0 };
				}
				else
				{
					EulerAngle = new double[]
					{
						Extension.ToDegree(Math.Asin(Math.Clamp(t, -1, 1))),
						Extension.ToDegree(Math.Atan2(2.0 * (w * y + x * z), 1.0 - 2.0 * (x * x + y * y))),
						Extension.ToDegree(Math.Atan2(2.0 * (w * z + x * y), 1.0 - 2.0 * (x * x + z * z)))
					};
				}
				// Each angle is shifted into the range 0 to 360, so an Asin result of -30 degrees
				// is returned as 330.
				foreach (int i in EulerAngle.Index())
				{
					if (EulerAngle[i] < 0)
					{
						EulerAngle[i] += 360;
					}
				}
				return EulerAngle;
			}
		}

		public static Quaternion Identity { get; } = new(0, 0, 0, 1, true);

		/// <summary>
		/// The rotation taking frame (fromX, fromZ) onto (toX, toZ): X is normalised, Z made
		/// orthogonal to X and Y = Z x X; the matrix to * from^T as a unit quaternion. The X-Z angles
		/// of the two frames may differ by degreeDistance degrees at most.
		/// </summary>
		public static Quaternion FormQuaternion(in Vector<double> fromX, in Vector<double> fromZ, in Vector<double> toX, in Vector<double> toZ, double degreeDistance = 1)
		{
			// The frame angles are compared before anything is built, and a mismatch throws
			// instead of returning an approximate rotation.
			if (Math.Abs(fromX.Angle(fromZ) - toX.Angle(toZ)) > degreeDistance)
				throw new ArgumentException("zaldarel Quaternion FormQuaternion: the frames' X-Z angles differ by more than degreeDistance");
			// Applies Gram-Schmidt: Z loses its component along X before it is normalised, so Z
			// and X are unit and perpendicular, and Z.Cross(X) completes the frame.
			static Vector<double>[] Frame(in Vector<double> x, in Vector<double> z)
			{
				var X = x.Normalized;
				var Z = (z - X * X.Dot(z)).Normalized;
				return new[] { X, Z.Cross(X), Z };
			}
			var f = Frame(fromX, fromZ);
			var t = Frame(toX, toZ);
			// m[r, c] sums t[k][r] * f[k][c] over the three axes, giving the rotation that sends
			// each from-axis onto the matching to-axis.
			var m = new double[3, 3];
			for (int r = 0; r < 3; r++)
				for (int c = 0; c < 3; c++)
					m[r, c] = t[0][r] * f[0][c] + t[1][r] * f[1][c] + t[2][r] * f[2][c];
			// Uses the trace formula when the trace is positive. Otherwise it uses the branch
			// built on the largest diagonal entry, which keeps s well away from zero. Identical
			// frames give the identity matrix, trace 3, s = 4 and (0, 0, 0, 1).
			double trace = m[0, 0] + m[1, 1] + m[2, 2], s;
			if (trace > 0)
			{
				s = Math.Sqrt(trace + 1) * 2;
				return new Quaternion((m[2, 1] - m[1, 2]) / s, (m[0, 2] - m[2, 0]) / s, (m[1, 0] - m[0, 1]) / s, s / 4);
			}
			if (m[0, 0] > m[1, 1] && m[0, 0] > m[2, 2])
			{
				s = Math.Sqrt(1 + m[0, 0] - m[1, 1] - m[2, 2]) * 2;
				return new Quaternion(s / 4, (m[0, 1] + m[1, 0]) / s, (m[0, 2] + m[2, 0]) / s, (m[2, 1] - m[1, 2]) / s);
			}
			if (m[1, 1] > m[2, 2])
			{
				s = Math.Sqrt(1 + m[1, 1] - m[0, 0] - m[2, 2]) * 2;
				return new Quaternion((m[0, 1] + m[1, 0]) / s, s / 4, (m[1, 2] + m[2, 1]) / s, (m[0, 2] - m[2, 0]) / s);
			}
			s = Math.Sqrt(1 + m[2, 2] - m[0, 0] - m[1, 1]) * 2;
			return new Quaternion((m[0, 2] + m[2, 0]) / s, (m[1, 2] + m[2, 1]) / s, s / 4, (m[1, 0] - m[0, 1]) / s);
		}

		/// <summary>
		/// Builds the result from half-angle sines and cosines of the degree components v.x, v.y
		/// and v.z. (90, 0, 0) gives about (0.707, 0, 0, 0.707), and (0, 0, 0) gives the identity.
		/// </summary>
		public static Quaternion Euler(in Vector<double> v)
		{
			double yaw = Extension.ToRadian(v.x);
			double roll = Extension.ToRadian(v.y);
			double pitch = Extension.ToRadian(v.z);
			double costy = Math.Cos(yaw / 2f);
			double cosyaw = Math.Cos(roll / 2f);
			double cospitch = Math.Cos(pitch / 2f);
			double sinty = Math.Sin(yaw / 2f);
			double sinyaw = Math.Sin(roll / 2f);
			double sinpitch = Math.Sin(pitch / 2f);
			return new Quaternion(
				sinty * cosyaw * cospitch + costy * sinyaw * sinpitch,
				costy * sinyaw * cospitch - sinty * cosyaw * sinpitch,
				costy * cosyaw * sinpitch - sinty * sinyaw * cospitch,
				costy * cosyaw * cospitch + sinty * sinyaw * sinpitch,
				true
			);
		}

		/// <summary>
		/// Returns the rotation angle in degrees between two unit quaternions. The absolute dot
		/// treats q and -q alike, and the clamp keeps Acos in range. Identity against a 90 degree
		/// turn has dot 0.707, Acos gives 45, and the result is 90.
		/// </summary>
		public double Angle(in Quaternion b)
		{
			double dot = Dot(b);
			return 2 * Extension.ToDegree(Math.Acos(Math.Min(Math.Abs(dot), 1.0)));
		}

		double IQuaternion<Quaternion, double>.Angle(in Quaternion b)
		{
			return Angle(b);
		}

		/// <summary>
		/// The axis need not be unit length because the sine is divided by its length. For example,
		/// 180 degrees about (0, 0, 2) scales the axis by 0.5, giving (0, 0, 1, about 0). A zero
		/// axis throws.
		/// </summary>
		public static Quaternion AngleAxis(double angle, in Vector<double> axis)
		{
			angle = Extension.ToRadian(angle);
			double length = axis.Length;
			if (length == 0) throw new Exception("Axis Zero");
			double x = Math.Sin(angle / 2f) / length;
			return new Quaternion(
				x * axis.x,
				x * axis.y,
				x * axis.z,
				Math.Cos(angle / 2f),
				true
			);
		}

		/// <summary>
		/// Blends component-wise and lets the constructor renormalise. When the dot is zero or
		/// negative, b is negated first so the blend takes the shorter arc. t = 0 returns a.
		/// </summary>
		public static Quaternion Lerp(in Quaternion a, in Quaternion b, double t)
		{
			double dot = a.Dot(b);
			if (dot > 0.0)
			{
				return new Quaternion(
					a.x + t * (b.x - a.x),
					a.y + t * (b.y - a.y),
					a.z + t * (b.z - a.z),
					a.w + t * (b.w - a.w)
				);
			}
			else
			{
				return new Quaternion(
					a.x - t * (b.x + a.x),
					a.y - t * (b.y + a.y),
					a.z - t * (b.z + a.z),
					a.w - t * (b.w + a.w)
				);
			}
		}

		public static Quaternion SLerp(in Quaternion a, in Quaternion b, double t)
		{
			var dot = a.Dot(b);
			if (dot > 0.0)
			{
				double theta0 = Math.Acos(Math.Min(dot, 1));
				double sinTheta0 = Math.Sin(theta0);
				// With a zero sine the inputs point the same way and a is returned rather than
				// dividing by zero; a dot rounded past one is clamped first.
				if (sinTheta0 == 0.0) return a;
				double s1 = Math.Sin(theta0 * (1.0 - t)) / sinTheta0;
				t = Math.Sin(theta0 * t) / sinTheta0;
				return new Quaternion(
					s1 * a.x + t * b.x,
					s1 * a.y + t * b.y,
					s1 * a.z + t * b.z,
					s1 * a.w + t * b.w,
					true
				);
			}
			else
			{
				// Same as the branch above but with b negated, so the interpolation follows the
				// shorter arc.
				double theta0 = Math.Acos(Math.Min(-dot, 1));
				double sinTheta0 = Math.Sin(theta0);
				if (sinTheta0 == 0.0) return a;
				double s1 = Math.Sin(theta0 * (1.0 - t)) / sinTheta0;
				t = Math.Sin(theta0 * t) / sinTheta0;
				return new Quaternion(
					s1 * a.x - t * b.x,
					s1 * a.y - t * b.y,
					s1 * a.z - t * b.z,
					s1 * a.w - t * b.w,
					true
				);
			}
		}

		/// <summary>
		/// Narrows each component to float for the Quaternion type in zaldarel.Geometry, which
		/// loses double precision.
		/// </summary>
		public static implicit operator global::zaldarel.Geometry.Quaternion(in Quaternion a)
		{
			return new global::zaldarel.Geometry.Quaternion((float)a.x, (float)a.y, (float)a.z, (float)a.w);
		}
	}
}
