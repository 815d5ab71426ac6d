using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using ALRELIA.GP.gpConfig;

namespace ALRELIA.GP.gpIsiDevice
{
    public class XYMove
    {
        public int X;
        public int Y;
        private static int XY_BlockSize = (int.Parse(ConfigurationManager.AppSettings["XY_BlockSize"]));
        public double ScoreX;
        public double ScoreY;

        private CameraManager m_CameraManager;
        public int NbSpots = 0;
        private bool UseSymmetry = true;
        private bool UseRawImage = true;
        private bool UseNumberSpots = true;

        public XYMove(int x, int y, AutoAlignSettings aaSettings, CameraManager a_CameraManager)
        {
            X = x;
            Y = y;
            ScoreX = 0;
            ScoreY = 0;
            UseSymmetry = aaSettings.XYuseSymmetry;
            UseRawImage = aaSettings.XYuseRawImage;
            UseNumberSpots = aaSettings.XYuseNumberSpots;
            m_CameraManager = a_CameraManager;
        }

        public void Process(string logPath)
        {
            string xyMovePath = "XY " + X + " " + Y;

            Logging.LogMessage("Process XYMove ....X=" + X + " Y=" + Y);

            Bitmap bmp = m_CameraManager.CaptureBMP();

            Bitmap currentBmp;
            if (UseRawImage || UseNumberSpots)
            {
                currentBmp = BitmapManager._ISiGetCropped(bmp, LaserManager.RawPowerLevel(Settings.PowerLevel), 0);
            }
            else
            {
                currentBmp = BitmapManager._ISiProcessImage(bmp, LaserManager.RawPowerLevel(Settings.PowerLevel), 0);
            }
            bmp.Dispose();

            xyMovePath = logPath + "\\" + xyMovePath + ".bmp";
            
            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);

            Logging.LogMessage("Saving bmp for test .... " + xyMovePath);

            if (UseNumberSpots)
                CalculateScores_BLOB(currentBmp);
            else
                CalculateScores(currentBmp);                                
            currentBmp.Dispose();
        }
        
        public void CalculateScores_BLOB(Bitmap currentBmp)
        {
            byte[] srcarr = new byte[BitmapManager.CropSize * BitmapManager.CropSize];
            GCHandle handle = GCHandle.Alloc(srcarr, GCHandleType.Pinned);
            Bitmap bm = null;
            try
            {
                bm = Create8bpp(currentBmp, ref handle, srcarr);

                XYBlobCounter counter = new XYBlobCounter();

                var xyBlobs = counter.GetXYBlobs(bm);

                List<XYBlob> resultBlobs = new List<XYBlob>();

                int xCenter = 256;
                int yCenter = 256;
                int leftTotalXSize = 0;
                int rightTotalXSize = 0;
                int leftTotalYSize = 0;
                int rightTotalYSize = 0;

                foreach (XYBlob b in xyBlobs)
                {
                    if (b.Rect.Width > 1 && b.Rect.Height > 1)
                    {
                        resultBlobs.Add(b);

                        if (b.Rect.X < xCenter)
                            leftTotalXSize += b.Rect.Width;
                        else
                            rightTotalXSize += b.Rect.Width;

                        if (b.Rect.Y < yCenter)
                            leftTotalYSize += b.Rect.Height;
                        else
                            rightTotalYSize += b.Rect.Height;
                    }
                }

                var xsymmetry = leftTotalXSize < rightTotalXSize ? (double)leftTotalXSize / rightTotalXSize : (double)rightTotalXSize / leftTotalXSize;
                var ysymmetry = leftTotalYSize < rightTotalYSize ? (double)leftTotalYSize / rightTotalYSize : (double)rightTotalYSize / leftTotalYSize;

                if (UseSymmetry == false)
                {
                    Logging.LogMessage("----- NO SYMMETRY ");
                    xsymmetry = 1;
                    ysymmetry = 1;
                }

                NbSpots = counter.ObjectsCount;
                ScoreX = NbSpots * xsymmetry;
                ScoreY = NbSpots * ysymmetry;

                Logging.LogMessage(String.Format("-----X={0} Y={1} NbSpots={2} XSym={3} YSym={4} ScoreX={5} ScoreY={6}----------",
                    X, Y, NbSpots, xsymmetry.ToString("0.00"), ysymmetry.ToString("0.00"), ScoreX.ToString("##0"), ScoreY.ToString("##0")));
                Logging.LogMessage(String.Format("\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}",
                    X, Y, NbSpots, xsymmetry.ToString("0.00"), ysymmetry.ToString("0.00"), ScoreX.ToString("##0"), ScoreY.ToString("##0")));
            }
            finally
            {
                if (bm != null)
                    bm.Dispose();
                handle.Free();
            }
        }

