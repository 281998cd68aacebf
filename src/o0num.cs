/*
 * Provides a dense 2D grid stored as a flat row-major array with optional wrap-around indexing, a
 * sparse unbounded grid that creates fixed-size dense chunks on demand, and a float matrix with
 * linear algebra on top of the dense grid. The sparse grid splits each coordinate into a chunk key
 * and a local offset, and hands storage to non-tiling dense chunks. Both grids enumerate
 * (position, value) pairs row by row. In the float matrix the [x, y] indexer means column, row, so
 * Size.x is the column count. The +, -, matrix product, transpose, Identity and Map results use
 * the default Tiling of true, not the inputs' setting.
 */
namespace zaldarel {
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Collections;
using global::zaldarel.Geometry2D;
using global::zaldarel.Num;

#region Matrix
/// <summary>
/// Cell (x, y) is stored at x + y * Size.x, so on a 3-wide grid (2,1) is element 5. The first
/// constructor takes the passed array as is, so its length should be Size.x * Size.y.
/// </summary>
public class Matrix<T> : IMatrix<T>
{
    [Serialize] public T[] Element;
    [Serialize] public Vector<int> Size { get; set; }
    [Serialize] public bool Tiling;
    public Matrix(Vector<int> Size,T[] Voxel,bool Tiling) {this.Size=Size;Element=Voxel;this.Tiling = Tiling;}
    /// <summary>
    /// A new array already holds defaults, so Init is copied into each cell only when it differs
    /// from the default.
    /// </summary>
    public Matrix(Vector<int> Size,T Init=default(T), bool Tiling = true) { this.Size = Size; Element = new T[Size.x * Size.y]; if (!Init.IsDefault()) foreach (var index in Element.Index()) Element[index] = Init; this.Tiling = Tiling; }
    /// <summary>
    /// The element array is cloned, so later writes to the copy leave the source unchanged.
    /// </summary>
    public Matrix(Matrix<T> beClone) { Size = beClone.Size; Element = (T[])beClone.Element.Clone(); Tiling = beClone.Tiling; }
    public virtual void Clear() => Element = new T[Size.x * Size.y];
    /// <summary>
    /// With Tiling, each coordinate is wrapped through Mod before the two are combined. Without it,
    /// nothing checks the coordinates themselves, so on a 4-wide grid (5,0) gives index 5, the same
    /// cell as (1,1).
    /// </summary>
    public int Index(int x, int y) => Tiling ? (x).Mod(Size.x) + (y).Mod(Size.y) * Size.x : x + y * Size.x;
    /// <summary>
    /// Reverses the untiled Index for any index inside the array.
    /// </summary>
    public (int x, int y) Position(int index) => (index % Size.x, index / Size.x);

