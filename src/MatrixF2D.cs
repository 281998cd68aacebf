/*
 * A dense float matrix stored row by row in one flat array; Width is kept and Height is the array
 * length divided by Width. Element access wraps both indices modulo the size, so negative or
 * oversize indices reach the opposite edge, and the row, column and arithmetic helpers all go
 * through that indexer or the flat array. The arithmetic operators and T return new matrices and
 * leave their operands unchanged, while the indexer setter, SetRow and SetColumn change this
 * instance. det and Inverse copy the elements into zaldarel.Matrix and take their results from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel {
    public class MatrixF2D {
        private int _Width;
        public int Width {
            get {
                return _Width;
            }
        }
        /// <summary>
        /// Width must be non-zero, since Height divides by it.
        /// </summary>
        public int Height {
            get {
                return _Element.Length / Width;
            }
        }
        private float[] _Element;
        public float[] Element {
            get {
                return _Element;
            }
        }
        /// <summary>
        /// C# % keeps the dividend's sign, so a negative remainder is shifted up by the size.
        /// Example with Width 3: x = -1 gives -1 % 3 = -1, plus 3 is 2, the last column, and x = 4
        /// gives 1.
        /// </summary>
        public float this[int x, int y] {
            get {
                x %= Width; if (x < 0) x += Width;
                y %= Height;  if (y < 0) y += Height;
                return _Element[x + y * Width];
            }
            set {
                x %= Width; if (x < 0) x += Width;
                y %= Height; if (y < 0) y += Height;
                _Element[x + y * Width] = value;
            }
        }
        public float[] GetRow(int y) {
            y %= Height; if (y < 0) y += Height;
            float[] Result = new float[Width];
            for (int x = 0; x < Width; x++)
                Result[x] = this[x, y];
            return Result;
        }
        /// <summary>
        /// value must hold exactly Width numbers; y is wrapped by the indexer.
        /// </summary>
        public void SetRow(int y, IEnumerable<float> value) {
            if (value.Count() != Width) throw new Exception("zaldarel FMatrix width different");
            for (int x = 0; x < Width; x++)
                this[x, y] = value.ElementAt(x);
        }
        public float[] GetColumn(int x) {
            x %= Width; if (x < 0) x += Width;
            float[] Result = new float[Height];
            for (int y = 0; y < Height; y++)
                Result[y] = this[x, y];
            return Result;
        }
        /// <summary>
        /// value must hold exactly Height numbers; x is wrapped by the indexer.
        /// </summary>
        public void SetColumn(int x, IEnumerable<float> value) {
            if (value.Count() != Height) throw new Exception("zaldarel FMatrix width different");
            for (int y = 0; y < Height; y++)
                this[x, y] = value.ElementAt(y);
        }
        /// <summary>
        /// All elements start at 0.
        /// </summary>
        public MatrixF2D(int width = 2, int height = 2) {
            _Width = width;
            _Element = new float[width * height];
        }
        /// <summary>
        /// Copies element, so later changes to the caller's array do not reach this matrix.
        /// </summary>
        public MatrixF2D(int width, float[] element) {
            _Width = width;
            _Element = new float[element.Length];
            for (int i = 0; i < element.Length; i++)
                _Element[i] = element[i];
        }
        public MatrixF2D(MatrixF2D b) {
            _Width = b.Width;
            _Element = new float[b.Element.Length];
            for (int i = 0; i < _Element.Length; i++)
                _Element[i] = b.Element[i];
        }
        public static MatrixF2D operator +(MatrixF2D a, MatrixF2D b) {
            if (a.Width != b.Width || a.Height != b.Height) throw new System.Exception("zaldarel FMatrix size different");
            MatrixF2D Result = new MatrixF2D(a.Width, a.Height);
            for (int i = 0; i < a.Element.Length; i++)
                Result.Element[i] = a.Element[i] + b.Element[i];
            return Result;
        }
        public static MatrixF2D operator -(MatrixF2D a, MatrixF2D b) {
            if (a.Width != b.Width || a.Height != b.Height) throw new System.Exception("zaldarel FMatrix size different");
            MatrixF2D Result = new MatrixF2D(a.Width, a.Height);
            for (int i = 0; i < a.Element.Length; i++)
                Result.Element[i] = a.Element[i] - b.Element[i];
            return Result;
        }
        /// <summary>
        /// The result has b.Width columns and a.Height rows, and entry (x, y) adds up row y of a
        /// times column x of b into the zero-filled result. Example: the 2-wide, 1-high [[1, 2]]
        /// times the 1-wide, 2-high [[3], [4]] gives [[11]].
        /// </summary>
        public static MatrixF2D operator *(MatrixF2D a, MatrixF2D b) {
            if (a.Width != b.Height) throw new System.Exception("zaldarel FMatrix 当矩阵A的列数（column）等于矩阵B的行数（row）时，A与B可以相乘");
            MatrixF2D Result = new MatrixF2D(b.Width, a.Height);
            for (int x = 0; x < Result.Width; x++)
                for (int y = 0; y < Result.Height; y++)
                    for (int i = 0; i < a.Width; i++)
                        Result[x, y] += a[i, y] * b[x, i];
            return Result;
        }
        /// <summary>
        /// Copies a and scales each entry; division multiplies by the reciprocal.
        /// </summary>
        public static MatrixF2D operator *(MatrixF2D a, float b) {
            MatrixF2D Result = new MatrixF2D(a);
            for (int i = 0; i < Result.Width; i++)
                for (int j = 0; j < Result.Height; j++)
                    Result[i, j] *= b;
            return Result;
        }
        public static MatrixF2D operator *(float b, MatrixF2D a) {
            return a * b;
        }
        public static MatrixF2D operator /(MatrixF2D a, float b) {
            return a * (1 / b);
        }
        /// <summary>
        /// Transpose: a Width by Height matrix becomes Height by Width, with entry (x, y) moved to
        /// (y, x).
        /// </summary>
        public MatrixF2D T {
            get {
                MatrixF2D Result = new MatrixF2D(Height, Width);
                for (int x = 0; x < Width; x++)
                    for (int y = 0; y < Height; y++)
                        Result[y, x] = this[x, y];
                return Result;
            }
        }
        /// <summary>
        /// Sum of the diagonal; only square matrices are accepted.
        /// </summary>
        public float trace {
            get {
                if (Width != Height) throw new System.Exception("zaldarel FMatrix 非实对称矩阵");
                float result = 0;
                for (int i = 0; i < Width; i++) result += this[i, i];
                return result;
            }
        }
        /// <summary>
        /// The same element layout as zaldarel.Matrix, whose pivoted elimination gives det and
        /// Inverse.
        /// </summary>
        Matrix AsMatrix => new Matrix(new Geometry2D.Vector<int>(Width, Height), (float[])Element.Clone(), true);
        public float det {
            get {
                if (Width != Height) throw new System.Exception("zaldarel FMatrix 非实对称矩阵");
                return AsMatrix.det;
            }
        }
        /// <summary>
        /// The elements of the computed inverse are copied into a new MatrixF2D of the same width.
        /// </summary>
        public MatrixF2D Inverse {
            get {
                if (Width != Height) throw new System.Exception("zaldarel FMatrix 非实对称矩阵");
                return new MatrixF2D(Width, AsMatrix.Inverse.Element);
            }
        }
        /// <summary>
        /// Rows are wrapped in brackets and joined by a comma and newline, and entries by a comma
        /// and tab, each printed with five decimals, so the 2 by 2 identity prints 1.00000 and
        /// 0.00000 entries inside [[...]].
        /// </summary>
        public override string ToString() {
            string result = "";
            for (int y = 0; y < Height; y++) {
                if (y == 0) result += "["; else result += ",\n";
                for (int x = 0; x < Width; x++) {
                    if (x == 0) result += "["; else result += ",\t";
                    result += this[x, y].ToString("0.00000");
                }
                result += "]";
            }
            result += "]";
            return result;
        }
        /// <summary>
        /// A size by size matrix with 1 on the diagonal and 0 elsewhere.
        /// </summary>
        public static MatrixF2D Identity(int size) {
            MatrixF2D result = new MatrixF2D(size, size);
            for (int i = 0; i < result.Width; i++)
                result[i, i] = 1;
            return result;
        }
    }
}
