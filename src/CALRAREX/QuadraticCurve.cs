using System;

namespace CALRAREX
{
    /// <summary>
    /// Least-squares parabola y = a*x^2 + b*x + c.
    /// </summary>
    internal class QuadraticCurve : LinerModel1D
    {
        private double a, b, c;

        public QuadraticCurve() { }

        public override void Fit(double[] xVals, double[] yVals)
        {
            // At least three points are needed, and xVals[i] must pair with yVals[i].
            if (xVals.Length != yVals.Length || xVals.Length < 3)
                throw new Exception($"[LinearRegression1D] Wrong Data, xVals.Length is {xVals.Length}, yVals.Length is {yVals.Length}");
            // Normal equations: m * (a, b, c) = r with m[i, j] = sum x^(4-i-j), r[i] = sum y x^(2-i).
            var m = new double[3, 3];
            var r = new double[3];
            for (int k = 0; k < xVals.Length; k++)
                for (int i = 0; i < 3; i++)
                {
                    r[i] += yVals[k] * Math.Pow(xVals[k], 2 - i);
                    for (int j = 0; j < 3; j++) m[i, j] += Math.Pow(xVals[k], 4 - i - j);
                }
            // Cramer's rule.
            double Det(double[,] q) => q[0, 0] * (q[1, 1] * q[2, 2] - q[1, 2] * q[2, 1]) - q[0, 1] * (q[1, 0] * q[2, 2] - q[1, 2] * q[2, 0]) + q[0, 2] * (q[1, 0] * q[2, 1] - q[1, 1] * q[2, 0]);
            double Solve(int col)
            {
                var q = (double[,])m.Clone();
                for (int i = 0; i < 3; i++) q[i, col] = r[i];
                return Det(q) / Det(m);
            }
            a = Solve(0); b = Solve(1); c = Solve(2);
            double mean = 0, ssTot = 0, ssRes = 0;
            foreach (var y in yVals) mean += y;
            mean /= yVals.Length;
            for (int k = 0; k < xVals.Length; k++)
            {
                ssTot += (yVals[k] - mean) * (yVals[k] - mean);
                var e = yVals[k] - Predict(xVals[k]);
                ssRes += e * e;
            }
            RSquared = 1 - ssRes / ssTot;
        }
        public override double RSquared { get; protected set; }

        public override double Predict(double x) => a * x * x + b * x + c;
    }
}
