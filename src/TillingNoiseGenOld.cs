// Another version that nothing calls, kept out of the build (see README): it calls a
// 7-argument GenTexture3DLDR that nothing provides.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using zaldarel.Geometry;

namespace zaldarel
{
    public static partial class TillingNoiseGenOld
    {

        /// <summary>
        /// Builds one random 3D texture of size 64 from a single Random stream and returns it.
        /// </summary>
        public static StaticVoxelSampled<Vector<int>> TestGen(Random rand = null)
        {
            // Without a caller-supplied seeded Random, every call gives different output.
            rand = rand ?? new Random();
            StaticVoxelSampled<Vector<int>> vox = null;
            // The loop runs once, so the name is always "tex3D_0".
            for (int i = 0; i < 1; i++)
            {
                Vector<float> redBase = new Vector<float>((float)rand.NextDouble(), (float)rand.NextDouble(), (float)rand.NextDouble());
                // Draw ranges: Next(5000) gives 0 to 4999, NextDouble()/0.5f gives [0, 2), Next(4,
                // 7) gives 4, 5 or 6, and the last gives [0.5, 0.833).
                vox = GenTexture3DLDR(string.Format("tex3D_{0}", i), 64, redBase, (int)rand.Next(5000), (float)rand.NextDouble() / 0.5f, (int)rand.Next(4, 7), (float)rand.NextDouble() / 3 + 0.5f);
            }
            return vox;
        }
    }
}
