/*
 * Drives a TIS.Imaging ICImagingControl to switch between the two configured cameras, toggle
 * continuous or snap capture, zoom with a matching laser power change, toggle the overlay bitmap
 * and capture frames. Static members keep one shared VideoDevice, built on a background
 * VideoThread when Settings.MultiThreaded is set and otherwise on the calling thread. InitVideo
 * must run before IsCameraValid, ShutDownVideo or RefreshVideoDevice, because those read vThread,
 * videoDevST, VideoPanel and MainForm, which only InitVideo sets. Camera changes end by rebuilding
 * perspective correction from a calibration bitmap passed through BitmapManager and LPManager.
 */
namespace ALRELIA.GP.gpIsiDevice
{
    using ALRELIA.GP.Common;
    using ALRELIA.GP.gpConfig;
    using ALRELIA.GP.Video;
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using TIS.Imaging;

    public class CameraManager
    {
        /// <summary>
        /// Only SetCameraNo and CheckWhichCameraisEnable touch this value; it starts at 0 in the
        /// constructor.
        /// </summary>
        private int CurrentCameraNo;
        private TIS.Imaging.ICImagingControl m_control;
        private static System.Windows.Forms.Form MainForm;
        /// <summary>
        /// Holds the zoom in tenths, so ZoomIn(20) gives a display zoom factor of 2.0.
        /// </summary>
        private float ZoomFactor;
        /// <summary>
        /// Static like MainForm and VideoPanel, so these are shared by every CameraManager and
        /// survive between InitVideo and RefreshVideoDevice.
        /// </summary>
        private static CameraManager.VideoThread vThread;
        private static System.Windows.Forms.Panel VideoPanel;

        /// <summary>
        /// Live video is stopped around the overlay change and restarted only if it was running, so
        /// a stopped camera stays stopped; enabled selects Device, otherwise None.
        /// </summary>
        public void EnableOverlayBitmapAtPath(PathPositions pos, bool enabled)
        {
            bool liveVideoRunning = this.m_control.LiveVideoRunning;
            if (liveVideoRunning)
            {
                this.m_control.LiveStop();
            }
            PathPositions overlayBitmapPosition = this.m_control.OverlayBitmapPosition;
            if (enabled)
            {
                this.m_control.OverlayBitmapPosition = PathPositions.Device;
            }
            else
            {
                this.m_control.OverlayBitmapPosition = PathPositions.None;
            }
            if (liveVideoRunning)
            {
                this.m_control.LiveStart();
            }
        }

        public CameraManager(ICImagingControl control)
        {
            this.m_control = control;
            this.CurrentCameraNo = 0;
        }

        /// <summary>
        /// LiveCaptureContinuous is changed only while live video is stopped; both mode methods
        /// restart live video even if it was not running before.
        /// </summary>
        public void SetCameraSnapMode()
        {
            this.m_control.LiveStop();
            this.m_control.LiveCaptureContinuous = false;
            this.m_control.LiveStart();
        }

        public void SetCameraStreamMode()
        {
            this.m_control.LiveStop();
            this.m_control.LiveCaptureContinuous = true;
            this.m_control.LiveStart();
        }

