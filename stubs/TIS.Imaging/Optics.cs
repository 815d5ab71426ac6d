// Stand-in for what the scanner's cameras see (part of the TIS.Imaging stand-in; The Imaging Source's cameras and
// the scanner's optics are not here).
// - The stone's light pattern is the image file named by the setting CameraPatternFile: the view with the gimbal at
//   its zero position and the laser at raw power 512 (of 1024). No such file: no camera is connected.
// - The stand-in scanner writes its state to the file named by the setting ScannerStateFile (key=value lines).
//   Each step of the gimbal (where it physically stands: GimbalRoll, GimbalPitch) moves the pattern by 0.75 pattern
//   pixels: Roll towards the lower left, Pitch towards the lower right. LaserOn and LaserPower set its brightness
//   (off: dark). No state file: the pattern as it is.
// - The laser comes through a hole in the middle of the screen (the table centre, 256,256 of a 512x512 pattern),
//   HoleRadius pattern pixels wide: what lands there (the table's reflection, once aligned) is not seen.
// - A frame of any size shows the pattern filling the frame's height, centred, as grey 24bpp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using ALRELIA.GP.gpConfig;

namespace TIS.Imaging
{
    internal static class Optics
    {
        private const double StepPixels = 0.75;
        private const double PatternPower = 512;
        private const double HoleRadius = 5;

        private static readonly object sync = new object();
        private static string patternPath;
        private static DateTime patternTime;
        private static byte[] pattern;
        private static int patternWidth, patternHeight;

        internal static bool CameraConnected()
        {
            string path = Settings.Get("CameraPatternFile");
            return !String.IsNullOrEmpty(path) && File.Exists(path);
        }

        /// <summary>The frame the camera sees now.</summary>
        internal static Bitmap Frame(int width, int height)
        {
            byte[] src;
            int sw, sh;
            lock (sync)
            {
                LoadPattern();
                src = pattern;
                sw = patternWidth;
                sh = patternHeight;
            }

            double gain = 1, dx = 0, dy = 0;
            Dictionary<string, int> state = ReadState();
            if (state != null)
            {
                gain = Value(state, "LaserOn") == 0 ? 0 : Value(state, "LaserPower") / PatternPower;
                int roll = Value(state, "GimbalRoll"), pitch = Value(state, "GimbalPitch");
                dx = (pitch - roll) * StepPixels / Math.Sqrt(2);
                dy = (pitch + roll) * StepPixels / Math.Sqrt(2);
            }

            // bilinear sampling in fixed point (8 fractional bits) of the pattern framed by a dark pixel; s: where on
            // the screen, in pattern pixels; col: the left sample's index in a padded row, -1 off the pattern
            double scale = (double)height / sh;
            int pw = sw + 2;
            int[] col = new int[width], fu = new int[width];
            double[] sx = new double[width];
            for (int x = 0; x < width; x++)
            {
                sx[x] = (x + 0.5 - width / 2.0) / scale - 0.5;
                double u = sx[x] + sw / 2.0 - dx;
                int u0 = (int)Math.Floor(u);
                col[x] = u0 < -1 || u0 >= sw ? -1 : u0 + 1;
                fu[x] = (int)((u - u0) * 256);
            }
            int g = (int)(gain * 256);
            byte[] row = new byte[width * 3];
            Bitmap frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < height; y++)
            {
                double sy = (y + 0.5 - height / 2.0) / scale - 0.5;
                double v = sy + sh / 2.0 - dy;
                int v0 = (int)Math.Floor(v), fv = (int)((v - v0) * 256);
                bool holeRow = Math.Abs(sy) < HoleRadius;
                for (int x = 0; x < width; x++)
                {
                    int val = 0;
                    if (col[x] >= 0 && v0 >= -1 && v0 < sh && !(holeRow && sx[x] * sx[x] + sy * sy < HoleRadius * HoleRadius))
                    {
                        int i = (v0 + 1) * pw + col[x];
                        int a = src[i], b = src[i + 1], c = src[i + pw], d = src[i + pw + 1];
                        int top = (a << 8) + (b - a) * fu[x], bottom = (c << 8) + (d - c) * fu[x];
                        val = Math.Min(255, ((((top << 8) + (bottom - top) * fv) >> 16) * g) >> 8);
                    }
                    row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = (byte)val;
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            frame.UnlockBits(data);
            return frame;
        }

        // the pattern as grey levels with a dark border, read again when its file changes
        private static void LoadPattern()
        {
            string path = Settings.Get("CameraPatternFile");
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
                throw new IOException("The camera is not connected: no pattern file '" + path + "'.");
            DateTime time = File.GetLastWriteTimeUtc(path);
            if (pattern != null && path == patternPath && time == patternTime)
                return;
            using (FileStream fs = File.OpenRead(path))
            using (Bitmap bmp = new Bitmap(fs))
            {
                int w = bmp.Width, h = bmp.Height;
                byte[] grey = new byte[(w + 2) * (h + 2)];
                byte[] row = new byte[w * 3];
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < w; x++)
                        grey[(y + 1) * (w + 2) + x + 1] = (byte)((row[x * 3] + row[x * 3 + 1] + row[x * 3 + 2]) / 3);
                }
                bmp.UnlockBits(data);
                pattern = grey;
                patternWidth = w;
                patternHeight = h;
                patternPath = path;
                patternTime = time;
            }
        }

        private static Dictionary<string, int> ReadState()
        {
            string path = Settings.Get("ScannerStateFile");
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            Dictionary<string, int> state = new Dictionary<string, int>();
            foreach (string line in lines)
            {
                int eq = line.IndexOf('='), v;
                if (eq > 0 && int.TryParse(line.Substring(eq + 1), out v))
                    state[line.Substring(0, eq).Trim()] = v;
            }
            return state;
        }

        private static int Value(Dictionary<string, int> state, string key)
        {
            int v;
            return state.TryGetValue(key, out v) ? v : 0;
        }
    }
}
