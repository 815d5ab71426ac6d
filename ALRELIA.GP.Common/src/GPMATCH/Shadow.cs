using System;
using System.Collections.Generic;

namespace ALRELIA.GP.GPMATCH.GPMATCH
{
    /// <summary>
    /// One spot's shadow: a 64x64 bit pattern of the cells around the spot where other spots lie;
    /// bits[row] holds one row, bit n its column n.
    /// </summary>
    public class Shadow
    {
        /// <summary>
        /// Always 64 rows of 64 bits. ToShadows, GetBytes and Compare all index rows 0 to 63 on
        /// that basis.
        /// </summary>
        public ulong[] bits = new ulong[64];
    }

    public static class Helper
    {
        /// <summary>
        /// 64 rows times 8 bytes gives 512 bytes per shadow.
        /// </summary>
        public const int ShadowBytes = 64 * 8;

        /// <summary>The bytes a record stores for its shadows: 64 values of 8 bytes (low byte first) per shadow.</summary>
        public static byte[] GetBytes(Shadow[] shadows)
        {
            byte[] bytes = new byte[shadows.Length * ShadowBytes];
            for (int i = 0; i < shadows.Length; i++)
                for (int j = 0; j < shadows[i].bits.Length; j++)
                    BitConverter.GetBytes(shadows[i].bits[j]).CopyTo(bytes, i * ShadowBytes + j * 8);
            return bytes;
        }

        /// <summary>
        /// Labels the 8-connected groups of pixels brighter than threshold (levels: one byte a pixel, rows of width):
        /// the n-th group met in scan order gets n, other pixels 0. Returns the number of groups.
        /// </summary>
        public static int LabelSpots(byte[] levels, int width, int threshold, int[] labels)
        {
            // width must be positive. height is the number of complete rows.
            int height = levels.Length / width, count = 0;
            // A pixel is labelled before it is pushed, so it is pushed at most once and the stack
            // can never need more than levels.Length entries.
            int[] stack = new int[levels.Length];
            for (int p = 0; p < levels.Length; p++)
            {
                // labels must arrive all zero, because a non-zero entry is taken as already
                // labelled. A level equal to threshold counts as dark.
                if (levels[p] <= threshold || labels[p] != 0) continue;
                // Labels start at 1 so that 0 keeps meaning dark.
                int label = ++count, top = 0;
                stack[top++] = p;
                labels[p] = label;
                while (top > 0)
                {
                    int q = stack[--top];
                    int qx = q % width, qy = q / width;
                    // The bounds are clamped to the image. The loop visits q itself, but q is
                    // already labelled and is skipped.
                    for (int ny = Math.Max(0, qy - 1); ny <= Math.Min(height - 1, qy + 1); ny++)
                        for (int nx = Math.Max(0, qx - 1); nx <= Math.Min(width - 1, qx + 1); nx++)
                        {
                            int r = ny * width + nx;
                            if (labels[r] == 0 && levels[r] > threshold)
                            {
                                labels[r] = label;
                                stack[top++] = r;
                            }
                        }
                }
            }
            return count;
        }

        /// <summary>The shadows read back from stored bytes (none from null).</summary>
        internal static List<Shadow> ToShadows(byte[] bytes)
        {
            List<Shadow> shadows = new List<Shadow>();
            // Trailing bytes that do not fill a whole 512-byte shadow are ignored. Null gives an
            // empty list.
            for (int offset = 0; bytes != null && offset + ShadowBytes <= bytes.Length; offset += ShadowBytes)
            {
                Shadow shadow = new Shadow();
                for (int j = 0; j < 64; j++)
                    shadow.bits[j] = BitConverter.ToUInt64(bytes, offset + j * 8);
                shadows.Add(shadow);
            }
            return shadows;
        }
    }
}
