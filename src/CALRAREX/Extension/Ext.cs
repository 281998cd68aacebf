/*
 * Extension methods for Matrix and Triangle. Four samplers read a matrix at fractional u,v
 * positions: bilinear, bilinear snapped to a neighbour, nearest and a hashed random corner. Two
 * methods remap a matrix's values in place, and one scanline rasterizer lists pixel positions
 * covering a triangle. Each sampler scales u and v by the matrix size and then reads cells
 * directly. HistogramEqualization bins values by assuming they lie in 0..1, and Normalize produces
 * that range.
 */
using zaldarel;
using zaldarel.Geometry2D.Float;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALRAREX.Extension
{
    public static class Ext
    {
        #region sample
        /// <summary>
        /// 用線性插值取原始圖像uv位置的顏色
        /// </summary>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public static float LinearSample(this Matrix mat, float u, float v)
        {
            // 轉換到整數(原圖)的uv座標
            float x_image = u * mat.Size.x;
            float y_image = v * mat.Size.y;
            // 找出最近的4個數值
            int x = (int)Math.Floor(x_image);
            int y = (int)Math.Floor(y_image);
            // s and t are the fractional offsets inside the cell, in [0,1), and weight the +1
            // neighbours.
            float s = x_image - x;
            float t = y_image - y;
            float value00 = mat[x, y];
            float value10 = mat[x + 1, y];
            float value01 = mat[x, y + 1];
            float value11 = mat[x + 1, y + 1];
            // 最終的快速計算法
            float valueY0 = Lerp(value00, value10, s);
            float valueY1 = Lerp(value01, value11, s);
            return Lerp(valueY0, valueY1, t);
        }
        /// <summary>
        /// Returns a at t = 0 and b at t = 1, extrapolating outside that range.
        /// </summary>
        static float Lerp(float a, float b, float t) => a + (b - a) * t;
        /// <summary>
        /// 用線性插值取原始圖像uv位置的顏色
        /// </summary>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public static float LinearSampleRound(this Matrix mat, float u, float v)
        {
            // 轉換到整數(原圖)的uv座標
            float x_image = u * mat.Size.x;
            float y_image = v * mat.Size.y;
            // 找出最近的4個數值
            int x = (int)Math.Floor(x_image);
            int y = (int)Math.Floor(y_image);
            // Same bilinear blend as LinearSample, but the blended value is then snapped to
            // whichever corner value lies nearest, so the result is always one of the four stored
            // values.
            float s = x_image - x;
            float t = y_image - y;
            float value00 = mat[x, y];
            float value10 = mat[x + 1, y];
            float value01 = mat[x, y + 1];
            float value11 = mat[x + 1, y + 1];
            // 最終的快速計算法
            float valueY0 = LerpRound(value00, value10, s);
            float valueY1 = LerpRound(value01, value11, s);
            float value = LerpRound(valueY0, valueY1, t);
            // 找出差距最小的數值
            float distance = Math.Abs(value - value00);
            // Starts from value00, so that corner wins unless another one is strictly closer, or
            // equally close and smaller.
            float color = value00;
            // 找出跟這個數值最相近的數值
            foreach (float v2 in new float[] { value10, value01, value11 })
            {
                float tempDistance = Math.Abs(value - v2);
                // Ties go to the smaller value. For example, corners 0, 1, 1, 0 at s = t = 0.5
                // blend to 0.5, every corner is 0.5 away, and 0 is returned.
                if (tempDistance < distance || (tempDistance == distance && v2 < color))
                {
                    distance = tempDistance;
                    color = v2;
                }
            }
            return color;
        }
        static float LerpRound(float a, float b, float t) => a + (b - a) * t;
        /// <summary>
        /// 用最接近原始圖像uv位置的顏色
        /// </summary>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public static float NearestSample(this Matrix mat, float u, float v)
        {
            // 轉換到整數(原圖)的uv座標
            float x_image = u * mat.Size.x;
            float y_image = v * mat.Size.y;
            // 找出最近的4個數值
            int x = (int)Math.Round(x_image);
            int y = (int)Math.Round(y_image);
            return mat[x, y];
        }
        /// <summary>
        /// 用線性插值但只從落在內部的數值隨機取原始圖像uv位置的顏色
        /// </summary>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public static float RandomSample(this Matrix mat, float u, float v)
        {
            // 轉換到整數(原圖)的uv座標
            float x_image = u * mat.Size.x;
            float y_image = v * mat.Size.y;
            // 找出最近的4個數值
            int x = (int)Math.Floor(x_image);
            int y = (int)Math.Floor(y_image);
            // 使用一個隨機但經過位置的亂數
            uint seed = CALRAREXMath.FastRandom(Math.Sqrt(x_image).GetHashCode(), Math.Sqrt(y_image).GetHashCode());
            uint seed2 = CALRAREXMath.FastRandom(seed);
            // 取值
            return mat[x + (int)(seed % 2), y + (int)(seed2 % 2)];
        }
        #endregion

        /// <summary>
        /// 讓數值控制在0~1
        /// </summary>
        /// <param name="arr"></param>
        public static void Normalize(this Matrix mat)
        {
            // Min and max come from a sequential pass before the parallel rewrite, because every
            // element's new value depends on both.
            var arr = mat.Element;
            float max = arr[0], min = arr[0];
            for (int i = 1; i < arr.Length; i++)
            {
                if (arr[i] > max) max = arr[i];
                if (arr[i] < min) min = arr[i];
            }
            float diff = max - min;
            // A constant matrix would divide by zero here, so every element becomes 0.5 instead.
            if (diff < float.Epsilon)
            {
                Parallel.For(0, arr.Length, i => arr[i] = 0.5f);
                return;
            }
            // Results go back into the array returned by Element. For example, values 2, 4, 6
            // become 0, 0.5, 1.
            Parallel.For(0, arr.Length, i => arr[i] = (arr[i] - min) / diff);
        }
        /// <summary>
        /// 是個algorithm，看起來很複雜
        /// </summary>
        /// <param name="array"></param>
        /// <param name="bit"></param>
        public static void HistogramEqualization(this Matrix mat, int bit = 256)
        {
            var arr = mat.Element;
            // bit becomes the highest bin index. With the default 256, values in 0..1 map to bins
            // 0..255, so the input must already lie in 0..1 to index the histogram.
            bit -= 1;
            int[] arrInt = new int[arr.Length];
            // The cast truncates toward zero: 0.5 * 255 = 127.5 lands in bin 127.
            Parallel.For(0, arr.Length, i => arrInt[i] = (int)(arr[i] * bit));
            // 直方圖陣列歸零
            int[] histogram = new int[bit + 1];
            // 紀錄像素值頻數
            for (int i = 0; i < arr.Length; i++)
                histogram[arrInt[i]]++;
            // P(cdf 機率)陣列初始化，並計算各灰度對應的概率密度函數 P(cdf 機率)
            float[] P_cdf = new float[bit + 1];
            for (int i = 0; i <= bit; i++)
                P_cdf[i] = (float)histogram[i] / arr.Length;
            // 計算並暫存累計分佈函數值
            float cdf = 0;
            float[] cdfStorage = new float[bit + 1];
            float min = 0;
            for (int i = 0; i <= bit; i++)
            {
                cdf += P_cdf[i];
                cdfStorage[i] = cdf;
                // min records the cumulative probability at the lowest occupied bin, which is the
                // share of elements in that bin.
                if (cdf != 0 && min == 0)
                    min = cdf;
            }
            // Half of that share is subtracted from every output. For example, values 0, 0, 0.5, 1
            // fall in bins 0, 0, 127, 255 with cdf 0.5, 0.5, 0.75, 1. min halves to 0.25, so the
            // outputs are 0.25, 0.25, 0.5, 0.75.
            min /= 2;
            // 依據映射關係修改輸出數值
            // 輸入陣列->直方圖->機率函數->cdf函數->histogram->輸出陣列
            Parallel.For(0, arr.Length, i =>
               arr[i] = cdfStorage[arrInt[i]] - min);
        }

        /// <summary>
        /// 光柵化
        /// </summary>
        /// <param name="triangle"></param>
        /// <returns></returns>
        public static Vector[] Rasterization(this Triangle triangle)
        {
            List<Vector> vertices = new List<Vector>(triangle);
            List<Vector> pixels = new List<Vector>();
            // After sorting, vertices[0] has the smallest y and vertices[2] the largest; the
            // indices below rely on this order.
            vertices.Sort((a, b) => a.y.CompareTo(b.y));
            // 線性插值
            Func<double, double> lerpLeft = y => vertices[0].x + (vertices[1].x - vertices[0].x) / (vertices[1].y - vertices[0].y) * (y - vertices[0].y);
            Func<double, double> lerpRight = y => vertices[0].x + (vertices[2].x - vertices[0].x) / (vertices[2].y - vertices[0].y) * (y - vertices[0].y);
            Func<double, double> lerpRight2 = y => vertices[1].x + (vertices[2].x - vertices[1].x) / (vertices[2].y - vertices[1].y) * (y - vertices[1].y);
            // Scanlines step through integer y from the ceiling of the lowest y, up to but
            // excluding the ceiling of the highest.
            for (float y = (float)Math.Ceiling(vertices[0].y); y < (float)Math.Ceiling(vertices[2].y); y++)
            {
                double linearRight = lerpRight(y);
                // Below vertices[1].y the short edge 0→1 bounds the span; from that y on, the edge
                // 1→2 does.
                Func<double, double> funcLeft = y < vertices[1].y ? lerpLeft : lerpRight2;
                double linearLeft = funcLeft(y);
                float x0 = (float)LinearMin(linearRight, linearLeft);
                float x1 = (float)LinearMax(linearRight, linearLeft);
                // Emits x0 through x1 − 1, leaving the rounded right end out. For example,
                // vertices (0,0), (4,2), (0,4) give spans of 0, 2, 4 and 2 pixels on rows 0 to 3.
                for (int x = 0; x < x1 - x0; x++)
                    pixels.Add(new Vector(x0 + x, y));
            }
            return pixels.ToArray();
        }
        /// <summary>
        /// Both span ends use Math.Round's default half-to-even rule, so 2.5 rounds to 2 and 3.5 to
        /// 4.
        /// </summary>
        static double LinearMin(double _x1, double _x2) => Math.Round(Math.Min(_x1, _x2));
        static double LinearMax(double _x1, double _x2) => Math.Round(Math.Max(_x1, _x2));
    }
}
