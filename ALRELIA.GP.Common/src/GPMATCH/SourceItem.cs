using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ALRELIA.GP.Common;

namespace ALRELIA.GP.GPMATCH.GPMATCH
{
    /// <summary>
    /// The features of a fingerprint image (bright laser spots on a dark field).
    /// - Spots: 8-connected groups of at least MinSpotArea pixels brighter than a threshold set a quarter of the way
    ///   from the image's mean to its brightest pixel (never below FloorLevel), so a brighter or dimmer laser finds
    ///   the same spots; a lone hot pixel is not a spot.
    /// - The shadow of a spot: where the other spots lie around it, within Reach pixels, as a 64x64 bit pattern of
    ///   CellSize-pixel cells centred on the spot. It moves with the stone: a capture shifted by a few pixels gives
    ///   the same shadows. The tolerance widens each marked spot by that many pixels on each side.
    /// - Its ray count: how many other spots the shadow holds; its angle: the spot's direction, in degrees, from
    ///   the centre of all spots. Spots with fewer than MinRays others around them carry no shadow.
    /// - AvgNbBlocks8: the number of spots; the laser adjustment steers by it and a match score is normalised by it.
    /// </summary>
    public class SourceItem
    {
        /// <summary>
        /// 64 cells of 4 pixels span 256 pixels, which is exactly -Reach to +Reach (128 pixels)
        /// around a spot.
        /// </summary>
        private const int CellSize = 4;
        private const int Reach = 32 * CellSize;
        private const int MinRays = 3;
        private const int FloorLevel = 32;
        private const int MinSpotArea = 2;

        public BlobMap blobMap;
        public int LGpointsCount;
        public List<Shadow> shadowsList = new List<Shadow>();
        public List<byte> raysList = new List<byte>();
        public List<double> anglesList = new List<double>();
        public int AvgNbBlocks8;

        private int width;
        private byte[] levels;
        private int[] labels;

        /// <summary>Finds the spots of a fingerprint image.</summary>
        public SourceItem(Bitmap bitmap)
        {
            FindSpots(bitmap);
        }

        /// <summary>
        /// An item rebuilt from what a record stores: the features as CreateAllShadows left them; the spots are found
        /// again in the stored image, or without one only their count is known.
        /// </summary>
        public SourceItem(Bitmap bitmap, int nbNeurons, byte[] rays, byte[] shadows, int nbBlocks8, byte[] angles)
        {
            // Without a bitmap the blob array holds nbNeurons null entries and labels stays null.
            // Only its Length is usable, and CalculateRects needs the bitmap path.
            if (bitmap != null)
                FindSpots(bitmap);
            else
                blobMap = new BlobMap(new Blob[nbNeurons]);
            // This is taken from the record and is not recounted from any spots found again.
            AvgNbBlocks8 = nbBlocks8;
            if (rays != null)
                raysList.AddRange(rays);
            shadowsList.AddRange(Helper.ToShadows(shadows));
            // Each angle is read as an 8-byte double. A trailing partial value is ignored.
            for (int i = 0; angles != null && i + 8 <= angles.Length; i += 8)
                anglesList.Add(BitConverter.ToDouble(angles, i));
        }

        private void FindSpots(Bitmap bitmap)
        {
            width = bitmap.Width;
            int height = bitmap.Height;
            levels = new byte[width * height];
            // Locking a copy as 32bpp ARGB gives 4 bytes per pixel (B, G, R, A) whatever the
            // source format, and leaves the caller's bitmap unlocked.
            using (Bitmap argb = new Bitmap(bitmap))
            {
                BitmapData data = argb.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Stride can exceed 4*width because of row padding, so rows are addressed by
                // Stride.
                byte[] raw = new byte[data.Stride * height];
                // The pixels are copied before UnlockBits, since Scan0 is not valid after it.
                Marshal.Copy(data.Scan0, raw, 0, raw.Length);
                argb.UnlockBits(data);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int o = y * data.Stride + 4 * x;
                        // The level is the brightest of blue, green and red, so a pure red spot
                        // counts as bright as a white one. Alpha is ignored.
                        levels[y * width + x] = Math.Max(raw[o], Math.Max(raw[o + 1], raw[o + 2]));
                    }
            }

            long sum = 0;
            int max = 0;
            foreach (byte level in levels)
            {
                sum += level;
                if (level > max) max = level;
            }
            // An image with no pixels would otherwise divide by zero.
            double mean = levels.Length == 0 ? 0 : sum / (double)levels.Length;
            // With mean 20 and max 220 the threshold is 20+50=70. With mean 10 and max 60 it would
            // be 22, so the floor of 32 applies.
            int threshold = Math.Max(FloorLevel, (int)(mean + (max - mean) / 4));

            // label the 8-connected groups of lit pixels: spot n gets n (1-based), groups too small -1, dark 0
            labels = new int[levels.Length];
            int groups = Helper.LabelSpots(levels, width, threshold, labels);
            // areas[0] counts dark pixels and is never read as a spot.
            int[] areas = new int[groups + 1];
            foreach (int label in labels)
                areas[label]++;
            // spotOf[0] stays 0, so dark pixels remain 0 after relabelling.
            int[] spotOf = new int[groups + 1];
            List<Blob> blobs = new List<Blob>();
            LGpointsCount = 0;
            for (int g = 1; g <= groups; g++)
            {
                // With MinSpotArea 2, a single lit pixel is dropped.
                if (areas[g] < MinSpotArea)
                {
                    spotOf[g] = -1;
                    continue;
                }
                blobs.Add(new Blob { Area = areas[g] });
                // Count taken after Add is 1-based, so spot n is blobs[n-1]. CalculateRects relies
                // on this through labels[p]-1.
                spotOf[g] = blobs.Count;
                // This is the total lit pixels of the kept spots only.
                LGpointsCount += areas[g];
            }
            // After this pass labels holds spot numbers, or -1 for dropped groups. Both -1 and 0
            // give a negative index in CalculateRects and are skipped.
            for (int p = 0; p < labels.Length; p++)
                labels[p] = spotOf[labels[p]];
            blobMap = new BlobMap(blobs.ToArray());
        }

