/*
 * Maps points between two planar quadrilaterals with a 3×3 projective matrix. The constructor
 * solves for H from four corner correspondences and stores both H and its inverse. Transform maps
 * source-plane points to the destination plane and TransformInverse maps them back, both by a
 * homogeneous multiply followed by division by w. The float and int overloads convert to and from
 * the double versions, and the matrix helpers below carry out the solve and the inversion on
 * double[,] arrays.
 */
using zaldarel;
using zaldarel.Geometry2D.Float;
using System;

namespace CALRAREX
{
    public class PerspectiveTransform
    {
        private double[,] H;
        private double[,] InverseH;

        public PerspectiveTransform(Vector[] src, Vector[] dst)
        {
            // Applying the same 0,3,2,1 reordering to both sides keeps each source point paired
            // with its destination; src and dst must each hold at least four points.
            var SrcX = new double[] { src[0].x, src[3].x, src[2].x, src[1].x };
            var SrcY = new double[] { src[0].y, src[3].y, src[2].y, src[1].y };
            var DstX = new double[] { dst[0].x, dst[3].x, dst[2].x, dst[1].x };
            var DstY = new double[] { dst[0].y, dst[3].y, dst[2].y, dst[1].y };
            // 用四边形对应的四个点得到透视矩阵及其逆矩阵
            TransformEstimate(SrcX, SrcY, DstX, DstY);
        }

        /// <summary>
        /// 将矩阵内坐标转换到面外坐标
        /// </summary>
        public Vector Transform(Vector v) { var val = Transform(v.x, v.y); return new Vector(val.Item1, val.Item2); }
        /// <summary>
        /// 将矩阵内坐标转换到面外坐标
        /// </summary>
        public (int, int) TransformRound(int x, int y) { var val = Transform((double)x, (double)y); return ((int)Math.Round(val.Item1), (int)Math.Round(val.Item2)); }
        /// <summary>
        /// 将矩阵内坐标转换到面外坐标
        /// </summary>
        public (float, float) Transform(float x, float y) { var val = Transform((double)x, (double)y); return ((float)val.Item1, (float)val.Item2); }
        /// <summary>
        /// 将矩阵内坐标转换到面外坐标
        /// </summary>
        public (double, double) Transform(double x, double y)
        {
            double x2d = H[0, 0] * x + H[0, 1] * y + H[0, 2];
            double y2d = H[1, 0] * x + H[1, 1] * y + H[1, 2];
            double w2d = H[2, 0] * x + H[2, 1] * y + H[2, 2];

            // w is 0 for points that H sends to infinity, which gives infinity or NaN. Example: a
            // unit square shifted by (2,3) gives H = [[1,0,2],[0,1,3],[0,0,1]], so (1,1) maps to
            // (3,4).
            return (x2d / w2d, y2d / w2d);

        }

        /// <summary>
        /// 将矩阵外坐标转换到面内坐标
        /// </summary>
        public (float, float) TransformInverse(float x, float y) { var val = TransformInverse((double)x, (double)y); return ((float)val.Item1, (float)val.Item2); }
        /// <summary>
        /// 将矩阵外坐标转换到面内坐标
        /// </summary>
        public (double, double) TransformInverse(double x, double y)
        {
            // The same homogeneous mapping using InverseH, which undoes Transform up to rounding
            // error.
            double x2d = InverseH[0, 0] * x + InverseH[0, 1] * y + InverseH[0, 2];
            double y2d = InverseH[1, 0] * x + InverseH[1, 1] * y + InverseH[1, 2];
            double w2d = InverseH[2, 0] * x + InverseH[2, 1] * y + InverseH[2, 2];

            return (x2d / w2d, y2d / w2d);
        }

        /// <summary>
        /// 根据给定的点，求系数矩阵
        /// </summary>
        /// <param name="X">原图像四边形点的横坐标</param>
        /// <param name="Y">原图像四边形点的纵坐标</param>
        /// <param name="Xp">目标图像四边形点的横坐标</param>
        /// <param name="Yp">目标图像四边形点的纵坐标</param>
        private void TransformEstimate(double[] X, double[] Y, double[] Xp, double[] Yp)
        {
            // There are eight unknowns h0–h7, with h8 fixed to 1. Each pair gives x'(h6x + h7y +
            // 1) = h0x + h1y + h2, and the same with h3–h5 for y'; these are rearranged into rows
            // i and i+4, which are linear in h.
            int m = 8;
            var A = new double[m, m];
            var B = new double[m, 1];
            for (int i = 0; i < 4; i++)
            {
                A[i, 0] = X[i];
                A[i, 1] = Y[i];
                A[i, 2] = 1;
                A[i, 6] = -X[i] * (Xp[i]);
                A[i, 7] = -Y[i] * (Xp[i]);
                A[i + 4, 3] = X[i];
                A[i + 4, 4] = Y[i];
                A[i + 4, 5] = 1;
                A[i + 4, 6] = -X[i] * (Yp[i]);
                A[i + 4, 7] = -Y[i] * (Yp[i]);
            }
            for (int i = 0; i < 4; i++)
            {
                B[i, 0] = Xp[i];
                B[i + 4, 0] = Yp[i];
            }
            var a = TransposeMatrix(A);
            // Solves by the normal equations C = (AᵀA)⁻¹AᵀB; with A square and invertible this
            // equals A⁻¹B, so the four pairs are reproduced up to rounding. If A is singular, the
            // inversion divides by a zero pivot and H fills with infinity or NaN.
            var C = MatrixMultiply(MatrixMultiply(MatrixInverse(MatrixMultiply(a, A)), a), B);

            // C lists h0–h7 in order; they fill H row by row, with the fixed 1 in the last entry.
            H = new double[,] {
                    { C[0,0], C[1,0], C[2,0]},
                    { C[3,0], C[4,0], C[5,0]},
                    {C[6,0], C[7,0], 1},
            };
            InverseH = MatrixInverse(H);
        }
        #region
        /// <summary>
        /// 矩阵转置
        /// </summary>
        private static double[,] TransposeMatrix(double[,] matrix)
        {
            // Swaps row and column indices, so an r×c input yields a c×r result.
            var rows = matrix.GetLength(0);
            var cols = matrix.GetLength(1);
            var result = new double[cols, rows];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    result[j, i] = matrix[i, j];
            return result;
        }

