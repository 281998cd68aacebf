/*
 * Two float smoothers built around a noise band. Inside the band the estimate moves 10% of the gap
 * per call; outside it, the estimate moves most of the way toward the band edge nearest it.
 * o0Filter uses a fixed band of 6 and treats float.MinValue as unset.
 */
using System;

namespace zaldarel.Wave.RealTime.Old
{
    public class o0Filter3 : Filter<float>
    {
        float accelerationChangeLimit;

        float noise = 10f;

        public o0Filter3(float noise)
        {
            this.noise = Math.Abs(noise);
        }

        public override void Update(ref float value, float measuredValue)
        {

            if (Math.Abs(value - measuredValue) <= noise)
            {
                value += (measuredValue - value) * 0.1f;
            }
            else if (measuredValue > value)
            {
                // Example: noise 10, value 0, measurement 30 gives value += (20 − 0)·0.7 + 1, so
                // value becomes 15.
                value += ((measuredValue - noise) - value) * 0.7f + noise * 0.1f;
            }
            else
            {
                value += ((measuredValue + noise) - value) * 0.7f - noise * 0.1f;
            }
        }
    }

    public class o0Filter : Filter<float>
    {
        float accelerationChangeLimit;

        float noise = 6f;

        public o0Filter(float accelerationLimit)
        {
        }

        public override void Update(ref float value, float measuredValue)
        {
            if (value == float.MinValue)
            {
                value = measuredValue;
            }
            else if (Math.Abs(measuredValue - value) > noise)
            {
                // Example: value 0 and measurement 16 give a target of 10, so value becomes 9.
                float targetValue = value;
                if (value < measuredValue - noise)
                {
                    targetValue = measuredValue - noise;
                }
                else if (value > measuredValue + noise)
                {
                    targetValue = measuredValue + noise;
                }

                value += (targetValue - value) * 0.9f;
            }
            else
            {
                value += (measuredValue - value) * 0.1f;
            }
        }
    }
}
