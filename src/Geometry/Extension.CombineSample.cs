// Another version that nothing calls, kept out of the build (see README): an unfinished
// voxel-sample experiment that needs members which exist nowhere.
using System;
using System.Collections.Generic;
using zaldarel.Geometry;
using zaldarel;
using zaldarel.Geometry4D;
using SixLabors.ImageSharp.PixelFormats;
using zaldarel.Geometry2D;
using SixLabors.ImageSharp;
using static SixLabors.ImageSharp.PixelFormats.RgbaVector;
using System.Threading.Tasks;
using System.Linq;
using SixLabors.ImageSharp.Processing;

namespace zaldarel.Geometry
{
    public static partial class Extension
    {
        public static List<Matrix3D<Color>> CombineSample(List<Matrix3D<Color>> sample, Vector<int> targetSize, int compareCount, int optimizeMaxCount = 999999)
        {
            var r = new Random();
            int count = 0;
            Vector<int> sampleSize = sample[0].Size;
            var compareAndCopyPos = CompareAndCopyPos(targetSize, sampleSize, compareCount);
            Console.WriteLine("targetSize: " + targetSize.ToString());
            // The pool begins with the original samples, and then one extra entry per sample is
            // added; that entry is written with two axis permutations, so the second write
            // replaces the first wherever they land on the same cell.
            var rotatedSamples = new List<Matrix3D<Color>>(sample);
            foreach (Matrix3D<Color> sample4 in sample)
            {
                Matrix3D<Color> little = new Matrix3D<Color>(sample4.Size, default, true);
                foreach (var (pos0, color) in sample4)
                {
                    little[pos0.z, pos0.x, pos0.y] = color;
                }
                foreach (var (pos0, color) in sample4)
                {
                    little[pos0.y, pos0.z, pos0.x] = color;
                }
                rotatedSamples.Add(little);
            }
            // When there are more samples than searchCount, a random subset is searched; otherwise
            // every sample is searched.
            IEnumerable<Matrix3D<Color>> searchPos(int searchCount) => searchCount < sample.Count ? sample.RandomSub(searchCount, r) : sample;
            var newSamples = new List<Matrix3D<Color>>();
            Parallel.ForEach(searchPos(optimizeMaxCount), (k0) =>
            {
                // count and newSamples are shared across the parallel body without any locking.
                if (count % 1000 == 0) { Console.WriteLine("" + count + " add " + newSamples.Count); }
                count++;
                for (int i = 0; i < 10; i++)
                {
                    Matrix3D<Color> k = k0;
                    // Rotations 0 to 3 apply random 90-degree turns that build on each other; 4
                    // and 5 take a random sample from the pool. Each one tries all 8 flip
                    // combinations, and the flips add up on k.
                    for (int rotation = 0; rotation < 6; rotation++)
                    {
                        if (rotation > 3)
                        {
                            k = rotatedSamples[anotherRandom(rotatedSamples.Count)];
                        }
                        else
                        {
                            k = k.Rotated90(r.Next(4));
                        }
                        for (int flipX = 0; flipX < 2; flipX++)
                        {
                            if (flipX != 0) { k = k.Flip(DimensionXYZ.X); }
                            for (int flipY = 0; flipY < 2; flipY++)
                            {
                                if (flipY != 0) { k = k.Flip(DimensionXYZ.Y); }
                                for (int flipZ = 0; flipZ < 2; flipZ++)
                                {
                                    if (flipZ != 0) { k = k.Flip(DimensionXYZ.Z); }
                                    // The first orientation that fits inside targetSize on every
                                    // axis is placed, and the loop jumps to the next of the 10
                                    // attempts.
                                    if (k.Size.All((ii, i) => ii <= targetSize[i])) { newSamples.Add(Print(k)); goto OutRotation; }

                                    #region Local methods
                                    Matrix3D<Color> Print(Matrix3D<Color> smallMat)
                                    {
                                        Vector<int> smallSize = smallMat.Size;
                                        Matrix3D<Color> sample2Copy = new Matrix3D<Color>(targetSize, Color.BLACK, true);
                                        // The placement search widens distance step by step and
                                        // picks one match at random; the exception is thrown only
                                        // if i runs through the whole int range.
                                        for (int i = 0; i < int.MaxValue; i++)
                                        {
                                            var ms = distance(sample2Copy, smallMat, i);
                                            if (ms.Count > 0)
                                            {
                                                (Vector<int> pos, Matrix3D<int> m) = ms[r.Next(ms.Count)];
                                                Vector<int> poss = pos + sample2Copy.MoveToCenter;
                                                foreach (KeyValuePair<Vector<int>, int> j in m)
                                                {
                                                    sample2Copy[j.Key + poss] = smallMat[j.Key + smallMat.MoveToCenter];
                                                }
                                                return sample2Copy;
                                            }
                                        }

                                        throw new InvalidOperationException("GG");
                                    }
                                    #endregion
                                }
                            }
                        }
                    }
                OutRotation: continue;
                }
            });
            return newSamples;
        }
    }
}