        /// <summary>
        /// Display and live video are turned off before Device is replaced, and the display comes
        /// back only after perspective correction is rebuilt for the new camera.
        /// </summary>
        public void ChangeCameraDevice(bool primary)
        {
            this.m_control.LiveDisplay = false;
            this.m_control.LiveStop();
            if (primary)
            {
                this.m_control.Device = ALRELIA.GP.gpConfig.Settings.PrimaryCameraName;
                int x = 0;
                int y = 0;
                // TryParse leaves 0 on unreadable text, so a setting such as "abc" places the
                // display at x = 0.
                int.TryParse(ALRELIA.GP.gpConfig.Settings.PrimaryCamXLocation, out x);
                int.TryParse(ALRELIA.GP.gpConfig.Settings.PrimaryCamYLocation, out y);
                this.m_control.LiveDisplayPosition = new Point(x, y);
            }
            else
            {
                this.m_control.Device = ALRELIA.GP.gpConfig.Settings.SecondaryCameraName;
                int x = 0;
                int y = 0;
                int.TryParse(ALRELIA.GP.gpConfig.Settings.SecondaryCamXLocation, out x);
                int.TryParse(ALRELIA.GP.gpConfig.Settings.SecondaryCamYLocation, out y);
                this.m_control.LiveDisplayPosition = new Point(x, y);
            }
            this.m_control.VideoFormat = "Y16 (2592x1944)";
            this.m_control.DeviceFrameRate = 16f;
            this.m_control.LiveDisplayDefault = false;
            this.m_control.LiveStart();
            // Snap mode is selected after LiveStart, so the camera always ends in snap mode
            // whatever mode was active before.
            this.m_control.LiveCaptureContinuous = false;
            // LiveDisplayDefault was set false just above, so the message box shows only if the
            // control did not keep that value.
            if (!this.m_control.LiveDisplayDefault)
            {
                this.m_control.LiveDisplayZoomFactor = 0.19f;
            }
            else
            {
                MessageBox.Show("The zoom factor can only be set\nif LiveDisplayDefault returns False!");
            }
            this.UpdatePerspectiveCorrection(primary);
            this.m_control.LiveDisplay = true;
        }

        /// <summary>
        /// Loads the calibration bitmap for the chosen camera, undistorts it and hands the whitened
        /// result to BitmapManager as the new perspective correction for that camera.
        /// </summary>
        public void UpdatePerspectiveCorrection(bool primary)
        {
            Bitmap bitmap = null;
            string filename = "";
            try
            {
                if (primary)
                {
                    filename = @"C:\Fendevo\Admin\4LEDPrimary.bmp";
                }
                else
                {
                    filename = @"C:\Fendevo\Admin\4LEDSecondary.bmp";
                }
                if (!File.Exists(filename))
                {
                    // With no calibration file the method returns quietly and the earlier
                    // correction stays in place.
                    return;
                }
                // Copying into a new Bitmap lets the using block dispose the bitmap loaded from
                // the file while the copy is still used below.
                using (Bitmap file = new Bitmap(filename))
                {
                    bitmap = new Bitmap(file);
                }
                // The distortion matrix is set from K1 to K3 for the primary camera or K4 to K6
                // for the secondary one before unBarrelBMP runs at 812 by 812.
                if (primary)
                {
                    BitmapManager.updateDistortionMatrix(ALRELIA.GP.gpConfig.Settings.DistortionCorrectionFactorK1, ALRELIA.GP.gpConfig.Settings.DistortionCorrectionFactorK2, ALRELIA.GP.gpConfig.Settings.DistortionCorrectionFactorK3);
                }
                else
                {
                    BitmapManager.updateDistortionMatrix(ALRELIA.GP.gpConfig.Settings.DistortionCorrectionFactorK4, ALRELIA.GP.gpConfig.Settings.DistortionCorrectionFactorK5, ALRELIA.GP.gpConfig.Settings.DistortionCorrectionFactorK6);
                }
                Bitmap undistorted = BitmapManager.unBarrelBMP(bitmap, 812, 812);
                Bitmap bmp = LPManager.whitenSpots_New(undistorted);
                BitmapManager.updatePerspectiveCorrectionInfo(bmp, primary);
            }
            catch (Exception exception)
            {
                // Callers receive a plain Exception that carries only the original message.
                throw new Exception(exception.Message);
            }
        }

        public void SetCameraNo(int no)
        {
            this.CurrentCameraNo = no;
        }

        public int CheckWhichCameraisEnable()
        {
            return this.CurrentCameraNo;
        }

