/*
 * Holds an angle in degrees and wraps it into [0, 360) when built from a float or set through
 * Radian, By1 or Slope; Angle and RotateTowards work along the shorter way round. The wrap maps
 * -30 to 330 and 725 to 5.
 */
using zaldarel.Num;

namespace zaldarel.Geometry2D
{
	public struct Degree
	{
		public float Value;

		#region Angle
		private static float DegreeToRadianRate = zaldarel.PIf / 180;
		/// <summary>
		/// Multiplying by this gives By1, so 90 degrees gives 0.25.
		/// </summary>
		private static float DegreeToBy1Rate = 2.7777778E-3f;

		public float Radian
		{
			get => Value * DegreeToRadianRate;
			set => SetDegree(value / DegreeToRadianRate);
		}
		public float By1
		{
			get => Value * DegreeToBy1Rate;
			set => SetDegree(value / DegreeToBy1Rate);
		}
		public float Slope
		{
			get => (float)System.Math.Tan(Radian);
			set => SetDegree((float)System.Math.Atan(value) / DegreeToRadianRate);
		}
		public Degree(float Degree) => Value = (Degree % 360 + 360) % 360;
		void SetDegree(float Degree) => Value = (Degree % 360 + 360) % 360;
		#endregion

		#region Linear
		public Degree Angle(Degree b)
		{
			var r = Value - b.Value;
			if (r < 0) r = -r;
			if (r > 180) return (Degree)(360 - r);
			else return (Degree)r;
		}
		public Degree RotateTowards(Degree Target, float Rate)
			=> (Degree)(Value + ((Target.Value - Value + 540) % 360 - 180) * Rate);
		#endregion

		public static implicit operator float (Degree a) => a.Value;
		public static implicit operator Degree(float a) => new Degree(a);
	}
}
