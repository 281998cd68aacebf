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
    public static partial class TillingNoiseGen
    {
        public static int GenNumber = 0;
        public static Dictionary<int, StaticVoxelSampled<Vector<int>>> TexPool = new Dictionary<int, StaticVoxelSampled<Vector<int>>>();
        private static Random rand = new Random(3);
        static PerlinNoise perlin;
        public static double ColorDistance(Vector<int> e1, Vector<int> e2)
        {
            var rmean = (e1.x + e2.x) / 2;
            var r = e1.x - e2.x;
            var g = e1.y - e2.y;
            var b = e1.z - e2.z;
            // Weighted RGB distance where the red and blue weights shift with the mean red level;
            // each ">> 8" divides by 256. Equal colours give 0.
            return Math.Sqrt((((512 + rmean) * r * r) >> 8) + 4 * g * g + (((767 - rmean) * b * b) >> 8));
        }
        public static StaticVoxelSampled<Vector<int>> OrderedGet()
        {
            // The post-increment hands out seeds 0, 1, 2 and so on across calls.
            return GenOrLoadTex3D(GenNumber++, 64);
        }
        public static List<StaticVoxelSampled<Vector<int>>> RandomGet(int batchCount, int maxCount, int maxTexInMemory)
        {
            // Partial Fisher-Yates shuffle: after the loop, the first batchCount entries are
            // distinct indices drawn from 0 to maxCount - 1. batchCount must not exceed maxCount.
            var permu = Enumerable.Range(0, maxCount).ToArray();
            for (int i = 0; i < batchCount; i++)
            {
                var a = rand.Next(i, maxCount);
                (permu[a], permu[i]) = (permu[i], permu[a]);
            }
            var list = new List<StaticVoxelSampled<Vector<int>>>(batchCount);
            for (int i = 0; i < batchCount; i++)
            {
                var a = permu[i];
                if (TexPool.ContainsKey(a))
                    list.Add(TexPool[a]);
                else
                {
                    var tex = GenOrLoadTex3D(a, 64);
                    list.Add(tex);
                    // The pool only grows until it holds maxTexInMemory entries. Textures picked
                    // after that are regenerated on every call and never cached.
                    if (TexPool.Count() < maxTexInMemory)
                        TexPool.Add(a, tex);
                }
            }
            return list;
        }
        public static void CheakVoxel(int count, int size = 128)
        {
            for (int i = 0; i < count; i++)
            {
                var seed = i;
                var name = string.Format("tex3D/cheak/tex3D_{0}", seed);
                // Uses the seed unshifted, so these textures differ from GenOrLoadTex3D's for the
                // same index.
                rand = new Random(seed);
                perlin = new PerlinNoise(rand);
                GenTexture3DLDR(name, size,
                    rand.Next(3, 8), (float)rand.NextDouble() * 0.5f + 0.2f,
                    rand.Next(2, 4), (float)rand.NextDouble() * 0.4f + 0.4f);
            }
        }
        /// <summary>
        /// name is a cache file under the current directory: an existing file of this size is loaded; else a
        /// size^3 texture of colours (x, y, z = r, g, b in 0..255) is generated from the noise the
        /// caller just seeded, tiling over size cells, then saved under name and returned.
        /// octaves, persistence and frequencyFactor shape the fractal noise; contrast scales it.
        /// </summary>
        public static StaticVoxelSampled<Vector<int>> GenTexture3DLDR(string name, int size, int octaves, float persistence, int frequencyFactor, float contrast)
        {
            byte[] data = System.IO.File.Exists(name) ? System.IO.File.ReadAllBytes(name) : null;
            // A cache file made at another size is generated and saved again.
            if (data?.Length != size * size * size * 3)
            {
                data = new byte[size * size * size * 3];
                const int basePeriod = 4;
                float scale = (float)basePeriod / size;
                System.Threading.Tasks.Parallel.For(0, size, z =>
                {
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            for (int c = 0; c < 3; c++)
                            {
                                // Each channel reads the noise shifted by its own offset, which
                                // keeps the period.
                                var n = perlin.Fractal((x + c * size / 3f) * scale, (y + c * size / 5f) * scale, (z + c * size / 7f) * scale, basePeriod, octaves, persistence, frequencyFactor);
                                data[((z * size + y) * size + x) * 3 + c] = (byte)Math.Round((Math.Clamp(n / contrast, -1f, 1f) + 1) * 127.5f);
                            }
                });
                var directory = System.IO.Path.GetDirectoryName(name);
                if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
                System.IO.File.WriteAllBytes(name, data);
            }
            var tex = new StaticVoxelSampled<Vector<int>>(new Vector<int>(size, size, size), new Matrix3DInf<Vector<int>>.DictionarySample());
            for (int z = 0; z < size; z++)
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        var i = ((z * size + y) * size + x) * 3;
                        tex[x, y, z] = new Vector<int>(data[i], data[i + 1], data[i + 2]);
                    }
            return tex;
        }
        public static StaticVoxelSampled<Vector<int>> GenOrLoadTex3D(int seed, int size)
        {
            string name = string.Format("tex3D/tex3D_{0}", seed);
            // A generator seeded here and the noise make the same seed always yield the same
            // texture, and leave the one RandomGet draws from alone. The four draws below must
            // keep their order, or existing seeds give different textures.
            var seeded = new Random(seed + 7);
            perlin = new PerlinNoise(seeded);
            var result = GenTexture3DLDR(name, size,
                seeded.Next(3, 8), (float)seeded.NextDouble() * 0.5f + 0.2f,
                seeded.Next(2, 4), (float)seeded.NextDouble() * 0.4f + 0.4f);
            return result;
        }
    }
}
