using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace ALRELIA.GP.Tests
{
    internal static class Fingerprints
    {
        // A stone's fingerprint as the scanner gives it: 80 laser spots (a dimmer rim around a bright core) on a dark
        // field, at places set by the stone (seed), moved by (shiftX, shiftY) and scaled by the laser's brightness.
        internal static Bitmap Draw(int seed, int shiftX, int shiftY, double brightness)
        {
            // Levels come from the same Random after positions, so one seed always gives one
            // image.
            Random random = new Random(seed);
            List<Point> spots = new List<Point>();
            while (spots.Count < 80)
            {
                Point p = new Point(random.Next(60, 452), random.Next(60, 452));
                // Spots stay more than 16 apart by Manhattan distance, so even diagonally they are
                // over 12 pixels apart and 7-pixel rims never touch.
                if (spots.TrueForAll(s => Math.Abs(s.X - p.X) + Math.Abs(s.Y - p.Y) > 16))
                    spots.Add(p);
            }
            Bitmap bmp = new Bitmap(512, 512, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(12, 12, 12));
                foreach (Point p in spots)
                {
                    // Keep brightness within 0..1: a level above 255 or below 0 makes
                    // Color.FromArgb throw.
                    int level = (int)(random.Next(140, 256) * brightness);
                    using (Brush rim = new SolidBrush(Color.FromArgb(level / 2, level / 2, level / 2)))
                        g.FillEllipse(rim, p.X + shiftX - 3, p.Y + shiftY - 3, 7, 7);
                    using (Brush core = new SolidBrush(Color.FromArgb(level, level, level)))
                        g.FillEllipse(core, p.X + shiftX - 1, p.Y + shiftY - 1, 3, 3);
                }
            }
            return bmp;
        }
    }
}