        /// <summary>
        /// 矩阵变形
        /// </summary>
        private static double[,] ReshapeMatrix(double[,] matrix, int rows, int cols)
        {
            var newMatrix = matrix;
            var mrows = newMatrix.GetLength(0);
            var mcols = newMatrix.GetLength(1);
            // The element counts must match; otherwise an exception is thrown.
            if (mrows * mcols != rows * cols)
            {
                throw new Exception("Invalid reshape dimensions");
            }
            var result = new double[rows, cols];
            // Copies in row-major order: the 2×3 matrix [[1,2,3],[4,5,6]] reshaped to 3×2 gives
            // [[1,2],[3,4],[5,6]].
            int row = 0, col = 0;
            for (int i = 0; i < mrows; i++)
            {
                for (int j = 0; j < mcols; j++)
                {
                    result[row, col] = newMatrix[i, j];
                    col++;
                    if (col == cols)
                    {
                        col = 0;
                        row++;
                    }
                }
            }
            return result;
        }

        private static double[,] ReshapeMatrix(double[] array, int rows, int cols)
        {
            var result = new double[rows, cols];
            int index = 0;
            // Fills column by column, unlike the matrix overload: {1,2,3,4} as 2×2 gives
            // [[1,3],[2,4]]. The array must hold at least rows·cols values.
            for (int col = 0; col < cols; col++)
            {
                for (int row = 0; row < rows; row++)
                {
                    result[row, col] = array[index];
                    index++;
                }
            }
            return result;
        }

        /// <summary>
        /// 矩阵相乘
        /// </summary>
        private static double[,] MatrixMultiply(double[,] matrix1, double[,] matrix2)
        {
            var rows1 = matrix1.GetLength(0);
            var cols1 = matrix1.GetLength(1);
            var rows2 = matrix2.GetLength(0);
            var cols2 = matrix2.GetLength(1);
            // The inner dimensions must agree; otherwise an exception is thrown.
            if (cols1 != rows2)
            {
                throw new Exception("Invalid matrix dimensions");
            }
            var result = new double[rows1, cols2];
            for (int i = 0; i < rows1; i++)
            {
                for (int j = 0; j < cols2; j++)
                {
                    for (int k = 0; k < cols1; k++)
                    {
                        // The result starts at zero from the array allocation, so += accumulates
                        // the dot product of row i and column j.
                        result[i, j] += matrix1[i, k] * matrix2[k, j];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 矩阵求逆
        /// </summary>
        private static double[,] MatrixInverse(double[,] matrix)
        {
            // Treats the input as square, with size n taken from its row count, and augments it as
            // [M | I] in an n×2n buffer.
            int n = matrix.GetLength(0);
            double[,] mat = new double[n, 2 * n];
            // 初始化矩阵
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                    mat[i, j] = matrix[i, j];
                mat[i, i + n] = 1;
            }
            // 计算矩阵的逆
            for (int i = 0; i < n; i++)
            {
                // Gauss-Jordan elimination; the row with the largest entry in column i is swapped
                // up as the pivot.
                int p = i;
                for (int j = i + 1; j < n; j++)
                    if (Math.Abs(mat[j, i]) > Math.Abs(mat[p, i])) p = j;
                for (int k = 0; k < 2 * n; k++)
                    (mat[i, k], mat[p, k]) = (mat[p, k], mat[i, k]);
                // After the swap, the pivot row is scaled so that mat[i,i] becomes 1; a zero pivot
                // yields infinity or NaN rather than an exception.
                double pivot = mat[i, i];
                for (int j = 0; j < 2 * n; j++)
                    mat[i, j] /= pivot;
                // Clearing column i from every other row, above and below, leaves the identity on
                // the left and M⁻¹ on the right. Example: [[2,0],[0,4]] becomes
                // [[0.5,0],[0,0.25]].
                for (int j = 0; j < n; j++)
                {
                    if (j != i)
                    {
                        double factor = mat[j, i];
                        for (int k = 0; k < 2 * n; k++)
                        {
                            mat[j, k] -= factor * mat[i, k];
                        }
                    }
                }
            }
            // 提取矩阵的逆
            double[,] inverseMatrix = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    inverseMatrix[i, j] = mat[i, j + n];
            return inverseMatrix;
        }
        #endregion
    }
}
