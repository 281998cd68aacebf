/*
 * Rate-limited tracker: each call moves the estimate onto the measurement when within speedLimit,
 * else steps exactly speedLimit toward it, and float.MinValue counts as unset. Example: limit 2,
 * value 5, measurement 10 gives 7.
 */
using System;

namespace zaldarel.Wave.RealTime.Old
{
    public class o0SpeedFilter : Filter<float>
    {
        float speedLimit = 0;

        public o0SpeedFilter(float speedLimit)
        {
            this.speedLimit = Math.Abs(speedLimit);
        }
        public override void Update(ref float value, float measuredValue)
        {
            if (value == float.MinValue)
            {
                value = measuredValue;
            }
            else if (Math.Abs(value - measuredValue) <= speedLimit)
            {
                value = measuredValue;
            }
            else if (value + speedLimit < measuredValue)
            {
                value += speedLimit;
            }
            else
            {
                value -= speedLimit;
            }
        }
    }
}
