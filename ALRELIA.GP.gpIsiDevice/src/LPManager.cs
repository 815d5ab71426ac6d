using System;
using System.Drawing;
using ALRELIA.GP.GPMATCH.GPMATCH;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// Light performance: the spots and brightness of a stone's light-performance images (LPData), its rotational
    /// symmetry, and the whitening of the LED spots of a calibration image.
    /// </summary>
    public static class LPManager
    {
        /// <summary>The spots white, the rest black: a pixel is part of a spot when at least half as bright as the brightest.</summary>
        public static Bitmap whitenSpots_New(Bitmap bmp)
        {
            byte[] grey = BitmapManager.Grey(bmp);
            int max = 0;
            foreach (byte g in grey)
                max = Math.Max(max, g);
            for (int i = 0; i < grey.Length; i++)
                grey[i] = (byte)(max > 0 && grey[i] * 2 >= max ? 255 : 0);
            return BitmapManager.ToBitmap(grey, bmp.Width, bmp.Height);
        }

        /// <summary>numSpots: the image's spots; brightness: its light, in full-white pixels.</summary>
        public static void CalculateScores_BLOB(Bitmap bmp, ref int numSpots, ref int brightness)
        {
            // The spot count is SourceItem's blob count. It does not use the half-brightness
            // threshold of whitenSpots_New.
            numSpots = new SourceItem(bmp).blobMap.blobs.Length;
            long light = 0;
            foreach (byte g in BitmapManager.Grey(bmp))
                light += g;
            // The grey sum is kept in a long so large images cannot overflow it. Example: 1000
            // pixels at 255 and the rest black give 1000.
            brightness = (int)(light / 255);
        }

        /// <summary>The spots of the stone's centre view.</summary>
        public static int getCenterImgSpots(LPData data)
        {
            int spots = 0, brightness = 0;
            CalculateScores_BLOB(data.getRawImage((int)ScannerManager.Direction.CENTER), ref spots, ref brightness);
            return spots;
        }

        /// <summary>
        /// How much the centre view matches itself turned by the cut's symmetry (round: 1/8 turn; princess and
        /// cushion: 1/4; others: 1/2) about the image centre: the light both share over the light either has, 0..1.
        /// </summary>
        public static double calculateRotationalSymetry(Bitmap center, string shapeCat)
        {
            string cat = (shapeCat ?? "").ToUpper();
            int order = cat == "ROUND" ? 8 : (cat == "PRINCESS" || cat == "CUSHION") ? 4 : 2;
            int w = center.Width, h = center.Height;
            byte[] grey = BitmapManager.Grey(center);
            // The rotation angle is 2π / order. Example: round is 8, giving 45°.
            double cos = Math.Cos(2 * Math.PI / order), sin = Math.Sin(2 * Math.PI / order);
            double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0;
            long shared = 0, either = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = (int)Math.Round(cx + (x - cx) * cos - (y - cy) * sin);
                    int ty = (int)Math.Round(cy + (x - cx) * sin + (y - cy) * cos);
                    int a = grey[y * w + x];
                    // Pixels that turn outside the image count as black, so the corners of the
                    // frame lower the score.
                    int b = tx < 0 || ty < 0 || tx >= w || ty >= h ? 0 : grey[ty * w + tx];
                    shared += Math.Min(a, b);
                    either += Math.Max(a, b);
                }
            // 1 when the turned view matches exactly; 0 for an all-black view, so there is no
            // division by zero.
            return either == 0 ? 0 : shared / (double)either;
        }
    }
}
