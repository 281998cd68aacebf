/*
 * Contract for a one-variable model: Fit it on paired samples, then call Predict and read
 * RSquared.
 */
namespace CALRAREX
{
    internal abstract class LinerModel1D
    {
        protected LinerModel1D() { }
        public abstract void Fit(double[] xVals, double[] yVals);
        public abstract double Predict(double x);
        public abstract double RSquared { get; protected set; }
    }
}
