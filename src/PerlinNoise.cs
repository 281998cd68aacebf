using System;
using zaldarel.Num;

namespace zaldarel
{
    /// <summary>
    /// Seeded 3D gradient noise in [-1, 1], zero at lattice points, with a periodic form whose
    /// lattice wraps every period cells so that textures tile.
    /// </summary>
    public class PerlinNoise
    {
        readonly int[] p = new int[256];

        /// <summary>
        /// The permutation of 0..255 is shuffled with draws from rand, so one seed gives one noise.
        /// </summary>
        public PerlinNoise(Random rand)
        {
            for (int i = 0; i < 256; i++) p[i] = i;
            for (int i = 255; i > 0; i--)
            {
                var j = rand.Next(i + 1);
                (p[i], p[j]) = (p[j], p[i]);
            }
        }

        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        static float Lerp(float a, float b, float t) => a + t * (b - a);
        static float Grad(int hash, float x, float y, float z)
        {
            int h = hash & 15;
            float u = h < 8 ? x : y, v = h < 4 ? y : h == 12 || h == 14 ? x : z;
            return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
        }
        int Hash(int x, int y, int z, int period)
        {
            if (period > 0) { x = x.Mod(period); y = y.Mod(period); z = z.Mod(period); }
            return p[(p[(p[x & 255] + y) & 255] + z) & 255];
        }

        /// <summary>
        /// Noise at (x, y, z); with period above 0 it repeats every period units on each axis.
        /// </summary>
        public float Noise(float x, float y, float z, int period = 0)
        {
            int X = (int)Math.Floor(x), Y = (int)Math.Floor(y), Z = (int)Math.Floor(z);
            x -= X; y -= Y; z -= Z;
            float u = Fade(x), v = Fade(y), w = Fade(z);
            float n000 = Grad(Hash(X, Y, Z, period), x, y, z), n100 = Grad(Hash(X + 1, Y, Z, period), x - 1, y, z);
            float n010 = Grad(Hash(X, Y + 1, Z, period), x, y - 1, z), n110 = Grad(Hash(X + 1, Y + 1, Z, period), x - 1, y - 1, z);
            float n001 = Grad(Hash(X, Y, Z + 1, period), x, y, z - 1), n101 = Grad(Hash(X + 1, Y, Z + 1, period), x - 1, y, z - 1);
            float n011 = Grad(Hash(X, Y + 1, Z + 1, period), x, y - 1, z - 1), n111 = Grad(Hash(X + 1, Y + 1, Z + 1, period), x - 1, y - 1, z - 1);
            var r = Lerp(Lerp(Lerp(n000, n100, u), Lerp(n010, n110, u), v), Lerp(Lerp(n001, n101, u), Lerp(n011, n111, u), v), w);
            return Math.Clamp(r, -1f, 1f);
        }

        /// <summary>
        /// Fractal sum of octaves: each octave multiplies the frequency (and the period) by
        /// frequencyFactor and the amplitude by persistence; the sum is divided by the total
        /// amplitude, so it stays in [-1, 1].
        /// </summary>
        public float Fractal(float x, float y, float z, int period, int octaves, float persistence, int frequencyFactor)
        {
            float sum = 0, amplitude = 1, total = 0;
            int frequency = 1;
            for (int i = 0; i < octaves; i++)
            {
                sum += Noise(x * frequency, y * frequency, z * frequency, period * frequency) * amplitude;
                total += amplitude;
                amplitude *= persistence;
                frequency *= frequencyFactor;
            }
            return sum / total;
        }
    }
}