        /// <summary>
        /// Stores the panel and form for later refreshes, then builds the shared VideoDevice in the
        /// mode chosen by Settings.MultiThreaded.
        /// </summary>
        public static ALRELIA.GP.Video.VideoDevice InitVideo(System.Windows.Forms.Panel videoPanel, System.Windows.Forms.Form mainForm)
        {
            VideoPanel = videoPanel;
            MainForm = mainForm;
            if (ALRELIA.GP.gpConfig.Settings.MultiThreaded)
            {
                vThread = new VideoThread(VideoPanel, MainForm);
                vThread.Start();
                // Polls every 50 ms; the worker sets processComplete whether loading succeeded or
                // failed, so this loop ends in both cases.
                while (!vThread.isProcessCompleted())
                {
                    Thread.Sleep(50);
                }
                if (!vThread.isVideoLoaded())
                {
                    throw new Exception("Video Devices not found!");
                }
                return vThread.getVideoDevice();
            }
            try
            {
                // Single-threaded path: the device is built on the calling thread, and a failure
                // is logged and rethrown.
                videoDevST = new ALRELIA.GP.Video.VideoDevice(VideoPanel, MainForm);
            }
            catch (Exception exception)
            {
                Logging.LogException(exception);
                throw exception;
            }
            // Waits 500 ms before the device is handed back.
            Thread.Sleep(500);
            return videoDevST;
        }

