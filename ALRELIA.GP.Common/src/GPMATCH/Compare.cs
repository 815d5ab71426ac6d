using System;
using System.Collections.Generic;

namespace ALRELIA.GP.GPMATCH.GPMATCH
{
    public static class Compare
    {
        /// <summary>
        /// How many features of A match a feature of B, each feature of B matched once. Two features match when
        /// their ray counts are within a factor of two and their shadows have spots in common in at least half of
        /// the larger ray count. matchedCount: the same count; matchingResult: it as a percentage of the smaller
        /// number of features.
        /// </summary>
        public static int Local_compareOneToOne(byte[] raysA, byte[] raysB, byte[] shadowsA, byte[] shadowsB, ref int matchedCount, ref int matchingResult)
        {
            List<Shadow> a = Helper.ToShadows(shadowsA);
            List<Shadow> b = Helper.ToShadows(shadowsB);
            // Capping each count at both the shadow count and the ray count keeps raysA[i] and
            // a[i] valid together. Null rays give 0 features.
            int countA = Math.Min(a.Count, raysA == null ? 0 : raysA.Length);
            int countB = Math.Min(b.Count, raysB == null ? 0 : raysB.Length);
            bool[] taken = new bool[countB];
            int matched = 0;
            for (int i = 0; i < countA; i++)
            {
                for (int j = 0; j < countB; j++)
                {
                    // With ray counts 5 and 10 the pair is compared, because 2*5 is not below 10.
                    // With 4 and 10 it is skipped.
                    int fewer = Math.Min(raysA[i], raysB[j]), more = Math.Max(raysA[i], raysB[j]);
                    if (taken[j] || 2 * fewer < more) continue;
                    int common = 0;
                    // ANDing all 64 rows counts the grid cells that are marked in both shadows.
                    for (int row = 0; row < 64; row++)
                        common += BitCount(a[i].bits[row] & b[j].bits[row]);
                    // When the larger ray count is 10, a pair needs at least 5 common cells to
                    // match.
                    if (2 * common >= more)
                    {
                        taken[j] = true;
                        matched++;
                        // This is greedy. Each A feature takes the first free B feature that
                        // matches, and a taken B feature is never reconsidered, so the order of A
                        // affects the result.
                        break;
                    }
                }
            }
            matchedCount = matched;
            // Integer division truncates, so 7 of 9 gives 77. When either side has no features the
            // result is 0 rather than a division by zero.
            matchingResult = Math.Min(countA, countB) == 0 ? 0 : 100 * matched / Math.Min(countA, countB);
            return matched;
        }

        /// <summary>
        /// Counts the set bits of v by summing bit pairs, then nibbles, then bytes. The multiply
        /// gathers the byte sums into the top byte.
        /// </summary>
        private static int BitCount(ulong v)
        {
            v = v - ((v >> 1) & 0x5555555555555555UL);
            v = (v & 0x3333333333333333UL) + ((v >> 2) & 0x3333333333333333UL);
            v = (v + (v >> 4)) & 0x0F0F0F0F0F0F0F0FUL;
            return (int)((v * 0x0101010101010101UL) >> 56);
        }
    }
}
