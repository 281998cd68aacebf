/*
 * Smooths a float stream with a Kalman-style update. Each call blends the estimate toward the
 * measurement by a gain taken from the estimate's deviation and the fixed measurement deviation,
 * then shrinks the estimate's deviation. nextEstimatedValue is a virtual step applied to the
 * blended result and returns it unchanged unless overridden. float.MinValue marks an unset
 * estimate.
 */
using System;

namespace zaldarel.Wave.RealTime.Old
{
    /// <summary>
    /// 卡尔曼滤波
    /// </summary>
    public class o0KalmanFilter : Filter<float>
    {

        //二阶参数
        float measuredValueDeviation; //二阶参数 位移偏移值
        float estimatedValueDeviation; //二阶参数 估计偏移值 / 迭代

        public o0KalmanFilter(float measuredValueDeviation)
        {
            this.measuredValueDeviation = measuredValueDeviation; 
            estimatedValueDeviation = measuredValueDeviation; 
        }

        /// <summary>
        /// 整体采用真实值和测量值的方差求得的方差权重 * 真实值 = 最优值
        /// 求最优方差
        /// </summary>
        /// <param name="value"></param>
        /// <param name="measuredValue"></param>
        public override void Update(ref float value, float measuredValue)
        {
            if (value == float.MinValue)
            {
                value = measuredValue;
            }
            else
            {
                float pp = measuredValueDeviation * measuredValueDeviation;
                float pe = estimatedValueDeviation * estimatedValueDeviation;
                // Example: both deviations 2 give pp = pe = 4 and kk = √0.5 ≈ 0.707; with value 0
                // and measurement 10, the blended value is about 7.07.
                float kk = (float)Math.Sqrt(pe / (pe + pp)); // 卡尔曼增益系数 0 <= kk <= 1

                //整体采用真实值和测量值的方差求得的方差权重 * 真实值 = 最优值
                float optimalValue = value + kk * (measuredValue - value);

                //更新最优对象偏移数值
                float optimalValueDeviation = (float)Math.Sqrt((1 - kk) * pe); // 求真实值现在的新的方差

                // In that example the deviation falls to √(0.293·4) ≈ 1.08, so the next gain is
                // smaller and later measurements pull less.
                var estimate = nextEstimatedValue(optimalValue, optimalValueDeviation);

                value = estimate.optimalValue_;
                estimatedValueDeviation = estimate.optimalValueDeviation_;
            }
        }

        
        /// <summary>
        /// 二阶Kalman过程
        /// </summary>
        /// <param name="OptimalValue"></param>
        /// <param name="OptimalValueDeviation"></param>
        /// <returns></returns>
        virtual public (float optimalValue_, float optimalValueDeviation_) nextEstimatedValue(float OptimalValue, float OptimalValueDeviation)
        {
            return (OptimalValue, OptimalValueDeviation);
        }
    }

}
