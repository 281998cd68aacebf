/*
 * Stores an absolute noise level and an index factor for filtering Vector<float> samples under the
 * older by-reference contract.
 */
using zaldarel.Geometry;
using System;

namespace zaldarel.Wave.RealTime.Old
{
    public class o0SigmoidIntegrationFilterVector3 : Filter<Vector<float>>
    {
        float noise = 10;
        float index = 1;
        public o0SigmoidIntegrationFilterVector3(float noise, float index = 1)
        {
            this.noise = Math.Abs(noise);
            this.index = index;
        }
    }
}
