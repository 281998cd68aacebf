/*
 * Represents a rotation by whole quarter turns, stored as 0 to 3, and converts it to and from
 * degrees, quaternions and the Direction90 it sends each axis to. Multiplying by a Direction90
 * reads a table built on first use by rotating each direction's unit Vector<float> by the
 * rotation's degrees and snapping the result back to an axis. Byte conversions count quarter
 * turns, while int, float and double conversions go through degrees, so (Rotation90)(byte)1 is
 * Rot90 but an int 1 snaps to Identity.
 */
using System;
using System.Collections.Generic;
using l = System.Linq.Enumerable;

using Extension = zaldarel.Extension;
using Geo = zaldarel.Geometry;
using zaldarel.Num;
namespace zaldarel.Geometry2D
{
	public struct Rotation90
	{
		public byte Rotation;
		#region ctor
		/// <summary>
		/// Reduces modulo 4, so 5 becomes 1 and 255 becomes 3.
		/// </summary>
		public Rotation90(byte Rotation) => this.Rotation = (byte)(Rotation % 4);

		public static implicit operator byte(Rotation90 a) => a.Rotation;
		public static implicit operator Rotation90(byte a) => new Rotation90(a);
		
		public static implicit operator int(Rotation90 a) => (int)(double)(double)a;
		public static implicit operator Rotation90(int a) => (double)a;

		public static implicit operator float(Rotation90 a) => (float)(double)(double)a;
		public static implicit operator Rotation90(float a) => (double)a;

		public static implicit operator double(Rotation90 a) => a.Rotation switch
		{
			0 => 0,
			1 => 90,
			2 => 180,
			3 => 270,
			_ => throw new ArgumentOutOfRangeException()
		};
		/// <summary>
		/// Snaps to the nearest quarter turn after Mod(360): 44 gives 0, 100 gives 1, 300 gives 3
		/// and 320 wraps back to 0, and each boundary at 45, 135, 225 and 315 goes to the next
		/// quarter.
		/// </summary>
		public static implicit operator Rotation90(double a)
		{
			a = a.Mod(360);
			byte v;
			if ((a >= 45) && (a < 315))
				if (a < 135) v = 1;
				else if (a < 225) v = 2;
				else v = 3;
			else v = 0;
			return new Rotation90(v);
		}

		public static byte Count => 4;
		#endregion
		#region operator*
		static Dictionary<(Rotation90 rotation, Direction90 from), Direction90> _Rotate;
		static Dictionary<(Rotation90 rotation, Direction90 from), Direction90> Rotate
		{
			get
			{
				if (_Rotate == null)
				{
					_Rotate = new Dictionary<(Rotation90 rotation, Direction90 from), Direction90>();
					foreach (var i in Count.Range())
					{
						Rotation90 rot = (Rotation90)i;
						foreach (var j in Direction90.Count.Range())
						{
							Direction90 Dir = (Direction90)j;
							// Rotated turns a positive angle clockwise, so Rot90 sends Right to
							// Down, and the explicit Direction90 cast keeps only the dominant
							// axis, which removes the small error left by cos and sin. Adding
							// through Rotate works here because _Rotate is already set, so the
							// getter returns the same dictionary.
							Rotate.Add((rot, Dir), (Direction90)((Vector<float>)Dir).Rotated(rot));
						}
					}
				}
				return _Rotate;
			}
		}
		
		public static Direction90 operator *(Rotation90 a, Direction90 b) => Rotate[(a, b)];
		#endregion
		#region Inversed
		public Rotation90 Inversed=> Rotation switch
		{
			0 => new Rotation90(0),
			1 => new Rotation90(3),
			2 => new Rotation90(2),
			3 => new Rotation90(1),
			_ => throw new ArgumentOutOfRangeException()
		};
		#endregion
		#region Equals
		public static bool operator ==(Rotation90 a, Rotation90 b) => a.Rotation == b.Rotation;
		public static bool operator !=(Rotation90 a, Rotation90 b) => !(a.Rotation == b.Rotation);
		public override bool Equals(object o)
		{
			if (o is null || GetType() != o.GetType()) return false;
			return Rotation == ((Rotation90)o).Rotation;
		}
		public override int GetHashCode() => Rotation.GetHashCode();
		#endregion
		#region enum
		public static Rotation90 Identity => new Rotation90(0);
		public static Rotation90 Rot90 => new Rotation90(1);
		public static Rotation90 Rot180 => new Rotation90(2);
		public static Rotation90 Rot270 => new Rotation90(3);
		#endregion

		#region quaternion
		public static implicit operator Geo.Double.Quaternion(Rotation90 a)
		{
			// 取看見 X 軸方向與 Y 軸方向經旋轉後指向哪個方向,以此旋轉矩陣做 Quaternion
			var lhs_right = Geo.Vector<double>.Right;
			var lhs_up    = Geo.Vector<double>.Forward;
			var rhs_right = a*Vector<double>.Right;
			var rhs_up    = Geo.Vector<double>.Forward;

			return Geo.Double.Quaternion.FormQuaternion(
				lhs_right,
				lhs_up,
				(Geo.Vector<double>)rhs_right,
				rhs_up,
				degreeDistance:1);
		}
		public static implicit operator Geo.Quaternion(Rotation90 a)
		{
			// 取看見 X 軸方向與 Y 軸方向經旋轉後指向哪個方向,以此旋轉矩陣做 Quaternion
			var lhs_right = Geo.Vector<float>.Right;
			var lhs_up    = Geo.Vector<float>.Forward;
			var rhs_right = a*Vector<float>.Right;
			var rhs_up    = Geo.Vector<float>.Forward;

			return Geo.Quaternion.FormQuaternion(
				lhs_right,
				lhs_up,
				(Geo.Vector<float>)rhs_right,
				rhs_up,
				degreeDistance:1);
		}
		/// <summary>
		/// Tries each of the Count quarter turns, measures rotation.Angle to that turn's
		/// quaternion, and returns Item1 of Extension's Min over those angles.
		/// </summary>
		public static explicit operator Rotation90(Geo.Double.Quaternion rotation)
			=> Extension.Range(Count).Min(i => rotation.Angle((Geo.Double.Quaternion)(Rotation90)i)).Item1;
		public static explicit operator Rotation90(Geo.Quaternion rotation)
			=> Extension.Range(Count).Min(i => rotation.Angle((Geo.Quaternion)(Rotation90)i)).Item1;
		#endregion
	}
}
