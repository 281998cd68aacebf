/*
 * Fits a least-squares straight line y = slope·x + yIntercept to paired samples and stores the
 * squared correlation coefficient as RSquared; until Fit runs, both coefficients are zero and
 * Predict returns 0.
 */
using zaldarel;
using System;

namespace CALRAREX
{
    internal class Line : LinerModel1D
    {
        private double yIntercept;
        private double slope;

        public Line() { }

        public override void Fit(double[] xVals, double[] yVals)
        {
            // Both arrays must have the same length and at least two points; otherwise a plain
            // Exception is thrown that reports both lengths.
            if (xVals.Length != yVals.Length || xVals.Length < 2)
                throw new Exception($"[LinearRegression1D] Wrong Data, xVals.Length is {xVals.Length}, yVals.Length is {yVals.Length}");

            double sumOfX = 0;
            double sumOfY = 0;
            double sumOfXSq = 0;
            double sumOfYSq = 0;
            double ssX = 0;
            double sumCodeviates = 0;
            for (int i = 0; i < xVals.Length; i++)
            {
                var x = xVals[i];
                var y = yVals[i];
                sumCodeviates += x * y;
                sumOfX += x;
                sumOfY += y;
                sumOfXSq += x * x;
                sumOfYSq += y * y;
            }
            var count = xVals.Length;
            // ssX and sCo are the centred sums Σx² − (Σx)²/n and Σxy − ΣxΣy/n. For x = {0,1,2} and
            // y = {1,3,5} they are 5 − 3 = 2 and 13 − 9 = 4, so slope is 2 and intercept is 3 −
            // 2·1 = 1.
            ssX = sumOfXSq - ((sumOfX * sumOfX) / count);
            var sCo = sumCodeviates - ((sumOfX * sumOfY) / count);
            var varX = count * sumOfXSq - sumOfX * sumOfX;
            var varY = count * sumOfYSq - sumOfY * sumOfY;
            var meanX = sumOfX / count;
            var meanY = sumOfY / count;
            var rNumerator = (double)(count * sumCodeviates - sumOfX * sumOfY);
            var rDenom = Math.Sqrt(varX * varY);
            // If every y is equal, both rNumerator and varY are 0 and R is NaN; if every x is
            // equal, ssX is 0 and the slope becomes infinite or NaN.
            var R = rNumerator / rDenom;
            RSquared = R * R;
            yIntercept = meanY - ((sCo / ssX) * meanX);
            slope = sCo / ssX;
        }
        public override double RSquared { get; protected set; }

        public override double Predict(double x) => slope * x + yIntercept;
    }
}
