/*
 * Produces the integers from 0 up to Count minus 1 as a sequence, with each GetEnumerator call
 * returning a fresh enumerator that starts at -1.
 */
using System.Collections;
using System.Collections.Generic;

namespace zaldarel
{
	public class IntEnumerator : IEnumerator<int>, IEnumerator
	{
		public int Count;
		public int Current { get; set; } 

		public IntEnumerator(int Count)
		{
			this.Count = Count;
			Current = -1;
		}

		object IEnumerator.Current => Current;

		public void Dispose()
		{
		}

		/// <summary>
		/// Current increases even after the end; with Count 3 it yields 0, 1 and 2, then sets
		/// Current to 3 and returns false. A Count of zero or less yields nothing.
		/// </summary>
		public bool MoveNext() { int next = Current + 1; Current = next; return next < Count;}

		public void Reset() => Current = -1;
	}

	public struct IntEnumerable : IEnumerable<int>, IEnumerable
	{
		public int Count;
		public IntEnumerable(int Count) => this.Count = Count;
		public IEnumerator<int> GetEnumerator() => new IntEnumerator(Count);
		IEnumerator IEnumerable.GetEnumerator() => new IntEnumerator(Count);
	}
}