        /// <summary>Each spot's bounding rectangle and its brightness-weighted centre.</summary>
        public void CalculateRects()
        {
            Blob[] blobs = blobMap.blobs;
            int[] minX = new int[blobs.Length], minY = new int[blobs.Length], maxX = new int[blobs.Length], maxY = new int[blobs.Length];
            double[] weight = new double[blobs.Length], sumX = new double[blobs.Length], sumY = new double[blobs.Length];
            for (int b = 0; b < blobs.Length; b++)
            {
                // These sentinels make a spot's first pixel set both its minimum and its maximum.
                minX[b] = minY[b] = int.MaxValue;
                maxX[b] = maxY[b] = -1;
            }
            for (int p = 0; p < labels.Length; p++)
            {
                int b = labels[p] - 1;
                if (b < 0) continue;
                int x = p % width, y = p / width;
                minX[b] = Math.Min(minX[b], x); maxX[b] = Math.Max(maxX[b], x);
                minY[b] = Math.Min(minY[b], y); maxY[b] = Math.Max(maxY[b], y);
                weight[b] += levels[p];
                sumX[b] += levels[p] * (double)x;
                sumY[b] += levels[p] * (double)y;
            }
            for (int b = 0; b < blobs.Length; b++)
            {
                // FromLTRB treats right and bottom as exclusive, hence the +1. Pixels at x 10 to
                // 12 give width 3.
                blobs[b].Rect = Rectangle.FromLTRB(minX[b], minY[b], maxX[b] + 1, maxY[b] + 1);
                // Every kept pixel is brighter than a threshold of at least 32, so weight is
                // positive. With levels 100 at x=10 and 200 at x=13, CenterX is 12.
                blobs[b].CenterX = sumX[b] / weight[b];
                blobs[b].CenterY = sumY[b] / weight[b];
            }
        }

        /// <summary>
        /// Builds the features from the spots' centres (CalculateRects first). tolerance: pixels by which each spot
        /// marked in a shadow is widened; stored records use 0, a stone being matched the shape category's tolerance.
        /// Throws when the image has fewer spots than Config.MinSpots.
        /// </summary>
        public void CreateAllShadows(int tolerance)
        {
            Blob[] blobs = blobMap.blobs;
            int minSpots = Config.MinSpots;
            if (blobs.Length < minSpots)
                throw new Exception("Too few spots in the fingerprint: " + blobs.Length + " (at least " + minSpots + " needed).");

            // Clearing first makes a repeated call replace the features rather than append to
            // them.
            shadowsList.Clear();
            raysList.Clear();
            anglesList.Clear();
            // This counts every spot, including those below MinRays that get no shadow.
            AvgNbBlocks8 = blobs.Length;

            double centreX = 0, centreY = 0;
            foreach (Blob blob in blobs)
            {
                // Dividing each term builds the mean centre in one pass.
                centreX += blob.CenterX / blobs.Length;
                centreY += blob.CenterY / blobs.Length;
            }

            foreach (Blob spot in blobs)
            {
                Shadow shadow = new Shadow();
                int rays = 0;
                foreach (Blob other in blobs)
                {
                    double dx = other.CenterX - spot.CenterX, dy = other.CenterY - spot.CenterY;
                    // The window is half-open: dx = -128 is inside and dx = 128 is not, which
                    // matches cells 0 to 63. The comparison is by reference, so a spot never
                    // counts itself.
                    if (other == spot || dx < -Reach || dx >= Reach || dy < -Reach || dy >= Reach) continue;
                    rays++;
                    // With tolerance 4, an offset dx of 10 marks columns 33 to 35 instead of
                    // column 34 alone.
                    for (int row = Cell(dy - tolerance); row <= Cell(dy + tolerance); row++)
                        for (int col = Cell(dx - tolerance); col <= Cell(dx + tolerance); col++)
                            shadow.bits[row] |= 1UL << col;
                }
                // Skipped spots leave shadowsList, raysList and anglesList equal in length and
                // order, but shorter than blobs.
                if (rays < MinRays) continue;
                shadowsList.Add(shadow);
                // The cap keeps a count above 255 from wrapping in the byte.
                raysList.Add((byte)Math.Min(rays, 255));
                // Image y grows downward, so angles turn clockwise on screen. A spot straight left
                // of the centre gives 180.
                double angle = Math.Atan2(spot.CenterY - centreY, spot.CenterX - centreX) * 180 / Math.PI;
                // Atan2 returns -180 to 180 degrees; adding 360 maps this to 0 up to but excluding
                // 360.
                anglesList.Add(angle < 0 ? angle + 360 : angle);
            }
        }

        private static int Cell(double offset)
        {
            // Floor rather than truncation keeps negative offsets in the right cell. The clamp
            // holds widened marks at the grid edge.
            return Math.Max(0, Math.Min(63, (int)Math.Floor((offset + Reach) / CellSize)));
        }
    }

    /// <summary>The spots of an image.</summary>
    public class BlobMap
    {
        public Blob[] blobs;

        public BlobMap(Blob[] blobs)
        {
            this.blobs = blobs;
        }
    }

    /// <summary>One spot: its lit pixels, bounding rectangle and brightness-weighted centre (set by CalculateRects).</summary>
    public class Blob
    {
        public int Area;
        public Rectangle Rect;
        public double CenterX;
        public double CenterY;
    }
}