        public unsafe void CalculateScores(Bitmap bm)
        {
            int blockX = 256;
            int blockY = 256;
            int blockLeft = 0, blockRight = 0, blockUp = 0, blockDown = 0;

            int currColor = 0, totalPixels = 0;
            var bmData = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Logging.LogMessage("Bitmap Stride is:" + bmData.Stride);
            int width = bm.Width, height = bm.Height;
            int s = bmData.Stride < 0 ? -3 : 3;
            var pSrc = (byte*)(bmData.Scan0.ToPointer());
            var sum = 0;
            try
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        currColor = *pSrc;

                        if (UseRawImage == false)
                        {
                            currColor = (255 - currColor);
                        }

                        sum = sum + currColor;
                        if (x < blockX)
                            blockLeft += currColor;
                        else
                            blockRight += currColor;

                        if (y < blockY)
                            blockUp += currColor;
                        else
                            blockDown += currColor;

                        pSrc = pSrc + s;
                        totalPixels++;
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            bm.UnlockBits(bmData);

            double xsymmetry = blockLeft < blockRight ? (double)blockLeft / blockRight : (double)blockRight / blockLeft;
            double ysymmetry = blockUp < blockDown ? (double)blockUp / blockDown : (double)blockDown / blockUp;
            NbSpots = sum;

            if (UseSymmetry == false)
            {
                Logging.LogMessage("----- NO SYMMETRY ");
                xsymmetry = 1;
                ysymmetry = 1;
            }

            ScoreX = NbSpots * xsymmetry;
            ScoreY = NbSpots * ysymmetry;

            Logging.LogMessage(String.Format("-----X={0} Y={1} NbSpots={2} XSym={3} YSym={4} ScoreX={5} ScoreY={6}----------",
                    X, Y, NbSpots, xsymmetry.ToString("0.00"), ysymmetry.ToString("0.00"), ScoreX.ToString("0.00"), ScoreY.ToString("0.00")));
            Logging.LogMessage(String.Format("\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}",
                    X, Y, NbSpots, xsymmetry.ToString("0.00"), ysymmetry.ToString("0.00"), ScoreX.ToString("##0"), ScoreY.ToString("##0")));
        }

        private static unsafe Bitmap Create8bpp(Bitmap bm, ref GCHandle handle, byte[] array)
        {
            int width = bm.Width;
            int height = bm.Height;
            var bmData = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Logging.LogMessage("Bitmap Stride is:" + bmData.Stride);
            int s = bmData.Stride < 0 ? -3 : 3;
            var pSrc = (byte*)(bmData.Scan0.ToPointer());
            int srcPos = 0;
            try
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        array[srcPos] = *pSrc;
                        pSrc += s;
                        srcPos++;
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            bm.UnlockBits(bmData);

            IntPtr scan0 = handle.AddrOfPinnedObject();
            Bitmap bmpOut = new Bitmap(width, height, width, PixelFormat.Format8bppIndexed, scan0);

            return bmpOut;
        }
    }
}
