/*
 * Stores the edit and display distances given to the constructor, plus two integer-vector sets
 * created empty and a position vector.
 */
using zaldarel.Geometry;
using System.Collections.Generic;

namespace zaldarel
{
  public class LevelOfDetail
  {
    public int EditDistance, DisplayDistance;
    private HashSet<Vector<int>> Edit, Display;
    private Vector<int> Position;

    public LevelOfDetail(int EditDistance, int DisplayDistance)
    {
      this.EditDistance = EditDistance;
      this.DisplayDistance = DisplayDistance;
      Edit = new HashSet<Vector<int>>();
      Display = new HashSet<Vector<int>>();
    }
  }
}
