// Stand-in for The Imaging Source's IC Imaging Control .NET (assembly TIS.Imaging): the control that drives one of
// the scanner's cameras, shows its live video and snaps frames into memory. Only the members the Fendevo code uses.
// The frames come from Optics (the stone's pattern file and the stand-in scanner's state).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TIS.Imaging
{
    /// <summary>Where the overlay bitmap joins the image path.</summary>
    public enum PathPositions
    {
        None,
        Device
    }

    /// <summary>A frame held in memory.</summary>
    public class ImageBuffer
    {
        internal ImageBuffer(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; private set; }
    }

    public class ICImagingControl : Control
    {
        private string device;
        private string videoFormat;
        private Size frameSize = new Size(640, 480);
        private bool liveDisplay = true;
        private ImageBuffer buffer;
        private readonly Stopwatch bufferAge = new Stopwatch();
        private Timer liveTimer;

        public ICImagingControl()
        {
            DoubleBuffered = true;
            BackColor = Color.Black;
            LiveDisplayDefault = true;
            LiveDisplayZoomFactor = 1f;
            DeviceFrameRate = 15f;
        }

        /// <summary>The camera's name. Throws when no such camera is connected.</summary>
        public string Device
        {
            get { return device; }
            set
            {
                if (LiveVideoRunning)
                    throw new InvalidOperationException("Stop the live video before changing the device.");
                if (!Optics.CameraConnected())
                    throw new Exception("Video capture device '" + value + "' not found.");
                device = value;
            }
        }

        /// <summary>e.g. "Y16 (2592x1944)": the frame size.</summary>
        public string VideoFormat
        {
            get { return videoFormat; }
            set
            {
                Match m = Regex.Match(value ?? "", @"\((\d+)x(\d+)\)");
                if (!m.Success)
                    throw new ArgumentException("Video format not supported: " + value);
                frameSize = new Size(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
                videoFormat = value;
            }
        }

        public float DeviceFrameRate { get; set; }
        /// <summary>True: every frame goes to memory (ImageActiveBuffer); false: only the snapped ones.</summary>
        public bool LiveCaptureContinuous { get; set; }
        public bool LiveVideoRunning { get; private set; }
        /// <summary>True: the live video fills the control; false: it is shown at LiveDisplayZoomFactor from LiveDisplayPosition.</summary>
        public bool LiveDisplayDefault { get; set; }
        public float LiveDisplayZoomFactor { get; set; }
        public Point LiveDisplayPosition { get; set; }
        public PathPositions OverlayBitmapPosition { get; set; }
        public bool AutoScroll { get; set; }
        /// <summary>How far the zoomed display is scrolled when AutoScroll is on.</summary>
        public Point AutoScrollPosition { get; set; }
        public bool ScrollbarsEnabled { get; set; }

        public bool LiveDisplay
        {
            get { return liveDisplay; }
            set
            {
                liveDisplay = value;
                Invalidate();
            }
        }

        public void LiveStart()
        {
            if (device == null)
                throw new InvalidOperationException("No video capture device selected.");
            LiveVideoRunning = true;
            if (liveTimer == null)
            {
                liveTimer = new Timer();
                liveTimer.Tick += delegate { Invalidate(); };
            }
            liveTimer.Interval = Math.Max(1, (int)(1000 / DeviceFrameRate));
            liveTimer.Start();
        }

        public void LiveStop()
        {
            LiveVideoRunning = false;
            if (liveTimer != null)
                liveTimer.Stop();
            Invalidate();
        }

        /// <summary>Takes the camera's current frame into memory.</summary>
        public void MemorySnapImage()
        {
            if (device == null)
                throw new InvalidOperationException("No video capture device selected.");
            buffer = new ImageBuffer(Optics.Frame(frameSize.Width, frameSize.Height));
            bufferAge.Restart();
        }

        /// <summary>The frame in memory; while the live video runs continuously, the newest frame.</summary>
        public ImageBuffer ImageActiveBuffer
        {
            get
            {
                if (LiveVideoRunning && LiveCaptureContinuous && (buffer == null || bufferAge.ElapsedMilliseconds > 1000 / DeviceFrameRate))
                    MemorySnapImage();
                if (buffer == null)
                    throw new InvalidOperationException("No image in memory: snap one first.");
                return buffer;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!LiveVideoRunning || !liveDisplay || !Optics.CameraConnected())
                return;
            Rectangle r = ClientRectangle;
            if (!LiveDisplayDefault)
            {
                Point scroll = AutoScroll ? AutoScrollPosition : Point.Empty;
                r = new Rectangle(LiveDisplayPosition.X - scroll.X, LiveDisplayPosition.Y - scroll.Y,
                    (int)(frameSize.Width * LiveDisplayZoomFactor), (int)(frameSize.Height * LiveDisplayZoomFactor));
            }
            if (r.Width <= 0 || r.Height <= 0)
                return;
            using (Bitmap frame = Optics.Frame(r.Width, r.Height))
                e.Graphics.DrawImage(frame, r.Location);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && liveTimer != null)
                liveTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
