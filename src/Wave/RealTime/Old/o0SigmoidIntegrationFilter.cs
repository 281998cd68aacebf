/*
 * Moves the estimate toward each measurement by a softplus of the gap. With scale = noise/10, a
 * gap d gives a step of scale·softplus(d/scale − 5), which is tiny for small gaps and near d −
 * 5·scale for large ones. A value of exactly 0 takes the measurement.
 */
using System;

namespace zaldarel.Wave.RealTime.Old
{
    public class o0SigmoidIntegrationFilter : Filter<float>
    {
        float noise = 10;
        public o0SigmoidIntegrationFilter(float noise)
        {
            this.noise = Math.Abs(noise);
        }

        public override void Update(ref float value, float measuredValue)
        {
            if (value == 0)
                value = measuredValue;
            else
            {
                float scale = noise / 10f; //噪声缩放系数

                //Sigmoid积分过程
                float sigmoidForce = SigmoidIntegration(Math.Abs(measuredValue - value) / scale - 5f) * scale;

                if (measuredValue > value)
                    value = value + sigmoidForce;
                else
                    value = value - sigmoidForce;
            }
        }

        static public float SigmoidIntegration(float to)
        {
            // Past 700, e^to nears the overflow limit of double, so softplus is replaced by its
            // asymptote to.
            if (to > 700) //from-inf to  to 椎法展开 RC Integration 2
                return to - 0.0067153485f;

            return (float)Math.Log(1 + Math.Pow(Math.E, to)) - 0.0067153485f; //from-inf to  to : siamoid 特性
        }
    }

}
