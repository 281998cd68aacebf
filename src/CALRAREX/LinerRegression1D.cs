/*
 * Fits one-variable regressions whose y value is either a scalar or a fixed-length vector. Scalar
 * data gets one model, and vector data gets one model per component, with all models sharing the
 * same x values. The static Fit overloads convert float input to double and route to FitSingle or
 * FitGroup, which choose the model kind by degree through GetModel. Instances come only from these
 * factories, so Models always holds at least one fitted model.
 */
using zaldarel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALRAREX
{
    /// <summary>
    /// 线性回归1D
    /// </summary>
    public class LinerRegression1D
    {
        private LinerRegression1D() => Models = new List<LinerModel1D>();

        private List<LinerModel1D> Models;

        public static LinerRegression1D Fit(int degree, double[] xVals, double[] yVals) => FitSingle(degree, xVals, yVals);
        public static LinerRegression1D Fit<T>(int degree, double[] xVals, T[] yVals)
            where T : System.Collections.Generic.IEnumerable<double> => FitGroup<T, double>(degree, xVals, yVals);
        public static LinerRegression1D Fit(int degree, float[] xVals, float[] yVals) => FitSingle(degree, xVals.Select(i => (double)i).ToArray(), yVals.Select(i => (double)i).ToArray());
        public static LinerRegression1D Fit<T>(int degree, float[] xVals, T[] yVals)
            where T : System.Collections.Generic.IEnumerable<float> => FitGroup<T, float>(degree, xVals.Select(i => (double)i).ToArray(), yVals);

        /// <summary>
        /// Only the first model is used, so on vector data this predicts component 0.
        /// </summary>
        public double Predict<T>(T x) where T : IComparable<T> => Models[0].Predict(x.To<T,double>());
        public T Predict<T>(float x) where T : System.Collections.Generic.IEnumerable<float> 
        {
            var vals = new float[Models.Count];
            for (int i = 0; i < Models.Count; i++)
                vals[i] = (float)Models[i].Predict(x);
            // T is built by reflection with the float array as its single constructor argument, so
            // T needs a public constructor that takes a float[].
            return (T)Activator.CreateInstance(typeof(T), vals);
        }
        public T Predict<T>(double x) where T : System.Collections.Generic.IEnumerable<double>
        {
            var vals = new double[Models.Count];
            for (int i = 0; i < Models.Count; i++)
                vals[i] = Models[i].Predict(x);
            return (T)Activator.CreateInstance(typeof(T), vals);
        }

        public double RSquared
        {
            get
            {
                // This is the plain mean of the per-component R² values.
                double val = 0;
                foreach (var i in Models)
                    val += i.RSquared;
                val /= Models.Count;
                return val;
            }
        }

        private static LinerRegression1D FitSingle(int degree, double[] xVals, double[] yVals)
        {
            var result = new LinerRegression1D();
            var model = GetModel(degree);
            model.Fit(xVals, yVals);
            result.Models.Add(model);
            return result;
        }
        private static LinerRegression1D FitGroup<T,TE>(int degree, double[] xVals, T[] yVals)
            where T : System.Collections.Generic.IEnumerable<TE>
        {
            var first = yVals.FirstOrDefault();
            // The component count comes from the first y element; an empty yVals, or an empty
            // first element, throws before any model is made.
            if (first == null || first.Count() == 0) 
                throw new InvalidOperationException($"[LinearRegression1D] Wrong Data, xVals.Length is {xVals.Length}, yVals.Length is {yVals.Length}");
            var result = new LinerRegression1D();
            var num = first.Count();
            var values = new List<double[]>(num);
            for (int i = 0; i < num; i++)
            {
                var value = new double[yVals.Length];
                values.Add(value);
                for (int j = 0; j < yVals.Length; j++)
                {
                    // Transposes the samples into per-component series: yVals {(1,2),(3,4),(5,6)}
                    // give values[0] = {1,3,5} and values[1] = {2,4,6}. A later element shorter
                    // than the first makes ElementAt throw.
                    value[j] = yVals[j].ElementAt(i).To<TE,double>();
                }
            }
            for (int i = 0; i < num; i++)
            {
                var model = GetModel(degree);
                model.Fit(xVals, values[i]);
                result.Models.Add(model);
            }
            return result;
        }

        private static LinerModel1D GetModel(int degree)
        {
            // Degree 2 gives a QuadraticCurve; degree 1 and every other degree fall back to a
            // straight Line.
            switch (degree)
            {
                case 1: return new Line();
                case 2: return new QuadraticCurve();
                default: return new Line();
            }
        }
    }
}
