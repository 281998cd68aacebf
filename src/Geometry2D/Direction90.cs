/*
 * Wraps a byte code for one of four axis directions, with named values 0 to 3 and a negation that
 * swaps each direction with its opposite.
 */
namespace zaldarel.Geometry2D {
	public struct Direction90
	{
		public byte Value;

		public Direction90(byte value)
		{
			Value = value;
		}

		#region enum
		public static Direction90 Left => new Direction90(0);
		public static Direction90 Right => new Direction90(1);
		public static Direction90 Down => new Direction90(2);
		public static Direction90 Up => new Direction90(3);
		#endregion

		public  static explicit operator int(Direction90 a) => a.Value;
		public  static explicit operator byte(Direction90 a) => a.Value;
		public  static explicit operator Direction90(int a) => new Direction90((byte)a);
		public  static explicit operator Direction90(byte a) => new Direction90(a);

		public static byte Count => 4;

		/// <summary>
		/// Only codes 0 to 3 are handled here; the constructor and casts don't check the range, so
		/// a code such as 4 first fails here with ArgumentOutOfRangeException.
		/// </summary>
		public static Direction90 operator -(Direction90 direction90) => direction90.Value switch
		{
			0 => Direction90.Right,
			1 => Direction90.Left,
			2 => Direction90.Up,
			3 => Direction90.Down,
			_ => throw new System.ArgumentOutOfRangeException(nameof(direction90))
		};
	}
}
