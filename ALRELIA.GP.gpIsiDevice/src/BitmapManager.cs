using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.GPMATCH.GPMATCH;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// The scanner's image routines (the ISI calls). A camera frame is corrected for the lens's barrel distortion
    /// (updateDistortionMatrix) and cut to the 512x512 view of the laser table: the area framed by the four LEDs of
    /// the calibration image (updatePerspectiveCorrectionInfo), or else the frame's central square. Images are grey,
    /// read from byte 0 of each 24bpp pixel and written to all three.
    /// </summary>
    public static class BitmapManager
    {
        internal const int CropSize = 512;
        /// <summary>The brightness from which a pixel belongs to a laser spot (the auto-align search weighs pixels against it too).</summary>
        internal const int SpotLevel = 128;

        private static readonly object sync = new object();
        private static double distortionK1, distortionK2, distortionK3;
        // the perspective correction: one entry per column of the cropped view, the LEDs and the size of the
        // corrected image they were found in; null: the central square
        private static Perspec[] perspective;
        private static DetectedLed_s detectedLed;
        private static int ledImageSize;
        private static IntPtr detectedLedPtr = IntPtr.Zero;

        /// <summary>The view of the laser table, 24bpp 512x512; what is dimmer than the laser's scatter at rawPower is dark.</summary>
        public static Bitmap _ISiGetCropped(Bitmap bmp, int rawPower, int flags)
        {
            return ToBitmap(Crop(bmp, rawPower), CropSize, CropSize);
        }

        /// <summary>The fingerprint: the cropped view's laser spots, bright on dark.</summary>
        public static Bitmap _ISiProcessImage(Bitmap bmp, int rawPower, int flags)
        {
            byte[] grey = Crop(bmp, rawPower);
            // This threshold is applied on top of Crop's power floor, so only pixels of SpotLevel
            // or brighter survive.
            for (int i = 0; i < grey.Length; i++)
                if (grey[i] < SpotLevel)
                    grey[i] = 0;
            return ToBitmap(grey, CropSize, CropSize);
        }

        /// <summary>The LEDs found by the last updatePerspectiveCorrectionInfo, as a DetectedLed_s; IntPtr.Zero before.</summary>
        public static IntPtr _ISiGetDetectedLed()
        {
            return detectedLedPtr;
        }

        private static byte[] Crop(Bitmap bmp, int rawPower)
        {
            Perspec[] columns;
            DetectedLed_s led;
            int size;
            // All three are read under one lock so that a concurrent
            // updatePerspectiveCorrectionInfo cannot pair a column table with LEDs or a size from
            // a different calibration.
            lock (sync)
            {
                columns = perspective;
                led = detectedLed;
                size = ledImageSize;
            }
            // With a table, the frame is first undistorted to the square the LEDs were found in,
            // so their coordinates apply, and then warped to 512x512. Without one, the central
            // square is undistorted straight to 512x512.
            byte[] grey = columns == null ? Undistort(bmp, CropSize, CropSize) : Warp(Undistort(bmp, size, size), size, columns, led);
            // The dark floor scales with laser power: at the maximum level's raw power it is 64,
            // and at half that power it is 32. Pixels at or below the floor become 0, so even a
            // floor of 0 still zeroes pure black.
            int floor = rawPower * 64 / LaserManager.RawPowerLevel(LaserManager.MaxLevel);
            for (int i = 0; i < grey.Length; i++)
                if (grey[i] <= floor)
                    grey[i] = 0;
            return grey;
        }

        /// <summary>The radial distortion factors of the camera in use: r' = r (1 + k1 r^2 + k2 r^4 + k3 r^6).</summary>
        public static void updateDistortionMatrix(double k1, double k2, double k3)
        {
            lock (sync)
            {
                distortionK1 = k1;
                distortionK2 = k2;
                distortionK3 = k3;
            }
        }

        /// <summary>The bitmap's central square with the barrel distortion taken out, scaled to width x height.</summary>
        public static Bitmap unBarrelBMP(Bitmap bmp, int width, int height)
        {
            return ToBitmap(Undistort(bmp, width, height), width, height);
        }

        private static byte[] Undistort(Bitmap bmp, int width, int height)
        {
            double k1, k2, k3;
            lock (sync)
            {
                k1 = distortionK1;
                k2 = distortionK2;
                k3 = distortionK3;
            }
            int sw = bmp.Width, sh = bmp.Height;
            byte[] src = Grey(bmp);
            // Normalised coordinates run from -1 to 1 across half the shorter side, so only the
            // central square is used. For a 640x480 frame, half is 240, so x spans 80..560.
            double half = Math.Min(sw, sh) / 2.0;
            byte[] dst = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                // The +0.5 samples pixel centres. Row 0 of 512 maps to -1 + 1/512, not -1.
                double ny = (y + 0.5) * 2 / height - 1;
                for (int x = 0; x < width; x++)
                {
                    double nx = (x + 0.5) * 2 / width - 1;
                    double r2 = nx * nx + ny * ny;
                    // This is the polynomial in Horner form. With all factors zero, f is 1 and the
                    // result is a plain rescale of the central square.
                    double f = 1 + r2 * (k1 + r2 * (k2 + r2 * k3));
                    // The -0.5 turns a continuous position back into pixel-centre coordinates for
                    // Sample.
                    dst[y * width + x] = Sample(src, sw, sh, sw / 2.0 + nx * f * half - 0.5, sh / 2.0 + ny * f * half - 0.5);
                }
            }
            return dst;
        }

        /// <summary>
        /// Finds the four LEDs of the calibration image (whitened, distortion corrected) and keeps the perspective
        /// correction they give for the camera: the area they frame becomes the cropped view.
        /// </summary>
        public static void updatePerspectiveCorrectionInfo(Bitmap bmp, bool primary)
        {
            string camera = primary ? "primary" : "secondary";
            SourceItem spots = new SourceItem(bmp);
            spots.CalculateRects();
            // Only the four largest blobs count; smaller bright spots are ignored. On the throw
            // below, the previous table, LEDs and pointer stay in place, because nothing is stored
            // before the lock.
            Blob[] leds = spots.blobMap.blobs.OrderByDescending(b => b.Area).Take(4).ToArray();
            if (leds.Length < 4)
                throw new Exception("The 4-LED image of the " + camera + " camera: " + LedStatusErrors.LedNotDetected + " (" + leds.Length + " found).");
            // The two blobs with the smallest CenterY form the top pair, and each pair is then
            // ordered left to right.
            Blob[] top = leds.OrderBy(b => b.CenterY).Take(2).OrderBy(b => b.CenterX).ToArray();
            Blob[] bottom = leds.OrderBy(b => b.CenterY).Skip(2).OrderBy(b => b.CenterX).ToArray();

            DetectedLed_s led = new DetectedLed_s();
            led.ul_x = top[0].CenterX; led.ul_y = top[0].CenterY;
            led.ur_x = top[1].CenterX; led.ur_y = top[1].CenterY;
            led.ll_x = bottom[0].CenterX; led.ll_y = bottom[0].CenterY;
            led.lr_x = bottom[1].CenterX; led.lr_y = bottom[1].CenterY;
            led.center_x = (led.ul_x + led.ur_x + led.ll_x + led.lr_x) / 4;
            led.center_y = (led.ul_y + led.ur_y + led.ll_y + led.lr_y) / 4;

            // each column of the view: where it lies between the left and right LEDs, and how tall it is there
            Perspec[] columns = new Perspec[CropSize];
            // Each side is the mean of its upper and lower LED. Columns are spaced evenly between
            // the two sides.
            double left = (led.ul_x + led.ll_x) / 2, right = (led.ur_x + led.lr_x) / 2;
            for (int c = 0; c < CropSize; c++)
            {
                // Dividing by CropSize - 1 puts column 0 on the left edge and column 511 exactly
                // on the right edge.
                double t = c / (double)(CropSize - 1);
                double pos = left + t * (right - left);
                columns[c].new_col_pos = pos;
                // col1 and col2 are the two source columns around pos, and the fractions blend
                // them. For pos 100.25, column 100 is weighted 0.75 and column 101 is weighted
                // 0.25.
                columns[c].col1 = (short)Math.Floor(pos);
                columns[c].col2 = (short)(columns[c].col1 + 1);
                columns[c].col2_frac = pos - columns[c].col1;
                columns[c].col1_frac = 1 - columns[c].col2_frac;
                // This is the bottom edge (the LL to LR line) minus the top edge (the UL to UR
                // line) at the same t.
                columns[c].col_height = (led.ll_y + t * (led.lr_y - led.ll_y)) - (led.ul_y + t * (led.ur_y - led.ul_y));
            }

            lock (sync)
            {
                perspective = columns;
                detectedLed = led;
                // The calibration image's width becomes both sides of the square that later frames
                // are undistorted to before warping.
                ledImageSize = bmp.Width;
                // The native buffer is allocated once and overwritten on each update, so a pointer
                // from _ISiGetDetectedLed stays the same across calibrations.
                if (detectedLedPtr == IntPtr.Zero)
                    detectedLedPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DetectedLed_s)));
                Marshal.StructureToPtr(led, detectedLedPtr, false);
            }
            Logging.LogMessage(String.Format("Perspective correction of the {0} camera: LEDs UL({1:0.0},{2:0.0}) UR({3:0.0},{4:0.0}) LL({5:0.0},{6:0.0}) LR({7:0.0},{8:0.0})",
                camera, led.ul_x, led.ul_y, led.ur_x, led.ur_y, led.ll_x, led.ll_y, led.lr_x, led.lr_y));
        }

        // the view through the perspective table: column c samples between col1 and col2, from the top edge down col_height
        private static byte[] Warp(byte[] src, int size, Perspec[] columns, DetectedLed_s led)
        {
            byte[] dst = new byte[CropSize * CropSize];
            for (int c = 0; c < CropSize; c++)
            {
                Perspec p = columns[c];
                double t = c / (double)(CropSize - 1);
                // This is the top edge at this column, using the same t as the table. Row 511
                // lands col_height below it.
                double top = led.ul_y + t * (led.ur_y - led.ul_y);
                for (int r = 0; r < CropSize; r++)
                {
                    double y = top + r * p.col_height / (CropSize - 1);
                    // Sample at the integer columns col1 and col2 interpolates only vertically;
                    // the horizontal blend comes from the fractions.
                    dst[r * CropSize + c] = (byte)(Sample(src, size, size, p.col1, y) * p.col1_frac + Sample(src, size, size, p.col2, y) * p.col2_frac);
                }
            }
            return dst;
        }

        /// <summary>8bpp grey (palette index = brightness); null when the bitmap cannot be read.</summary>
        public static Bitmap Create8bppBMP(Bitmap bmp)
        {
            if (bmp == null || bmp.Width == 0 || bmp.Height == 0)
                return null;
            try
            {
                int w = bmp.Width, h = bmp.Height;
                byte[] grey = Grey(bmp);
                Bitmap bmp8 = new Bitmap(w, h, PixelFormat.Format8bppIndexed);
                ColorPalette palette = bmp8.Palette;
                // A grey ramp makes each palette index equal its brightness.
                for (int i = 0; i < palette.Entries.Length; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                bmp8.Palette = palette;
                BitmapData data = bmp8.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                for (int y = 0; y < h; y++)
                    Marshal.Copy(grey, y * w, data.Scan0 + y * data.Stride, w);
                bmp8.UnlockBits(data);
                return bmp8;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
        }

        /// <summary>Black and white: the laser spots white.</summary>
        public static Bitmap Create1bppBMP(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            byte[] grey = Grey(bmp);
            Bitmap bmp1 = new Bitmap(w, h, PixelFormat.Format1bppIndexed);
            BitmapData data = bmp1.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            // Each row takes one bit per pixel, rounded up to whole bytes; a width of 10 gives 2
            // bytes.
            byte[] row = new byte[(w + 7) / 8];
            for (int y = 0; y < h; y++)
            {
                Array.Clear(row, 0, row.Length);
                for (int x = 0; x < w; x++)
                    if (grey[y * w + x] >= SpotLevel)
                        row[x / 8] |= (byte)(0x80 >> (x % 8));
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bmp1.UnlockBits(data);
            return bmp1;
        }

        public static Bitmap resizeImage(Image img, int width, int height)
        {
            Bitmap resized = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, width, height);
            }
            return resized;
        }

        /// <summary>A fingerprint thumbnail for print: each spot widened by `level` pixels, dark on white.</summary>
        public static Bitmap enhanceGPThumbnail(Bitmap bmp, int level)
        {
            int w = bmp.Width, h = bmp.Height;
            byte[] grey = Grey(bmp);
            byte[] ink = new byte[grey.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int brightest = 0;
                    // This takes the brightest value in a (2·level+1)-square window, clipped at
                    // the edges. Level 0 only inverts. Cost grows with the square of level.
                    for (int ny = Math.Max(0, y - level); ny <= Math.Min(h - 1, y + level); ny++)
                        for (int nx = Math.Max(0, x - level); nx <= Math.Min(w - 1, x + level); nx++)
                            brightest = Math.Max(brightest, grey[ny * w + nx]);
                    ink[y * w + x] = (byte)(255 - brightest);
                }
            return ToBitmap(ink, w, h);
        }

        /// <summary>Flipped left to right.</summary>
        public static Bitmap MirrorImage(Bitmap bmp)
        {
            Bitmap mirrored = new Bitmap(bmp);
            mirrored.RotateFlip(RotateFlipType.RotateNoneFlipX);
            return mirrored;
        }

        /// <summary>Turned by angle degrees (clockwise) about its centre, on the background colour; same size.</summary>
        public static Bitmap rotateImage(Bitmap bmp, float angle, Color background)
        {
            Bitmap rotated = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(rotated))
            {
                g.Clear(background);
                g.TranslateTransform(bmp.Width / 2f, bmp.Height / 2f);
                g.RotateTransform(angle);
                g.TranslateTransform(-bmp.Width / 2f, -bmp.Height / 2f);
                g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
            }
            return rotated;
        }

        /// <summary>Byte 0 of each pixel, as 24bpp.</summary>
        internal static byte[] Grey(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            byte[] grey = new byte[w * h];
            byte[] row = new byte[w * 3];
            // A 24bpp bitmap is locked directly. Any other format goes through a temporary copy,
            // which is disposed here, and LockBits returns it as 24bpp.
            using (Bitmap copy = bmp.PixelFormat == PixelFormat.Format24bppRgb ? null : new Bitmap(bmp))
            {
                Bitmap src = copy ?? bmp;
                BitmapData data = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < h; y++)
                {
                    // Rows are read at Stride offsets because of row padding.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < w; x++)
                        grey[y * w + x] = row[x * 3];
                }
                src.UnlockBits(data);
            }
            return grey;
        }

        internal static Bitmap ToBitmap(byte[] grey, int w, int h)
        {
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] row = new byte[w * 3];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                    row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = grey[y * w + x];
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        // bilinear, dark outside the image
        private static byte Sample(byte[] src, int w, int h, double x, double y)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            double top = At(src, w, h, x0, y0) * (1 - fx) + At(src, w, h, x0 + 1, y0) * fx;
            double bottom = At(src, w, h, x0, y0 + 1) * (1 - fx) + At(src, w, h, x0 + 1, y0 + 1) * fx;
            // The +0.5 rounds to nearest. The weights sum to 1, so the result stays within 0..255.
            return (byte)(top * (1 - fy) + bottom * fy + 0.5);
        }

        private static int At(byte[] src, int w, int h, int x, int y)
        {
            // Positions outside the image read as 0, so parts of the view that map beyond the
            // frame come out black.
            return x < 0 || y < 0 || x >= w || y >= h ? 0 : src[y * w + x];
        }
    }
}
