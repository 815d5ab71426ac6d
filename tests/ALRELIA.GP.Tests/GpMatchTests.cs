using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using ALRELIA.GP.Common;
using ALRELIA.GP.GPMATCH.GPMATCH;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // Config.MinSpots is process-wide: tests that change it share a collection (the device's jobs set it too).
    [Collection("Scanner")]
    public class GpMatchTests
    {
        // A stone's fingerprint as the scanner gives it: 80 laser spots (a dimmer rim around a bright core) on a dark
        // field, at places set by the stone (seed), moved by (shiftX, shiftY) and scaled by the laser's brightness.
        internal static Bitmap Draw(int seed, int shiftX, int shiftY, double brightness)
        {
            Random random = new Random(seed);
            List<Point> spots = new List<Point>();
            while (spots.Count < 80)
            {
                Point p = new Point(random.Next(60, 452), random.Next(60, 452));
                if (spots.TrueForAll(s => Math.Abs(s.X - p.X) + Math.Abs(s.Y - p.Y) > 16))
                    spots.Add(p);
            }
            Bitmap bmp = new Bitmap(512, 512, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(12, 12, 12));
                foreach (Point p in spots)
                {
                    int level = (int)(random.Next(140, 256) * brightness);
                    using (Brush rim = new SolidBrush(Color.FromArgb(level / 2, level / 2, level / 2)))
                        g.FillEllipse(rim, p.X + shiftX - 3, p.Y + shiftY - 3, 7, 7);
                    using (Brush core = new SolidBrush(Color.FromArgb(level, level, level)))
                        g.FillEllipse(core, p.X + shiftX - 1, p.Y + shiftY - 1, 3, 3);
                }
            }
            return bmp;
        }

        static SourceItem Features(Bitmap bmp, int tolerance)
        {
            SourceItem item = new SourceItem(bmp);
            item.CalculateRects();
            item.CreateAllShadows(tolerance);
            return item;
        }

        // What a record stores (DataManager) and how it is read back (DataManager.12).
        static SourceItem Stored(SourceItem item)
        {
            byte[] angles = new byte[item.anglesList.Count * 8];
            for (int i = 0; i < item.anglesList.Count; i++)
                BitConverter.GetBytes(item.anglesList[i]).CopyTo(angles, i * 8);
            return new SourceItem(null, item.blobMap.blobs.Length, item.raysList.ToArray(),
                Helper.GetBytes(item.shadowsList.ToArray()), item.AvgNbBlocks8, angles);
        }

        // The score of SearchManager.SearchItemMethod: matched features over the smaller spot count, in percent.
        static int Score(SourceItem src, SourceItem db)
        {
            int p = 0, q = 0;
            int dist = Compare.Local_compareOneToOne(src.raysList.ToArray(), db.raysList.ToArray(),
                Helper.GetBytes(src.shadowsList.ToArray()), Helper.GetBytes(db.shadowsList.ToArray()), ref p, ref q);
            dist = (src.AvgNbBlocks8 < db.AvgNbBlocks8)
                ? (int)(100 * dist / (double)src.AvgNbBlocks8 + 0.5)
                : (int)(100 * dist / (double)db.AvgNbBlocks8 + 0.5);
            return Math.Min(dist, 100);
        }

        [Fact]
        public void FeaturesOfAnImageAreItsSpotsAndSurviveTheStoredBytes()
        {
            SourceItem item = Features(Draw(1, 0, 0, 1.0), 0);
            Assert.Equal(80, item.blobMap.blobs.Length);
            Assert.Equal(80, item.AvgNbBlocks8);
            // a dimmer laser finds the same spots, with fewer lit points at their rims
            SourceItem dim = Features(Draw(1, 0, 0, 0.6), 0);
            Assert.Equal(80, dim.AvgNbBlocks8);
            Assert.InRange(dim.LGpointsCount, 80 * 5, item.LGpointsCount);

            Assert.True(item.shadowsList.Count > 60);
            Assert.Equal(item.shadowsList.Count, item.raysList.Count);
            Assert.Equal(item.shadowsList.Count, item.anglesList.Count);

            SourceItem back = Stored(item);
            Assert.Equal(item.AvgNbBlocks8, back.AvgNbBlocks8);
            Assert.Equal(80, back.blobMap.blobs.Length);
            Assert.Equal(item.raysList, back.raysList);
            Assert.Equal(item.anglesList, back.anglesList);
            Assert.Equal(Helper.GetBytes(item.shadowsList.ToArray()), Helper.GetBytes(back.shadowsList.ToArray()));
        }

        [Fact]
        public void SameStoneScoresHighAnotherLow()
        {
            SourceItem stored = Stored(Features(Draw(1, 0, 0, 1.0), 0));
            int tolerance = Config.getTolerance("Round");

            Assert.Equal(100, Score(Features(Draw(1, 0, 0, 1.0), tolerance), stored));
            Assert.True(Score(Features(Draw(1, 5, -4, 1.0), tolerance), stored) >= 90);
            Assert.True(Score(Features(Draw(1, -3, 2, 0.6), tolerance), stored) >= 90);
            Assert.True(Score(Features(Draw(2, 0, 0, 1.0), tolerance), stored) <= 10);
        }

        [Fact]
        public void BlankImageHasNoFeaturesAndMatchesNothing()
        {
            Bitmap blank = new Bitmap(512, 512, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(blank))
                g.Clear(Color.FromArgb(12, 12, 12));
            // with the MinSpots setting an image without spots is refused
            Exception refused = Assert.Throws<Exception>(() => Features(blank, 0));
            Assert.Contains("Too few spots", refused.Message);

            int minSpots = Config.MinSpots;
            Config.MinSpots = 0;
            try
            {
                SourceItem item = Features(blank, Config.getTolerance("Round"));
                Assert.Empty(item.blobMap.blobs);
                Assert.Equal(0, item.LGpointsCount);
                Assert.Equal(0, item.AvgNbBlocks8);
                SourceItem stone = Stored(Features(Draw(1, 0, 0, 1.0), 0));
                int p = 0, q = 0;
                Assert.Equal(0, Compare.Local_compareOneToOne(item.raysList.ToArray(), stone.raysList.ToArray(),
                    Helper.GetBytes(item.shadowsList.ToArray()), Helper.GetBytes(stone.shadowsList.ToArray()), ref p, ref q));
            }
            finally
            {
                Config.MinSpots = minSpots;
            }
        }
    }
}