    public T this[int x, int y] { get => Element[Index(x, y)]; set { Element[Index(x, y)] = value; } }
    public T this[in Vector<int> pos] { get => this[pos.x, pos.y]; set => this[pos.x, pos.y] = value; }
    public T this[double x,double y] => this.ElementAt(x,y);
    public T this[in Vector<double> pos] => this[pos.x,pos.y];
    /// <summary>
    /// Both corners are inclusive and may come in any order. P1 (3,1) with P2 (1,2) fills x 1..3
    /// and y 1..2. Columns are filled in parallel, one x per iteration.
    /// </summary>
    public void DrawRectangle(Vector<int> P1,Vector<int> P2,T v) {
        Vector<int> min=new Vector<int>(Math.Min(P1.x,P2.x) ,Math.Min(P1.y, P2.y) ), max = new Vector<int>(Math.Max(P1.x, P2.x) + 1, Math.Max(P1.y, P2.y) + 1);
        Parallel.For(min.x, max.x, (x) => { for (int y = min.y; y < max.y; y++) this[x, y]=v ; });
    }
    /// <summary>
    /// Min is inclusive and Max exclusive. Reads go through the indexer, so tiling applies to
    /// coordinates outside the grid.
    /// </summary>
    public IEnumerable<(Vector<int>, T)> Range(Vector<int> Min,Vector<int> Max) {
        for (int y = Min.y; y < Max.y; y++)
            for (int x = Min.x; x < Max.x; x++)
                yield return (new Vector<int>(x, y), this[x, y]);
    }
    /// <summary>
    /// Yields rows in order, y in the outer loop and x in the inner one.
    /// </summary>
    public IEnumerator<(Vector<int> Position, T Value)> GetEnumerator() { for (int y = 0; y < Size.y; y++) for (int x = 0; x < Size.x; x++) yield return (new Vector<int>(x, y), this[x, y]); }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
#endregion

#region MatrixInf
public class MatrixInf<T> : IMatrixInf<T>
{
    [Serialize] public int ChunkSize;
    [Serialize] public Dictionary<Vector<int>, Matrix<T>> Chunk;
    public MatrixInf(int BlockSize = 8) { Chunk = new Dictionary<Vector<int>, Matrix<T>>(); ChunkSize = BlockSize; }
    /// <summary>
    /// Chunks are square and non-tiling, so local coordinates must stay within 0..ChunkSize-1.
    /// </summary>
    Matrix<T> NewChunk => new Matrix<T>(new Vector<int>(ChunkSize, ChunkSize), default(T), false);
    public void Clear() => Chunk = new Dictionary<Vector<int>, Matrix<T>>();
    public T this[double x, double y] => this.ElementAt(x, y);
    public T this[in Vector<double> pos] => this[pos.x, pos.y];
    /// <summary>
    /// Chunk keys are chunk coordinates: world position is key times ChunkSize plus the local
    /// position. Only non-default cells are yielded.
    /// </summary>
    public IEnumerable<(Vector<int>, T)> Range() { foreach (var chunk in Chunk) foreach (var (Position, Value) in chunk.Value) if (!Value.IsDefault()) yield return (Position + chunk.Key * ChunkSize, Value); } public IEnumerator<(Vector<int> Position, T Value)> GetEnumerator() => Range().GetEnumerator(); IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Max is exclusive. Min and Max map to the chunk coordinates that cover them, and chunks
    /// absent from the dictionary are skipped rather than created.
    /// </summary>
    public IEnumerable<(Vector<int>, T)> Range(Vector<int> Min, Vector<int> Max) {
        // The loop uses Max - 1 so that an exclusive bound sitting on a chunk edge does not pull
        // in the next chunk. With ChunkSize 8 and Max.x 16, the last chunk column scanned is the
        // one holding x = 15.
        for (int cy = Min.y.Divide(ChunkSize); cy <= (Max.y - 1).Divide(ChunkSize); cy++)
            for (int cx = Min.x.Divide(ChunkSize); cx <= (Max.x - 1).Divide(ChunkSize); cx++)
                if (Chunk.TryGetValue(new Vector<int>(cx, cy), out var mat))
                    foreach (var (Position, Value) in mat) {
                        var pos = Position + new Vector<int>(cx, cy) * ChunkSize;
                        // Edge chunks also hold cells outside the requested box, so each world
                        // position is checked again here.
                        if (!Value.IsDefault() && pos.x >= Min.x && pos.y >= Min.y && pos.x < Max.x && pos.y < Max.y) yield return (pos, Value);
                    }
    }
    public T this[int x, int y] {
        // The local offset is the coordinate minus key times ChunkSize. With ChunkSize 8, x = 19
        // and key x 2, the local x is 3. A missing chunk reads as default without being created.
        get { var key = new Vector<int>(x.Divide(ChunkSize), y.Divide(ChunkSize)); return Chunk.TryGetValue(key, out var c) ? c[x - key.x * ChunkSize, y - key.y * ChunkSize] : default; }
        set {
            var key = new Vector<int>(x.Divide(ChunkSize), y.Divide(ChunkSize));
            // Writing a default value into an absent chunk does nothing, so clearing cells never
            // allocates. A chunk that exists stays in the dictionary even after all its cells
            // return to default.
            if (!Chunk.TryGetValue(key, out var c)) { if (value.IsDefault()) return; Chunk.Add(key, c = NewChunk); }
            c[x - key.x * ChunkSize, y - key.y * ChunkSize] = value;
        }
    }
    public T this[in Vector<int> pos] { get => this[pos.x, pos.y]; set => this[pos.x, pos.y] = value; }
    IEnumerable<(Vector<int>, T)> IMatrixInf<T>.Range(Vector<int> Min, Vector<int> Max) => Range(Min, Max);
}
#endregion

#region FMatrix : Matrix<float>
public class Matrix : Matrix<float>
{
    /// <summary>
    /// The row index wraps, so y = -1 on a 3-row matrix reads row 2.
    /// </summary>
    public float[] GetRow(int y) { y %= Size.y; if (y < 0) y += Size.y; var newVec = new float[Size.x];for (int x = 0; x < Size.x; x++) newVec[x] = this[x,y];return newVec;}
    /// <summary>
    /// Throws unless the sequence length equals the width. y is not wrapped here, so out-of-range
    /// rows depend on the indexer's tiling.
    /// </summary>
    public void SetRow(int y,IEnumerable<float> value) { if (value.Count() != Size.x) throw new Exception("zaldarel FMatrix width different");for (int x = 0; x < Size.x; x++) this[x,y] = value.ElementAt(x); }

