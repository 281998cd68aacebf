/*
 * Two float trackers for the older by-reference contract that follow a measurement but limit how
 * fast the estimate may change. Each keeps its last step as speed, and a value of float.MinValue
 * counts as unset and takes the measurement. When value + speed lands within tolerance of the
 * measurement, the estimate jumps there and speed becomes that jump. Otherwise speed is bent
 * toward the measurement and added to the value.
 */
using System;

namespace zaldarel.Wave.RealTime.Old
{
    public class o0AccelerationExFilter : Filter<float>
    {
        float accelerationChangeLimit;

        float speed = 0;
        float acceleration = 0;

        public o0AccelerationExFilter(float accelerationChangeLimit)
        {
            this.accelerationChangeLimit = Math.Abs(accelerationChangeLimit);
        }

        public override void Update(ref float value, float measuredValue)
        {
            if (value == float.MinValue)
            {
                value = measuredValue;
            }
            else if(Math.Abs(value + speed - measuredValue) <= acceleration + accelerationChangeLimit )
            {
                // The miss becomes the new acceleration if it is at least acceleration − limit.
                // Otherwise acceleration shrinks by the limit but stays above the miss, so it
                // never goes negative.
                if(Math.Abs(value + speed - measuredValue) >= acceleration - accelerationChangeLimit)
                    acceleration = Math.Abs(value + speed - measuredValue);
                else
                    acceleration -= accelerationChangeLimit;


                speed = measuredValue - value;
                value = measuredValue;
            }
            else if(value + speed + acceleration + accelerationChangeLimit < measuredValue)
            {
                acceleration += accelerationChangeLimit;
                speed += acceleration;
                value += speed;
            }
            else
            {
                acceleration += accelerationChangeLimit;
                speed -= acceleration;
                value += speed;
            }
        }
    }
    public class o0AccelerationFilter : Filter<float>
    {
        float accelerationLimit;

        float speed = 0;

        public o0AccelerationFilter(float accelerationLimit)
        {
            this.accelerationLimit = Math.Abs(accelerationLimit);
        }

        public override void Update(ref float value, float measuredValue)
        {
            if (value == float.MinValue)
            {
                value = measuredValue;
            }
            else if (Math.Abs(value + speed - measuredValue) <= accelerationLimit)
            {
                speed = measuredValue - value;
                value = measuredValue;
            }else if (value + speed + accelerationLimit < measuredValue)
            {
                speed += accelerationLimit;
                value += speed;
            }
            else
            {
                speed -= accelerationLimit;
                value += speed;
            }
        }
    }
}
