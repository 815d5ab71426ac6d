using System;
using System.Drawing;
using System.Windows.Forms;
using ALRELIA.GP.gpConfig;
using TIS.Imaging;

namespace ALRELIA.GP.Video
{
    /// <summary>
    /// The live video of the primary camera in a panel of the main window. It paints the camera's newest frame
    /// whenever the panel is painted (a timer asks for that at the camera's frame rate, and CameraManager's video
    /// thread refreshes the panel), and stops when disposed or when the main window closes.
    /// </summary>
    public class VideoDevice : IDisposable
    {
        private readonly ICImagingControl camera;
        private readonly Panel panel;
        private readonly Form mainForm;
        private readonly Timer refreshTimer;
        private bool disposed;

        /// <summary>Throws when no camera is found.</summary>
        public VideoDevice(Panel videoPanel, Form mainForm)
        {
            camera = new ICImagingControl();
            try
            {
                camera.Device = Settings.PrimaryCameraName;
                camera.LiveCaptureContinuous = true;
                camera.LiveStart();
            }
            catch (Exception ex)
            {
                camera.Dispose();
                throw new Exception("Video Devices not found! " + ex.Message, ex);
            }
            Logging.LogMessage("Live video of " + camera.Device + " started");
            panel = videoPanel;
            this.mainForm = mainForm;
            panel.Paint += PaintFrame;
            mainForm.FormClosed += MainFormClosed;
            refreshTimer = new Timer();
            refreshTimer.Interval = Math.Max(1, (int)(1000 / camera.DeviceFrameRate));
            refreshTimer.Tick += delegate { panel.Invalidate(); };
            refreshTimer.Start();
            panel.Invalidate();
        }

        /// <summary>The camera's current frame, a copy the caller owns; null once the video is stopped.</summary>
        public Bitmap GrabBmp()
        {
            lock (camera)
            {
                if (disposed)
                    return null;
                camera.MemorySnapImage();
                return new Bitmap(camera.ImageActiveBuffer.Bitmap);
            }
        }

        // the panel is painted by the main window's thread or by CameraManager's video thread
        private void PaintFrame(object sender, PaintEventArgs e)
        {
            lock (camera)
            {
                if (disposed)
                    return;
                try
                {
                    e.Graphics.DrawImage(camera.ImageActiveBuffer.Bitmap, panel.ClientRectangle);
                }
                catch (System.IO.IOException)
                {
                    // the camera was disconnected: nothing to show
                    e.Graphics.Clear(Color.Black);
                }
            }
        }

        private void MainFormClosed(object sender, FormClosedEventArgs e)
        {
            Dispose();
        }

        public void Dispose()
        {
            lock (camera)
            {
                if (disposed)
                    return;
                disposed = true;
                refreshTimer.Dispose();
                panel.Paint -= PaintFrame;
                mainForm.FormClosed -= MainFormClosed;
                camera.LiveStop();
                camera.Dispose();
            }
            Logging.LogMessage("Live video stopped");
        }
    }
}
