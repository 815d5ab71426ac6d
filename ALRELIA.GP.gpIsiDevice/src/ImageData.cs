/*
 * Splits a bitmap into three integer colour planes that can be edited and deep-copied.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// The colour planes of a bitmap, indexed [x, y].
    /// </summary>
    public class ImageData
    {
        public int[,] R;
        public int[,] G;
        public int[,] B;

        public void FromBitmap(Bitmap bm)
        {
            int w = bm.Width, h = bm.Height;
            R = new int[w, h];
            G = new int[w, h];
            B = new int[w, h];
            // The bitmap is read as 24bpp, where GDI+ keeps each pixel as blue, green, red, hence
            // the byte order below.
            BitmapData data = bm.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte[] row = new byte[w * 3];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < w; x++)
                {
                    B[x, y] = row[x * 3];
                    G[x, y] = row[x * 3 + 1];
                    R[x, y] = row[x * 3 + 2];
                }
            }
            bm.UnlockBits(data);
        }

        /// <summary>
        /// Each plane gets its own copy, so editing the clone leaves this one untouched. It needs
        /// FromBitmap to have run first, or the null planes throw.
        /// </summary>
        public ImageData Clone()
        {
            ImageData copy = new ImageData();
            copy.R = (int[,])R.Clone();
            copy.G = (int[,])G.Clone();
            copy.B = (int[,])B.Clone();
            return copy;
        }
    }
}
