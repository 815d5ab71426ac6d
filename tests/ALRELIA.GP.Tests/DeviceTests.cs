using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Stubs;
using TIS.Imaging;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // The device's jobs from IsiDeviceManager, on the stand-in scanner and camera (the scanner's collection: same
    // port, same statics). The camera sees the pattern file the test shows it: the empty scanner or a stone.
    [Collection("Scanner")]
    public partial class DeviceTests : IClassFixture<DeviceTests.Rig>, IDisposable
    {
        // the scanner, the primary camera and the device's managers wired as the program wires them
        public class Rig : IDisposable
        {
            /// <summary>
            /// Everything the rig draws or writes lives under this folder, which Rig.Dispose
            /// deletes recursively.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
            public readonly string EmptyScanner, StoneA, StoneB, Simulant;
            public readonly StandInScanner Scanner;
            /// <summary>
            /// Both controls live as long as the rig. Primary goes to CameraManager, and both go to
            /// IsiDeviceManager.
            /// </summary>
            public readonly ICImagingControl Primary = new ICImagingControl(), Secondary = new ICImagingControl();
            public readonly CameraManager Camera;
            public readonly AutoAlignManager Aligner;
            public readonly CaptureManager Capture;
            public readonly IsiDeviceManager Device;
            /// <summary>
            /// Calibrate's results, kept so tests can assert them whichever test ran the
            /// calibration. A nonzero LivePowerAfterCalibration also marks that calibration has
            /// run.
            /// </summary>
            public int CalibratedEvents, EventsOfCalibration, LivePowerAfterCalibration;
            public Dictionary<string, int> StateAfterCalibration;
            /// <summary>
            /// Original values of the settings listed in the constructor, restored and saved to the
            /// config in Dispose.
            /// </summary>
            private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

            public Rig()
            {
                Directory.CreateDirectory(Folder);
                // Captured before anything is set, so the originals are saved rather than the
                // rig's own values.
                foreach (string key in new[] { "ScannerComPort", "ScannerStateFile", "CameraPatternFile", "GimbleMotorEnable", "PowerLevel",
                    "ShowProgressBar", "CurrentAutoAlignMode", "ScannerFirmwareVersion", "Calibration_RollPPM", "Calibration_PitchPPM",
                    "CalibrationSpotWeight", "PriCameraLaserHoleX", "PriCameraLaserHoleY", "rightsampleX", "rightsampleY",
                    "bottomsampleX", "bottomsampleY", "leftsampleX", "leftsampleY", "topsampleX", "topsampleY" })
                    saved[key] = Settings.Get(key);
                // Seed 0 gives the grey empty scanner; seed 1 gives stone A and the simulant (same
                // spots, smeared); seed 2 gives stone B. A's and the simulant's table reflection
                // is at (268,247), 12 right of and 9 above the centre; B's is at (250,262).
                EmptyScanner = Draw("empty", 0, new Point(256, 256), false);
                StoneA = Draw("stoneA", 1, new Point(268, 247), false);
                StoneB = Draw("stoneB", 2, new Point(250, 262), false);
                Simulant = Draw("simulant", 1, new Point(268, 247), true);
                // The empty scanner is shown before ChangeCameraDevice runs below.
                Show(EmptyScanner);

                string stateFile = Path.Combine(Folder, "scanner.state");
                Scanner = StandInScanner.Start(stateFile);
                Settings.Set("ScannerComPort", Scanner.DevicePath);
                Settings.Set("ScannerStateFile", stateFile);
                // Off for the shared rig. The gimbal test switches it on for itself, and Dispose
                // restores the saved value.
                Settings.GimbleMotorEnable = false;
                PortManager.DetectComPort();

                // Order matters: each manager takes the ones built before it, and the primary
                // camera is selected before the aligner is made.
                Camera = new CameraManager(Primary);
                Camera.ChangeCameraDevice(true);
                Aligner = new AutoAlignManager(Camera);
                Capture = new CaptureManager(Aligner, Camera);
                Device = new IsiDeviceManager(Camera, Capture, Aligner, Primary, Secondary);
                // Counts calibrations so a test can check that one calibration raises the event
                // exactly once. It is unhooked in Dispose so the static event stops referencing
                // this rig.
                GPEvents.GPCalibrated += Calibrated;
            }

            private void Calibrated(object sender, EventArgs e)
            {
                CalibratedEvents++;
            }

            // The empty scanner (seed 0): the screen lit grey by the laser, the bare table's reflection in the laser
            // hole. A stone: its table's reflection, a small spot, at `table` until it is aligned; its fingerprint,
            // 50 round spots of different brightness on a ring far from the table centre (a simulant's smeared;
            // stone B's spread wider).
            private string Draw(string name, int seed, Point table, bool smeared)
            {
                string file = Path.Combine(Folder, name + ".bmp");
                // Seeded, so each pattern comes out the same on every run.
                Random random = new Random(seed);
                using (Bitmap bmp = new Bitmap(512, 512, PixelFormat.Format24bppRgb))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Only the empty scanner gets the grey backdrop; stones are drawn on black.
                    g.Clear(seed == 0 ? Color.FromArgb(120, 120, 120) : Color.Black);
                    List<PointF> spots = new List<PointF>();
                    // Draws candidates until 50 are accepted; seed 0 draws none.
                    while (seed != 0 && spots.Count < 50)
                    {
                        // Seed 2 spreads radii from 240*sqrt(0.3), about 131, up to 240. Other
                        // seeds lie on a ring from 190 to 225 pixels.
                        double a = random.NextDouble() * 2 * Math.PI, r = seed == 2 ? 240 * Math.Sqrt(0.3 + 0.7 * random.NextDouble()) : 190 + random.NextDouble() * 35;
                        PointF p = new PointF(256 + (float)(r * Math.Cos(a)), 256 + (float)(r * Math.Sin(a)));
                        // A candidate is kept only if its Manhattan distance to every accepted
                        // spot exceeds 16 pixels, which keeps the 7-pixel round spots apart.
                        if (spots.TrueForAll(s => Math.Abs(s.X - p.X) + Math.Abs(s.Y - p.Y) > 16))
                            spots.Add(p);
                    }
                    foreach (PointF p in spots)
                    {
                        // Brightness from 70 to 255 per spot, since Next's upper bound is
                        // exclusive.
                        int level = random.Next(70, 256);
                        using (Brush brush = new SolidBrush(Color.FromArgb(level, level, level)))
                            if (smeared)
                                g.FillEllipse(brush, p.X - 7, p.Y - 2, 14, 4);
                            else
                                g.FillEllipse(brush, p.X - 3.5f, p.Y - 3.5f, 7, 7);
                    }
                    // The 5-pixel white table reflection is drawn on every pattern, the empty
                    // scanner included.
                    g.FillEllipse(Brushes.White, table.X - 2.5f, table.Y - 2.5f, 5, 5);
                    bmp.Save(file, ImageFormat.Bmp);
                }
                return file;
            }

            /// <summary>
            /// Changing this setting changes what the next capture sees.
            /// </summary>
            public void Show(string pattern)
            {
                Settings.Set("CameraPatternFile", pattern);
            }

            // the first test that needs it calibrates the scanner, as the program does on start
            public void Calibrate()
            {
                // A nonzero live power means this rig has already calibrated, so every later call
                // returns at once.
                if (LivePowerAfterCalibration != 0)
                    return;
                // Calibration runs on the empty scanner, whatever a test showed before.
                Show(EmptyScanner);
                int events = CalibratedEvents;
                // The timer answers the calibration's message box with OK.
                using (Answer("MessageBoxForm", "OK"))
                    Device.ShowCalibration(true);
                EventsOfCalibration = CalibratedEvents - events;
                LivePowerAfterCalibration = IsiDeviceManager.GetLaserPower();
                StateAfterCalibration = State();
            }

            public Dictionary<string, int> State()
            {
                // Parses lines such as Roll=0 into a map, for example Roll -> 0. A value that is
                // not an integer makes int.Parse throw.
                return File.ReadAllLines(Settings.Get("ScannerStateFile")).Select(l => l.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
            }

            public void Dispose()
            {
                // Unhooks the event and clears the calibrated flag, then stops the scanner before
                // the folder holding its state file is deleted last.
                GPEvents.GPCalibrated -= Calibrated;
                ScannerManager.SetCalibrated(false);
                Primary.Dispose();
                Secondary.Dispose();
                Scanner.Stop();
                foreach (KeyValuePair<string, string> kv in saved)
                    Settings.Set(kv.Key, kv.Value);
                Settings.SaveConfig();
                Directory.Delete(Folder, true);
            }
        }

        private readonly Rig rig;
        /// <summary>
        /// Read at construction so Dispose can undo any change a test makes to the power level.
        /// </summary>
        private readonly string powerLevel = Settings.Get("PowerLevel");

        public DeviceTests(Rig rig)
        {
            this.rig = rig;
        }

        public void Dispose()
        {
            // Clears any cancel a test left set, and returns to the empty scanner and Auto mode
            // for the next test.
            AutoAlignManager.updateCancelVal(false);
            Settings.Set("PowerLevel", powerLevel);
            Settings.Set("ShowProgressBar", "false");
            Settings.CurrentAutoAlignMode = AutoAlignMode.Auto;
            rig.Show(rig.EmptyScanner);
        }

        // Answers the dialogs this thread opens while it waits in them: a form of that type gets its button clicked
        // (texts: their captions). Disposed, it gives the thread back the synchronization context it had: a dialog leaves
        // WinForms' there, whose messages no one pumps once it is closed, and Mono's HttpWebRequest posts to it the reading
        // of the reply that a WCF call of this thread then waits for.
        internal static System.Windows.Forms.Timer Answer(string formType, string button, List<string> texts = null)
        {
            // Captured before any dialog opens, to be restored when the returned timer is
            // disposed.
            SynchronizationContext context = SynchronizationContext.Current;
            // A WinForms timer ticks on this thread's message loop, which a modal dialog keeps
            // pumping, so the click runs while the dialog waits.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Disposed += delegate { SynchronizationContext.SetSynchronizationContext(context); };
            timer.Tick += delegate
            {
                // Copied with ToArray before clicking, because a click closes the form and changes
                // OpenForms during the loop. Only visible forms whose class name matches are
                // answered.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == formType && f.Visible).ToArray())
                {
                    if (texts != null)
                        texts.Add(f.Text);
                    // First throws if the form has no button with that caption.
                    f.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                }
            };
            timer.Start();
            return timer;
        }

        // the spots of a fingerprint image, as the matcher finds them
        private static Blob[] Spots(Bitmap bmp)
        {
            SourceItem item = new SourceItem(bmp);
            item.CalculateRects();
            // CalculateRects fills blobMap before its blobs are returned.
            return item.blobMap.blobs;
        }

        [Fact]
        public void CalibrationMeasuresTheStageAndMarksTheScannerCalibrated()
        {
            // Calibrate may have run in an earlier test; either way its stored results are
            // asserted here.
            rig.Calibrate();
            Assert.True(IsiDeviceManager.IsiCalibrated());
            Assert.Equal(1, rig.EventsOfCalibration);
            Assert.Equal(LaserManager.RawPowerLevel(Settings.LiveViewPowerLevel), rig.LivePowerAfterCalibration);
            // each motor step moves the spots 0.75 pixels along a diagonal
            Assert.InRange(AutoAlignManager.RollPPM, 0.7, 0.8);
            Assert.InRange(AutoAlignManager.PitchPPM, 0.7, 0.8);
            // The stored angle between the roll and pitch directions must fall in this range.
            Assert.InRange(AutoAlignManager.pitch_roll_angele, 0.75, 0.82);
            // The stored roll value, read as text, starts with 0.75.
            Assert.Equal("0.75", Settings.Get("Calibration_RollPPM").Substring(0, 4));
            // where the table's reflection lands from the hole when the stage tilts up (-10,-10) and right (-8,11)
            Assert.InRange(Settings.topsampleY, 243, 247);
            Assert.InRange(Settings.rightsampleX, 264, 268);
            // Calibration must have set a positive spot weight.
            Assert.True(Settings.CalibrationSpotWeight > 0);
            // the laser hole in the full frame (2592x1944, the 512 view scaled by 3.8 about its centre)
            Assert.InRange(Config.PriLaserHole_X, 1270, 1285);
            Assert.InRange(Config.PriLaserHole_Y, 945, 960);
            // the stage is left at the centre found, the motors on
            Dictionary<string, int> s = rig.StateAfterCalibration;
            Assert.Equal(new[] { 0, 0, 1 }, new[] { s["Roll"], s["Pitch"], s["MotorsOn"] });
        }

        [Fact]
        public void LaserCalibrationCountsTheCalibrationStonesReflections()
        {
            // The day's calibration image the laser calibration must write. It is deleted in
            // finally.
            string saved = "C:\\Fendevo\\temp\\Calibration" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".bmp";
            try
            {
                // the operator places the stone and presses OK
                rig.Show(rig.StoneA);
                using (Answer("CalibrationStoneForm", "OK"))
                    rig.Aligner.calibrateLaserandXYPosition();
                // With stone A shown, the calibration reports the right number of reflections,
                // saves the day's image and sets MinSpots to 20.
                Assert.Contains("correct number of reflections", AutoAlignManager.LaserMessage);
                Assert.True(File.Exists(saved));
                Assert.Equal(20, Config.MinSpots);

                // error path: the stone was not placed
                rig.Show(rig.EmptyScanner);
                using (Answer("CalibrationStoneForm", "OK"))
                    rig.Aligner.calibrateLaserandXYPosition();
                // With no stone the calibration fails and leaves the laser at the configured power
                // level.
                Assert.StartsWith("Laser Calibration produced too few reflections", AutoAlignManager.LaserMessage);
                Assert.Equal(LaserManager.RawPowerLevel(Settings.PowerLevel), IsiDeviceManager.GetLaserPower());
            }
            finally
            {
                File.Delete(saved);
                if (Directory.Exists("C:\\Fendevo\\temp\\"))
                    Directory.Delete("C:\\Fendevo\\temp\\");
            }
        }

        [Fact]
        public void FendevoAlignsTheStoneThenCapturesItsFingerprint()
        {
            rig.Calibrate();
            rig.Show(rig.StoneA);
            // The stage is centred so the Manual run below starts with roll and pitch at zero.
            IsiDeviceManager.CenterStage(true);
            // Manual: no alignment, the stone's table reflection stays 15 pixels off the laser hole, in the fingerprint
            AutoAlignManager.updateAutoAlignSettings(AutoAlignMode.Manual, null);
            // -99 is a sentinel: the scan must overwrite the simulant score through the ref.
            double simulant = -99;
            string message = "";
            int power = 0;
            Blob[] manual = Spots((Bitmap)rig.Device.Fendevo("Pear", "Pear", ref simulant, ref message, ref power, 1.2));
            // The table reflection drawn at (268,247) is still found within 3 pixels, since
            // nothing was moved.
            Assert.Contains(manual, b => Math.Abs(b.CenterX - 268) < 3 && Math.Abs(b.CenterY - 247) < 3);
            Assert.Equal(new[] { 0, 0 }, new[] { rig.State()["Roll"], rig.State()["Pitch"] });

            // Auto (a round stone: the Center flags) with the progress dialog, and Cat_DLA, which keeps the flags it
            // finds. Center and Offset only pick other flags, which NewAutoAlign does not read: the same path as Auto.
            Settings.Set("ShowProgressBar", "true");
            // Auto is set through updateAutoAlignSettings with the shape. Cat_DLA only changes the
            // mode setting and keeps the flags already loaded.
            foreach (AutoAlignMode mode in new[] { AutoAlignMode.Auto, AutoAlignMode.Cat_DLA })
            {
                if (mode == AutoAlignMode.Cat_DLA)
                    Settings.CurrentAutoAlignMode = mode;
                else
                    AutoAlignManager.updateAutoAlignSettings(mode, "Round");
                // Sentinels are reset each pass, so each mode must write them itself.
                simulant = -99;
                power = 0;
                Bitmap fingerprint = (Bitmap)rig.Device.Fendevo("Round Brilliant", "Round", ref simulant, ref message, ref power, 1.2);

                // the gimbal moved the whole pattern so that the table reflection went into the hole
                Dictionary<string, int> s = rig.State();
                Assert.NotEqual(new[] { 0, 0 }, new[] { s["Roll"], s["Pitch"] });
                Blob[] spots = Spots(fingerprint);
                Assert.Equal(new Size(512, 512), fingerprint.Size);
                // No spot lies within 25 pixels of the centre: the reflection that was at
                // (268,247) has moved into the hole.
                Assert.DoesNotContain(spots, b => Math.Abs(b.CenterX - 256) < 25 && Math.Abs(b.CenterY - 256) < 25);
                // The alignment shifted the pattern by (-12,+9), taking (268,247) to (256,256). A
                // manual spot at (mx,my) should now lie within 4 pixels of (mx-12,my+9). All but
                // two spots must match, up to four may be lost and one gained.
                Assert.InRange(spots.Length, manual.Length - 4, manual.Length + 1);
                Assert.InRange(spots.Count(b => manual.Any(m => Math.Abs(m.CenterX - 12 - b.CenterX) < 4 && Math.Abs(m.CenterY + 9 - b.CenterY) < 4)), spots.Length - 2, spots.Length);
                Assert.NotEqual(-99, simulant);
                // The power reported back is the configured level, and the laser is left at that
                // level's raw power.
                Assert.Equal(Settings.PowerLevel, power);
                Assert.Equal(LaserManager.RawPowerLevel(Settings.PowerLevel), IsiDeviceManager.GetLaserPower());
                // The progress dialog that ShowProgressBar opened must be closed again.
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is ProgressBarDialog);
            }
        }

        [Fact]
        public void FendevoOfAnUncalibratedScannerThrows()
        {
            // The flag is saved and restored in finally, so tests after this one see the rig's
            // calibration.
            bool calibrated = IsiDeviceManager.IsiCalibrated();
            IsiDeviceManager.SetCalibrated(false);
            try
            {
                double simulant = 0;
                string message = "";
                int power = 0;
                Assert.Throws<ScannerNotCalibratedException>(() => rig.Device.Fendevo("Pear", "Pear", ref simulant, ref message, ref power, 1));
            }
            finally
            {
                IsiDeviceManager.SetCalibrated(calibrated);
            }
        }

        [Fact]
        public void FendevoWithTheCameraLostTellsTheUserAndEndsInNull()
        {
            rig.Calibrate();
            // A path in the rig folder that is never drawn, so the camera has nothing to show.
            rig.Show(Path.Combine(rig.Folder, "unplugged.bmp"));
            AutoAlignManager.updateAutoAlignSettings(AutoAlignMode.Offset, null);
            List<string> shown = new List<string>();
            double simulant = 0;
            string message = "";
            int power = 0;
            using (Answer("MessageBoxForm", "OK", shown))
                Assert.Null(rig.Device.Fendevo("Pear", "Pear", ref simulant, ref message, ref power, 1));
            // The user gets exactly one message with this caption, and the motors are switched off
            // on the way out.
            Assert.Equal(new[] { "Fendevo Interrupted!" }, shown);
            Assert.Equal(0, rig.State()["MotorsOn"]);
        }

        [Fact]
        public void LaserPowerIsAdjustedToTheNumberOfSpotsWanted()
        {
            rig.Show(rig.StoneA);
            // the stone lights more spots at level 38 than at 32: ask for that many
            IsiDeviceManager.SetLaserPower(38);
            int wanted = Fingerprint(38).AvgNbBlocks8;
            IsiDeviceManager.SetLaserPower(32);
            Assert.True(Fingerprint(32).AvgNbBlocks8 < wanted * 0.9);

            // The adjustment must succeed, settle between 33 and 38 and reach at least 90% of the
            // count wanted.
            Assert.True(rig.Capture.dolaserAdjustment(wanted));
            Assert.InRange(Settings.PowerLevel, 33, 38);
            Assert.Equal(LaserManager.RawPowerLevel(Settings.PowerLevel), IsiDeviceManager.GetLaserPower());
            Assert.True(Fingerprint(Settings.PowerLevel).AvgNbBlocks8 >= wanted * 0.9);

            // error paths: cancelled (the live power back), and an empty scanner (too few spots to count)
            Settings.PowerLevel = 32;
            IsiDeviceManager.SetLaserPower(32);
            // With cancel set before the call, the adjustment fails, and both the setting and the
            // laser fall back to the live-view level.
            AutoAlignManager.updateCancelVal(true);
            Assert.False(rig.Capture.dolaserAdjustment(wanted));
            Assert.Equal(Settings.LiveViewPowerLevel, Settings.PowerLevel);
            Assert.Equal(LaserManager.RawPowerLevel(Settings.LiveViewPowerLevel), IsiDeviceManager.GetLaserPower());
            AutoAlignManager.updateCancelVal(false);
            rig.Show(rig.EmptyScanner);
            // With no stone there are too few spots, so the adjustment fails even without a
            // cancel.
            Assert.False(rig.Capture.dolaserAdjustment(wanted));
        }

        // the features of a capture processed at a power level, as the laser adjustment and the matcher take them
        private SourceItem Fingerprint(int level)
        {
            // The capture is processed at the raw value of the level. Rects come first, then
            // shadows with the Round tolerance. The result feeds AvgNbBlocks8 here and the
            // one-to-one scores below.
            SourceItem item = new SourceItem(BitmapManager._ISiProcessImage(rig.Camera.CaptureBMP(), LaserManager.RawPowerLevel(level), 0));
            item.CalculateRects();
            item.CreateAllShadows(Config.getTolerance("Round"));
            return item;
        }

        [Fact]
        public void DeepMiningXYShowsItsProgressAndReleasesTheMotors()
        {
            // The motors are switched on first, so the test can see deep mining switch them off;
            // the AA step counter goes up by one.
            IsiDeviceManager.EnableMotor(true);
            int step = AutoAlignManager.getAAStep();
            Assert.True(rig.Capture.doDeepMiningXY());
            Assert.Equal(step + 1, AutoAlignManager.getAAStep());
            Assert.Equal(0, rig.State()["MotorsOn"]);
            Assert.Equal(20, Config.MinSpots);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is ProgressBarDialog);
        }

        [Fact]
        public void OldSevenBlockAutoAlignRefusesBlocksThatDisagreeWithItsCalibration()
        {
            // The old calibration overwrites these statics and the spot weight. They are saved
            // here and put back in finally, so later tests see the rig's own calibration.
            double roll = AutoAlignManager.RollPPM, pitch = AutoAlignManager.PitchPPM, angle = AutoAlignManager.pitch_roll_angele;
            double weight = Settings.CalibrationSpotWeight;
            try
            {
                rig.Show(rig.StoneA);
                IsiDeviceManager.EnableMotor(true);
                Assert.True(rig.Aligner.Calibrate());
                // its pixels per step are kept under the keys the next start reads
                Assert.Equal(AutoAlignManager.cal_RollPPM.ToString(), ConfigurationManager.AppSettings["Calibration_RollPPM"]);
                AutoAlignManager.updateAutoAlignSettings(AutoAlignMode.Center, null);
                // its blocks were laid out for another gimbal: seen through this one they do not agree
                Exception ex = Assert.Throws<Exception>(() => rig.Aligner.AutoAlign(false, false));
                Assert.Equal("Miss Alignment Detect!", ex.Message);
                // After the misalignment the motors are off and the laser is back at the scan
                // power.
                Assert.Equal(0, rig.State()["MotorsOn"]);
                Assert.Equal(LaserManager.RawPowerLevel(Settings.PowerLevel), IsiDeviceManager.GetLaserPower());

                // error path: cancelled through its progress dialog before the first block
                Settings.Set("ShowProgressBar", "true");
                // Polls every 25 ms, up to 200 tries (about 5 seconds), for a visible progress
                // dialog. It clicks Cancel through Invoke because the dialog belongs to the UI
                // thread.
                Thread canceller = new Thread(() =>
                {
                    for (int i = 0; i < 200; i++, Thread.Sleep(25))
                    {
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is ProgressBarDialog && f.Visible);
                        if (dialog != null)
                        {
                            dialog.Invoke(new MethodInvoker(() => dialog.Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick()));
                            return;
                        }
                    }
                });
                canceller.Start();
                ex = Assert.Throws<Exception>(() => rig.Aligner.AutoAlign(false, false));
                // Joined so the thread has finished before the asserts and the next test.
                canceller.Join();
                Assert.Equal("Operation was cancelled.", ex.Message);
                // The cancel flag is cleared again after the cancelled run.
                Assert.False(AutoAlignManager.getCancelStatus());
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is ProgressBarDialog);
            }
            finally
            {
                // Both the live and the cal_ copies are restored, since the old calibration set
                // both.
                AutoAlignManager.RollPPM = AutoAlignManager.cal_RollPPM = roll;
                AutoAlignManager.PitchPPM = AutoAlignManager.cal_PitchPPM = pitch;
                AutoAlignManager.pitch_roll_angele = angle;
                Settings.CalibrationSpotWeight = weight;
            }
        }

        [Fact]
        public void AutoAlignWithTheRefinementAloneRunsWithoutTheSevenBlocks()
        {
            // Saved so finally can put the original Center flags back.
            string center = Settings.Get("AASettings_Center");
            try
            {
                // bit 3 alone: the out-of-hole refinement, no 7-block stage
                Settings.Set("AASettings_Center", "8");
                AutoAlignManager.updateAutoAlignSettings(AutoAlignMode.Center, null);
                rig.Show(rig.StoneA);
                IsiDeviceManager.EnableMotor(true);
                // Must complete without throwing. The laser must then be back at the scan power.
                rig.Aligner.AutoAlign(false, false);
                Assert.Equal(LaserManager.RawPowerLevel(Settings.PowerLevel), IsiDeviceManager.GetLaserPower());
            }
            finally
            {
                // Re-applying Center after the restore reloads its flags from the original
                // setting.
                Settings.Set("AASettings_Center", center);
                AutoAlignManager.updateAutoAlignSettings(AutoAlignMode.Center, null);
            }
        }

        [Fact]
        public void XYMoveAndGetXYScoreCountTheSpotsWeighedByTheirSymmetry()
        {
            rig.Show(rig.StoneA);
            IsiDeviceManager.SetLaserPower(Settings.PowerLevel);
            // Cropped at the scan power: the same view the XYMove and GetXYScore calls below are
            // expected to score.
            Bitmap view = BitmapManager._ISiGetCropped(rig.Camera.CaptureBMP(), LaserManager.RawPowerLevel(Settings.PowerLevel), 0);
            int seen = Spots(view).Length;

            // by the number of spots: all of them, less as they lie unevenly about the centre
            XYMove bySpots = new XYMove(0, 0, new AutoAlignSettings(false, true, false, false, true, false, true), rig.Camera);
            bySpots.Process(rig.Folder);
            // NbSpots counts every spot found in the view, and the weighted scores lie between 60%
            // of that count and all of it.
            Assert.Equal(seen, bySpots.NbSpots);
            Assert.InRange(bySpots.ScoreX, 0.6 * seen, seen);
            Assert.InRange(bySpots.ScoreY, 0.6 * seen, seen);
            XYMove noSymmetry = new XYMove(0, 0, new AutoAlignSettings(false, true, false, false, false, false, true), rig.Camera);
            noSymmetry.Process(rig.Folder);
            Assert.Equal(new double[] { seen, seen }, new[] { noSymmetry.ScoreX, noSymmetry.ScoreY });
            double x = 0, y = 0;
            // GetXYScore on the same cropped view must match the weighted XYMove scores exactly.
            rig.Aligner.GetXYScore(view, ref x, ref y);
            Assert.Equal(new[] { bySpots.ScoreX, bySpots.ScoreY }, new[] { x, y });

            // by the light of the raw image
            XYMove byLight = new XYMove(0, 0, new AutoAlignSettings(false, true, false, false, true, true, false), rig.Camera);
            byLight.Process(rig.Folder);
            // NbSpots here is the sum of the blue channel over all 512x512 pixels of the view.
            Assert.Equal(Enumerable.Range(0, 512 * 512).Sum(i => (int)view.GetPixel(i % 512, i / 512).B), byLight.NbSpots);
            Assert.InRange(byLight.ScoreX, 0.6 * byLight.NbSpots, byLight.NbSpots);
        }

        [Fact]
        public void SimulantScoreOfCrispSpotsIsLowerThanOfSmearedOnes()
        {
            IsiDeviceManager.SetLaserPower(Settings.PowerLevel);
            rig.Show(rig.StoneA);
            Bitmap view = BitmapManager._ISiGetCropped(rig.Camera.CaptureBMP(), LaserManager.RawPowerLevel(Settings.PowerLevel), 0);
            double stone = SimulantManager.GetScore(view);
            rig.Show(rig.Simulant);
            double simulant = SimulantManager.GetScore(BitmapManager._ISiGetCropped(rig.Camera.CaptureBMP(), LaserManager.RawPowerLevel(Settings.PowerLevel), 0));
            // The crisp stone spots must score at least 30 below the smeared simulant's; the
            // message shows both scores.
            Assert.True(stone < simulant - 30, stone + " vs " + simulant);
            // the view less a dark column at each side, 510 pixels wide (its 8bpp rows padded to 512): the same score
            using (Bitmap narrow = view.Clone(new Rectangle(1, 0, 510, 512), PixelFormat.Format24bppRgb))
                Assert.Equal(stone, SimulantManager.GetScore(narrow), 6);
            // error path: no image
            Assert.Equal(-1, SimulantManager.GetScore(null));
        }

        [Fact]
        public void Create8bppKeepsEachRowOfAnImageOfAnyWidth()
        {
            IsiDeviceManager.SetLaserPower(Settings.PowerLevel);
            rig.Show(rig.StoneA);
            using (Bitmap view = BitmapManager._ISiGetCropped(rig.Camera.CaptureBMP(), LaserManager.RawPowerLevel(Settings.PowerLevel), 0))
            using (Bitmap narrow = view.Clone(new Rectangle(1, 0, 509, 512), PixelFormat.Format24bppRgb))
            using (Bitmap grey = SimulantManager.Create8bpp(narrow))
            {
                // the collector runs, and other arrays are made, while the 8bpp image is in use
                GC.Collect();
                // Twenty 256 KB arrays are made after a collection, so the comparison below shows
                // whether the 8bpp pixels survived the collection and the new allocations.
                List<byte[]> others = Enumerable.Range(0, 20).Select(i => Enumerable.Repeat((byte)7, 512 * 512).ToArray()).ToList();
                Assert.Equal(PixelFormat.Format8bppIndexed, grey.PixelFormat);
                // what is brighter than 50 kept, the rest dark
                Assert.Equal(Enumerable.Range(0, 509 * 512).Select(i => narrow.GetPixel(i % 509, i / 509).B).Select(b => b > 50 ? b : 0),
                    Enumerable.Range(0, 509 * 512).Select(i => (int)grey.GetPixel(i % 509, i / 509).R));
                // Keeps the arrays alive until the comparison has run.
                GC.KeepAlive(others);
            }
        }

        [Fact]
        public void SpotLocationsOfTheWholeViewAreAllKept()
        {
            // a stone that lights many spots: 22 by 22 on a grid
            string many = Path.Combine(rig.Folder, "many.bmp");
            using (Bitmap pattern = new Bitmap(512, 512, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(pattern))
            {
                g.Clear(Color.Black);
                for (int i = 0; i < 22 * 22; i++)
                    g.FillEllipse(Brushes.White, 40 + i % 22 * 20 - 3.5f, 40 + i / 22 * 20 - 3.5f, 7, 7);
                pattern.Save(many, ImageFormat.Bmp);
            }
            IsiDeviceManager.SetLaserPower(Settings.PowerLevel);
            rig.Show(many);
            // The capture is cropped at the raw value of level 5.
            using (Bitmap view = BitmapManager._ISiGetCropped(rig.Camera.CaptureBMP(), LaserManager.RawPowerLevel(5), 0))
            {
                // the table centre search's block, 490 pixels from (10,10)
                BitmapData data = view.LockBits(new Rectangle(0, 0, 512, 512), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                // The search covers 490 pixels from (10,10), so all 484 grid spots are inside the
                // block; more than 200 must be returned.
                Point[] found = AutoAlignManager.GetSpotLocations(data, 10, 10, 490);
                view.UnlockBits(data);
                Assert.True(found.Length > 200, found.Length.ToString());
            }
        }

        [Fact]
        public void OneToOneScoreOfTwoCapturesIsHighForTheSameStoneLowForAnother()
        {
            rig.Show(rig.StoneA);
            IsiDeviceManager.SetLaserPower(Settings.PowerLevel);
            IsiDeviceManager.EnableMotor(true);
            SourceItem first = Fingerprint(Settings.PowerLevel);
            // the same stone, the gimbal moved a little
            IsiDeviceManager.MoveMotor(6, -4);
            SourceItem again = Fingerprint(Settings.PowerLevel);
            rig.Show(rig.StoneB);
            SourceItem other = Fingerprint(Settings.PowerLevel);
            // The same stone after a small move must score 90 to 100, and stone B against A at
            // most 20.
            Assert.InRange(AutoAlignManager.GetOneToOneScore_Yu(again, first), 90, 100);
            Assert.InRange(AutoAlignManager.GetOneToOneScore_Yu(other, first), 0, 20);
        }

        [Fact]
        public void ScannerWrappersSendTheirCommands()
        {
            // The laser power comes back as the raw value of level 20.
            IsiDeviceManager.SetLaserPower(20);
            Assert.Equal(LaserManager.RawPowerLevel(20), IsiDeviceManager.GetLaserPower());
            IsiDeviceManager.TurnLaserOFF();
            Assert.Equal(0, rig.State()["LaserOn"]);
            IsiDeviceManager.TurnLaserOn();
            IsiDeviceManager.MovePriCameraZoom(300);
            IsiDeviceManager.MovePriCamerafocus(301);
            IsiDeviceManager.MovePriCameraIRIS(302);
            IsiDeviceManager.MoveSecondaryCameraZoom(400);
            IsiDeviceManager.MoveSecondaryCamerafocus(401);
            IsiDeviceManager.MoveSecondaryCameraIRIS(402);
            IsiDeviceManager.mtrDLATo(77);
            IsiDeviceManager.SaveSecondaryCameraPos();
            IsiDeviceManager.SetMotorSpeed_Stage(15);
            IsiDeviceManager.SetMotorSpeed_XY(80);
            IsiDeviceManager.SetMotorSpeed_Yaw(12);
            IsiDeviceManager.SetMotorSpeed_DLA(40);
            IsiDeviceManager.SetPrimZoomSpeed_Stage(5);
            IsiDeviceManager.SetPrimFocusSpeed_Stage(6);
            IsiDeviceManager.SetSecondaryZoomSpeed_Stage(7);
            IsiDeviceManager.SetSecondaryFocusSpeed_Stage(8);
            IsiDeviceManager.InsureLidClosed();
            Dictionary<string, int> s = rig.State();
            Assert.Equal(1, s["LaserOn"]);
            // Each wrapper's value lands in its own state key. SaveSecondaryCameraPos copies the
            // secondary zoom, focus and iris (400, 401, 402) into the saved keys.
            Assert.Equal(new[] { 300, 301, 302, 400, 401, 402, 77 }, new[] { s["PriZoom"], s["PriFocus"], s["PriIris"], s["SecZoom"], s["SecFocus"], s["SecIris"], s["DLA"] });
            Assert.Equal(new[] { 400, 401, 402 }, new[] { s["SavedSecZoom"], s["SavedSecFocus"], s["SavedSecIris"] });
            Assert.Equal(new[] { 15, 80, 12, 40, 5, 6, 7, 8 }, new[] { s["StageSpeed"], s["XYSpeed"], s["YawSpeed"], s["DLASpeed"], s["PriZoomSpeed"], s["PriFocusSpeed"], s["SecZoomSpeed"], s["SecFocusSpeed"] });

            IsiDeviceManager.SetCalibrated(true);
            Assert.True(IsiDeviceManager.IsiCalibrated());
            Assert.Equal("26", IsiDeviceManager.GetFirmwareVersion());
            Assert.Equal(Settings.ScannerSerialNumber, IsiDeviceManager.GetScannerSerialNumber());
            Assert.True(IsiDeviceManager.isMotorSupported());
            int restarts = s["Restarts"];
            IsiDeviceManager.Restart();
            // Restart bumps the restart count by one and leaves the laser power at 0.
            Assert.Equal(new[] { restarts + 1, 0 }, new[] { rig.State()["Restarts"], rig.State()["LaserPower"] });
        }

        [Fact]
        public void GimbalWrappersMoveReportAndZeroTheStage()
        {
            // The gimbal motor setting is switched on for this test; the rig restores the saved
            // value at the end.
            Settings.GimbleMotorEnable = true;
            IsiDeviceManager.CenterStage(true);
            Assert.Equal(1, rig.State()["MotorsOn"]);
            int roll = rig.State()["GimbalRoll"], pitch = rig.State()["GimbalPitch"];
            IsiDeviceManager.SetZeroPosition_XY(true, true);
            IsiDeviceManager.MoveMotor(10, 7);
            IsiDeviceManager.MoveMotorOnPad(95, 2);
            IsiDeviceManager.ReportMotorStatus();
            // After zeroing, moves of (10,7) and (95,2) report (105,9).
            Assert.Equal(new[] { 105, 9 }, new[] { ScannerManager.getRollPos(), ScannerManager.getPitchPos() });
            // error path: a move beyond 90 steps is refused before it is sent
            IsiException ex = Assert.Throws<IsiException>(() => IsiDeviceManager.MoveMotor(91, 0));
            // 91 steps is over the limit, so the reported roll stays at 105.
            Assert.Equal("Motor movement out of range", ex.Message);
            Assert.Equal(105, rig.State()["Roll"]);

            // the zero set here; the yaw brought back to its zero (3 s), the stage centred there
            IsiDeviceManager.SetZeroPosition_Stage(true, true);
            IsiDeviceManager.MoveMotor(0, 20);
            Config.Yaw_Current_Position = 5;
            IsiDeviceManager.MoveToZeroPosition_Yaw();
            // Moving the yaw to zero resets its tracked position from 5 to 0.
            Assert.Equal(0, Config.Yaw_Current_Position);
            IsiDeviceManager.MoveMotor(3, 0);
            IsiDeviceManager.CenterStage(true);
            IsiDeviceManager.ReportMotorStatus();
            IsiDeviceManager.ReportXYMotorStatus();
            Dictionary<string, int> s = rig.State();
            // CenterStage returns to the new zero: reported positions read 0, while the gimbal's
            // own counts stay 105 and 9 past where the test began.
            Assert.Equal(new[] { 0, 0, roll + 105, pitch + 9 }, new[] { ScannerManager.getRollPos(), ScannerManager.getPitchPos(), s["GimbalRoll"], s["GimbalPitch"] });
            Assert.Equal(new[] { 0, 0 }, new[] { ScannerManager.getXMtrPos(), ScannerManager.getYMtrPos() });

            // the calibrated zero back
            IsiDeviceManager.MoveMotorOnPad(-105, -9);
            IsiDeviceManager.SetZeroPosition_Stage(true, true);
            IsiDeviceManager.EnableMotor(false);
            Assert.Equal(0, rig.State()["MotorsOn"]);
        }

        [Fact]
        public void AttemptCOMPortFixFindsTheScannerAgainAndRecalibrates()
        {
            rig.Calibrate();
            int events = rig.CalibratedEvents;
            // Clearing the firmware version makes the fix rediscover the scanner, which then
            // reports 26 again.
            Settings.ScannerFirmwareVersion = "";
            using (Form main = new Form())
            {
                Panel panel = new Panel();
                main.Controls.Add(panel);
                main.Show();
                // The fix needs the main form and live video set up, as the program has them.
                IsiDeviceManager.SetMainForm(main);
                CameraManager.InitVideo(panel, main);
                List<string> shown = new List<string>();
                using (Answer("MessageBoxForm", "OK", shown))
                    rig.Device.AttemptCOMPortFix();
                Assert.Equal(new[] { "Recalibration Required" }, shown);
                Assert.Equal("26", IsiDeviceManager.GetFirmwareVersion());
                Assert.True(IsiDeviceManager.IsiCalibrated());
                // The recalibration raises the calibrated event exactly once more.
                Assert.Equal(events + 1, rig.CalibratedEvents);
                main.Close();
            }
        }
    }
}
