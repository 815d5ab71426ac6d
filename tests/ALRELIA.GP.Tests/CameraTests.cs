using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Stubs;
using ALRELIA.GP.Video;
using TIS.Imaging;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // the cameras see what the scanner does: these tests share the scanner's collection
    [Collection("Scanner")]
    public class CameraTests : IDisposable
    {
        private const string LedImage = @"C:\Fendevo\Admin\4LEDPrimary.bmp";
        private readonly string stateFile = Path.Combine(Path.GetTempPath(), "camera-" + Guid.NewGuid().ToString("N") + ".state");
        private readonly string patternFile = Settings.Get("CameraPatternFile");
        private readonly string multiThreadedBefore = Settings.Get("MultiThreaded");
        private StandInScanner scanner;

        // the stone: a bright spot right of the table's centre, a dim one left of it (512x512, as the crop sees it)
        public CameraTests()
        {
            using (Bitmap stone = new Bitmap(512, 512, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(stone))
            {
                g.Clear(Color.Black);
                g.FillEllipse(Brushes.White, 296 - 6, 256 - 6, 12, 12);
                using (Brush dim = new SolidBrush(Color.FromArgb(100, 100, 100)))
                    g.FillEllipse(dim, 216 - 6, 256 - 6, 12, 12);
                stone.Save(patternFile, ImageFormat.Bmp);
            }
        }

        private void StartScanner()
        {
            scanner = StandInScanner.Start(stateFile);
            Settings.Set("ScannerComPort", scanner.DevicePath);
            Settings.Set("ScannerStateFile", stateFile);
            PortManager.DetectComPort();
        }

        public void Dispose()
        {
            Settings.Set("CameraPatternFile", patternFile);
            Settings.Set("MultiThreaded", multiThreadedBefore);
            if (scanner != null)
                scanner.Stop();
            File.Delete(stateFile);
            File.Delete(LedImage);
        }

        // the spots' centres, as the matcher finds them, left to right
        private static PointF[] Spots(Bitmap bmp)
        {
            SourceItem item = new SourceItem(bmp);
            item.CalculateRects();
            return item.blobMap.blobs.Select(b => new PointF((float)b.CenterX, (float)b.CenterY)).OrderBy(p => p.X).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LiveVideoInAPanelRefreshesAndShutsDown(bool multiThreaded)
        {
            Settings.Set("MultiThreaded", multiThreaded.ToString());
            using (Form form = new Form())
            {
                Panel panel = new Panel { Size = new Size(320, 240) };
                form.Controls.Add(panel);
                form.Show();
                VideoDevice video = CameraManager.InitVideo(panel, form);
                Assert.True(CameraManager.IsCameraValid());
                using (Bitmap frame = video.GrabBmp())
                {
                    Assert.Equal(new Size(640, 480), frame.Size);
                    Assert.Equal(2, Spots(frame).Length);
                }
                // the panel shows the camera
                using (Bitmap shown = new Bitmap(panel.Width, panel.Height))
                {
                    panel.DrawToBitmap(shown, panel.ClientRectangle);
                    Assert.True(shown.GetPixel(160 + 20, 120).R > 200);
                }
                CameraManager.RefreshVideoDevice();
                Assert.True(CameraManager.IsCameraValid());
                CameraManager.ShutDownVideo();
                // closing the main window stops the live video
                form.Close();
            }
        }

        [Fact]
        public void NoCameraFound()
        {
            Settings.Set("MultiThreaded", "false");
            Settings.Set("CameraPatternFile", patternFile + ".missing");
            using (Form form = new Form())
            {
                Panel panel = new Panel();
                form.Controls.Add(panel);
                Exception ex = Assert.ThrowsAny<Exception>(() => CameraManager.InitVideo(panel, form));
                Assert.Contains("Video Devices not found", ex.Message);
            }
            using (ICImagingControl control = new ICImagingControl())
                Assert.ThrowsAny<Exception>(() => new CameraManager(control).ChangeCameraDevice(true));
        }

        [Fact]
        public void CapturesAFrameAndProcessesItsFingerprint()
        {
            StartScanner();
            using (ICImagingControl control = new ICImagingControl())
            {
                CameraManager cm = new CameraManager(control);
                cm.ChangeCameraDevice(true);
                Assert.Equal(new Size(2592, 1944), cm.CaptureRawBMP().Size);

                LaserManager.SetPowerLevel(32);
                Bitmap frame = cm.CaptureBMP();
                Assert.Equal(new Size(640, 480), frame.Size);
                Bitmap cropped = BitmapManager._ISiGetCropped(frame, LaserManager.RawPowerLevel(5), 0);
                Assert.Equal(new Size(512, 512), cropped.Size);
                Assert.Equal(PixelFormat.Format24bppRgb, cropped.PixelFormat);
                PointF[] spots = Spots(cropped);
                Assert.Equal(2, spots.Length);
                Assert.InRange(spots[1].X, 294, 298);
                Assert.InRange(spots[1].Y, 254, 258);

                // the fingerprint keeps the spots the laser lights enough: the dim one only at full power
                Assert.Single(Spots(BitmapManager._ISiProcessImage(frame, LaserManager.RawPowerLevel(32), 0)));
                LaserManager.SetPowerLevel(64);
                Assert.Equal(2, Spots(BitmapManager._ISiProcessImage(cm.CaptureBMP(), LaserManager.RawPowerLevel(64), 0)).Length);
            }
        }

        [Fact]
        public void SwitchesCameraWithThePerspectiveOfItsLedImage()
        {
            using (ICImagingControl control = new ICImagingControl())
            {
                CameraManager cm = new CameraManager(control);
                // without the 4-LED image the view is the frame's central square
                cm.ChangeCameraDevice(false);
                Assert.True(control.LiveVideoRunning);
                Assert.Equal(0.19f, control.LiveDisplayZoomFactor);
                Assert.InRange(Spots(BitmapManager._ISiGetCropped(cm.CaptureBMP(), 0, 0))[1].X, 294, 298);

                // four LEDs framing the middle half of that square: the view is twice as close
                try
                {
                    using (Bitmap leds = new Bitmap(640, 480, PixelFormat.Format24bppRgb))
                    using (Graphics g = Graphics.FromImage(leds))
                    {
                        g.Clear(Color.Black);
                        foreach (Point p in new[] { new Point(200, 120), new Point(440, 120), new Point(200, 360), new Point(440, 360) })
                            g.FillEllipse(Brushes.White, p.X - 4, p.Y - 4, 8, 8);
                        leds.Save(LedImage, ImageFormat.Bmp);
                    }
                    cm.ChangeCameraDevice(true);
                    DetectedLed_s found = (DetectedLed_s)Marshal.PtrToStructure(BitmapManager._ISiGetDetectedLed(), typeof(DetectedLed_s));
                    Assert.InRange(found.ul_x, 201, 205);
                    Assert.InRange(found.lr_y, 607, 611);
                    Assert.InRange(Spots(BitmapManager._ISiGetCropped(cm.CaptureBMP(), 0, 0))[1].X, 333, 338);
                }
                finally
                {
                    typeof(BitmapManager).GetField("perspective", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
                }
            }
        }

        [Fact]
        public void ZoomInAndOutChangeTheLaserPower()
        {
            StartScanner();
            using (ICImagingControl control = new ICImagingControl())
            {
                CameraManager cm = new CameraManager(control);
                cm.ChangeCameraDevice(true);
                cm.ZoomIn(5.9f);
                Assert.Equal(500, ScannerManager.GetLaserPower());
                Assert.Equal(0.59f, control.LiveDisplayZoomFactor, 3);
                Assert.Equal(PathPositions.Device, control.OverlayBitmapPosition);
                Assert.True(control.LiveVideoRunning);

                cm.ZoomOut(1.9f);
                Assert.Equal(LaserManager.RawPowerLevel(Settings.PowerLevel), ScannerManager.GetLaserPower());
                Assert.Equal(0.19f, control.LiveDisplayZoomFactor, 3);
                Assert.Equal(PathPositions.None, control.OverlayBitmapPosition);
            }
        }

        [Fact]
        public void LightPerformanceIsGradedFromItsImages()
        {
            LPData data = new LPData();
            for (int i = 0; i < 9; i++)
            {
                // 28 spots in each view, the centre view a ring of eight-fold symmetry
                Bitmap view = new Bitmap(200, 200, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(view))
                {
                    g.Clear(Color.Black);
                    for (int k = 0; k < 28; k++)
                    {
                        double a = k * Math.PI / 4 + (k / 8) * Math.PI / 8;
                        float r = 20 + 20 * (k / 8);
                        g.FillEllipse(Brushes.White, 100 + r * (float)Math.Cos(a) - 3, 100 + r * (float)Math.Sin(a) - 3, 6, 6);
                    }
                }
                data.setRawImage(view, i);
            }
            data.setStoneInfo("S1", "TST1-1", "Round", "Round", "", "", "1.0", "", "", "");
            data.UpdateScales();
            Assert.Equal(9 * 28, data.getTotalNumSpots());
            Assert.True(data.getRotationalSymScore() > 0.7);
            // 252 spots: very good for a one-carat round; a five-carat one needs 0.82 of the thresholds
            Assert.Equal("VERY GOOD", data.LightReturnScale);
            data.setStoneInfo("S1", "TST1-1", "Round", "Round", "", "", "5.0", "", "", "");
            data.UpdateScales();
            Assert.Equal("EXCELLENT", data.LightReturnScale);
            Assert.Equal(data.getTotalNumSpots(), LPManager.getCenterImgSpots(data) * 9);
            data.Dispose();
        }
    }
}
