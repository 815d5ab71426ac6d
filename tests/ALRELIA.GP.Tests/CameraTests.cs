using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// The LED calibration image the secondary-camera test writes. Dispose deletes it after
        /// every test of the class.
        /// </summary>
        private const string LedImage = @"C:\Fendevo\Admin\4LEDPrimary.bmp";
        private readonly string stateFile = Path.Combine(Path.GetTempPath(), "camera-" + Guid.NewGuid().ToString("N") + ".state");
        /// <summary>
        /// Read before any test changes it, so Dispose can put it back after NoCameraFound points
        /// it at a missing file.
        /// </summary>
        private readonly string patternFile = Settings.Get("CameraPatternFile");
        /// <summary>
        /// The MultiThreaded value from before the test, restored in Dispose because the theory
        /// below sets it both ways.
        /// </summary>
        private readonly string multiThreadedBefore = Settings.Get("MultiThreaded");
        /// <summary>
        /// Stays null unless StartScanner ran; Dispose stops the scanner only in that case.
        /// </summary>
        private StandInScanner scanner;

        // the stone: a bright spot right of the table's centre, a dim one left of it (512x512, as the crop sees it)
        public CameraTests()
        {
            using (Bitmap stone = new Bitmap(512, 512, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(stone))
            {
                g.Clear(Color.Black);
                // The white spot is centred at (296,256), 40 pixels right of centre. The panel
                // check below samples 20 pixels right of the 320x240 panel's centre, half of that
                // offset.
                g.FillEllipse(Brushes.White, 296 - 6, 256 - 6, 12, 12);
                // Grey 100 rather than white, so the two spots differ in brightness. Both must
                // still be found as spots: the live test expects exactly two.
                using (Brush dim = new SolidBrush(Color.FromArgb(100, 100, 100)))
                    g.FillEllipse(dim, 216 - 6, 256 - 6, 12, 12);
                // Overwrites the file the setting names, so every test starts from this stone.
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

        /// <summary>
        /// These settings are shared by the whole Scanner collection. Leaving MultiThreaded changed
        /// or the pattern pointing at a missing file would carry over into later tests.
        /// </summary>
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
            // CalculateRects is called before blobMap is read, as in every use of SourceItem in
            // these tests.
            SourceItem item = new SourceItem(bmp);
            item.CalculateRects();
            return item.blobMap.blobs.Select(b => new PointF((float)b.CenterX, (float)b.CenterY)).OrderBy(p => p.X).ToArray();
        }

        /// <summary>
        /// Runs the same checks with MultiThreaded false and true; Dispose restores the setting
        /// afterwards.
        /// </summary>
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
                // InitVideo shows live video in the panel. The returned device is grabbed from
                // again after the form closes.
                VideoDevice video = CameraManager.InitVideo(panel, form);
                Assert.True(CameraManager.IsCameraValid());
                using (Bitmap frame = video.GrabBmp())
                {
                    // The grab is the full 640x480 frame, not the 512 view the pattern was drawn
                    // at, yet both spots must still be found in it.
                    Assert.Equal(new Size(640, 480), frame.Size);
                    Assert.Equal(2, Spots(frame).Length);
                }
                // the panel shows the camera
                using (Bitmap shown = new Bitmap(panel.Width, panel.Height))
                {
                    panel.DrawToBitmap(shown, panel.ClientRectangle);
                    // Pixel (180,120) of the panel is where the white spot lands at half scale. A
                    // red value above 200 means the bright spot, not the grey 100 one or the black
                    // background.
                    Assert.True(shown.GetPixel(160 + 20, 120).R > 200);
                }
                // Refresh must leave the camera valid, and ShutDownVideo runs before the form
                // closes.
                CameraManager.RefreshVideoDevice();
                Assert.True(CameraManager.IsCameraValid());
                CameraManager.ShutDownVideo();
                // closing the main window stops the live video: no more frames from its camera
                form.Close();
                // After the form has closed, GrabBmp yields null instead of a frame.
                Assert.Null(video.GrabBmp());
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
            // A fresh control with no device set: asking for the primary camera must throw as
            // well.
            using (ICImagingControl control = new ICImagingControl())
                Assert.ThrowsAny<Exception>(() => new CameraManager(control).ChangeCameraDevice(true));
        }

        [Fact]
        public void SwitchesToTheSecondaryCameraAndRefusesAnLedImageWithoutFourLeds()
        {
            using (ICImagingControl control = new ICImagingControl())
            {
                CameraManager cm = new CameraManager(control);
                cm.ChangeCameraDevice(false);
                Assert.Equal(Settings.SecondaryCameraName, control.Device);
                Assert.True(control.LiveVideoRunning);
                // 0.19 is also the zoom the zoom test expects after zooming back out.
                Assert.Equal(0.19f, control.LiveDisplayZoomFactor);

                // the perspective correction needs the four LEDs of the camera's calibration image
                using (Bitmap leds = new Bitmap(640, 480, PixelFormat.Format24bppRgb))
                using (Graphics g = Graphics.FromImage(leds))
                {
                    g.Clear(Color.Black);
                    // Only one white dot is drawn, where the perspective correction needs four, so
                    // switching back to the primary camera must throw with a message naming the
                    // LEDs.
                    g.FillEllipse(Brushes.White, 200 - 4, 120 - 4, 8, 8);
                    leds.Save(LedImage, ImageFormat.Bmp);
                }
                Assert.Contains("LED", Assert.ThrowsAny<Exception>(() => cm.ChangeCameraDevice(true)).Message);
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
                // ZoomIn(5.9) gives display zoom 0.59 and laser power 500, with the overlay drawn
                // at the device position.
                cm.ZoomIn(5.9f);
                Assert.Equal(500, ScannerManager.GetLaserPower());
                Assert.Equal(0.59f, control.LiveDisplayZoomFactor, 3);
                Assert.Equal(PathPositions.Device, control.OverlayBitmapPosition);
                Assert.True(control.LiveVideoRunning);

                cm.ZoomOut(1.9f);
                // ZoomOut(1.9) gives zoom 0.19, sets the laser back to the raw value of the
                // configured power level, and hides the overlay.
                Assert.Equal(LaserManager.RawPowerLevel(Settings.PowerLevel), ScannerManager.GetLaserPower());
                Assert.Equal(0.19f, control.LiveDisplayZoomFactor, 3);
                Assert.Equal(PathPositions.None, control.OverlayBitmapPosition);
            }
        }
    }
}
