// Stand-in for what the scanner's cameras see (part of the TIS.Imaging stand-in; The Imaging Source's cameras and
// the scanner's optics are not here).
// - The stone's light pattern is the image file named by the setting CameraPatternFile: the view with the gimbal at
//   its zero position and the laser at raw power 512 (of 1024). No such file: no camera is connected.
// - The stand-in scanner writes its state to the file named by the setting ScannerStateFile (key=value lines).
//   Each gimbal step moves the pattern by 0.75 pattern pixels: Roll towards the lower left, Pitch towards the lower
//   right. LaserOn and LaserPower set its brightness (off: dark). No state file: the pattern as it is.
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
                int roll = Value(state, "Roll"), pitch = Value(state, "Pitch");
                dx = (pitch - roll) * StepPixels / Math.Sqrt(2);
                dy = (pitch + roll) * StepPixels / Math.Sqrt(2);
            }

            // bilinear sampling in fixed point (8 fractional bits)
            double scale = (double)height / sh;
            int[] u0 = new int[width], fu = new int[width];
            for (int x = 0; x < width; x++)
            {
                double u = (x + 0.5 - width / 2.0) / scale + sw / 2.0 - 0.5 - dx;
                u0[x] = (int)Math.Floor(u);
                fu[x] = (int)((u - u0[x]) * 256);
            }
            int g = (int)(gain * 256);
            byte[] row = new byte[width * 3];
            Bitmap frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < height; y++)
            {
                double v = (y + 0.5 - height / 2.0) / scale + sh / 2.0 - 0.5 - dy;
                int v0 = (int)Math.Floor(v), fv = (int)((v - v0) * 256);
                for (int x = 0; x < width; x++)
                {
                    int a = Pixel(src, sw, sh, u0[x], v0), b = Pixel(src, sw, sh, u0[x] + 1, v0);
                    int c = Pixel(src, sw, sh, u0[x], v0 + 1), d = Pixel(src, sw, sh, u0[x] + 1, v0 + 1);
                    int top = (a << 8) + (b - a) * fu[x], bottom = (c << 8) + (d - c) * fu[x];
                    int val = ((((top << 8) + (bottom - top) * fv) >> 16) * g) >> 8;
                    row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = (byte)Math.Min(255, val);
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            frame.UnlockBits(data);
            return frame;
        }

        private static int Pixel(byte[] src, int w, int h, int x, int y)
        {
            return x < 0 || y < 0 || x >= w || y >= h ? 0 : src[y * w + x];
        }

        // the pattern as grey levels, read again when its file changes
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
                byte[] grey = new byte[w * h];
                byte[] row = new byte[w * 3];
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < w; x++)
                        grey[y * w + x] = (byte)((row[x * 3] + row[x * 3 + 1] + row[x * 3 + 2]) / 3);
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