    public float[] GetColumn(int x) { x %= Size.x; if (x < 0) x += Size.x; var newVec = new float[Size.y]; for (int y = 0; y < Size.y; y++) newVec[y] = this[x, y]; return newVec; }
    public void SetColumn(int x, IEnumerable<float> value) { if (value.Count() != Size.y) throw new Exception("zaldarel FMatrix width different"); for (int y = 0; y < Size.y; y++) this[x, y] = value.ElementAt(y); }


    public Matrix(Vector<int> Size,float[] Voxel,bool Tiling) : base(Size, Voxel,Tiling) { }
    public Matrix(Vector<int> Size,float Init=0, bool Tiling = true) : base(Size, Init, Tiling) { }
    public Matrix(Matrix beClone):base(beClone) {}

    /// <summary>
    /// After the size check, the two flat arrays are added element by element.
    /// </summary>
    public static Matrix operator +(Matrix a,Matrix b) { if (a.Size.x != b.Size.x || a.Size.y != b.Size.y) throw new Exception("zaldarel FMatrix size different"); var newMat = new Matrix(a.Size); for (int i = 0; i < a.Element.Length; i++) newMat.Element[i] = a.Element[i] + b.Element[i]; return newMat; }
    public static Matrix operator -(Matrix a,Matrix b) { if (a.Size.x != b.Size.x || a.Size.y != b.Size.y) throw new Exception("zaldarel FMatrix size different"); var newMat = new Matrix(a.Size); for (int i = 0; i < a.Element.Length; i++) newMat.Element[i] = a.Element[i] - b.Element[i]; return newMat; }
    public static Matrix operator *(Matrix a,Matrix b)
    {
        // A's column count (Size.x) must equal b's row count (Size.y).
        if (a.Size.x != b.Size.y) throw new Exception("zaldarel FMatrix 当矩阵A的列数（column）等于矩阵B的行数（row）时，A与B可以相乘");
        // The product has b's column count and a's row count.
        var c = new Matrix(new Vector<int>(b.Size.x, a.Size.y));
        // c[i, j] is column i, row j: row j of a dotted with column i of b. A 3-wide, 2-tall a
        // times a 2-wide, 3-tall b gives a 2 by 2 result.
        for (int i = 0; i < c.Size.x; i++)
            for (int j = 0; j < c.Size.y; j++)
                for (int k = 0; k < a.Size.x; k++)
                    c[i, j] += a[k, j] * b[i, k];
        return c;
    }
    /// <summary>
    /// Works on a copy, so the result keeps a's Tiling.
    /// </summary>
    public static Matrix operator *(Matrix a,float b) { var newMat = new Matrix(a); for (int x = 0; x < newMat.Size.x; x++) for (int y = 0; y < newMat.Size.y; y++) newMat[x,y] *= b; return newMat; }
    public static Matrix operator *(float b,Matrix a) => a * b;
    /// <summary>
    /// Dividing by zero multiplies by infinity, giving infinite or NaN elements instead of an
    /// exception.
    /// </summary>
    public static Matrix operator /(Matrix a,float b) => a * (1 / b);
    /// <summary>
    /// The result swaps width and height.
    /// </summary>
    public Matrix T { get { var newMat = new Matrix(new Vector<int>(Size.y, Size.x)); for (int i = 0; i < Size.x; i++) for (int j = 0; j < Size.y; j++) newMat[j, i] = this[i, j]; return newMat; } }
    /// <summary>
    /// Throws for a non-square matrix, then sums the diagonal.
    /// </summary>
    public float trace { get { if (Size.x != Size.y) throw new Exception("zaldarel FMatrix 非实对称矩阵"); float value = 0; for (int k = 0; k < Size.x; k++) value += this[k, k]; return value; } }
    /// <summary>
    /// Gaussian elimination with row pivoting; for a 2x2 matrix it gives m[0,0]*m[1,1] -
    /// m[1,0]*m[0,1].
    /// </summary>
    public float det { get { if (Size.x != Size.y) throw new Exception("zaldarel FMatrix 非实对称矩阵"); int n = Size.x; var m = new Matrix(this); float value = 1; for (int k = 0; k < n; k++) { int p = k; for (int i = k + 1; i < n; i++) if (Math.Abs(m[k, i]) > Math.Abs(m[k, p])) p = i; if (m[k, p] == 0) return 0; if (p != k) { var r = m.GetRow(p); m.SetRow(p, m.GetRow(k)); m.SetRow(k, r); value = -value; } value *= m[k, k]; for (int i = k + 1; i < n; i++) { var f = m[k, i] / m[k, k]; for (int j = k; j < n; j++) m[j, i] -= f * m[j, k]; } } return value; } }
    public Matrix Inverse
    {
        get
        {
            if (Size.x != Size.y) throw new Exception("zaldarel FMatrix 非实对称矩阵"); int n = Size.x;
            // m[k, i] is column k, row i, so each step first finds the row with the largest
            // magnitude in column k and swaps it into place in both m and augmat. Next it divides
            // row k by its pivot and removes column k from every other row. When m reaches the
            // identity, augmat holds the inverse.
            Matrix m = new Matrix(this), augmat = Identity(n);
            // Gauss-Jordan with row pivoting; a singular matrix yields infinities or NaN rather
            // than an exception.
            for (int k = 0; k < n; k++) { int p = k; for (int i = k + 1; i < n; i++) if (Math.Abs(m[k, i]) > Math.Abs(m[k, p])) p = i; if (p != k) { var r = m.GetRow(p); m.SetRow(p, m.GetRow(k)); m.SetRow(k, r); r = augmat.GetRow(p); augmat.SetRow(p, augmat.GetRow(k)); augmat.SetRow(k, r); } var d = m[k, k]; for (int j = 0; j < n; j++) { m[j, k] /= d; augmat[j, k] /= d; } for (int i = 0; i < n; i++) if (i != k) { var f = m[k, i]; for (int j = 0; j < n; j++) { m[j, i] -= f * m[j, k]; augmat[j, i] -= f * augmat[j, k]; } } }
            return augmat;
        }
    }
    /// <summary>
    /// A 2-wide, 1-tall matrix of 1 and 2 prints as [[1.00000,\t2.00000]]. Rows are joined by a
    /// comma and a newline, and the decimal separator follows the current culture.
    /// </summary>
    public override string ToString() { string Str = ""; for (int yy = 0; yy < Size.y; yy++) { if (yy == 0) Str += "["; else Str += ",\n"; for (int xx = 0; xx < Size.x; xx++) { if (xx == 0) Str += "["; else Str += ",\t"; Str += this[xx, yy].ToString("0.00000"); } Str += "]"; }Str += "]";return Str; }
    /// <summary>
    /// Ones on the diagonal; all other cells keep the zero a new array starts with.
    /// </summary>
    public static Matrix Identity(int size) { var newMat = new Matrix(new Vector<int>(size, size)); for (int x = 0; x < newMat.Size.x; x++) newMat[x,x] = 1; return newMat; }
    public Matrix Map(float min=0, float max=1,int ignoreExtremum=0)
    {
        var minMaxDiff = max - min;
        // When min equals max, the result is all zeros, not filled with min.
        if (minMaxDiff == 0) return new Matrix(Size);

        var sorted = Element.OrderBy(v => v).ToArray();
        // ignoreExtremum skips that many sorted values at each end and must be below the element
        // count. For 5, 1, 9, 3 with ignoreExtremum 1, minC is 3 and maxC is 5. Then 1 maps to 0,
        // 9 maps to 1 and 4 maps to 0.5.
        var minC = sorted[ignoreExtremum];
        var maxC = sorted[sorted.Length - 1 - ignoreExtremum];
        var minMaxCurrDiff = maxC - minC;

        // All kept values are equal, so there is no span to scale by, and a zero matrix is
        // returned.
        if (minMaxCurrDiff == 0) return new Matrix(Size);
        Func<float, float> map;
        // The 0..1 case skips the final multiply and add, which would not change the result.
        if (min == 0 && max == 1) map = value =>
        {
            if (value <= minC) return min;
            else if (value >= maxC) return max;
            else return (value - minC) / minMaxCurrDiff;
        };
        else map = value =>
        {
            if (value <= minC) return min;
            else if (value >= maxC) return max;
            else return (value - minC) / minMaxCurrDiff * minMaxDiff + min;
        };
        var newMat = new Matrix(Size); var newMatElement = newMat.Element;
        // Each iteration writes only its own index i, so the parallel writes do not overlap.
        Parallel.For(0, Element.Length, i => newMatElement[i] = map(Element[i]));
        return newMat;
    }
    /// <summary>
    /// Returns the segment of the line through pointOnLine, at lineDirection degrees, clipped to x
    /// in 0..Size.x-1 and y in 0..Size.y-1. The two axis angles are built directly, with no
    /// tangent.
    /// </summary>
    public Geometry2D.Float.Line MaskLine(Geometry2D.Float.Vector pointOnLine, float lineDirection) // 垂直线是 90 度, 水平 0度
    {
        Geometry2D.Float.Line mask;
        if (lineDirection == 0) mask = new Geometry2D.Float.Line(new Geometry2D.Float.Vector(0, pointOnLine.y), new Geometry2D.Float.Vector(Size.x - 1, pointOnLine.y));
        else if (lineDirection == 90) mask = new Geometry2D.Float.Line(new Geometry2D.Float.Vector(pointOnLine.x, 0), new Geometry2D.Float.Vector(pointOnLine.x, Size.y - 1));
        else
        {
            // lineDirDegree holds the angle in radians.
            var lineDirDegree = lineDirection / 180f * Math.PI;
            Func<float, float> X2Y = x => (float)((x - pointOnLine.x) * Math.Tan(lineDirDegree) + pointOnLine.y); // Tan 的值域 (-∞, +∞)
            Func<float, float> Y2X = y => (float)((y - pointOnLine.y) / Math.Tan(lineDirDegree) + pointOnLine.x); // Tan 的值域 (-∞, +∞)
            var P1 = new Geometry2D.Float.Vector(0, X2Y(0));
            // The left end starts at x = 0. If its y falls outside the grid, it moves to where the
            // line crosses the top or bottom edge.
            if (P1.y < 0) P1 = new Geometry2D.Float.Vector(Y2X(0), 0);
            else if (P1.y > Size.y - 1) P1 = new Geometry2D.Float.Vector(Y2X(Size.y - 1), Size.y - 1);
            var P2 = new Geometry2D.Float.Vector(Size.x - 1, X2Y(Size.x - 1));
            // The right end is clipped the same way. On a 10x10 grid, a point (0,5) at 45 degrees
            // gives X2Y(9) = 14, so P2 becomes (Y2X(9), 9) = (4, 9).
            if (P2.y > Size.y - 1) P2 = new Geometry2D.Float.Vector(Y2X(Size.y - 1), Size.y - 1);
            else if (P2.y < 0) P2 = new Geometry2D.Float.Vector(Y2X(0), 0);
            mask = new Geometry2D.Float.Line(P1, P2);
        }
        return mask;
    }

}
#endregion



}
