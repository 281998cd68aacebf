/*
 * Enumerates every integer point in a multi-dimensional range, each coordinate running from From
 * toward To (excluded) by its own step, with the first coordinate changing fastest. The struct
 * only keeps bounds and builds a fresh enumerator each time; a null Step marks an empty range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel
{
  public class MultiIntEnumerator<T> : IEnumerator<T>
  where T : IEnumerable<int>
  {
    public int[] From;
    public int[] To;
    public int[] Step;
    public int[] current;

    /// <summary>
    /// For T that accepts int[], the live current array itself is returned, so the next MoveNext
    /// changes it.
    /// </summary>
    public T Current => typeof(T).IsAssignableFrom(typeof(int[])) ? (T)(object)current : current.To<int[], T>();

    object IEnumerator.Current => Current;

    public MultiIntEnumerator(IEnumerable<int> From, IEnumerable<int> To, IEnumerable<int> Step = null)
    {
      if (!(From.Count() == To.Count()))
        throw new Exception();

      this.From = From.ToArray();
      this.To = To.ToArray();

      if (Step.IsDefault())
      {
        // Each dimension steps by ±1 toward To; a dimension where From equals To holds no points,
        // so Step becomes null.
        this.Step = new int[this.From.Length];
        foreach (var i in From.Index())
          switch (To.ElementAt(i).CompareTo(From.ElementAt(i)))
          {
            case -1:
              this.Step[i] = -1;
              break;
            case 1:
              this.Step[i] = 1;
              break;
            default:
              this.Step = null;
              return;
          }
          
      }
      else
      {
        this.Step = Step.ToArray();
        // A zero step could never reach To, so it empties the enumeration.
        foreach (var i in Step)
          if (i == 0)
          {
            this.Step = null;
            break;
          }
      }
      
      Reset();
    }

    public void Reset()
    {
      if (Step == null)
        return;

      current = From.ToArray();
      // Starting one step before From in dimension 0 makes the first MoveNext land exactly on
      // From.
      current[0] -= Step[0];
    }

    public void Dispose()
    {
    }

    public virtual bool MoveNext()
    {
      if (Step == null)
        return false;

      var pos = 0;

      // From {0,0}, To {2,2} yields {0,0},{1,0},{0,1},{1,1}: when dimension 0 reaches 2, the carry
      // moves to dimension 1, and a carry past the last dimension ends enumeration.
      while (Step[pos] > 0 ? (current[pos] += Step[pos]) >= To[pos] : (current[pos] += Step[pos]) <= To[pos])
        if ((pos = pos + 1) >= To.Length)
          return false;

      while ((pos = pos - 1) >= 0)
        current[pos] = From[pos];

      return true;
    }
  }

  public struct MultiIntEnumerable<T> : IEnumerable<T>
  where T : IEnumerable<int>
  {
    public IEnumerable<int> From;
    public IEnumerable<int> To;
    public IEnumerable<int> Step;

    public MultiIntEnumerable(IEnumerable<int> To)
    {
      // From defaults to zeros, one per entry of To.
      if (typeof(T) == typeof(int[]))
        From = new int[To.Count()];
      else From = new int[To.Count()].To<int[], T>();

      this.To = To;
      Step = null;
    }
    public MultiIntEnumerable(IEnumerable<int> From, IEnumerable<int> To, IEnumerable<int> Step)
    {
      this.From = From;
      this.To = To;
      this.Step = Step;
    }

    public IEnumerator<T> GetEnumerator() => new MultiIntEnumerator<T>(From, To, Step);

    IEnumerator IEnumerable.GetEnumerator() => new MultiIntEnumerator<T>(From, To, Step);
  }
}
