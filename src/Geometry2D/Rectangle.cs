/*
 * Holds a Min corner and a Max corner as public fields, stored as given with no ordering or check.
 */
using System;

namespace zaldarel.Geometry2D
{
	public class Rectangle<T> where T : IComparable<T>
	{
		public Vector<T> Min;
		public Vector<T> Max;

		public Rectangle(Vector<T> Min, Vector<T> Max)
		{
			this.Min = Min;
			this.Max = Max;
		}
	}
}
