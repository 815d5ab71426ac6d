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
        public ulong[] bits = new ulong[64];
    }

    public static class Helper
    {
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

        /// <summary>The shadows read back from stored bytes (none from null).</summary>
        internal static List<Shadow> ToShadows(byte[] bytes)
        {
            List<Shadow> shadows = new List<Shadow>();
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