        /// <summary>
        /// Multi-threaded mode reads vThread, so InitVideo must have run first; true only when a
        /// device object exists.
        /// </summary>
        internal static bool IsCameraValid()
        {
            if (ALRELIA.GP.gpConfig.Settings.MultiThreaded)
            {
                if (vThread.getVideoDevice() != null)
                {
                    return true;
                }
            }
            else if (videoDevST != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the multi-threaded worker is stopped; in single-threaded mode nothing is done.
        /// </summary>
        public static void ShutDownVideo()
        {
            if (ALRELIA.GP.gpConfig.Settings.MultiThreaded)
            {
                vThread.Stop();
            }
        }

        /// <summary>
        /// Capture Bitmap from Camera
        /// </summary>
        public System.Drawing.Bitmap CaptureBMP()
        {
            // MemorySnapImage fills the active buffer that is drawn below.
            this.m_control.MemorySnapImage();

            //This will scale the print image to 640x480 so we can show it on the screen.
            System.Drawing.Bitmap CameraBitmap = new System.Drawing.Bitmap(640, 480, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(CameraBitmap))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.DrawImage(this.m_control.ImageActiveBuffer.Bitmap, 0, 0, CameraBitmap.Width, CameraBitmap.Height);
            }
            ALRELIA.GP.gpConfig.Logging.LogMessage("Capture Image Success!");
            return CameraBitmap;
        }

        /// <summary>
        /// Capture Bitmap from camera not to scale down
        /// </summary>
        public System.Drawing.Bitmap CaptureRawBMP()
        {
            // The snapped frame is returned at the buffer's own size with no scaling.
            this.m_control.MemorySnapImage();
            System.Drawing.Bitmap CameraBitmap = this.m_control.ImageActiveBuffer.Bitmap;
            return CameraBitmap;
        }

        /// <summary>
        /// Rebuilds the shared device with the panel and form saved by InitVideo.
        /// </summary>
        public static void RefreshVideoDevice()
        {
            if (ALRELIA.GP.gpConfig.Settings.MultiThreaded)
            {
                // Stop joins the old worker and disposes its device before a new worker is started
                // and awaited as in InitVideo.
                vThread.Stop();
                vThread = new VideoThread(VideoPanel, MainForm);
                vThread.Start();
                while (!vThread.isProcessCompleted())
                {
                    Thread.Sleep(50);
                }
                if (!vThread.isVideoLoaded())
                {
                    throw new Exception("Video Devices not found!");
                }
            }
            else
            {
                try
                {
                    videoDevST = new ALRELIA.GP.Video.VideoDevice(VideoPanel, MainForm);
                }
                catch (Exception exception)
                {
                    Logging.LogException(exception);
                    throw exception;
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// ZoomIn sets laser power to 500, scrolls to the configured primary camera position and
        /// turns the overlay on; ZoomOut restores Settings.PowerLevel, turns scrollbars off, moves
        /// the display to (-58, -40) and turns the overlay off.
        /// </summary>
        public void ZoomIn(float ZoomInValue)
        {
            this.m_control.LiveDisplayDefault = false;
            LaserManager.SetPowerLevel(500);
            this.ZoomFactor = ZoomInValue;
            this.m_control.LiveDisplayZoomFactor = this.ZoomFactor / 10f;
            this.m_control.AutoScroll = true;
            this.m_control.AutoScrollPosition = new System.Drawing.Point(ALRELIA.GP.gpConfig.Settings.PriCameraScrollX, ALRELIA.GP.gpConfig.Settings.PriCameraScrollY);
            this.EnableOverlayBitmapAtPath(PathPositions.Device, true);
        }

        public void ZoomOut(float ZoomInValue)
        {
            this.m_control.LiveDisplayDefault = false;
            LaserManager.SetPowerLevel(ALRELIA.GP.gpConfig.Settings.PowerLevel);
            this.ZoomFactor = ZoomInValue;
            this.m_control.LiveDisplayZoomFactor = this.ZoomFactor / 10f;
            this.m_control.ScrollbarsEnabled = false;
            this.m_control.LiveDisplayPosition = new System.Drawing.Point(-58, -40);
            this.EnableOverlayBitmapAtPath(PathPositions.Device, false);
        }

        /// <summary>
        /// Holds the device in single-threaded mode; it stays null when Settings.MultiThreaded is
        /// set.
        /// </summary>
        static VideoDevice videoDevST = null;

        /// <summary>
        /// Owns a worker thread that builds the VideoDevice and then pumps messages and refreshes
        /// the panel every 100 ms until stopVideo is set. Callers learn the result by polling the
        /// boolean flags.
        /// </summary>
        private class VideoThread
        {
            private ALRELIA.GP.Video.VideoDevice videoDev;
            private Thread videoThread;
            private bool processComplete;
            private bool videoLoaded;
            private bool stopVideo;

            public VideoThread(System.Windows.Forms.Panel videoPanel, System.Windows.Forms.Form mainForm)
            {
                this.videoDev = null;
                this.videoThread = new Thread(delegate()
                {
                    try
                    {
                        Logging.LogMessage("Video Thread Started!");
                        this.videoDev = new ALRELIA.GP.Video.VideoDevice(videoPanel, mainForm);
                        this.videoLoaded = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.LogException(ex);
                        this.videoDev = null;
                        this.videoLoaded = false;
                        this.stopVideo = true;
                    }
                    // Set after videoLoaded is settled in either branch, since InitVideo and
                    // RefreshVideoDevice read videoLoaded as soon as this flag is true.
                    this.processComplete = true;
                    while (!this.stopVideo)
                    {
                        Application.DoEvents();
                        videoPanel.Refresh();
                        Thread.Sleep(100);
                    }
                    Logging.LogMessage("Video Thread Closing...");
                });
                // The apartment state must be set before the thread starts, so it is set here and
                // not in Start.
                this.videoThread.SetApartmentState(System.Threading.ApartmentState.MTA);

                // The flags are set before Start, so the worker never sees values left over from
                // construction.
                this.processComplete = false;
                this.videoLoaded = false;
                this.stopVideo = false;
            }

            public void Start()
            {
                this.videoThread.Start();
            }


            /// <summary>
            /// The loop checks stopVideo about every 100 ms; Join waits for it to exit before the
            /// device is disposed. A stopped instance is not restarted, so RefreshVideoDevice
            /// creates a new one.
            /// </summary>
            public void Stop()
            {
                this.stopVideo = true;
                System.Windows.Forms.Application.DoEvents();
                if (this.videoThread.IsAlive)
                {
                    this.videoThread.Join();
                }
                if (this.videoDev != null)
                {
                    this.videoDev.Dispose();
                }
            }

            public ALRELIA.GP.Video.VideoDevice getVideoDevice()
            {
                return this.videoDev;
            }

            public bool isProcessCompleted()
            {
                return this.processComplete;
            }

            public bool isVideoLoaded()
            {
                return this.videoLoaded;
            }

            /// <summary>
            /// Needs a loaded device; videoDev is null when loading failed or has not finished.
            /// </summary>
            public System.Drawing.Bitmap grabBMP()
            {
                return this.videoDev.GrabBmp();
            }
        }
    }
}
