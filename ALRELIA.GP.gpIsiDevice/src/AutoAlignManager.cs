/*
 * Aligns a laser reflection with a table hole by moving a two-axis stage and reading spots from
 * cropped camera frames. Calibration moves the stage by fixed step counts, finds the bright spot
 * after each move with a maximum-sum rectangle search, and turns pixel distances into
 * pixels-per-step ratios and a pitch/roll angle. Those values are kept in static fields and saved
 * to configuration. The alignment routines compare current spots with these references and call
 * moveSpot, which turns a pixel offset into signed motor steps. State is static and shared, so
 * updateAutoAlignSettings must enable AAsettings before alignment does anything, and NewAutoAlign
 * compares against the side spots NewCalibrate stores in Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Common;
using System.Configuration;
using System.Threading;
using System.Windows.Forms;
using ALRELIA.GP.GPMATCH.GPMATCH;
using System.Diagnostics;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// Each instance holds only the camera it captures with. The calibration blocks,
    /// pixels-per-step ratios, angle, settings flags, cancel flag and progress counter are static,
    /// so every instance and every static helper reads and overwrites the same values. A later
    /// instance's constructor also replaces OffCenterLocation and AA_RefineIntensityThreshold for
    /// all instances.
    /// </summary>
    public class AutoAlignManager
    {
        #region Variables
        /// <summary>
        /// Source of every CaptureBMP call in the instance methods, set once by the constructor.
        /// Calibrate, adjustLaserPower and the laser calibration also switch it between snap and
        /// stream modes.
        /// </summary>
        private CameraManager m_cameraManager;
        /// <summary>
        /// Records passed in through SetGPRecord together with the shape category.
        /// </summary>
        private static SourceItem m_dbItem;
        private static SourceItem m_dbItem2;
        /// <summary>
        /// Parsed by the constructor from the "AA_OffCenterLocation" setting written as "x,y", so
        /// "12,34" gives (12,34). Because it is static, it holds whatever the most recently
        /// constructed instance read.
        /// </summary>
        private static Point OffCenterLocation;

        // Auto-Align Blocks
        internal static int AA_MinMatchSegments = int.Parse(ConfigurationManager.AppSettings["AA_MinMatchSegments"]);
        /// <summary>
        /// Calibration reference blocks, null until Calibrate runs in this process. AutoAlign
        /// passes them to its same-named blocks as CalBlock, and its refine stage reads BL's and
        /// BL1's calibrated spot positions through them.
        /// </summary>
        internal static AutoAlignBlock CalTR;
        internal static AutoAlignBlock CalMR;
        internal static AutoAlignBlock CalBR;
        internal static AutoAlignBlock CalBR1;
        internal static AutoAlignBlock CalBC;
        internal static AutoAlignBlock CalBL;
        internal static AutoAlignBlock CalBL1;
        internal static AutoAlignBlock CalML;
        internal static AutoAlignBlock CalTL;
        internal static AutoAlignBlock CalTC;

        /// <summary>
        /// Side length of the GetWeight search square used by sixteen_steps_adjustment_by_weight,
        /// which starts it at pixel (165,165).
        /// </summary>
        internal static int AA_BlockSize = int.Parse(ConfigurationManager.AppSettings["AA_BlockSize"]);
        internal static int AA_DiagonalMove = int.Parse(ConfigurationManager.AppSettings["AA_DiagonalMove"]);
        internal static int AA_HorizentalMove = int.Parse(ConfigurationManager.AppSettings["AA_HorizentalMove"]);
        /// <summary>
        /// Largest allowed gap, in pixels, between a reference distance and a measured distance in
        /// AutoAlign's out-of-hole checks.
        /// </summary>
        internal static int AA_DistanceMatchMargin = int.Parse(ConfigurationManager.AppSettings["AA_DistanceMatchMargin"]);
        internal static int AA_LaserPower = int.Parse(ConfigurationManager.AppSettings["AA_LaserPower"]);
        /// <summary>
        /// Size margins are percentages. AutoAlign multiplies a min/max weight ratio by 100 and
        /// compares it with the BL value, so a value of 80 means the smaller weight must be at
        /// least 80 % of the larger.
        /// </summary>
        internal static double AA_SizeMatchMarginPerc_MR = double.Parse(ConfigurationManager.AppSettings["AA_SizeMatchMarginPerc_MR"]);
        internal static double AA_SizeMatchMarginPerc_BR = double.Parse(ConfigurationManager.AppSettings["AA_SizeMatchMarginPerc_BR"]);
        internal static double AA_SizeMatchMarginPerc_BC = double.Parse(ConfigurationManager.AppSettings["AA_SizeMatchMarginPerc_BC"]);
        internal static double AA_SizeMatchMarginPerc_BL = double.Parse(ConfigurationManager.AppSettings["AA_SizeMatchMarginPerc_BL"]);
        /// <summary>
        /// Largest allowed difference, in degrees, between the reference line angle and the
        /// measured line angle in AutoAlign's out-of-hole checks.
        /// </summary>
        internal static double AA_AngleMatchMarginDegrees = double.Parse(ConfigurationManager.AppSettings["AA_AngleMatchMarginDegrees"]);
        /// <summary>
        /// Not initialised with the other settings: the constructor assigns it, so it is 0 until
        /// the first instance exists. AutoAlign compares the 26×26 center brightness with this
        /// field, while sixteen_steps_adjustment_by_total_brightness uses
        /// Config.AA_RefineIntensityThreshold instead.
        /// </summary>
        internal static int AA_RefineIntensityThreshold;
        /// <summary>
        /// Read from the settings on every access, so a changed pause applies to the next wait
        /// without reloading this class.
        /// </summary>
        internal static int AA_PauseInMilliSeconds
        {
            get
            {
                return ALRELIA.GP.gpConfig.Settings.getPauseinMilliseconds_AA();
            }
        }

        /// <summary>
        /// Configured table center as floats; the int copies table_center_X/Y further down come
        /// from the same two keys.
        /// </summary>
        internal static System.Drawing.PointF center = new System.Drawing.PointF()
        {
            X = float.Parse(ConfigurationManager.AppSettings["CenterPointX"].ToString()),
            Y = float.Parse(ConfigurationManager.AppSettings["CenterPointY"].ToString())
        };
        internal static System.Drawing.PointF RollCenter = new System.Drawing.PointF();
        internal static System.Drawing.PointF PitchCenter = new System.Drawing.PointF();

        #region Load AA Settings
        /// <summary>
        /// updateAutoAlignSettings rewrites every flag here from a settings byte and derives
        /// EnableAlign. Both alignment entry points test EnableAlign before doing anything.
        /// </summary>
        internal static AutoAlignSettings AAsettings = new AutoAlignSettings(false, false, false, false, false, false, false);
        #endregion
        #region CancelAlignment
        /// <summary>
        /// Set through updateCancelVal and polled between blocks and steps. Every path that closes
        /// the progress dialog puts it back to false, so the next run starts uncancelled.
        /// </summary>
        internal static bool cancelBtnHit = false;
        #endregion
        #region Step Progress
        /// <summary>
        /// Progress counter. resetAAStep sets it to 0, and each alignment run increments it once at
        /// start and once for each enabled stage, so a run with stage and refine enabled and XY off
        /// ends at 3.
        /// </summary>
        private static int step = 0;
        #endregion

        #region XY Align settings        
        /// <summary>
        /// Both XY values are read from the settings on each access.
        /// </summary>
        internal static int XY_Step
        {
            get
            {
                return ALRELIA.GP.gpConfig.Settings.getXYstep();
            }
        }

        internal static int XY_Iterations
        {
            get
            {
                return ALRELIA.GP.gpConfig.Settings.getXYiterations();
            }
        }
        #endregion

        

        #region Calibration Values
        /// <summary>
        /// Result text of calibrateLaserandXYPosition, set on every outcome once the dialog is
        /// confirmed, including errors.
        /// </summary>
        public static string LaserMessage = "";
        /// <summary>
        /// Pixels per motor step. Calibrate, NewCalibrate and recalculatePPM overwrite these
        /// defaults, and AutoAlign and NewAutoAlign pass them to BurrySpotEnhanced, so alignment
        /// before any calibration in this process uses these literal values.
        /// </summary>
        public static double RollPPM = 1.5;
        public static double PitchPPM = 1.57;

        /// <summary>
        /// Radians, used by BurrySpot, moveSpot and moveSpotReverse to split a pixel offset into
        /// roll and pitch. GetPPM replaces it on every call, so after a calibration it holds the
        /// angle of the last pair measured.
        /// </summary>
        public static double pitch_roll_angele = Math.Atan(1.4761904761904763);

        // PPMs from calibration
        public static double cal_RollPPM = Double.Parse(ConfigurationManager.AppSettings["Calibration_RollPPM"].ToString());
        public static double cal_PitchPPM = Double.Parse(ConfigurationManager.AppSettings["Calibration_PitchPPM"].ToString());

        // Center of the table
        public static int table_center_X = int.Parse(ConfigurationManager.AppSettings["CenterPointX"].ToString()); // Table Center in Absolute Terms
        public static int table_center_Y = int.Parse(ConfigurationManager.AppSettings["CenterPointY"].ToString()); // Table Center in Absolute Terms
        #endregion

        /// <summary>
        /// Shape category from SetGPRecord; adjustLaserPower passes it to Config.getTolerance when
        /// rebuilding shadows.
        /// </summary>
        private static string m_shapeCat = null;

        /// <summary>
        /// Set true after the calibration stone dialog is confirmed; nothing here sets it back.
        /// </summary>
        public static bool ShowCalibrationRecord = false;

        #endregion

        /// <summary>
        /// Besides storing the camera, the constructor parses two static settings. A missing
        /// "AA_OffCenterLocation", or a value without a comma, throws before the threshold is read,
        /// leaving that static at its earlier value.
        /// </summary>
        public AutoAlignManager(CameraManager theManager)
        {
            m_cameraManager = theManager;
            string[] tmpCoordinates = ConfigurationManager.AppSettings["AA_OffCenterLocation"].Split(',');
            OffCenterLocation = new Point(int.Parse(tmpCoordinates[0]), int.Parse(tmpCoordinates[1]));
            AA_RefineIntensityThreshold = int.Parse(ConfigurationManager.AppSettings["AA_RefineIntensityThreshold"].ToString());
        }

        #region Cancel AutoAlignment
        /// <summary>
        /// Called with true to request cancellation and with false by every path that closes a
        /// run's progress dialog. The loops only read the flag between steps; nothing waits on it.
        /// </summary>
        public static void updateCancelVal(bool cancel)
        {
            cancelBtnHit = cancel;
        }

        public static bool getCancelStatus()
        {
            return cancelBtnHit;
        }
        #endregion

        #region AA Step Progress Updates
        /// <summary>
        /// Zeroes the progress counter at the start of each alignment run.
        /// </summary>
        public static void resetAAStep()
        {
            updateAAStep(0);
        }
        public static int getAAStep()
        {
            return step;
        }
        public static void updateAAStep(int currStep)
        {
            step = currStep;
        }
        #endregion

        #region Update AutoAlignMode
        /// <summary>
        /// Chooses which stored settings byte applies to the requested mode and records that mode
        /// in Settings.CurrentAutoAlignMode; in Auto mode it also picks between the Center and
        /// Offset bytes by shape category. An unrecognised mode logs and returns before the mode or
        /// any flag changes, so AAsettings stays as it was.
        /// </summary>
        public static void updateAutoAlignSettings(AutoAlignMode newAAMode, string shapeCat)
        {
            Logging.LogMessage("Updating Auto Alignment Settings!");
            if (!String.IsNullOrEmpty(shapeCat))
                Logging.LogMessage("New Shape Category = " + shapeCat);
            else
                Logging.LogMessage("No shape category was provided...");
            
            
            // Every branch that continues past the mode checks replaces this first read, so only
            // the mode-specific byte reaches the bit decoding below.
            byte byte_loaded_in = Settings.getAAsettings();


            if (newAAMode == AutoAlignMode.Auto)
            {
                Settings.CurrentAutoAlignMode = AutoAlignMode.Auto;
                // The null test must come first because ToUpper would throw on null. The
                // comparison ignores case, so "round" or "Square" select the Center byte, while
                // null, empty or any other category selects Offset.
                if (shapeCat != null && (shapeCat.ToUpper() == "ROUND" || shapeCat.ToUpper() == "SQUARE"))
                {
                    // Use Centered AA Settings for Square
                    byte_loaded_in = Settings.getAASettings(AutoAlignMode.Center);
                    Logging.LogMessage("AutoAlignMode: Auto. Shape Category = " + shapeCat + " Running Centered!");
                }
                else
                {
                    // Use Offset AA Settings
                    byte_loaded_in = Settings.getAASettings(AutoAlignMode.Offset);
                    Logging.LogMessage("AutoAlignMode: Auto. Running Offset!");
                }
            }
            else if (newAAMode == AutoAlignMode.Manual)
            {
                Settings.CurrentAutoAlignMode = AutoAlignMode.Manual;
                byte_loaded_in = Settings.getAASettings(AutoAlignMode.Manual);
                Logging.LogMessage("AutoAlignMode Changed: Manual!");
            }
            else if (newAAMode == AutoAlignMode.Center)
            {
                Settings.CurrentAutoAlignMode = AutoAlignMode.Center;
                byte_loaded_in = Settings.getAASettings(AutoAlignMode.Center);
                Logging.LogMessage("AutoAlignMode Changed: Centered!");
            }
            else if (newAAMode == AutoAlignMode.Offset)
            {
                Settings.CurrentAutoAlignMode = AutoAlignMode.Offset;
                byte_loaded_in = Settings.getAASettings(AutoAlignMode.Offset);
                Logging.LogMessage("AutoAlignMode Changed: Offset!");
            }
            else
            {
                Logging.LogMessage("AutoAlignMode: No changes made, invalid inputs");
                return;
            }

            // Each bit switches one flag. Worked example: byte 0x0B (binary 00001011) gives
            // doAlignStage true, doAlignXY true, doAlignXYFirst false, doRefineAlignment true and
            // bits 4–6 false. Bit 7 is never read.
            AAsettings.doAlignStage             = Get_current_Bit(byte_loaded_in, 0);
            AAsettings.doAlignXY                = Get_current_Bit(byte_loaded_in, 1);
            AAsettings.doAlignXYFirst           = Get_current_Bit(byte_loaded_in, 2);
            AAsettings.doRefineAlignment        = Get_current_Bit(byte_loaded_in, 3);
            AAsettings.XYuseSymmetry            = Get_current_Bit(byte_loaded_in, 4);
            AAsettings.XYuseRawImage            = Get_current_Bit(byte_loaded_in, 5);
            AAsettings.XYuseNumberSpots         = Get_current_Bit(byte_loaded_in, 6);
            // EnableAlign follows only the stage, XY and refine bits. A byte with just the
            // XY-first or option bits set, such as 0x70, leaves alignment disabled.
            AAsettings.EnableAlign              = (AAsettings.doAlignStage || AAsettings.doAlignXY) ||
                                                    AAsettings.doRefineAlignment;
        }

        /// <summary>
        /// Tests one bit by masking with 1 shifted left. For b = 0x0B and bitNumber 3 the mask is
        /// 0x08, and 0x0B &amp; 0x08 = 0x08, so the result is true; bitNumber 2 gives 0x0B &amp;
        /// 0x04 = 0, so false.
        /// </summary>
        private static bool Get_current_Bit(byte b, int bitNumber)
        {
            //1 = AutoAlign Enabled
            //0 = AutoAlign Disabled
            return ((b & (1 << bitNumber)) != 0);
        }
        #endregion

        #region Calibration
        // RollPPM is used for the X Axis!
        // PitchPPM is used for the Y Axis!
        public bool Calibrate()
        {
            #region Img_Storage
            // Calibrate builds seven reference blocks with no CalBlock of their own and processes
            // them. From the BR1 and BL1 spot positions it sets the pixels-per-step ratios, the
            // angle and the reference spot weight that later alignment compares against. success
            // is never set false, so the method returns true whenever no exception escapes. Images
            // go to a per-run folder named by the current time; a second run in the same second
            // reuses the folder, because CreateDirectory does nothing for an existing one.
            string filename = System.DateTime.Now.ToString("yyyyMMdd HH-mm-ss");
            string subfolder = Settings.Log_Folder + "CAL\\" + filename;
            Directory.CreateDirectory(subfolder);
            #endregion

            bool success = true;
            Logging.LogMessage("Calibrate AutoAlign ....");
            // Captures are made at the configured working power; NewCalibrate uses a fixed level
            // instead.
            LaserManager.SetPowerLevel(Settings.PowerLevel);

            List<AutoAlignBlock> blockList = new List<AutoAlignBlock>();

            

            // AutoAlign matches these blocks by name: it recreates blocks with the same names and
            // uses these objects as their CalBlock, so renaming or reordering needs both places
            // changed. BR/BR1 and BL/BL1 share their coordinates and differ only in their step
            // arguments.
            CalTR = new AutoAlignBlock("TR", 195, 45, -34, 0, null, m_cameraManager); blockList.Add(CalTR);
            CalMR = new AutoAlignBlock("MR", 260, 155, 10, 34, null, m_cameraManager); blockList.Add(CalMR);
            CalBR = new AutoAlignBlock("BR", 193, 265, 24, 0, null, m_cameraManager); blockList.Add(CalBR);
            CalBR1 = new AutoAlignBlock("BR1", 193, 265, 0, -17, null, m_cameraManager); blockList.Add(CalBR1);
            CalBC = new AutoAlignBlock("BC", 155, 265, 34, 0, null, m_cameraManager); blockList.Add(CalBC);
            CalBL = new AutoAlignBlock("BL", 117, 265, 0, -17, null, m_cameraManager); blockList.Add(CalBL);
            CalBL1 = new AutoAlignBlock("BL1", 117, 265, -17, 0, null, m_cameraManager); blockList.Add(CalBL1);

            // In multi-threaded mode a single call on CalTR receives the whole list; otherwise
            // each block is processed in list order on this thread. The ratios and weight below
            // read BR1, BL1, MR and BC results, so processing must finish first.
            if (Settings.MultiThreaded)
            {
                CalTR.ProcessMT(blockList, subfolder);
            }
            else
            {
                for (int i = 0; i < blockList.Count; i++)
                {
                    blockList[i].Process(subfolder);
                }
            }
            // The motor is switched off and on again after the block moves, before anything else
            // uses it.
            IsiDeviceManager.EnableMotor(false);
            IsiDeviceManager.EnableMotor(true);
            int xCoord = int.Parse(System.Configuration.ConfigurationManager.AppSettings["CenterPointX"].ToString());
            int yCoord = int.Parse(System.Configuration.ConfigurationManager.AppSettings["CenterPointY"].ToString());
          
            // Each ratio is the pixel distance from the configured center to a block's spot
            // divided by 17 steps. Example: center (250,250) and BR1 spot at (250,275) give 25 /
            // 17 ≈ 1.47 pixels per step. GetPPM also rewrites pitch_roll_angele, and because the
            // roll call runs second, the angle ends up taken from the center–BL1 pair.
            PitchPPM = GetPPM(new Point(xCoord, yCoord), CalBR1.RealSpotLocation, 17);
            RollPPM = GetPPM(new Point(xCoord, yCoord), CalBL1.RealSpotLocation, 17);
         
            Logging.LogMessage("Recording RollPPM and Pitch PPM old way");
            Logging.LogMessage("RollPPM: " + RollPPM.ToString() + " PitchPPM: " + PitchPPM.ToString());

            // Stored in both the working and the calibration fields and written to configuration
            // so later start-ups load them.
            cal_RollPPM = RollPPM;
            cal_PitchPPM = PitchPPM;
            Settings.SaveConfig("Calibration_RollPPM", cal_RollPPM.ToString());
            Settings.SaveConfig("Calibration_PitchPPM", cal_PitchPPM.ToString());
            // The reference spot weight is the mean of the MR and BC weights; for example, 900 and
            // 1100 give 1000.
            Settings.CalibrationSpotWeight = (CalMR.SpotWeight + CalBC.SpotWeight) / 2;

            Thread.Sleep(1000);

            // The camera returns to stream mode only after the one-second pause.
            m_cameraManager.SetCameraStreamMode();

            return success;
        }
        #endregion
        #region New Calibration
        /// <summary>
        /// Measures the ratios from eight captures around the current stage position. Each capture
        /// is a relative move, a 500 ms pause, a capture and a GetWeight search, then the exact
        /// inverse move, so every offset starts from the same origin. Offsets (−10,0) and (10,0)
        /// give the roll ratio and (0,−10) and (0,10) the pitch ratio, 20 steps apart each. The
        /// side captures at (−8,11), (9,9), (6,−12) and (−10,−10) store spot coordinates in
        /// Settings for NewAutoAlign, which must repeat exactly these moves.
        /// </summary>
        public bool NewCalibrate()
        {
            #region Img_Storage
            string filename = System.DateTime.Now.ToString("yyyyMMdd HH-mm-ss");
            string subfolder = Settings.Log_Folder + "CAL\\" + filename;
            Directory.CreateDirectory(subfolder);
            #endregion

            bool success = true;
            Logging.LogMessage("New Calibrate AutoAlign ....");

            // Calibration runs at a fixed laser level rather than Settings.PowerLevel, and that
            // level stays set when the method returns.
            LaserManager.SetPowerLevel(350);



            // First of eight bracketed moves. The matching MoveMotor(10, 0) below returns the
            // stage before the next offset, so changing one step count means changing its inverse
            // too.
            IsiDeviceManager.MoveMotor(-10, 0);
            Thread.Sleep(500);


            Bitmap sourceBmp = m_cameraManager.CaptureBMP();

            // All captures are cropped with the same RawPowerLevel(5) argument, so the eight
            // weights averaged at the end come from frames processed alike.
            Bitmap topRightBmp = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
            BitmapData topRightData = topRightBmp.LockBits(new Rectangle(0, 0, topRightBmp.Width, topRightBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point topRightOffset = new Point();
            Point topRightSpot = new Point();
            // GetWeight reads pixels 1 to bSize−1 past the given corner. Corner (257,128) with
            // size 256 therefore covers the 255 columns after 257 and rows 129–383.
            double topRightWeight = GetWeight(topRightData, 257, 128, 256, ref topRightOffset, ref topRightSpot);



            Logging.LogMessage("Detect Spot at Top Right: " + topRightSpot.X + " Y : " + topRightSpot.Y);

            IsiDeviceManager.MoveMotor(10, 0);
            Thread.Sleep(500);

            IsiDeviceManager.MoveMotor(-8, 11);
            Thread.Sleep(500);


            sourceBmp = m_cameraManager.CaptureBMP();
            Bitmap rightBmp = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
            BitmapData rightData = rightBmp.LockBits(new Rectangle(0, 0, rightBmp.Width, rightBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point rightOffset = new Point();
            Point rightSpot = new Point();
            // Side captures search the central window that starts at (128,128). The coordinates
            // found are the ones NewAutoAlign later expects a reflection to return to.
            double rightWeight = GetWeight(rightData, 128, 128, 256, ref rightOffset, ref rightSpot);
            Logging.LogMessage("Detect Right Spot at X: " + rightSpot.X + " Y : " + rightSpot.Y);
            // Stored as the right-side reference spot. NewAutoAlign looks for a spot within 2.8
            // pixels of it and centers its 12- and 20-pixel weight windows on it.
            Settings.rightsampleX = rightSpot.X;
            Settings.rightsampleY = rightSpot.Y;

            IsiDeviceManager.MoveMotor(8, -11);
            Thread.Sleep(500);


            IsiDeviceManager.MoveMotor(0, 10);
            Thread.Sleep(500);
            sourceBmp = m_cameraManager.CaptureBMP();
            Bitmap bottomRightBmp = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
            BitmapData bottomRightData = bottomRightBmp.LockBits(new Rectangle(0, 0, bottomRightBmp.Width, bottomRightBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point bottomRightOffset = new Point();
            Point bottomRightSpot = new Point();
            double bottomRightWeight = GetWeight(bottomRightData, 257, 128, 256, ref bottomRightOffset, ref bottomRightSpot);

            Logging.LogMessage("Detect Spot at Bottom Right: " + bottomRightSpot.X + " Y : " + bottomRightSpot.Y);

            IsiDeviceManager.MoveMotor(0, -10);
            Thread.Sleep(500);

            IsiDeviceManager.MoveMotor(9, 9);
            Thread.Sleep(500);
            sourceBmp = m_cameraManager.CaptureBMP();
            Bitmap bottomBmp = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
            BitmapData bottomData = bottomBmp.LockBits(new Rectangle(0, 0, bottomBmp.Width, bottomBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point bottomOffset = new Point();
            Point bottomSpot = new Point();
            double bottomWeight = GetWeight(bottomData, 128, 128, 256, ref bottomOffset, ref bottomSpot);
            Logging.LogMessage("Detect Bottom Spot at X: " + bottomSpot.X + " Y : " + bottomSpot.Y);
            Settings.bottomsampleX = bottomSpot.X;
            Settings.bottomsampleY = bottomSpot.Y;


            IsiDeviceManager.MoveMotor(-9, -9);
            Thread.Sleep(500);


            IsiDeviceManager.MoveMotor(10, 0);
            Thread.Sleep(500);


            sourceBmp = m_cameraManager.CaptureBMP();
            Bitmap bottomLeftBmp = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
            BitmapData bottomLeftData = bottomLeftBmp.LockBits(new Rectangle(0, 0, bottomLeftBmp.Width, bottomLeftBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point bottomLeftOffset = new Point();
            Point bottomLeftSpot = new Point();
            // Corner (128,256) with size 127 searches the lower-left quarter: rows 257–382 and
            // columns 129–254.
            double bottomLeftWeight = GetWeight(bottomLeftData, 128, 256, 127, ref bottomLeftOffset, ref bottomLeftSpot);
            Logging.LogMessage("Detect Spot at Bottom Left: " + bottomLeftSpot.X + " Y : " + bottomLeftSpot.Y);

            IsiDeviceManager.MoveMotor(-10, 0);
            Thread.Sleep(500);

            IsiDeviceManager.MoveMotor(6, -12);
            Thread.Sleep(500);


            sourceBmp = m_cameraManager.CaptureBMP();
            Bitmap leftBmp = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
            BitmapData leftData = leftBmp.LockBits(new Rectangle(0, 0, leftBmp.Width, leftBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point leftOffset = new Point();
            Point leftSpot = new Point();
            double leftWeight = GetWeight(leftData, 128, 128, 256, ref leftOffset, ref leftSpot);
            Logging.LogMessage("Detect Left Spot at X: " + leftSpot.X + " Y : " + leftSpot.Y);
            Settings.leftsampleX = leftSpot.X;
            Settings.leftsampleY = leftSpot.Y;


            IsiDeviceManager.MoveMotor(-6, 12);
            Thread.Sleep(500);



            IsiDeviceManager.MoveMotor(0, -10);
            Thread.Sleep(500);


            sourceBmp = m_cameraManager.CaptureBMP();
            Bitmap topLeftBmp = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
            BitmapData topLeftData = topLeftBmp.LockBits(new Rectangle(0, 0, bottomRightBmp.Width, bottomRightBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point topLeftOffset = new Point();
            Point topLeftSpot = new Point();
            // Corner (128,127) with size 127 searches columns 129–254 and rows 128–253, the
            // upper-left quarter.
            double topLeftWeight = GetWeight(topLeftData, 128, 127, 127, ref topLeftOffset, ref topLeftSpot);
            Logging.LogMessage("Detect Spot at Top Left: " + topLeftSpot.X + " Y : " + topLeftSpot.Y);
            IsiDeviceManager.MoveMotor(0, 10);
            Thread.Sleep(500);

            IsiDeviceManager.MoveMotor(-10, -10);
            Thread.Sleep(500);

            sourceBmp = m_cameraManager.CaptureBMP();
            Bitmap topBmp = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
            BitmapData topData = topBmp.LockBits(new Rectangle(0, 0, topBmp.Width, topBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point topOffset = new Point();
            Point topSpot = new Point();
            double topWeight = GetWeight(topData, 128, 128, 256, ref topOffset, ref topSpot);
            Logging.LogMessage("Detect Top Spot at X: " + topSpot.X + " Y : " + topSpot.Y);
            Settings.topsampleX = topSpot.X;
            Settings.topsampleY = topSpot.Y;
            IsiDeviceManager.MoveMotor(10, 10);
            Thread.Sleep(500);


            // Opposite offsets are 20 steps apart. Example: top-left spot (300,170) and
            // bottom-right spot (310,200) are √(10² + 30²) ≈ 31.6 pixels apart, giving 1.58 pixels
            // per step. The roll call that follows overwrites the angle this one sets.
            PitchPPM = GetPPM(topLeftSpot, bottomRightSpot, 20);
            RollPPM = GetPPM(topRightSpot, bottomLeftSpot, 20);


            Logging.LogMessage("Recording RollPPM and Pitch PPM old way");
            Logging.LogMessage("RollPPM: " + RollPPM.ToString() + " PitchPPM: " + PitchPPM.ToString());

            cal_RollPPM = RollPPM;
            cal_PitchPPM = PitchPPM;
            Settings.SaveConfig("Calibration_RollPPM", cal_RollPPM.ToString());
            Settings.SaveConfig("Calibration_PitchPPM", cal_PitchPPM.ToString());
            // NewAutoAlign's reference weight is the mean of all eight capture weights; its side
            // scores are ratios against this value.
            Settings.CalibrationSpotWeight = (topRightWeight + rightWeight + bottomRightWeight + bottomWeight + bottomLeftWeight + leftWeight + topLeftWeight + topWeight) / 8;
            Logging.LogMessage("Jordan CalibrationSpotWeight: " + Settings.CalibrationSpotWeight);
            return success;
        }


        #endregion
        #region Centerstage
        /// <summary>
        /// Centers the stage and blocks for 500 ms before returning.
        /// </summary>
        public static void Centerstage()
        {
            IsiDeviceManager.CenterStage(true);
            Thread.Sleep(500);
        }

        #endregion
        #region Auto-Align Main Loop
        /// <summary>
        /// Runs the older alignment only when AAsettings.EnableAlign is set. It resets the motors
        /// and yaw and sets laser power 510. With doAlignStage it processes seven blocks against
        /// the calibration blocks, picks a winner, rejects low scores and moves the BL1 spot toward
        /// the table center. With doRefineAlignment it runs up to three checks that a visible spot
        /// matches the reference in size, distance and angle, moving it each time. Any exception
        /// restores power, disables the motor, closes the dialog and is rethrown.
        /// </summary>
        public void AutoAlign(Boolean LP, Boolean DoNOTBurryGod)
        {
            if (!AAsettings.EnableAlign)
                return;
            // The dialog and its thread exist only when ShowProgressBar is on, and every later use
            // sits inside a ShowProgressBar test.
            ProgressBarDialog progressbar = null;

            if (Settings.ShowProgressBar)
            {
                progressbar = new ProgressBarDialog();
                progressbar.enableCancelFeature();
            }
            // After the reset and increment the counter is 1, marking the run as started.
            resetAAStep();
            step++;

            // The show thread runs the dialog. Closing starts a separate thread on closeDialog and
            // joins it, and every exit path repeats that pattern.
            Thread bgThread = null;
            if (Settings.ShowProgressBar)
            {
                bgThread = new Thread(new ThreadStart(progressbar.show_progress));
            }

            // Accumulators for the block stage: the summed spot weights, the lowest score outside
            // BR1/BL1, the reference weight the refine stage compares against, and the score sum.
            double avgFinalScoreWeight = 0;
            int lowestScore = 0;
            double FirstWinnerSpotWeight = 0;
            double avgScore = 0;

            try
            {
                // Re-reads the configured center into the static fields so the distance checks
                // below use the current configuration.
                table_center_X = int.Parse(System.Configuration.ConfigurationManager.AppSettings["CenterPointX"].ToString());
                table_center_Y = int.Parse(System.Configuration.ConfigurationManager.AppSettings["CenterPointY"].ToString());

                #region Img_Storage
                // Per-run image folder named by the start time, passed to every block's
                // processing.
                string filename = System.DateTime.Now.ToString("yyyyMMdd HH-mm-ss");
                string subfolder = Settings.Log_Folder + "AA\\" + filename;
                Directory.CreateDirectory(subfolder);
                #endregion

                if (Settings.ShowProgressBar)
                {
                    try
                    {
                        // A failure to start the dialog thread is only logged; alignment continues
                        // without a visible dialog.
                        bgThread.Start();
                    }
                    catch (Exception e)
                    {
                        Logging.LogException(e);
                    }
                }
                Logging.LogMessage("starting AutoAlign ....");
                Logging.LogMessage("Enable Motors ....");

                // The motor is power-cycled with 500 ms pauses and yaw is zeroed before any block
                // moves.
                IsiDeviceManager.EnableMotor(false);
                Thread.Sleep(500);
                IsiDeviceManager.EnableMotor(true);
                Thread.Sleep(500);

                IsiDeviceManager.MoveToZeroPosition_Yaw();

                AutoAlignBlock oldFirstBlock = null;
                // Block captures run at this fixed level; both the success path and the catch
                // restore Settings.PowerLevel.
                IsiDeviceManager.SetLaserPower(510);
                AutoAlignBlock prevBlock = null;
                List<AutoAlignBlock> blockList = new List<AutoAlignBlock>();

                #region 7 Block Alignment
                if (AAsettings.doAlignStage)
                {
                    step++;
                    /*hard code the coordinates of the seven points. It will change depending on the point location*/
                    blockList.Add(new AutoAlignBlock("TR", 195, 117, -34, 0, CalTR, m_cameraManager));
                    // List order is fixed: indices 0–6 are TR, MR, BR, BR1, BC, BL, BL1. The
                    // refine stage reads BL and BL1 as blockList[5] and blockList[6], so inserting
                    // or reordering blocks breaks those reads. BL1 is also kept in oldFirstBlock
                    // for the table-reflection check.
                    blockList.Add(new AutoAlignBlock("MR", 212, 155, 10, 34, CalMR, m_cameraManager));
                    AutoAlignBlock BR = new AutoAlignBlock("BR", 193, 193, 24, 0, CalBR, m_cameraManager); blockList.Add(BR);
                    AutoAlignBlock BR1 = new AutoAlignBlock("BR1", 174, 174, 0, -17, CalBR1, m_cameraManager); blockList.Add(BR1);
                    blockList.Add(new AutoAlignBlock("BC", 155, 214, 34, 0, CalBC, m_cameraManager));
                    AutoAlignBlock BL = new AutoAlignBlock("BL", 117, 195, 0, -17, CalBL, m_cameraManager); blockList.Add(BL);
                    oldFirstBlock = new AutoAlignBlock("BL1", 136, 175, -17, 0, CalBL1, m_cameraManager);
                    blockList.Add(oldFirstBlock);

                    Logging.LogMessage(": Moving motor ...." + blockList[0]._motor_roll + "x" + blockList[0]._motor_pitch);

                    Thread.Sleep(AA_PauseInMilliSeconds);

                    // FinalBlock starts as TR and GetWinner replaces it inside the loop, so after
                    // the loop it is the best-scoring block of all seven.
                    AutoAlignBlock FinalBlock = blockList[0];
                    if (Settings.MultiThreaded)
                    {
                        // One ProcessMT call on BR handles the whole list, so cancellation is
                        // checked only once, after every block has run. The single-threaded branch
                        // below checks it before each block.
                        BR.ProcessMT(blockList, subfolder);
                        if (cancelBtnHit)
                        {
                            // Closing here replaces bgThread with the joined close thread. When
                            // the thrown exception reaches the outer catch, IsAlive is therefore
                            // false and the dialog is not closed a second time.
                            if (Settings.ShowProgressBar)
                            {
                                if (bgThread.IsAlive)
                                {
                                    try
                                    {
                                        bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                                        bgThread.Start();
                                        bgThread.Join();
                                        progressbar.Dispose();
                                        System.Threading.Thread.Sleep(200);
                                    }
                                    catch (Exception e)
                                    {
                                        Logging.LogException(e);
                                    }
                                }
                                updateCancelVal(false);
                            }
                            throw new System.Exception("Operation was cancelled.");
                        }
                        // CompareWithPrev compares block i with each earlier block and GetWinner
                        // rescans blocks 0..i, so both must run in index order for each i.
                        for (int i = 0; i < blockList.Count; i++)
                        {
                            CompareWithPrev(i, blockList);
                            FinalBlock = GetWinner(i, blockList);
                            avgFinalScoreWeight += blockList[i].SpotWeight;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < blockList.Count; i++)
                        {
                            if (cancelBtnHit)
                            {
                                if (Settings.ShowProgressBar)
                                {
                                    if (bgThread.IsAlive)
                                    {
                                        try
                                        {
                                            bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                                            bgThread.Start();
                                            bgThread.Join();
                                            progressbar.Dispose();
                                            System.Threading.Thread.Sleep(200);
                                        }
                                        catch (Exception e)
                                        {
                                            Logging.LogException(e);
                                        }
                                    }
                                    updateCancelVal(false);
                                }
                                throw new System.Exception("Operation was cancelled.");
                            }
                            blockList[i].Process(subfolder);
                            CompareWithPrev(i, blockList);
                            FinalBlock = GetWinner(i, blockList);
                            avgFinalScoreWeight += blockList[i].SpotWeight;
                        }

                    }
                    
                    // Mean over all seven blocks; weights summing to 7000 give 1000.
                    avgFinalScoreWeight = avgFinalScoreWeight / blockList.Count;
                    Logging.LogMessage("Average Spot Weight for all Blocks is: " + avgFinalScoreWeight.ToString());

                    Logging.LogMessage("Results: ");
                    Logging.LogMessage("TTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTT");
                    // The lowest score is searched among blocks other than BR1 and BL1, starting
                    // from TR. Only a strictly lower score replaces the current lowest, so on ties
                    // the earlier block is kept.
                    lowestScore = blockList[0].Score;
                    prevBlock = blockList[0];
                    foreach (AutoAlignBlock block in blockList)
                    {
                        Logging.LogMessage(block.Name + " = " + block.Score);
                        avgScore += block.Score;
                        if (block.Name != "BR1" && block.Name != "BL1" && block.Score < lowestScore)
                        {
                            lowestScore = block.Score;
                            prevBlock = block;
                        }
                    }
                    Logging.LogMessage("TTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTTT");
                    // The sum of all seven scores minus the lowest, divided by 7 − 3 = 4. Example:
                    // scores TR 5, MR 8, BR 6, BR1 4, BC 7, BL 9, BL1 3 sum to 42. The lowest
                    // outside BR1/BL1 is TR's 5, so (42 − 5) / 4 = 9.25, which passes the test
                    // below.
                    avgScore = avgScore - lowestScore;
                    avgScore /= (blockList.Count - 3);
                    Logging.LogMessage("Lowest Score: " + lowestScore.ToString() + " Lowest Score Block: " + prevBlock.Name);
                    Logging.LogMessage("Average Score of all Blocks EXCLUDING LOWEST is: " + avgScore.ToString());

                    Logging.LogMessage("FirstWinner: " + FinalBlock.Name);
                    if (avgScore < 3) // We don't need absolute score for spotting out-of-hole case, because some stone may have relatively small number of spots regardless of out of hole or not
                    {
                        throw new Exception("Miss Alignment Detect!");
                    }
                    // The winner's weight is only provisional: once the BL1 move succeeds it is
                    // replaced by BL1's own weight, which the refine stage uses as its reference.
                    FirstWinnerSpotWeight = FinalBlock.SpotWeight;
                    Logging.LogMessage("FirstWinner SpotWeight = bestBlockSpotWeight = " + FirstWinnerSpotWeight.ToString());
                    try
                    {
                        // BL1's reflection is moved toward the table center only when
                        // CompareTwoBlock confirms it against BL; otherwise the run fails. The
                        // move uses RollPPM and PitchPPM, and BurrySpotEnhanced does nothing when
                        // the spot is more than 20 pixels from the center.
                        if (AutoAlignBlock.CompareTwoBlock(oldFirstBlock, BL) == true)
                        {
                            BurrySpotEnhanced(oldFirstBlock.RealSpotLocation, RollPPM, PitchPPM);
                        }
                        else
                        {
                            throw new System.Exception("BL1 cannot confirm the table reflection");
                        }
                    }
                    catch (Exception exceptionRxvd)
                    {

                        // This catch only closes the dialog and resets the cancel flag. Rethrowing
                        // lets the outer catch restore laser power and disable the motor.
                        if (Settings.ShowProgressBar)
                        {
                            if (bgThread.IsAlive)
                            {
                                try
                                {
                                    bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                                    bgThread.Start();
                                    bgThread.Join();
                                    progressbar.Dispose();
                                    System.Threading.Thread.Sleep(200);
                                }
                                catch (Exception e)
                                {
                                    Logging.LogException(e);
                                }
                            }
                            updateCancelVal(false);
                        }
                        throw exceptionRxvd; 
                    }
                    
                    FirstWinnerSpotWeight = oldFirstBlock.SpotWeight;
                }
                #endregion

                #region Out of Hole Verification
                // Refine stage: finds the brightest spot near the center and, while it keeps
                // matching the reference in size, distance and angle, moves it toward the table
                // center, at most three times.
                if (AAsettings.doRefineAlignment)
                {   
                    step++;

                    /////////////// Check If the Target Spot belongs to Table Reflection ////////////////////////////

                    Bitmap image = m_cameraManager.CaptureBMP();
                    // Every refine capture uses RawPowerLevel(1), where calibration used 5.
                    Bitmap bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(1), 0);

                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    Logging.LogMessage("Table miss verification: starting MaxSubarrray: Block location: 243X243");

                    Point _SpotLocation2 = new Point();
                    Point RealSpotLocation2 = new Point();
                    double calc_diff_size_var = 0f;
                    Point table_hole_location = new Point();
                    Point blockOne_R = new Point(), blockTwo_R = new Point(), blockOne_I = new Point(), blockTwo_I = new Point();
                    double distance_of_blockOne_R_blockTwo_R = 0d, distance_of_blockOne_I_blockTwo_I = 0d; 
                    double init_brightness = 0d, calc_dist_diff_var = 0d;
                    double angle_of_blockOne_R_blockTwo_R = 0f, angle_of_blockOne_I_blockTwo_I = 0f;
                    double calc_angle_diff_var = 0f;
                    double refDx = 0d, refDy = 0d, spotDx = 0d, spotDy = 0d;
                    // For calculating absolute weight, detects brightest spot with data array.
                    // try to find the target spot, which belongs to the table excluded spot
                    init_brightness = GetWeight(data, ALRELIA.GP.Common.Config.shrink_the_zone == true ? 225 : 215, ALRELIA.GP.Common.Config.shrink_the_zone == true ? 225 : 215, ALRELIA.GP.Common.Config.shrink_the_zone == true ? 50 : 70, ref _SpotLocation2, ref RealSpotLocation2);
                    //setup the benchmark
                    table_hole_location.X = RealSpotLocation2.X;
                    // Both window choices above are centered on pixel (250,250): corner 225 with
                    // size 50 covers 226–274, and corner 215 with size 70 covers 216–284. The spot
                    // found before any move is kept as table_hole_location, the fixed point that
                    // later passes measure from.
                    table_hole_location.Y = RealSpotLocation2.Y;

                    // Size similarity is min/max of the two weights, always between 0 and 1. For
                    // example, 800 against 1000 gives 0.8, which is logged and compared as 80
                    // against the percent margin. With both weights 0 the ratio is NaN and every
                    // margin test fails.
                    calc_diff_size_var = init_brightness < FirstWinnerSpotWeight ? (init_brightness / FirstWinnerSpotWeight) : (FirstWinnerSpotWeight / init_brightness); //calculating area of spot 2
                    // Unlocked now because calculateTotalBrightness locks the same bitmap again in
                    // the fallback branches.
                    bmp.UnlockBits(data);
                    Logging.LogMessage("Table miss verification: MaxSubarrray results: " + _SpotLocation2.X + "x" + _SpotLocation2.Y + " ... Weight: " + init_brightness + " ..... Real Location:" + RealSpotLocation2.X + "x" + RealSpotLocation2.Y);
                    Logging.LogMessage(String.Format("Size diff for first burry god trigger{0:0.00}% .......", calc_diff_size_var));
                    
                    
                    /*The distance diff between the calibrated and the current BL/BL1 spots should be less than AA_DistanceMatchMargin, 
                     * The area diff of the two spots should be more than AA_SizeMatchMarginPerc, 
                     * Angle diff of the two spots should be generally 0.
                     * Without the 7-block stage there are no BL/BL1 spots, and no winner's weight for the size to match.*/
                    if (AAsettings.doAlignStage)
                    {
                        blockOne_R = blockList[5].CalBlock.RealSpotLocation;
                        blockTwo_R = blockList[6].CalBlock.RealSpotLocation;
                        blockOne_I = blockList[5].RealSpotLocation;
                        blockTwo_I = blockList[6].RealSpotLocation;
                    }
                    // Compares the BL–BL1 spacing now with its spacing at calibration; spacings of
                    // 20 and 22 pixels give a difference of 2.
                    distance_of_blockOne_R_blockTwo_R = Math.Sqrt(Math.Pow((double)(blockOne_R.X - blockTwo_R.X), 2) + Math.Pow((double)(blockOne_R.Y - blockTwo_R.Y), 2));
                    distance_of_blockOne_I_blockTwo_I = Math.Sqrt(Math.Pow((double)(blockOne_I.X - blockTwo_I.X), 2) + Math.Pow((double)(blockOne_I.Y - blockTwo_I.Y), 2));
                    calc_dist_diff_var = Math.Abs(distance_of_blockOne_R_blockTwo_R - distance_of_blockOne_I_blockTwo_I);
                    Logging.LogMessage(String.Format("Distance diff for first burry god trigger {0:0.00}% .......", calc_dist_diff_var));

                    //start to calculate the angle of two spots
                    refDx = blockOne_R.X - blockTwo_R.X;
                    refDy = blockOne_R.Y - blockTwo_R.Y;
                    spotDx = blockOne_I.X - blockTwo_I.X;
                    spotDy = blockOne_I.Y - blockTwo_I.Y;

                    // Atan of dy/dx gives a line angle between −90° and 90°, so opposite
                    // directions count as the same line, and dx = 0 with dy ≠ 0 gives ±90°.
                    // Example: dx 10, dy 10 gives 45°; dx 10, dy 12 gives about 50.2°, a
                    // difference of 5.2°.
                    angle_of_blockOne_R_blockTwo_R = radiansToDegrees(Math.Atan((double)refDy / (double)refDx));
                    angle_of_blockOne_I_blockTwo_I = radiansToDegrees(Math.Atan((double)spotDy / (double)spotDx));
                    calc_angle_diff_var = Math.Abs(angle_of_blockOne_I_blockTwo_I - angle_of_blockOne_R_blockTwo_R);
                    Logging.LogMessage(String.Format("Angle diff for first burry god trigger {0:0.00}% .......", calc_angle_diff_var));
                    // All four tests must hold: the size ratio is at least the BL margin, the
                    // spacing difference is within the distance margin, moves are allowed, and the
                    // angle difference is strictly below the angle margin.
                    if (calc_diff_size_var * 100 >= AA_SizeMatchMarginPerc_BL && calc_dist_diff_var <= AA_DistanceMatchMargin && DoNOTBurryGod == false && calc_angle_diff_var < AA_AngleMatchMarginDegrees)
                    {
                        BurrySpotEnhanced(RealSpotLocation2, RollPPM, PitchPPM);
                        image = m_cameraManager.CaptureBMP();
                        bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(1), 0);
                        data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                        /*second time located two spots to meet the standard in high probability way*/
                        init_brightness = GetWeight(data, 200, 200, 100, ref _SpotLocation2, ref RealSpotLocation2);
                        // The second and later searches use corner (200,200) with size 100,
                        // covering pixels 201–299 around (250,250). The ratio is again min/max
                        // against the reference weight.
                        calc_diff_size_var = init_brightness < FirstWinnerSpotWeight ? (init_brightness / FirstWinnerSpotWeight) : (FirstWinnerSpotWeight / init_brightness);
                        bmp.UnlockBits(data);
                        Logging.LogMessage(String.Format("Size diff for second burry god trigger{0:0.00}% .......", calc_diff_size_var));
                        
                        // The references change for this pass. The expected distance is now from
                        // the table center to the first spot, and the measured one from the first
                        // spot to the spot seen after the move. Example: center (250,250), first
                        // spot (262,250) and new spot (250,251) give 12 and ≈12.04, a difference
                        // of 0.04.
                        blockOne_I = table_hole_location;
                        blockTwo_I = RealSpotLocation2;
                        distance_of_blockOne_R_blockTwo_R = Math.Sqrt(Math.Pow((double)(table_center_X - blockOne_I.X), 2) + Math.Pow((double)(table_center_Y - blockOne_I.Y), 2));
                        distance_of_blockOne_I_blockTwo_I = Math.Sqrt(Math.Pow((double)(blockOne_I.X - blockTwo_I.X), 2) + Math.Pow((double)(blockOne_I.Y - blockTwo_I.Y), 2));
                        calc_dist_diff_var = Math.Abs(distance_of_blockOne_R_blockTwo_R - distance_of_blockOne_I_blockTwo_I);
                        Logging.LogMessage(String.Format(" for second burry god trigger Calibration_DistInPixels: {0:0.00} actualDistance: {1:0.00} Diff: {2:0.00}", distance_of_blockOne_R_blockTwo_R, distance_of_blockOne_I_blockTwo_I, calc_dist_diff_var));

                        refDx = blockOne_I.X - table_center_X;
                        refDy = blockOne_I.Y - table_center_Y;
                        spotDx = blockOne_I.X - blockTwo_I.X;
                        spotDy = blockOne_I.Y - blockTwo_I.Y;

                        angle_of_blockOne_R_blockTwo_R = radiansToDegrees(Math.Atan((double)refDy / (double)refDx));
                        angle_of_blockOne_I_blockTwo_I = radiansToDegrees(Math.Atan((double)spotDy / (double)spotDx));
                        calc_angle_diff_var = Math.Abs(angle_of_blockOne_I_blockTwo_I - angle_of_blockOne_R_blockTwo_R);

                        // This pass tests only size and distance, not angle.
                        if (calc_diff_size_var * 100 >= AA_SizeMatchMarginPerc_BL && calc_dist_diff_var <= AA_DistanceMatchMargin)
                        {
                            // The pre-move position is copied because the next GetWeight call
                            // overwrites RealSpotLocation2.
                            Point spotLocation1_bakup = new Point();
                            spotLocation1_bakup.X = RealSpotLocation2.X;
                            spotLocation1_bakup.Y = RealSpotLocation2.Y;
                            BurrySpotEnhanced(RealSpotLocation2, RollPPM, PitchPPM);
                            image = m_cameraManager.CaptureBMP();
                            bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(1), 0);
                            data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                            /*third time located two spots to meet the standard in high probability way*/
                            init_brightness = GetWeight(data, 200, 200, 100, ref _SpotLocation2, ref RealSpotLocation2);
                            calc_diff_size_var = init_brightness < FirstWinnerSpotWeight ? (init_brightness / FirstWinnerSpotWeight) : (FirstWinnerSpotWeight / init_brightness);
                            bmp.UnlockBits(data);
                            blockOne_I.X = spotLocation1_bakup.X; blockOne_I.Y = spotLocation1_bakup.Y;
                            blockTwo_I = RealSpotLocation2;
                            distance_of_blockOne_I_blockTwo_I = Math.Sqrt(Math.Pow((double)(blockOne_I.X - blockTwo_I.X), 2) + Math.Pow((double)(blockOne_I.Y - blockTwo_I.Y), 2));
                            distance_of_blockOne_R_blockTwo_R = Math.Sqrt(Math.Pow((double)(table_center_X - blockOne_I.X), 2) + Math.Pow((double)(table_center_Y - blockOne_I.Y), 2));
                            calc_dist_diff_var = Math.Abs(distance_of_blockOne_R_blockTwo_R - distance_of_blockOne_I_blockTwo_I);

                            refDx = blockOne_I.X - table_center_X;
                            refDy = blockOne_I.Y - table_center_Y;
                            spotDx = blockOne_I.X - blockTwo_I.X;
                            spotDy = blockOne_I.Y - blockTwo_I.Y;

                            angle_of_blockOne_R_blockTwo_R = radiansToDegrees(Math.Atan((double)refDy / (double)refDx));
                            angle_of_blockOne_I_blockTwo_I = radiansToDegrees(Math.Atan((double)spotDy / (double)spotDx));
                            calc_angle_diff_var = Math.Abs(angle_of_blockOne_I_blockTwo_I - angle_of_blockOne_R_blockTwo_R);
                            // A third match in size, distance and angle means the spot still
                            // matches after a second move, so the run fails. The local catch takes
                            // the exception at once, closes the dialog and disables the motor,
                            // then rethrows it to the outer catch.
                            if (calc_diff_size_var * 100 >= AA_SizeMatchMarginPerc_BL && calc_dist_diff_var <= AA_DistanceMatchMargin && calc_angle_diff_var <= AA_AngleMatchMarginDegrees)
                            {
                                try
                                {
                                    throw new System.Exception("Cannot move laser into hole");
                                }
                                catch (Exception exceptionRxvd)
                                {

                                    if (Settings.ShowProgressBar)
                                    {
                                        if (bgThread.IsAlive)
                                        {
                                            try
                                            {
                                                bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                                                bgThread.Start();
                                                bgThread.Join();
                                                progressbar.Dispose();
                                                System.Threading.Thread.Sleep(200);
                                            }
                                            catch (Exception e)
                                            {
                                                Logging.LogException(e);
                                            }
                                        }
                                        updateCancelVal(false);
                                    }
                                    IsiDeviceManager.EnableMotor(false);
                                    throw exceptionRxvd;
                                }
                            }
                            else
                            {
                                // Sums the first byte of every pixel in the 26×26 square centered
                                // on the table center; center (250,250) gives start (237,237) and
                                // covers 237–262 on both axes. A sum at or above
                                // AA_RefineIntensityThreshold is only logged, and execution
                                // continues to the final check.
                                int total_intensity = calculateTotalBrightness(bmp, table_center_X - 13, table_center_Y - 13, 26, 26);    //Start with the table center; center the 26x26 zone in table center
                                if (total_intensity >= AA_RefineIntensityThreshold)
                                {
                                    try
                                    {
                                        Logging.LogMessage("####### Center zone still too bright ##########");
                                    }
                                    catch (Exception exceptionRxvd)
                                    {

                                        if (Settings.ShowProgressBar)
                                        {
                                            if (bgThread.IsAlive)
                                            {
                                                try
                                                {
                                                    bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                                                    bgThread.Start();
                                                    bgThread.Join();
                                                    progressbar.Dispose();
                                                    System.Threading.Thread.Sleep(200);
                                                }
                                                catch (Exception e)
                                                {
                                                    Logging.LogException(e);
                                                }
                                            }
                                            updateCancelVal(false);
                                        }
                                        IsiDeviceManager.EnableMotor(false);
                                        throw exceptionRxvd;
                                    }
                                }

                            }
                        }
                        else
                        {
                            // Same center brightness test as in the innermost branch, reached when
                            // the second pass does not match.
                            int total_intensity = calculateTotalBrightness(bmp, table_center_X - 13, table_center_Y - 13, 26, 26);    //Start with the table center; center the 26x26 zone in table center
                            if (total_intensity >= AA_RefineIntensityThreshold)
                            {
                                try
                                {
                                    Logging.LogMessage("####### Center zone still too bright ##########");
                                }
                                catch (Exception exceptionRxvd)
                                {

                                    if (Settings.ShowProgressBar)
                                    {
                                        if (bgThread.IsAlive)
                                        {
                                            try
                                            {
                                                bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                                                bgThread.Start();
                                                bgThread.Join();
                                                progressbar.Dispose();
                                                System.Threading.Thread.Sleep(200);
                                            }
                                            catch (Exception e)
                                            {
                                                Logging.LogException(e);
                                            }
                                        }
                                        updateCancelVal(false);
                                    }
                                    IsiDeviceManager.EnableMotor(false);
                                    throw exceptionRxvd;

                                }
                            }
                        }

                    }
                    else
                    {
                        // Same center brightness test, reached when the first pass does not match
                        // or moves are disabled.
                        int total_intensity = calculateTotalBrightness(bmp, table_center_X - 13, table_center_Y - 13, 26, 26);    //Start with the table center; center the 26x26 zone in table center
                        if (total_intensity >= AA_RefineIntensityThreshold)
                        {
                            try
                            {
                                Logging.LogMessage("####### Center zone still too bright ##########");
                            }
                            catch (Exception exceptionRxvd)
                            {

                                if (Settings.ShowProgressBar)
                                {
                                    if (bgThread.IsAlive)
                                    {
                                        try
                                        {
                                            bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                                            bgThread.Start();
                                            bgThread.Join();
                                            progressbar.Dispose();
                                            System.Threading.Thread.Sleep(200);
                                        }
                                        catch (Exception e)
                                        {
                                            Logging.LogException(e);
                                        }
                                    }
                                    updateCancelVal(false);
                                }
                                IsiDeviceManager.EnableMotor(false);
                                throw exceptionRxvd;
                            }
                        }
                    }
                    // Final check, whichever branch ran: a fresh capture is searched over 201–299.
                    // A weight within 5 % of the reference, such as 970 against 1000 (a ratio of
                    // 97), ends the run with TableMissException unless moves are disabled.
                    Logging.LogMessage("Spot moved into hole... Beginning final table miss verification. Step 1");
                    image = m_cameraManager.CaptureBMP();
                    bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(1), 0);
                    data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    init_brightness = GetWeight(data, 200, 200, 100, ref _SpotLocation2, ref RealSpotLocation2);
                    calc_diff_size_var = init_brightness < FirstWinnerSpotWeight ? (init_brightness / FirstWinnerSpotWeight) : (FirstWinnerSpotWeight / init_brightness);
                    bmp.UnlockBits(data);
                    if (calc_diff_size_var * 100 >= 95 && DoNOTBurryGod == false)
                    {
                        Logging.LogMessage("One risk spot very like the winner spot " + calc_diff_size_var);
                        if (Settings.ShowProgressBar)
                        {
                            if (bgThread.IsAlive)
                            {
                                try
                                {
                                    bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                                    bgThread.Start();
                                    bgThread.Join();
                                    progressbar.Dispose();
                                    System.Threading.Thread.Sleep(200);
                                }
                                catch (Exception e)
                                {
                                    Logging.LogException(e);
                                }
                            }
                            updateCancelVal(false);
                        }
                        throw new ALRELIA.GP.Common.TableMissException("The application facing trouble to bring the stone reflection into the hole. " + 
                                                                        "Please rotate the object in the instrument and try to recapture the Fendevo Image.");
                    }
                }
                #endregion

                #region XY
                // The XY stage only advances the progress counter here; this method performs no XY
                // movement.
                if (AAsettings.doAlignXY && !AAsettings.doAlignXYFirst)
                {
                    step++;
                }
                #endregion

                // Working power is restored only after every enabled stage has finished.
                LaserManager.SetPowerLevel(Settings.PowerLevel);
            }
            catch (Exception e)
            {
                // Every failure lands here. The dialog is closed if still running, the cancel flag
                // cleared, laser power restored and the motor disabled; then the exception is
                // logged and rethrown to the caller.
                if (Settings.ShowProgressBar)
                {
                    if (bgThread.IsAlive)
                    {
                        try
                        {
                            bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                            bgThread.Start();
                            bgThread.Join();
                            progressbar.Dispose();
                            System.Threading.Thread.Sleep(200);
                        }
                        catch (Exception exp)
                        {
                            Logging.LogException(exp);
                        }
                    }
                    updateCancelVal(false);
                }
                LaserManager.SetPowerLevel(Settings.PowerLevel);
                IsiDeviceManager.EnableMotor(false);
                Logging.LogException(e);
                throw e;
            }

            // Normal completion closes the dialog the same way and then calls Close on it.
            if (Settings.ShowProgressBar)
            {
                if (bgThread.IsAlive)
                {
                    try
                    {
                        bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                        bgThread.Start();
                        bgThread.Join();
                        progressbar.Dispose();
                        System.Threading.Thread.Sleep(200);
                    }
                    catch (Exception e)
                    {
                        Logging.LogException(e);
                    }
                }
                updateCancelVal(false);
                progressbar.Close();
            }
        }


        /// <summary>
        /// Alignment driven by NewCalibrate's side references. It power-cycles the motor, zeroes
        /// yaw, dims the laser to 495 and records the center spot's weight and a candidate list. It
        /// then repeats NewCalibrate's four side moves, each giving a spot list plus weights in 12-
        /// and 20-pixel windows around the stored side reference. Sides are tested top, bottom,
        /// left, right; the first side with no spot within 2.8 pixels of its reference sends the
        /// candidates to FindTableRelectionAndAction. When all four pass, weight-based fallback
        /// tests may still call it.
        /// </summary>
        public void NewAutoAlign(Boolean LP, string shapeName, double weight)
        {
            if (!AAsettings.EnableAlign)
                return;
            ProgressBarDialog progressbar = null;

            if (Settings.ShowProgressBar)
            {
                progressbar = new ProgressBarDialog();
                progressbar.enableCancelFeature();
            }
            resetAAStep();
            step++;

            Thread bgThread = null;
            if (Settings.ShowProgressBar)
            {
                bgThread = new Thread(new ThreadStart(progressbar.show_progress));
            }

           
            try
            {
                table_center_X = int.Parse(System.Configuration.ConfigurationManager.AppSettings["CenterPointX"].ToString());
                table_center_Y = int.Parse(System.Configuration.ConfigurationManager.AppSettings["CenterPointY"].ToString());

                #region Img_Storage
                string filename = System.DateTime.Now.ToString("yyyyMMdd HH-mm-ss");
                string subfolder = Settings.Log_Folder + "AA\\" + filename;
                Directory.CreateDirectory(subfolder);
                #endregion

                if (Settings.ShowProgressBar)
                {
                    try
                    {
                        bgThread.Start();
                    }
                    catch (Exception e)
                    {
                        Logging.LogException(e);
                    }
                }
                Logging.LogMessage("starting New AutoAlign ....");
                Logging.LogMessage("Enable Motors ....");

                IsiDeviceManager.EnableMotor(false);
                Thread.Sleep(500);
                IsiDeviceManager.EnableMotor(true);
                Thread.Sleep(500);

                IsiDeviceManager.MoveToZeroPosition_Yaw();

                IsiDeviceManager.SetLaserPower(495);
                Logging.LogMessage("Dim the laser ....");
                Bitmap sourceBmp = m_cameraManager.CaptureBMP();
                Bitmap bmpSrc = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);

                BitmapData centerData = bmpSrc.LockBits(new Rectangle(0, 0, bmpSrc.Width, bmpSrc.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                Point _SpotLocation = new Point();
                Point RealSpotLocation = new Point();
                // Corner (226,226) with size 60 covers pixels 227–285, centered on (256,256). The
                // half-miss test uses this weight as its reference and compares this location with
                // (256,256).
                double tmp_weight = GetWeight(centerData, 226, 226, 60, ref _SpotLocation, ref RealSpotLocation);
                Point[] XYArr;
                // Candidate spots come from the same narrow window when shrink_the_zone is set,
                // and otherwise from the central 129–383 square.
                if (Config.shrink_the_zone == true)
                    XYArr = GetSpotLocations(centerData, 226, 226, 60);
                else
                    XYArr = GetSpotLocations(centerData, 128, 128, 256);
                // The side moves and their inverses must equal NewCalibrate's right, bottom, left
                // and top offsets, or the Settings reference coordinates no longer describe where
                // the reflection should be.
                IsiDeviceManager.MoveMotor(-8, 11);
                Thread.Sleep(500);

                sourceBmp = m_cameraManager.CaptureBMP();
                Bitmap bmpRight = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);

                BitmapData rightData = bmpRight.LockBits(new Rectangle(0, 0, bmpRight.Width, bmpRight.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                // Each side's spot list covers pixels 101–411 of the frame.
                Point[] rightblobs = GetSpotLocations(rightData, 100, 100, 312);
                Point _SpotLocation_Right = new Point();
                Point RealSpotLocation_Right = new Point();
                // The 12-pixel window starts 6 pixels before the reference and the 20-pixel one
                // starts 10 before. Reference (300,200) gives windows covering 295–305 by 195–205
                // and 291–309 by 191–209.
                double rightsampleXWeight = GetWeight(rightData, Settings.rightsampleX - 6, Settings.rightsampleY - 6, 12, ref _SpotLocation_Right, ref RealSpotLocation_Right);
                Point _SpotLocation_Right_big = new Point();
                Point RealSpotLocation_Right_big = new Point();
                double rightsampleXWeightBig = GetWeight(rightData, Settings.rightsampleX - 10, Settings.rightsampleY - 10, 20, ref _SpotLocation_Right_big, ref RealSpotLocation_Right_big);

                IsiDeviceManager.MoveMotor(8, -11);
                Thread.Sleep(500);
                IsiDeviceManager.MoveMotor(9, 9);
                Thread.Sleep(500);
                sourceBmp = m_cameraManager.CaptureBMP();
                Bitmap bmpBottom = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);

                BitmapData bottomData = bmpBottom.LockBits(new Rectangle(0, 0, bmpBottom.Width, bmpBottom.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                Point[] bottomblobs = GetSpotLocations(bottomData, 100, 100, 312);
                Point _SpotLocation_Bottom = new Point();
                Point RealSpotLocation_Bottom = new Point();
                double bottomsampleXWeight = GetWeight(bottomData, Settings.bottomsampleX-6, Settings.bottomsampleY-6, 12, ref _SpotLocation_Bottom, ref RealSpotLocation_Bottom);
                Point _SpotLocation_Bottom_big = new Point();
                Point RealSpotLocation_Bottom_big = new Point();
                double bottomsampleXWeightBig = GetWeight(bottomData, Settings.bottomsampleX - 10, Settings.bottomsampleY - 10, 20, ref _SpotLocation_Bottom_big, ref RealSpotLocation_Bottom_big);

                IsiDeviceManager.MoveMotor(-9, -9);
                Thread.Sleep(500);

                IsiDeviceManager.MoveMotor(6, -12);
                Thread.Sleep(500);
                sourceBmp = m_cameraManager.CaptureBMP();
                Bitmap bmpLeft = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);
                

                BitmapData leftData = bmpLeft.LockBits(new Rectangle(0, 0, bmpLeft.Width, bmpLeft.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                Point[] leftblobs = GetSpotLocations(leftData, 100, 100, 312);
                Point _LeftSpotLocation = new Point();
                Point _LeftRealSpotLocation = new Point();
                double leftsampleXWeight = GetWeight(leftData, Settings.leftsampleX-6, Settings.leftsampleY-6, 12, ref _LeftSpotLocation, ref _LeftRealSpotLocation);
                Point _LeftSpotLocation_big = new Point();
                Point _LeftRealSpotLocation_big = new Point();
                double leftsampleXWeightBig = GetWeight(leftData, Settings.leftsampleX - 10, Settings.leftsampleY - 10, 20, ref _LeftSpotLocation_big, ref _LeftRealSpotLocation_big);

                IsiDeviceManager.MoveMotor(-6, 12);
                Thread.Sleep(500);

                IsiDeviceManager.MoveMotor(-10, -10);
                Thread.Sleep(500);
                sourceBmp = m_cameraManager.CaptureBMP();
                Bitmap bmpTop = BitmapManager._ISiGetCropped(sourceBmp, LaserManager.RawPowerLevel(5), 0);

                BitmapData topData = bmpTop.LockBits(new Rectangle(0, 0, bmpTop.Width, bmpTop.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                Point[] topblobs = GetSpotLocations(topData, 100, 100, 312);
                Point _SpotLocation_Top = new Point();
                Point RealSpotLocation_Top = new Point();
                double topsampleXWeight = GetWeight(topData, Settings.topsampleX-6, Settings.topsampleY-6, 12, ref _SpotLocation_Top, ref RealSpotLocation_Top);
                Point _SpotLocation_Top_big = new Point();
                Point RealSpotLocation_Top_big = new Point();
                double topsampleXWeightBig = GetWeight(topData, Settings.topsampleX - 10, Settings.topsampleY - 10, 20, ref _SpotLocation_Top_big, ref RealSpotLocation_Top_big);
                IsiDeviceManager.MoveMotor(10, 10);
                Thread.Sleep(500);

                // Copied into a List because FilterTheBlob filters a List; the glass-reflection
                // branch below clears and refills it.
                List<Point> initList = new List<Point>();
                foreach (Point pt in XYArr)
                {
                    Point one = pt;
                    initList.Add(one);
                }

                // So we have all five reflected spots here. Time for the spot to be detected and moved...
                bool anyTablePass = true;

                // anyTablePass becomes false when a top spot lies within 2.8 pixels of the
                // calibrated top reference. If it stays true, no spot is where calibration placed
                // it, and the refinement runs. Example: reference (246,262) and spot (248,263) are
                // √5 ≈ 2.24 apart, so the top side passes.
                Point topCenter = new Point(Settings.topsampleX, Settings.topsampleY);

                foreach (Point pt in topblobs)
                {
                    double distance_top_primary = GetDistanceBetweenTwoSpot(pt, topCenter);
                    if (distance_top_primary < 2.8)
                    {
                        Logging.LogMessage("Top Pass: " + "X: " + pt.X + ", Y: " + pt.Y + " VS Calibration Top X : " + Settings.topsampleX + " Y : " + Settings.topsampleY);
                        anyTablePass = false;
                        break;
                    }
                }

                // Skipped entirely for two configured location codes when the shape name contains
                // "emerald" in any case. shapeName is dereferenced only when the location code
                // matches, because && stops at the first false test.
                if (!((ALRELIA.GP.Common.Config.LocationCode == "VKJ1" || ALRELIA.GP.Common.Config.LocationCode == "FJD1") && shapeName.ToLower().Contains("emerald")))
                {
                    // Sides are checked in turn: top, bottom, left, right. Each side is tested
                    // only after the previous one found its reference spot, so this cascade makes
                    // at most one refinement call.
                    if (anyTablePass == true)
                        FindTableRelectionAndAction(topblobs, bottomblobs, leftblobs, rightblobs, initList);
                    else
                    {
                        anyTablePass = true;
                        Point bottomCenter = new Point(Settings.bottomsampleX, Settings.bottomsampleY);
                        foreach (Point pt in bottomblobs)
                        {
                            double distance_bottom_primary = GetDistanceBetweenTwoSpot(pt, bottomCenter);
                            if (distance_bottom_primary < 2.8)
                            {
                                Logging.LogMessage("Bottom Pass: " + "X: " + pt.X + ", Y: " + pt.Y + " VS Calibration Bottom X : " + Settings.bottomsampleX + " Y : " + Settings.bottomsampleY);
                                anyTablePass = false;
                                break;
                            }
                        }

                        if (anyTablePass == true)
                            FindTableRelectionAndAction(topblobs, bottomblobs, leftblobs, rightblobs, initList);
                        else
                        {
                            anyTablePass = true;
                            Point leftCenter = new Point(Settings.leftsampleX, Settings.leftsampleY);
                            foreach (Point pt in leftblobs)
                            {
                                double distance_left_primary = GetDistanceBetweenTwoSpot(pt, leftCenter);
                                if (distance_left_primary < 2.8)
                                {
                                    Logging.LogMessage("Left Pass: " + "X: " + pt.X + ", Y: " + pt.Y + " VS Calibration Left X : " + Settings.leftsampleX + " Y : " + Settings.leftsampleY);
                                    anyTablePass = false;
                                    break;
                                }
                            }

                            if (anyTablePass == true)
                                FindTableRelectionAndAction(topblobs, bottomblobs, leftblobs, rightblobs, initList);
                            else
                            {
                                anyTablePass = true;
                                Point rightCenter = new Point(Settings.rightsampleX, Settings.rightsampleY);
                                foreach (Point pt in rightblobs)
                                {
                                    double distance_right_primary = GetDistanceBetweenTwoSpot(pt, rightCenter);
                                    if (distance_right_primary < 2.8)
                                    {
                                        Logging.LogMessage("Right Pass: " + "X: " + pt.X + ", Y: " + pt.Y + " VS Calibration Right X : " + Settings.rightsampleX + " Y : " + Settings.rightsampleY);
                                        anyTablePass = false;
                                        break;
                                    }
                                }

                                if (anyTablePass == true)
                                    FindTableRelectionAndAction(topblobs, bottomblobs, leftblobs, rightblobs, initList);
                                else // Final step for out of hole passing
                                {
                                    // With all four references present, each side's 12-pixel
                                    // weight is scored as min/max against CalibrationSpotWeight.
                                    // Example: with reference 1000, top 800 gives 0.8 and bottom
                                    // 1300 gives about 0.77; both exceed 0.75 and count.
                                    double tmpTopScore = topsampleXWeight < Settings.CalibrationSpotWeight ? (topsampleXWeight / Settings.CalibrationSpotWeight) : (Settings.CalibrationSpotWeight / topsampleXWeight);
                                    double tmpBottomScore = bottomsampleXWeight < Settings.CalibrationSpotWeight ? (bottomsampleXWeight / Settings.CalibrationSpotWeight) : (Settings.CalibrationSpotWeight / bottomsampleXWeight);
                                    double tmpLeftScore = leftsampleXWeight < Settings.CalibrationSpotWeight ? (leftsampleXWeight / Settings.CalibrationSpotWeight) : (Settings.CalibrationSpotWeight / leftsampleXWeight);
                                    double tmpRightScore = rightsampleXWeight < Settings.CalibrationSpotWeight ? (rightsampleXWeight / Settings.CalibrationSpotWeight) : (Settings.CalibrationSpotWeight / rightsampleXWeight);
                                    int fuzzy_logic_var = 0;
                                    if (tmpTopScore > 0.75)
                                        fuzzy_logic_var++;
                                    if (tmpBottomScore > 0.75)
                                        fuzzy_logic_var++;
                                    if (tmpLeftScore > 0.75)
                                        fuzzy_logic_var++;
                                    if (tmpRightScore > 0.75)
                                        fuzzy_logic_var++;

                                    // Three or more similar sides trigger refinement with
                                    // candidates rebuilt from the central 129–383 square.
                                    // Execution still reaches the half-miss test afterwards, so
                                    // both refinements can run in one call.
                                    if (fuzzy_logic_var >= 3)
                                    {
                                        /*To detect some exceedingly bright reflections from the glass part of the Main Unit*/
                                        Logging.LogMessage("The passing condition looks like the glass reflection, do not use it");
                                        initList.Clear();
                                        foreach (Point pt in GetSpotLocations(centerData, 128, 128, 256))
                                        {
                                            Point one = pt;
                                            initList.Add(one);
                                        }
                                        FindTableRelectionAndAction(topblobs, bottomblobs, leftblobs, rightblobs, initList);
                                    }
                                    // Half-miss test, run only when shrink_the_zone is off. The
                                    // 20-pixel side weights are scored against the center weight
                                    // tmp_weight and must exceed 0.7 on at least three sides. At
                                    // least four of the five distances (center to (256,256), and
                                    // each side's 20-pixel spot to its reference) must also be 3
                                    // pixels or less.
                                    if (Config.shrink_the_zone == false)
                                    {
                                        // Half passing
                                        double tmpHalfMissTopScore = topsampleXWeightBig < tmp_weight ? (topsampleXWeightBig / tmp_weight) : (tmp_weight / topsampleXWeightBig);
                                        Logging.LogMessage("Half miss detecting top diff: " + tmpHalfMissTopScore);
                                        double tmpHalfMissBottomScore = bottomsampleXWeightBig < tmp_weight ? (bottomsampleXWeightBig / tmp_weight) : (tmp_weight / bottomsampleXWeightBig);
                                        Logging.LogMessage("Half miss detecting bottom diff: " + tmpHalfMissBottomScore);
                                        double tmpHalfMissLeftScore = leftsampleXWeightBig < tmp_weight ? (leftsampleXWeightBig / tmp_weight) : (tmp_weight / leftsampleXWeightBig);
                                        Logging.LogMessage("Half miss detecting left diff: " + tmpHalfMissLeftScore);
                                        double tmpHalfMissRightScore = rightsampleXWeightBig < tmp_weight ? (rightsampleXWeightBig / tmp_weight) : (tmp_weight / rightsampleXWeightBig);
                                        Logging.LogMessage("Half miss detecting right diff: " + tmpHalfMissRightScore);
                                        double centerDistance = GetDistanceBetweenTwoSpot(RealSpotLocation, new Point(256, 256));
                                        Logging.LogMessage("Half miss detecting center distance diff: " + centerDistance);
                                        double leftDistance = GetDistanceBetweenTwoSpot(_LeftRealSpotLocation_big, new Point(Settings.leftsampleX, Settings.leftsampleY));
                                        Logging.LogMessage("Half miss detecting left distance diff: " + leftDistance);
                                        double rightDistance = GetDistanceBetweenTwoSpot(RealSpotLocation_Right_big, new Point(Settings.rightsampleX, Settings.rightsampleY));
                                        Logging.LogMessage("Half miss detecting right distance diff: " + rightDistance);
                                        double topDistance = GetDistanceBetweenTwoSpot(RealSpotLocation_Top_big, new Point(Settings.topsampleX, Settings.topsampleY));
                                        Logging.LogMessage("Half miss detecting top distance diff: " + topDistance);
                                        double bottomDistance = GetDistanceBetweenTwoSpot(RealSpotLocation_Bottom_big, new Point(Settings.bottomsampleX, Settings.bottomsampleY));
                                        Logging.LogMessage("Half miss detecting bottom distance diff: " + bottomDistance);

                                        int halfMissWeightDeviate = 0;
                                        if (tmpHalfMissTopScore > 0.7)
                                            halfMissWeightDeviate++;
                                        if (tmpHalfMissBottomScore > 0.7)
                                            halfMissWeightDeviate++;
                                        if (tmpHalfMissLeftScore > 0.7)
                                            halfMissWeightDeviate++;
                                        if (tmpHalfMissRightScore > 0.7)
                                            halfMissWeightDeviate++;


                                        int halfMissDistDeviate = 0;
                                        if (centerDistance <= 3)
                                            halfMissDistDeviate++;
                                        if (leftDistance <= 3)
                                            halfMissDistDeviate++;
                                        if (rightDistance <= 3)
                                            halfMissDistDeviate++;
                                        if (topDistance <= 3)
                                            halfMissDistDeviate++;
                                        if (bottomDistance <= 3)
                                            halfMissDistDeviate++;



                                        // Example: weight ratios 0.8, 0.75, 0.6 and 0.9 give 3,
                                        // and distances 1, 2, 2.5, 4 and 3 give 4, so both limits
                                        // are met and the refinement runs.
                                        if (halfMissWeightDeviate >= 3 && halfMissDistDeviate >= 4)
                                        {
                                            FindTableRelectionAndAction(topblobs, bottomblobs, leftblobs, rightblobs, initList);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #region XY
                // As in AutoAlign, the XY stage only advances the progress counter.
                if (AAsettings.doAlignXY && !AAsettings.doAlignXYFirst)
                {
                    step++;
                }
                #endregion

                LaserManager.SetPowerLevel(Settings.PowerLevel);
            }
            catch (Exception e)
            {
                // Same failure handling as AutoAlign: close the dialog, clear cancel, restore
                // power, disable the motor, log and rethrow.
                if (Settings.ShowProgressBar)
                {
                    if (bgThread.IsAlive)
                    {
                        try
                        {
                            bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                            bgThread.Start();
                            bgThread.Join();
                            progressbar.Dispose();
                            System.Threading.Thread.Sleep(200);
                        }
                        catch (Exception exp)
                        {
                            Logging.LogException(exp);
                        }
                    }
                    updateCancelVal(false);
                }
                LaserManager.SetPowerLevel(Settings.PowerLevel);
                IsiDeviceManager.EnableMotor(false);
                Logging.LogException(e);
                throw e;
            }

            if (Settings.ShowProgressBar)
            {
                if (bgThread.IsAlive)
                {
                    try
                    {
                        bgThread = new Thread(new ThreadStart(progressbar.closeDialog));
                        bgThread.Start();
                        bgThread.Join();
                        progressbar.Dispose();
                        System.Threading.Thread.Sleep(200);
                    }
                    catch (Exception e)
                    {
                        Logging.LogException(e);
                    }
                }
                updateCancelVal(false);
                progressbar.Close();
            }
        }

        /// <summary>
        /// Chooses one candidate from sourceList to move. A candidate is kept for a side when that
        /// side's capture has a spot at the offset calibration recorded, the side reference minus
        /// the frame center 256, within ±5 pixels (top Y accepts −5 to +10). The filters are
        /// chained so each narrows the previous list. The first list with exactly one point
        /// decides; an empty final list gives (0,0), meaning no candidate, and a list of several
        /// yields its first point. The chosen spot is then moved and checked once more.
        /// </summary>
        private void FindTableRelectionAndAction(Point[] topblobs, Point[] bottomblobs, Point[] leftblobs, Point[] rightblobs, List<Point> sourceList)
        {
            Point result = new Point();

            Logging.LogMessage("New Auto Out of hole refinement");
            /*Filter 1: check the top*/
            List<Point> filteredTopBlob = FilterTheBlob(sourceList, topblobs, Settings.topsampleX - 256 - 5,
                                                                                Settings.topsampleX - 256 + 5,
                                                                                Settings.topsampleY - 256 - 5,
                                                                                Settings.topsampleY - 256 + 10);
            // Example of the top filter: reference (246,262) gives an x range of −15..−5 and a y
            // range of 1..16, so candidate (240,240) with a top spot at (230,248) has offset
            // (−10,8) and is kept. With no top match, the bottom filter starts again from the full
            // source list.
            if (filteredTopBlob.Count == 0)
            {
                /*Filter 2: check the bottom*/
                List<Point> filteredBottomBlob = FilterTheBlob(sourceList, bottomblobs, Settings.bottomsampleX - 256 - 5,
                                                                                        Settings.bottomsampleX - 256 + 5,
                                                                                        Settings.bottomsampleY - 256 - 5,
                                                                                        Settings.bottomsampleY - 256 + 5);

                List<Point> filteredRightBlob;
                filteredRightBlob = FilterTheBlob(filteredBottomBlob, rightblobs, Settings.rightsampleX - 256 - 5,
                                                                                Settings.rightsampleX - 256 + 5,
                                                                                Settings.rightsampleY - 256 - 5,
                                                                                Settings.rightsampleY - 256 + 5);

                // A single right match decides; otherwise the left filter narrows the right
                // result.
                if (filteredRightBlob.Count == 1)
                {
                    result = filteredRightBlob[0];
                }
                else
                {
                    List<Point> filteredLeftBlob;
                    filteredLeftBlob = FilterTheBlob(filteredRightBlob, leftblobs, Settings.leftsampleX - 256 - 5,
                                                                                Settings.leftsampleX - 256 + 5,
                                                                                Settings.leftsampleY - 256 - 5,
                                                                                Settings.leftsampleY - 256 + 5);
                    if (filteredLeftBlob.Count == 1)
                    {
                        result = filteredLeftBlob[0];
                    }
                    else if (filteredLeftBlob.Count == 0)
                    {
                        result = new Point(0, 0);
                    }
                    else
                    {
                        result = filteredLeftBlob[0];
                    }
                }

            }
            else
            {
                List<Point> filteredLeftBlob;
                filteredLeftBlob = FilterTheBlob(filteredTopBlob, leftblobs, Settings.leftsampleX - 256 - 5,
                                                                                Settings.leftsampleX - 256 + 5,
                                                                                Settings.leftsampleY - 256 - 5,
                                                                                Settings.leftsampleY - 256 + 5);
                // When the left filter removes every top survivor, the right and then bottom
                // filters work on the top survivors instead.
                if (filteredLeftBlob.Count == 0)
                {
                    List<Point> filteredRightBlob;
                    filteredRightBlob = FilterTheBlob(filteredTopBlob, rightblobs, Settings.rightsampleX - 256 - 5,
                                                                                    Settings.rightsampleX - 256 + 5,
                                                                                    Settings.rightsampleY - 256 - 5,
                                                                                    Settings.rightsampleY - 256 + 5);
                    if (filteredRightBlob.Count == 1)
                    {
                        result = filteredRightBlob[0];
                    }
                    else
                    {
                        List<Point> filteredBottomBlob;
                        filteredBottomBlob = FilterTheBlob(filteredRightBlob, bottomblobs, Settings.bottomsampleX - 256 - 5,
                                                                                            Settings.bottomsampleX - 256 + 5,
                                                                                            Settings.bottomsampleY - 256 - 5,
                                                                                            Settings.bottomsampleY - 256 + 5);
                        if (filteredBottomBlob.Count == 1)
                        {
                            result = filteredBottomBlob[0];
                        }
                        else if (filteredBottomBlob.Count == 0)
                        {
                            result = new Point(0, 0);
                        }
                        else
                        {
                            result = filteredBottomBlob[0];
                        }
                    }
                }
                else
                {
                    if (filteredLeftBlob.Count == 1)
                    {
                        result = filteredLeftBlob[0];
                    }
                    else
                    {
                        List<Point> filteredBottomBlob;
                        filteredBottomBlob = FilterTheBlob(filteredLeftBlob, bottomblobs, Settings.bottomsampleX - 256 - 5,
                                                                                            Settings.bottomsampleX - 256 + 5,
                                                                                            Settings.bottomsampleY - 256 - 5 ,
                                                                                            Settings.bottomsampleY - 256 + 5);
                        if (filteredBottomBlob.Count == 1)
                        {
                            result = filteredBottomBlob[0];
                        }
                        else if (filteredBottomBlob.Count == 0)
                        {
                            List<Point> filteredRightBlob;
                            filteredRightBlob = FilterTheBlob(filteredLeftBlob, rightblobs, Settings.rightsampleX - 256 - 5,
                                                                                            Settings.rightsampleX - 256 + 5,
                                                                                            Settings.rightsampleY - 256 - 5,
                                                                                            Settings.rightsampleY - 256 + 5);
                            if (filteredRightBlob.Count == 1)
                            {
                                result = filteredRightBlob[0];
                            }
                            else if (filteredRightBlob.Count == 0)
                            {
                                result = new Point(0, 0);
                            }
                            else
                            {
                                result = filteredRightBlob[0];
                            }
                        }
                        else
                        {
                            List<Point> filteredRightBlob;
                            filteredRightBlob = FilterTheBlob(filteredBottomBlob, rightblobs, Settings.rightsampleX - 256 - 5,
                                                                                            Settings.rightsampleX - 256 + 5,
                                                                                            Settings.rightsampleY - 256 - 5,
                                                                                            Settings.rightsampleY - 256 + 5);
                            if (filteredRightBlob.Count == 1)
                            {
                                result = filteredRightBlob[0];
                            }
                            else if (filteredRightBlob.Count == 0)
                            {
                                result = new Point(0, 0);
                            }
                            else
                            {
                                result = filteredRightBlob[0];
                            }
                        }
                    }
                }
            }

            // (0,0) is the "no candidate" value; the motor is power-cycled and nothing moves.
            if (result.X == 0 && result.Y == 0)
            {
                Logging.LogMessage("Find No Spot to Move!");
                IsiDeviceManager.EnableMotor(false);
                Thread.Sleep(500);
                IsiDeviceManager.EnableMotor(true);
                Thread.Sleep(500);
            }
            else
            {
                 Bitmap image = m_cameraManager.CaptureBMP();
                 Bitmap bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(1), 0);

                 BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                 Point _SpotLocation2 = new Point();
                 Point spotLocation2 = new Point();
                 // Weight of the chosen spot before moving, taken in a 12-pixel window centered on
                 // it, for comparison after the move.
                 double currentScore = GetWeight(data, result.X - 6, result.Y - 6, 12, ref _SpotLocation2, ref spotLocation2);
                 Logging.LogMessage("Find the Targe need to move in, it is at X: " + result.X + ", and Y: " + result.Y);
                 Point outOfHoleLocation2 = result;
                 
                 //// do the real move
                 BurrySpotEnhanced(outOfHoleLocation2, RollPPM, PitchPPM);
                 image = m_cameraManager.CaptureBMP();
                 bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(1), 0);
                 data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                 Point spotLocation3 = new Point();
                 // After the move, weight and location are taken from a 24-pixel window around the
                 // table center.
                 double afterScore = GetWeight(data, table_center_X-12, table_center_Y-12, 24, ref _SpotLocation2, ref spotLocation3);
                 // distance is how far the spot was from the center; distance2 is how far the new
                 // central spot lies from the old position. Example: center (256,256), old spot
                 // (266,256) and new spot (257,255) give 10 and ≈9.06, a difference of ≈0.94.
                 double distance = Math.Sqrt(Math.Pow((double)(table_center_X - spotLocation2.X), 2) + Math.Pow((double)(table_center_Y - spotLocation2.Y), 2));
                 double distance2 = Math.Sqrt(Math.Pow((double)(spotLocation3.X - spotLocation2.X), 2) + Math.Pow((double)(spotLocation3.Y - spotLocation2.Y), 2));
                 double distanceDiff = Math.Abs(distance - distance2);
                 double scoreDiff = afterScore < currentScore ? (afterScore / currentScore) : (currentScore / afterScore);
                 Logging.LogMessage("Verify to see the table miss, weight similar Percentage " + scoreDiff.ToString("0.00") + ", distance diff: " + distanceDiff.ToString("0.00"));
                 // When the weight is at least 70 % similar and the distances differ by 3 pixels
                 // or less, the spot now near the center is moved once more. This second move is
                 // skipped when shrink_the_zone is set.
                 if (scoreDiff * 100 >= 70 && distanceDiff <= 3 && ALRELIA.GP.Common.Config.shrink_the_zone == false)
                 {
                     Logging.LogMessage("Table miss detecte, Find the Targe need to move in, it is at X: " + spotLocation3.X + ", and Y: " + spotLocation3.Y);
                     BurrySpotEnhanced(spotLocation3, RollPPM, PitchPPM);
                 }
            }

        }

        /// <summary>
        /// Keeps each source point that has at least one against point whose offset (against minus
        /// source) lies inside the inclusive X and Y ranges. The break adds each source point at
        /// most once, and order is preserved. An empty source or against list yields an empty
        /// result.
        /// </summary>
        private List<Point> FilterTheBlob(List<Point> sourceList, Point[] againstList, int x_diff_min, int x_diff_max, int y_diff_min, int y_diff_max)
        {
            List<Point> resultSpot = new List<Point>();
            foreach (Point spt in sourceList)
            {
                foreach (Point pt in againstList)
                {
                    if (pt.Y - spt.Y <= y_diff_max && pt.Y - spt.Y >= y_diff_min && pt.X - spt.X <= x_diff_max && pt.X - spt.X >= x_diff_min)
                    {
                        resultSpot.Add(spt);
                        break;
                    }
                }
            }
            return resultSpot;
        }

        /// <summary>
        /// Euclidean pixel distance; (0,0) to (3,4) is 5.
        /// </summary>
        private double GetDistanceBetweenTwoSpot(Point spot1, Point spot2)
        {
            return Math.Sqrt(Math.Pow((double)(spot1.X - spot2.X), 2) + Math.Pow((double)(spot1.Y - spot2.Y), 2));
        }

        /// <summary>
        /// Copies the first byte of each 24-bit pixel (blue, in GDI+ byte order) into the caller's
        /// array row by row, then wraps that array as an 8-bit indexed bitmap. The array must be
        /// pinned by the handle and hold width × height bytes. The returned bitmap reads that
        /// memory directly, so the handle must stay allocated while the bitmap is used.
        /// </summary>
        private static Bitmap Create8bpp(Bitmap bm, ref GCHandle handle, byte[] array)
        {
            #region Create 8bpp
            int x, y;
            int width = bm.Width;
            int height = bm.Height;
            // The 8-bit stride equals the width, so the width must be a multiple of 4 for GDI+ to
            // accept it, as 512 is.
            int stride = width; //4 byte aligned data

            BitmapData bmData = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Logging.LogMessage("Bitmap Stride is:" + bmData.Stride);
            // The pointer advances 3 bytes per pixel with no per-row stride step, so the copy runs
            // continuously across rows. With width 512 a 24-bit row is 1536 bytes with no padding.
            // A negative stride walks backwards.
            int scanline = bmData.Stride < 0 ? -3 : 3;

            unsafe
            {
                byte* p = (byte*)(void*)bmData.Scan0;     //the first pixel
                int k = 0;

                try
                {
                    for (y = 0; y < height; y++)
                    {
                        for (x = 0; x < width; x++)
                        {
                            array[k] = *p;
                            p += scanline;
                            k++;
                        }

                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

            }
            bm.UnlockBits(bmData);
            IntPtr scan0 = handle.AddrOfPinnedObject();
            Bitmap bm2 = new Bitmap(width, height, stride, PixelFormat.Format8bppIndexed, (IntPtr)scan0);
            #endregion
            return bm2;
        }

        #region GetXYScore
        // Zero will be returned if there is no spot found
        public void GetXYScore(Bitmap currentBmp, ref double ScoreX, ref double ScoreY)
        {
            #region Conversion to 8bpp
            // Converts the frame to 8 bits in a pinned CropSize² buffer and counts blobs. Each
            // axis is then scored as spot count times how evenly blob widths (X) or heights (Y)
            // split between the two halves around pixel 256. Example: left widths 30 and right 20
            // give 20/30 ≈ 0.67, so with 12 objects ScoreX ≈ 8.
            byte[] bitmapByteArray = new byte[BitmapManager.CropSize * BitmapManager.CropSize]; //bitmap has to be 512x512

            GCHandle bitmapHandle = GCHandle.Alloc(bitmapByteArray, GCHandleType.Pinned);
            Bitmap bm8 = Create8bpp(currentBmp, ref bitmapHandle, bitmapByteArray);
            #endregion
            #region Obtain BLOBs present and put into List
            int spotCount;
            XYBlobCounter blobCounter = new XYBlobCounter();

            XYBlob[] blobs = blobCounter.GetXYBlobs(bm8);

            List<XYBlob> blobList = new List<XYBlob>();

            #region Check quardant
            int xCenter = 256;
            int yCenter = 256;
            int xLeftCounter = 0;
            int xRightCounter = 0;
            int yTopCounter = 0;
            int yBottomCounter = 0;
            foreach (XYBlob tmpBlob in blobs)
            {
                // Blobs one pixel wide or high are left out of the balance totals; the spot count
                // below comes from ObjectsCount, not from this filtered list.
                if (tmpBlob.Rect.Width > 1 && tmpBlob.Rect.Height > 1)
                {
                    blobList.Add(tmpBlob);
                    if (tmpBlob.Rect.X < xCenter)
                        xLeftCounter += tmpBlob.Rect.Width;
                    else
                        xRightCounter += tmpBlob.Rect.Width;
                    if (tmpBlob.Rect.Y < yCenter)
                        yTopCounter += tmpBlob.Rect.Height;
                    else
                        yBottomCounter += tmpBlob.Rect.Height;
                }
            }
            #endregion
            #region Compare number of spots each side
            // Each ratio is the smaller total over the larger, between 0 and 1; when only one side
            // has blobs the ratio is 0.
            double xComp = xLeftCounter < xRightCounter ? (double)xLeftCounter / (double)xRightCounter : (double)xRightCounter / (double)xLeftCounter;
            double yComp = yTopCounter < yBottomCounter ? (double)yTopCounter / (double)yBottomCounter : (double)yBottomCounter / (double)yTopCounter;
            spotCount = blobCounter.ObjectsCount;
            ScoreX = spotCount * xComp;
            ScoreY = spotCount * yComp;
            #endregion
            // The pinned buffer is released only after the 8-bit bitmap's last use.
            bitmapHandle.Free();
            #endregion
        }
        #endregion

        /// <summary>
        /// Stores two records and the shape category in static fields shared by all instances;
        /// adjustLaserPower later uses the category for tolerance.
        /// </summary>
        public static void SetGPRecord(SourceItem _dbItem, SourceItem _dbItem2, String shapeCat)
        {
            m_dbItem = _dbItem;
            m_dbItem2 = _dbItem2;
            m_shapeCat = shapeCat;
        }

        /// <summary>
        /// Returns the highest-scoring block among indices 0..index whose name contains no "1",
        /// which leaves out BR1 and BL1. It starts from blockList[0] and replaces only on a
        /// strictly higher score, so ties keep the earlier block.
        /// </summary>
        private static AutoAlignBlock GetWinner(int index, List<AutoAlignBlock> blockList)
        {
            AutoAlignBlock FinalBlock = blockList[0];

            for (int i = 0; i <= index; i++)
            {
                if (!blockList[i].Name.Contains("1"))
                {
                    AutoAlignBlock tmpBlock = blockList[i];
                    if (tmpBlock.Score > FinalBlock.Score)
                        FinalBlock = tmpBlock;
                }
            }

            return FinalBlock;
        }

        /// <summary>
        /// Moves the winner's spot onto its calibration spot, or onto the configured center when
        /// the block has no CalBlock. It fails with TableMissException when the winner's score or
        /// avgScore is below AA_MinMatchSegments, after restoring the configured laser power and
        /// power-cycling the motor.
        /// </summary>
        private static void BurrySpot(AutoAlignBlock FinalBlock, double avgScore)
        {
            if (FinalBlock.Score < AA_MinMatchSegments || avgScore < AA_MinMatchSegments)
            {
                Logging.LogMessage(" ***** ***** NO WINNERS, AUTO ALIGNMENT FAILED ***** ***** ");
                Thread.Sleep(AA_PauseInMilliSeconds * 2);
                IsiDeviceManager.SetLaserPower(int.Parse(ConfigurationManager.AppSettings["PowerLevel"].ToString()));
                IsiDeviceManager.EnableMotor(false);
                Thread.Sleep(250);
                IsiDeviceManager.EnableMotor(true);
                Thread.Sleep(250);
                throw new TableMissException("A Fendevo misalignment was detected. Please rotate the object in the instrument and try to recapture the Fendevo Image.  " +
                                             "If the misalignment persists, you will need to manually align the object by using the alignment pad and recapturing the image in “Manual” mode.");
            }


            float xCoord = float.Parse(ConfigurationManager.AppSettings["CenterPointX"].ToString());
            float yCoord = float.Parse(ConfigurationManager.AppSettings["CenterPointY"].ToString());

            if (FinalBlock.CalBlock != null)
            {
                xCoord = FinalBlock.CalBlock.RealSpotLocation.X;
                yCoord = FinalBlock.CalBlock.RealSpotLocation.Y;
            }

            double xdiff = FinalBlock.RealSpotLocation.X - xCoord;
            // Y is taken as reference minus spot, so it is positive when the spot lies above the
            // reference, since image rows grow downward.
            double ydiff = yCoord - FinalBlock.RealSpotLocation.Y;

            // With θ = pitch_roll_angele, X becomes 0.5·(dx/cos θ − dy/sin θ) and Y becomes
            // 0.5·(dy/cos θ + dx/sin θ). Example: at θ = 45°, dx = 10 and dy = 0 give both ≈ 7.07
            // pixels.
            double newXdiff = (xdiff * 0.5 / Math.Cos(pitch_roll_angele)) - (ydiff * 0.5 / Math.Sin(pitch_roll_angele));
            double newYdiff = (ydiff * 0.5 / Math.Cos(pitch_roll_angele)) + (xdiff * 0.5 / Math.Sin(pitch_roll_angele));

            Logging.LogMessage("Starting BurySpot()...");
            Logging.LogMessage(string.Format("calX offset = {0:0.000} calY offset = {1:0.000}", xCoord, yCoord));
            Logging.LogMessage(string.Format("x1 = {0:0.000} y1 = {1:0.000}", newYdiff, newXdiff));

            double RollPPM = AutoAlignManager.RollPPM;
            double PitchPPM = AutoAlignManager.PitchPPM;

            // The pixel components become steps by dividing by the pixels-per-step ratio, and
            // pitch is negated. Example: 7.07 / 1.5 ≈ 4.71 roll steps.
            double moveRoll = newYdiff / RollPPM;
            double movePitch = -newXdiff / PitchPPM;

            // Roll is cut toward zero to a multiple of 5, since % keeps the dividend's sign: 13.7
            // − 3.7 = 10 and −7.2 − (−2.2) = −5. With the example above, 4.71 becomes 0.
            if ((moveRoll % 5) != 0)
            {
                moveRoll -= (moveRoll % 5);
            }

            // The casts truncate toward zero, and in an unchecked context values outside −128..127
            // wrap instead of failing.
            sbyte p = (sbyte)movePitch;
            sbyte r = (sbyte)moveRoll;

            Logging.LogMessage(string.Format("MoveMotor to {0},{1}  PPMs is {2}x{3}", r, p, PitchPPM.ToString("0.00"), RollPPM.ToString("0.00")));
            Logging.LogMessage("Finished BurySpot()");
            IsiDeviceManager.EnableMotor(false);
            Thread.Sleep(300);
            IsiDeviceManager.EnableMotor(true);

            try
            {
                IsiDeviceManager.MoveMotor(r, p);
            }
            catch (IsiException e)
            {
                // Only an out-of-range message becomes TableMissException, after restoring laser
                // power and disabling the motor. With any other message, execution continues to
                // the pause below.
                if (e.Message.Contains("movement out of range"))
                {
                    Logging.LogException(e);
                    Thread.Sleep(500);
                    IsiDeviceManager.SetLaserPower(int.Parse(ConfigurationManager.AppSettings["PowerLevel"].ToString()));
                    IsiDeviceManager.EnableMotor(false);

                    throw new TableMissException("The motor movement is out of range. Please rotate the object in the instrument and try to recapture the Fendevo Image.");
                }
            }
            Thread.Sleep(1200);
        }

        /// <summary>
        /// Calls Compare on the block at index against every earlier block, nearest first; index 0
        /// compares against nothing.
        /// </summary>
        private static void CompareWithPrev(int index, List<AutoAlignBlock> blockList)
        {
            for (int i = index - 1; i >= 0; i--)
            {
                blockList[index].Compare(blockList[i]);
            }
        }

        /// <summary>
        /// Finds bright rectangles in the window whose corner is (tlx,tly), scoring each pixel as
        /// its first byte minus 128, so bytes above 128 add and darker ones subtract. For every
        /// pair of columns j1..j2 it sums the columns per row and runs a maximum-sum scan down the
        /// rows. A run that beats the best so far pushes the previous best's center into the list,
        /// and any other run with a positive sum adds its own center. A center is added only when
        /// it differs from the last added point by more than 1 pixel in both X and Y.
        /// </summary>
        public static unsafe Point[] GetSpotLocations(BitmapData bmData, int tlx, int tly, int bSize)
        {
            List<Point> pointArray = new List<Point>();
            int ptPtr = 0;
            int x, y, p1, p2, iBlobX, iBlobY, iMax, jMax, i, j1, j2, j3, maxiLeft, maxiRight, maxjTop, maxjBottom, best, jBlobY;
            int offset;
            byte* pixptr;
            // Rows and columns 1..bSize−1 past the corner are read, so the caller must keep tlx +
            // bSize − 1 and tly + bSize − 1 inside the locked 24-bit bitmap. Index 0 of the matrix
            // is never filled from pixels.
            int[,] matrix = new int[bSize, bSize];

            jMax = bSize - 1;
            iMax = bSize - 1;

            byte* ptr = (byte*)bmData.Scan0.ToPointer();
            maxiLeft = 0; maxiRight = 0; maxjTop = 0; maxjBottom = 0; best = -9999;

            for (j1 = 1; j1 <= jMax; j1++)
            {
                for (x = 1; x <= iMax; x++)
                {
                    // Clearing row j1−1 makes matrix[j1, x] hold just column j1. Each later j2
                    // adds one column, so matrix[j2, x] is the sum of columns j1..j2 on row x.
                    matrix[j1 - 1, x] = 0;
                }

                for (j2 = j1; j2 <= jMax; j2++)
                {
                    p1 = 0; p2 = -9999; iBlobX = 0; iBlobY = 0; jBlobY = 1; x = 1;

                    for (; x <= iMax; x++)
                    {
                        offset = bmData.Stride * (tly + x) + (tlx + j2) * 3; // bytes of each row, multiplied by the number of row offset from the point (0,0)
                        pixptr = ptr + offset; //Skip pixels horizontally 

                        // Example: a pixel byte of 200 adds 72, and a byte of 100 subtracts 28.
                        matrix[j2, x] = matrix[j2 - 1, x] + *pixptr - 128;
                        p1 = p1 + matrix[j2, x];

                        // p2 keeps the best run sum seen on these columns, iBlobX its last row and
                        // iBlobY its first row.
                        if (p1 > p2)
                        {
                            p2 = p1;
                            iBlobX = x;
                            iBlobY = jBlobY;
                        }

                        // A negative running sum is dropped, and the next run starts on the
                        // following row.
                        if (p1 < 0)
                        {
                            p1 = 0;
                            jBlobY = x + 1;
                        }
                    }

                    // The first positive best never pushes anything, because best starts at −9999;
                    // its center is saved only when a later run beats it or by the final block
                    // below.
                    if (p2 > best)
                    {
                        if (best > 0)
                        { // skip the previous location which was best
                            if (maxiLeft != 0 || maxiRight != 0 || maxjTop != 0 || maxjBottom != 0)
                            {
                                if (ptPtr > 0)
                                {
                                    //if point are in close two each other, consider the fisrt one only
                                    if (Math.Abs(tlx + (maxiLeft + maxiRight) / 2 - pointArray[ptPtr - 1].X) > 1 && Math.Abs(tly + (maxjTop + maxjBottom) / 2 - pointArray[ptPtr - 1].Y) > 1)
                                    {
                                        // Point coordinates are the window corner plus the middle
                                        // column and middle row, by integer division; columns
                                        // 10–13 and rows 20–22 give corner + (11, 21).
                                        pointArray.Add(new Point(tlx + (maxiLeft + maxiRight) / 2, tly + (maxjTop + maxjBottom) / 2));
                                        ptPtr++;
                                    }
                                }
                                else
                                {
                                    pointArray.Add(new Point(tlx + (maxiLeft + maxiRight) / 2, tly + (maxjTop + maxjBottom) / 2));
                                    ptPtr++;
                                }
                            }
                        }

                        best = p2;
                        maxiLeft = j1;
                        maxjTop = iBlobY;
                        maxiRight = j2;
                        maxjBottom = iBlobX;
                    }
                    else
                    {
                        if (p2 > 0)
                        {
                            if (j1 != 0 || j2 != 0 || iBlobY != 0 || iBlobX != 0)
                            {
                                if (ptPtr > 0)
                                {
                                    //if point are in close two each other, consider the fisrt one only
                                    if (Math.Abs(tlx + (j1 + j2) / 2 - pointArray[ptPtr - 1].X) > 1 && Math.Abs(tly + (iBlobY + iBlobX) / 2 - pointArray[ptPtr - 1].Y) > 1)
                                    {
                                        pointArray.Add(new Point(tlx + (j1 + j2) / 2, tly + (iBlobY + iBlobX) / 2));
                                        ptPtr++;
                                    }
                                }
                                else
                                {
                                    pointArray.Add(new Point(tlx + (j1 + j2) / 2, tly + (iBlobY + iBlobX) / 2));
                                    ptPtr++;
                                }
                            }
                        }
                    }
                }
            }

            // The last best rectangle is appended here if positive, using the same
            // more-than-1-pixel test against the last stored point; with no stored points it is
            // added directly.
            if (ptPtr > 0)
            {
                if (best > 0)
                {
                    if (Math.Abs(tlx + (maxiLeft + maxiRight) / 2 - pointArray[ptPtr - 1].X) > 1 && Math.Abs(tly + (maxjTop + maxjBottom) / 2 - pointArray[ptPtr - 1].Y) > 1)
                    {
                        pointArray.Add(new Point(tlx + (maxiLeft + maxiRight) / 2, tly + (maxjTop + maxjBottom) / 2));
                    }
                }
            }
            else
            {
                if (best > 0)
                {
                    pointArray.Add(new Point(tlx + (maxiLeft + maxiRight) / 2, tly + (maxjTop + maxjBottom) / 2));
                }
            }

            return pointArray.ToArray();
        }

        /// <summary>
        /// Runs the same maximum-sum rectangle search as GetSpotLocations but keeps only the single
        /// best rectangle. It returns the sum of (first byte − 128) over that rectangle and writes
        /// its center into _SpotLocation (relative to the window) and RealSpotLocation (frame
        /// coordinates). Example: a 3×3 patch of bytes 228 in a field of 128 scores 9 × 100 = 900
        /// and reports the patch's middle pixel. A window darker than 128 everywhere still returns
        /// its least negative single-row strip, so the weight can be negative.
        /// </summary>
        public static unsafe double GetWeight(BitmapData bmData, int tlx, int tly, int bSize, ref Point _SpotLocation, ref Point RealSpotLocation)
        {
            #region AA_Mod_2
            double best_weight = 0;
            int x = 0;
            int p1 = 0;
            int p2 = 0;
            int iBlobX = 0;
            int iBlobY = 0;
            int iMax = 0;
            int jMax = 0;
            int j1 = 0;
            int j2 = 0;
            int maxiLeft = 0;
            int maxiRight = 0;
            int maxjTop = 0;
            int maxjBottom = 0;
            int jBlobY = 0;
            int best = 0;
            int offset;
            byte* pixptr;
            // The work is about bSize³/2 pixel reads. Size 256 gives 255·256/2 = 32,640 column
            // pairs times 255 rows, about 8.3 million, so large windows are slow on every call.
            int[,] matrix = new int[bSize, bSize];

            jMax = bSize - 1;
            iMax = bSize - 1;

            byte* ptr = (byte*)bmData.Scan0.ToPointer();
            maxiLeft = 0;
            maxiRight = 0;
            maxjTop = 0;
            maxjBottom = 0;
            best = -9999;
            for (j1 = 1; j1 <= jMax; j1++)
            {
                for (x = 1; x <= iMax; x++)
                {
                    matrix[j1 - 1, x] = 0;
                }
                for (j2 = j1; j2 <= jMax; j2++)
                {
                    p1 = 0;
                    p2 = -9999;
                    iBlobX = 0;
                    iBlobY = 0;
                    jBlobY = 1;
                    x = 1;
                    for (; x <= iMax; x++)
                    {
                        offset = bmData.Stride * (tly + x) + (tlx + j2) * 3;
                        pixptr = ptr + offset;

                        matrix[j2, x] = matrix[j2 - 1, x] + *pixptr - 128;
                        p1 = p1 + matrix[j2, x];
                        if (p1 > p2)
                        {// within one small square in column, keep updated with max value
                            p2 = p1;
                            iBlobX = x;
                            iBlobY = jBlobY;
                        }
                        if (p1 < 0)
                        {
                            p1 = 0;
                            jBlobY = x + 1;
                        }

                    }
                    // Strictly greater keeps the first rectangle found on ties: the one with the
                    // smallest first column, then the smallest last column.
                    if (p2 > best)
                    {
                        best = p2;
                        maxiLeft = j1;
                        maxjTop = iBlobY;
                        maxiRight = j2;
                        maxjBottom = iBlobX;
                    }
                }
            }
            best_weight = best;

            // Centers use integer division, so rectangle columns 10–13 give 11.
            _SpotLocation.X = (maxiLeft + maxiRight) / 2;
            _SpotLocation.Y = (maxjTop + maxjBottom) / 2;

            // The real location adds the window corner, so a spot gives the same RealSpotLocation
            // whichever window found it.
            RealSpotLocation.X = tlx + _SpotLocation.X;
            RealSpotLocation.Y = tly + _SpotLocation.Y;
            #endregion
            return best_weight;
        }

        /// <summary>
        /// Moves the stage so the spot at RealSpotLocation goes to the configured center, but only
        /// when it lies within 20 pixels. Farther spots are logged and left without an error, so
        /// callers that capture afterwards see the same picture. Failures from moveSpot restore the
        /// configured laser power, disable the motor and are rethrown.
        /// </summary>
        private static void BurrySpotEnhanced(Point RealSpotLocation, double roll_ppm, double pitch_ppm)
        {
            Logging.LogMessage("Starting burry god... ");
            
            // These locals read configuration directly and hide the static table_center fields of
            // the same names.
            float table_center_X = float.Parse(ConfigurationManager.AppSettings["CenterPointX"].ToString());
            float table_center_Y = float.Parse(ConfigurationManager.AppSettings["CenterPointY"].ToString());
            Point start_spot_location = new Point(RealSpotLocation.X, RealSpotLocation.Y);
            Point destination = new Point(Convert.ToInt32(table_center_X), Convert.ToInt32(table_center_Y));
            Logging.LogMessage("Moving from X:" + start_spot_location.X + " Y:" + start_spot_location.Y + " to X:" + destination.X + " Y:" + destination.Y);
            // Example: spot (270,256) is 14 pixels from center (256,256) and is moved; (280,256),
            // at 24 pixels, is not.
            double distance = Math.Sqrt(Math.Pow((double)(start_spot_location.X - destination.X), 2) + Math.Pow((double)(start_spot_location.Y - destination.Y), 2));

            if (distance > 20)
            {
                Logging.LogMessage("Distance is too far, which is " + distance + ", give up action");
            }
            else
            {
                try
                {
                    moveSpot(start_spot_location, destination, roll_ppm, pitch_ppm);
                }
                catch (System.Exception exp)
                {
                    Logging.LogException(exp);
                    Thread.Sleep(500);
                    IsiDeviceManager.SetLaserPower(int.Parse(ConfigurationManager.AppSettings["PowerLevel"].ToString()));
                    IsiDeviceManager.EnableMotor(false);
                    throw exp;
                }
            }
        }

        /// <summary>
        /// Scans a fixed region of a full-size image for pixels with any channel below 115. One
        /// pass finds the smallest first index i (1200–1399) that has such a pixel, the other the
        /// smallest second index j (800–1199). Those two values are saved as the laser hole X and
        /// Y, in memory and in configuration. When no pixel qualifies, both stay 0 and 0 is saved.
        /// The ImageData arrays must reach index 1399 and 1199.
        /// </summary>
        public void GetPriLaserHolePosition(Bitmap src)
        {
            Bitmap new_bitmap = new Bitmap(src);
            ImageData imgdata = new ImageData();
            imgdata.FromBitmap(new_bitmap);
          
            int r, g, b;
            Point up_left = new Point();
            Point down_left = new Point();

            bool findleftup = false;
            bool findleftdown = false;

            // Get Left Down
            for (int i = 1200; i < 1400; i++)
            {
                if (findleftdown)
                {
                    break;
                }
                for (int j = 800; j < 1200; j++)
                {
                    r = imgdata.R[i, j];
                    g = imgdata.G[i, j];
                    b = imgdata.B[i, j];
                    if (r < 115 || g < 115 || b < 115)
                    {
                        down_left.X = i;
                        down_left.Y = j;
                        findleftdown = true;
                        break;
                    }
                }
                if (findleftdown)
                {
                    break;
                }
            }

            // Get Left Up
            for (int j = 800; j < 1200; j++)
            {
                if (findleftup)
                {
                    break;
                }
                for (int i = 1200; i < 1400; i++)
                {
                    r = imgdata.R[i, j];
                    g = imgdata.G[i, j];
                    b = imgdata.B[i, j];
                    if (r < 115 || g < 115 || b < 115)
                    {
                        up_left.X = i;
                        up_left.Y = j;
                        findleftup = true;
                        break;
                    }
                }
                if (findleftup)
                {
                    break;
                }
            }

            Config.PriLaserHole_X = down_left.X;
            Config.PriLaserHole_Y = up_left.Y;
            Settings.SaveConfig("PriCameraLaserHoleX", Config.PriLaserHole_X.ToString());
            Settings.SaveConfig("PriCameraLaserHoleY", Config.PriLaserHole_Y.ToString());
        }

        /// <summary>
        /// Converts a pixel move from start to destination into roll and pitch steps with the same
        /// rotation as BurrySpot, then sends one relative MoveMotor and waits 1200 ms. dx is start
        /// minus destination and dy is destination minus start, because the row axis grows
        /// downward.
        /// </summary>
        private static void moveSpot(Point start, Point destination, double roll_ppm, double pitch_ppm)
        {
            float destX = destination.X;
            float destY = destination.Y;

            double dx = start.X - destX; 
            double dy = destY - start.Y;

            double newXdiff = (dx * 0.5 / Math.Cos(pitch_roll_angele)) - (dy * 0.5 / Math.Sin(pitch_roll_angele));
            double newYdiff = (dy * 0.5 / Math.Cos(pitch_roll_angele)) + (dx * 0.5 / Math.Sin(pitch_roll_angele));

            Logging.LogMessage("Starting moveSpot... ");
            Logging.LogMessage(string.Format("Start X = {0:0.000} Y = {1:0.000}", start.X, start.Y));
            Logging.LogMessage(string.Format("Destination X = {0:0.000} Y = {1:0.000}", destX, destY));
            Logging.LogMessage(string.Format("Roll Pitch Angel in Double = {0:0.000}, using Math formular calculate out:", pitch_roll_angele));
            Logging.LogMessage(string.Format("Roll Need to Move = {0:0.000} Pitch Need to Move = {1:0.000}",  newYdiff, newXdiff));
            
            double RollPPM = roll_ppm;
            double PitchPPM = pitch_ppm;

            double moveRoll = newYdiff / RollPPM;

            // The sbyte cast below truncates the quotient, but a remainder above 0.6 of a step
            // adds one step first. Example: 7.07 / 1.5 ≈ 4.71 with remainder 1.07 / 1.5 ≈ 0.71
            // becomes 5.71, a move of 5; 6.6 / 1.5 = 4.4 with remainder 0.4 gives 4. Negative
            // values mirror this, so −4.71 becomes −5.
            if ((newYdiff % RollPPM)/ RollPPM > 0.6)
                moveRoll++;
            if ((newYdiff % RollPPM) / RollPPM < -0.6)
                moveRoll--;

            double movePitch = -newXdiff / PitchPPM; 

            if ((-newXdiff % PitchPPM) / PitchPPM > 0.6)
                movePitch++;
            if ((-newXdiff % PitchPPM) / PitchPPM < -0.6)
                movePitch--;

            sbyte p = (sbyte)movePitch;
            sbyte r = (sbyte)moveRoll;

            Logging.LogMessage(string.Format("MoveMotor to Roll {0}, Pitch {1} , Roll PPM {3} Pitch PPM {2}", r, p, PitchPPM.ToString("0.000"), RollPPM.ToString("0.000")));
            Logging.LogMessage(" *** Finished moveSpot *** ");
            try
            {
                IsiDeviceManager.MoveMotor(r, p); //r = horizontal p = vertical
            }
            catch (System.Exception exp)
            {
                // Any failure restores the configured laser power and disables the motor. An
                // out-of-range message becomes TableMissException; other exceptions are rethrown.
                Logging.LogException(exp);
                Thread.Sleep(500);
                IsiDeviceManager.SetLaserPower(int.Parse(ConfigurationManager.AppSettings["PowerLevel"].ToString()));
                IsiDeviceManager.EnableMotor(false);
                if (exp.Message.Contains("movement out of range"))
                {
                    throw new TableMissException("The motor movement is out of range. Please rotate the object in the instrument and try to recapture the Fendevo Image.");
                }
                throw exp;
            }
            Thread.Sleep(1200);
        }

        /// <summary>
        /// Same conversion as moveSpot but with a 0.62 rounding limit, after which both step counts
        /// are negated, so the stage moves opposite to moveSpot for the same points. Example: 4.71
        /// rounds to 5.71 and becomes −5.
        /// </summary>
        private static void moveSpotReverse(Point start, Point destination, double roll_ppm, double pitch_ppm)
        {
            float destX = destination.X;
            float destY = destination.Y;

            double dx = start.X - destX;
            double dy = destY - start.Y;

 
            double newXdiff = (dx * 0.5 / Math.Cos(pitch_roll_angele)) - (dy * 0.5 / Math.Sin(pitch_roll_angele));
            double newYdiff = (dy * 0.5 / Math.Cos(pitch_roll_angele)) + (dx * 0.5 / Math.Sin(pitch_roll_angele));

            Logging.LogMessage("Starting moveSpot... ");
            Logging.LogMessage(string.Format("Start X = {0:0.000} Y = {1:0.000}", start.X, start.Y));
            Logging.LogMessage(string.Format("Destination X = {0:0.000} Y = {1:0.000}", destX, destY));
            Logging.LogMessage(string.Format("x1 = {0:0.000} y1 = {1:0.000}", newYdiff, newXdiff));



            double RollPPM = roll_ppm;
            double PitchPPM = pitch_ppm;

            double moveRoll = newYdiff / RollPPM;

            if ((newYdiff % RollPPM) / RollPPM > 0.62)
                moveRoll++;
            if ((newYdiff % RollPPM) / RollPPM < -0.62)
                moveRoll--;

            double movePitch = -newXdiff / PitchPPM;

            if ((-newXdiff % PitchPPM) / PitchPPM > 0.62)
                movePitch++;
            if ((-newXdiff % PitchPPM) / PitchPPM < -0.62)
                movePitch--;

            moveRoll = moveRoll * (-1);
            movePitch = movePitch * (-1);

            sbyte p = (sbyte)movePitch;
            sbyte r = (sbyte)moveRoll;

            Logging.LogMessage(string.Format("MoveMotor to {0},{1}  PPMs is {2}x{3}", r, p, PitchPPM.ToString("0.000"), RollPPM.ToString("0.000")));
            Logging.LogMessage(" *** Finished moveSpot *** ");
            try
            {
                IsiDeviceManager.MoveMotor(r, p);
            }
            catch (System.Exception exp)
            {
                Logging.LogException(exp);
                Thread.Sleep(500);
                IsiDeviceManager.SetLaserPower(int.Parse(ConfigurationManager.AppSettings["PowerLevel"].ToString()));
                IsiDeviceManager.EnableMotor(false);
                if (exp.Message.Contains("movement out of range"))
                {
                    throw new TableMissException("The motor movement is out of range. Please rotate the object in the instrument and try to recapture the Fendevo Image.");
                }
                throw exp;
            }
            Thread.Sleep(1200);
        }

        /// <summary>
        /// Lists spots over pixels 11–499 and moves the first one more than 3 pixels from the
        /// configured center onto it, using the calibration ratios; a second capture repeats this
        /// with a 6-pixel limit. It ends with SetZeroPosition_Stage(true, true). Only the first
        /// qualifying spot in list order is used; if it is more than 20 pixels away,
        /// BurrySpotEnhanced leaves it and no other spot is tried.
        /// </summary>
        public void findTableCenter()
        {
            float calX = float.Parse(ConfigurationManager.AppSettings["CenterPointX"].ToString());
            float calY = float.Parse(ConfigurationManager.AppSettings["CenterPointY"].ToString());

            Logging.LogMessage(" *** Starting Find Table Center *** ");
            IsiDeviceManager.EnableMotor(true);

            LaserManager.SetPowerLevel(Settings.PowerLevel);
            Thread.Sleep(500);
            Point anotherLocation = new Point();

            Bitmap image = m_cameraManager.CaptureBMP();
            Bitmap bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(5), 0);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Point[] tmpPt = GetSpotLocations(data, 10, 10, 490);
            for (int i = 0; i < tmpPt.Length; i++)
            {
                // (0,0) entries are skipped.
                if (tmpPt[i].X != 0 || tmpPt[i].Y != 0)
                {
                    double distance = Math.Sqrt(Math.Pow((double)(tmpPt[i].X - calX), 2) + Math.Pow((double)(tmpPt[i].Y - calY), 2));

                    if (distance > 3)
                    {
                        anotherLocation.X = tmpPt[i].X;
                        anotherLocation.Y = tmpPt[i].Y;
                        BurrySpotEnhanced(anotherLocation, cal_RollPPM, cal_PitchPPM);
                        break;
                    }
                }
            }

            /*Second shot to check if any otherspot close to the target table spot*/
            image = m_cameraManager.CaptureBMP();
            bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(5), 0);
            data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            tmpPt = GetSpotLocations(data, 10, 10, 490);
            for (int i = 0; i < tmpPt.Length; i++)
            {
                if (tmpPt[i].X != 0 || tmpPt[i].Y != 0)
                {
                    double distance = Math.Sqrt(Math.Pow((double)(tmpPt[i].X - calX), 2) + Math.Pow((double)(tmpPt[i].Y - calY), 2));
                    if (distance > 6)
                    {
                        anotherLocation.X = tmpPt[i].X;
                        anotherLocation.Y = tmpPt[i].Y;
                        BurrySpotEnhanced(anotherLocation, cal_RollPPM, cal_PitchPPM);
                        break;
                    }
                }
            }

            IsiDeviceManager.SetZeroPosition_Stage(true, true);
        }

        /// <summary>
        /// Moves the given point to the center first, rounded with Math.Round (which sends 2.5 to
        /// 2). It then does one 6-pixel correction pass like the parameterless overload and ends
        /// with SetZeroPosition_Stage(true, true).
        /// </summary>
        public void findTableCenter(PointF start)
        {
            Logging.LogMessage("Find table center");
            float calX = float.Parse(ConfigurationManager.AppSettings["CenterPointX"].ToString());
            float calY = float.Parse(ConfigurationManager.AppSettings["CenterPointY"].ToString());

            Point anotherLocation = new Point();

            anotherLocation.X = (int)Math.Round(start.X);
            anotherLocation.Y = (int)Math.Round(start.Y);

            BurrySpotEnhanced(anotherLocation, cal_RollPPM, cal_PitchPPM);

            Bitmap image = m_cameraManager.CaptureBMP();

            Bitmap bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(5), 0);

            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            Point[] tmpPt = GetSpotLocations(data, 10, 10, 490);
            for (int i = 0; i < tmpPt.Length; i++)
            {
                if (tmpPt[i].X != 0 || tmpPt[i].Y != 0)
                {
                    double distance = Math.Sqrt(Math.Pow((double)(tmpPt[i].X - calX), 2) + Math.Pow((double)(tmpPt[i].Y - calY), 2));

                    if (distance > 6)
                    {
                        anotherLocation.X = tmpPt[i].X;
                        anotherLocation.Y = tmpPt[i].Y;
                        BurrySpotEnhanced(anotherLocation, cal_RollPPM, cal_PitchPPM);
                        break;
                    }
                }
            }
            IsiDeviceManager.SetZeroPosition_Stage(true, true);
        }

        /// <summary>
        /// Locks the whole bitmap as 24-bit, sums the first byte of each pixel in the w × h
        /// rectangle at (start_x, start_y), and unlocks it. The bitmap must not already be locked,
        /// which is why AutoAlign unlocks before calling, and the rectangle must lie inside the
        /// bitmap. A 26 × 26 zone totals at most 676 × 255 = 172,380.
        /// </summary>
        public static unsafe int calculateTotalBrightness(Bitmap bm, int start_x, int start_y, int w, int h)
        {
            int total_intensity = 0;
            BitmapData bmData = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Logging.LogMessage("Bitmap Stride is:" + bmData.Stride);
            int x;
            int lb_cutoff_x = start_x;
            int y;
            int lb_cutoff_y = start_y;


            unsafe
            {
                byte* p = (byte*)(void*)bmData.Scan0;     //the first pixel

                try
                {
                    for (y = 0; y < h; y++)
                    {
                        for (x = 0; x < w; x++)
                        {
                            int offset = bmData.Stride * (lb_cutoff_y + y) + (lb_cutoff_x + x) * 3;
                            byte* pixptr = p + offset;
                            total_intensity += *pixptr;
                        }
                    }
                }
                catch (Exception exp)
                {
                    Logging.LogException(exp);
                    throw exp;
                }
            }

            bm.UnlockBits(bmData);
            Logging.LogMessage(String.Format("Most center zone start point X offset = {0:0.000} Y offset = {1:0.000}", lb_cutoff_x, lb_cutoff_y));
            Logging.LogMessage("Zone size " + w.ToString() + "x" + h.ToString() + " pixels");
            return total_intensity;
        }

        /// <summary>
        /// Tries up to 16 relative moves, a ring at 4 steps then one at 6, capturing after each and
        /// measuring the brightest spot weight over the window at (165,165). A weight at or below
        /// −AA_RefineSpotWeightThreshold stops at that position. Otherwise the move is undone and
        /// rechecked, and a weight at or below the threshold after undoing stops at the start. Both
        /// stops call SetZeroPosition_Stage; if neither happens, the lowest-weight step is applied.
        /// Returns whether it stopped.
        /// </summary>
        private bool sixteen_steps_adjustment_by_weight(Point CurrentLocation)
        {
            int[][] mtr_step = new int[16][];
            int[] myarray = { 4, 0 }; mtr_step[0] = myarray;
            int[] myarray1 = { 4, -4 }; mtr_step[1] = myarray1;
            int[] myarray2 = { 0, -4 }; mtr_step[2] = myarray2;
            int[] myarray3 = { -4, -4 }; mtr_step[3] = myarray3;
            int[] myarray4 = { -4, 0 }; mtr_step[4] = myarray4;
            int[] myarray5 = { -4, 4 }; mtr_step[5] = myarray5;
            int[] myarray6 = { 0, 4 }; mtr_step[6] = myarray6;
            int[] myarray7 = { 4, 4 }; mtr_step[7] = myarray7;
            int[] myarray8 = { 6, 0 }; mtr_step[8] = myarray8;
            int[] myarray9 = { 6, -6 }; mtr_step[9] = myarray9;
            int[] myarray10 = { 0, -6 }; mtr_step[10] = myarray10;
            int[] myarray11 = { -6, -6 }; mtr_step[11] = myarray11;
            int[] myarray12 = { -6, 0 }; mtr_step[12] = myarray12;
            int[] myarray13 = { -6, 6 }; mtr_step[13] = myarray13;
            int[] myarray14 = { 0, 6 }; mtr_step[14] = myarray14;
            int[] myarray15 = { 6, 6 }; mtr_step[15] = myarray15;

            double best = 9999;
            int bestStep = -1;
            bool Stop = false;
            Point spotOffset = new Point();
            Point spotLocation = new Point();
            for (int i = 0; i < 16; i++)
            {
                if (cancelBtnHit) { throw new System.Exception("Operation was cancelled."); }
                int moveX = mtr_step[i][0];
                int moveY = mtr_step[i][1];
                IsiDeviceManager.MoveMotor((sbyte)moveX, (sbyte)moveY);

                Bitmap image = m_cameraManager.CaptureBMP();
                Bitmap bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(3), 0);
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                double Best_Weight = GetWeight(data, 165, 165, AA_BlockSize, ref spotOffset, ref spotLocation);
                bmp.UnlockBits(data);

                Logging.LogMessage("Step " + (i + 1).ToString() + ": Brightest Spot Weight " + Best_Weight.ToString());
                if (Best_Weight < best)
                {
                    best = Best_Weight;
                    bestStep = i;
                }
                // Each trial is undone before the next, so all 16 offsets are measured from the
                // same starting position.
                if (Best_Weight > -Config.AA_RefineSpotWeightThreshold)
                {
                    moveX = mtr_step[i][0] * (-1);
                    moveY = mtr_step[i][1] * (-1);

                    IsiDeviceManager.MoveMotor((sbyte)moveX, (sbyte)moveY);
                    image = m_cameraManager.CaptureBMP();
                    bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(3), 0);

                    data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                        ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    Best_Weight = GetWeight(data, 165, 165, AA_BlockSize, ref spotOffset, ref spotLocation);
                    bmp.UnlockBits(data);

                    Logging.LogMessage("Step " + (i + 1).ToString() + " moving back: brightest spot weight " + Best_Weight.ToString());
                    if (Best_Weight <= Config.AA_RefineSpotWeightThreshold)
                    {
                        i = -1;
                        Stop = true;
                        IsiDeviceManager.SetZeroPosition_Stage(true, true);
                        break;

                    }
                }
                else
                {
                    Stop = true;
                    IsiDeviceManager.SetZeroPosition_Stage(true, true);
                    break;
                }
            }

            /*Use the best weight step*/
            if (!Stop)
            {
                int moveX = mtr_step[bestStep][0];
                int moveY = mtr_step[bestStep][1];
                IsiDeviceManager.MoveMotor((sbyte)moveX, (sbyte)moveY);
            }

            return Stop;
        }

        #region Sixteen steps with bigger precision
        /// <summary>
        /// Same search with finer rings of 2 and 4 steps at laser power 510, judged by the center
        /// 26 × 26 total brightness against Config.AA_RefineIntensityThreshold. A total at or below
        /// it stops at the moved position; otherwise the move is undone and rechecked, stopping at
        /// the start when that total is at or below the threshold. Without a stop the darkest step
        /// is applied. Unlike the weight version, no zero position is set.
        /// </summary>
        private void sixteen_steps_adjustment_by_total_brightness(Point RealSpotLocation)
        {
            int[][] mtr_step = new int[16][];
            int[] myarray = { 2, 0 }; mtr_step[0] = myarray;
            int[] myarray1 = { 2, -2 }; mtr_step[1] = myarray1;
            int[] myarray2 = { 0, -2 }; mtr_step[2] = myarray2;
            int[] myarray3 = { -2, -2 }; mtr_step[3] = myarray3;
            int[] myarray4 = { -2, 0 }; mtr_step[4] = myarray4;
            int[] myarray5 = { -2, 2 }; mtr_step[5] = myarray5;
            int[] myarray6 = { 0, 2 }; mtr_step[6] = myarray6;
            int[] myarray7 = { 2, 2 }; mtr_step[7] = myarray7;
            int[] myarray8 = { 4, 0 }; mtr_step[8] = myarray8;
            int[] myarray9 = { 4, -4 }; mtr_step[9] = myarray9;
            int[] myarray10 = { 0, -4 }; mtr_step[10] = myarray10;
            int[] myarray11 = { -4, -4 }; mtr_step[11] = myarray11;
            int[] myarray12 = { -4, 0 }; mtr_step[12] = myarray12;
            int[] myarray13 = { -4, 4 }; mtr_step[13] = myarray13;
            int[] myarray14 = { 0, 4 }; mtr_step[14] = myarray14;
            int[] myarray15 = { 4, 4 }; mtr_step[15] = myarray15;

            IsiDeviceManager.SetLaserPower(510);

            double best = 9999999;
            int bestStep = -1;
            bool Stop = false;

            int total_intensity = 0;
            table_center_X = int.Parse(ConfigurationManager.AppSettings["CenterPointX"].ToString());
            table_center_Y = int.Parse(ConfigurationManager.AppSettings["CenterPointY"].ToString());

            for (int i = 0; i < 16; i++)
            {
                if (cancelBtnHit) { throw new System.Exception("Operation was cancelled."); }
                if (Stop == false)
                {
                    int moveX = mtr_step[i][0];
                    int moveY = mtr_step[i][1];

                    if ((Math.Abs(moveX) > 85) || (Math.Abs(moveY) > 85))
                        continue;

                    IsiDeviceManager.MoveMotor((sbyte)moveX, (sbyte)moveY);

                    Bitmap image = m_cameraManager.CaptureBMP();
                    Bitmap bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(1), 0);

                    total_intensity = calculateTotalBrightness(bmp, table_center_X - 13, table_center_Y - 13, 26, 26);    //Start with the table center; center the 26x26 zone in table center

                    Logging.LogMessage("Step " + (i + 1).ToString() + ": total brightness " + total_intensity.ToString());
                    if (total_intensity < best)
                    {
                        best = total_intensity;
                        bestStep = i;
                    }
                    if (total_intensity > Config.AA_RefineIntensityThreshold)
                    {
                        moveX = mtr_step[i][0] * (-1);
                        moveY = mtr_step[i][1] * (-1);

                        IsiDeviceManager.MoveMotor((sbyte)moveX, (sbyte)moveY);
                        image = m_cameraManager.CaptureBMP();
                        bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(1), 0);

                        total_intensity = calculateTotalBrightness(bmp, table_center_X - 13, table_center_Y - 13, 26, 26);    //Start with the table center; center the 26x26 zone in table center
                        Logging.LogMessage("Step " + (i + 1).ToString() + " moving back: total brightness " + total_intensity.ToString());
                        if (total_intensity <= Config.AA_RefineIntensityThreshold)
                        {
                            i = -1;
                            Stop = true;
                            break;
                        }
                    }
                    else
                    {
                        Stop = true;
                        break;
                    }
                }
            }

            /*Use the best total brightness step*/
            if (!Stop)
            {
                if (bestStep != -1)
                {
                    int moveX = mtr_step[bestStep][0];
                    int moveY = mtr_step[bestStep][1];

                    IsiDeviceManager.MoveMotor((sbyte)moveX, (sbyte)moveY);
                    Logging.LogMessage("Did not find the ideal situation, so move to the best situatuion : Step " + (bestStep + 1).ToString());
                }
            }
        }

        #endregion

        /// <summary>
        /// Pixels per step: the distance between two spots divided by the steps between them. It
        /// also sets pitch_roll_angele to atan(|dy| / |dx|) in radians, between 0 and π/2. Example:
        /// (300,170) and (310,200) over 20 steps give 31.6 / 20 ≈ 1.58 and atan(3) ≈ 71.6°. Equal X
        /// gives 90°; identical points give 0 and an angle of NaN.
        /// </summary>
        private static double GetPPM(Point pt1, Point pt2, double diagnolMove)
        {
            double Result = 0;
            Logging.LogMessage("Pt1.X" + pt1.X);
            Logging.LogMessage("Pt2.X" + pt2.X);
            Logging.LogMessage("pt1.Y" + pt1.Y);
            Logging.LogMessage("Pt2.Y" + pt2.Y);
            Result = (Math.Sqrt(Math.Pow((double)(pt1.X - pt2.X), 2) + Math.Pow((double)(pt1.Y - pt2.Y), 2)) / diagnolMove);

            pitch_roll_angele = Math.Atan((double)Math.Abs(pt1.Y - pt2.Y) / Math.Abs(pt1.X - pt2.X));
            return Result;
        }

        #region recordStagePosition
        /// <summary>
        /// Returns {roll, pitch} from the scanner after asking it to report status. If the report
        /// throws, the exception is logged and {0, 0} is returned, which looks the same as a real
        /// zero position.
        /// </summary>
        public static int[] recordStagePosition()
        {
            int[] pos = new int[2];
            try
            {
                ScannerManager.ReportMotorStatus();
            }
            catch (Exception exp)
            {

                Logging.LogException(exp);
                pos[0] = 0;
                pos[1] = 0;
                return pos;
            }

            pos[0] = ScannerManager.getRollPos();
            pos[1] = ScannerManager.getPitchPos();
            return pos;
        }

        /// <summary>
        /// Same for the X and Y motors.
        /// </summary>
        public static int[] recordXYMtrPosition()
        {
            int[] pos = new int[2];
            try
            {
                ScannerManager.ReportXYMotorStatus();
            }
            catch (Exception exp)
            {

                Logging.LogException(exp);
                pos[0] = 0;
                pos[1] = 0;
                return pos;
            }

            pos[0] = ScannerManager.getXMtrPos();
            pos[1] = ScannerManager.getYMtrPos();
            return pos;
        }
        #endregion

        /// <summary>
        /// Accepts the current score when it is higher or has dropped by less than 5 %. With
        /// previous 100, current 96 gives 0.04 and true, while current 94 gives 0.06 and false.
        /// Previous and current both 0 give NaN, so false.
        /// </summary>
        private static bool checkXYReturn(double currScore, double prevScore)
        {
            if (currScore > prevScore)
                return true;
            else
            {
                double diff = (prevScore - currScore) / prevScore;
                if (diff < 0.05)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Example: π/4 gives 45.
        /// </summary>
        public static double radiansToDegrees(double rad)
        {
            return rad * (180 / Math.PI);
        }

        /// <summary>
        /// Packs both items' shadows into byte arrays and counts matching blocks through the
        /// matching library. Returns that count as a percentage of the smaller AvgNbBlocks8,
        /// rounded half up and capped at 100. Example: 18 matches with averages 24 and 30 give 100
        /// × 18 / 24 = 75, plus 0.5, truncated to 75.
        /// </summary>
        public static int GetOneToOneScore_Yu(SourceItem srcItem, SourceItem dbItem)
        {
            int res = 0;
            int MatchingResult = 0;
            int matchingLevel = 0;
            int matchedCount = 0;
            byte[] shadows_unknown = GetBytes_yu(srcItem.shadowsList.ToArray());
            byte[] shadows_db = GetBytes_yu(dbItem.shadowsList.ToArray());

            res = ALRELIA.GP.GPMATCH.GPMATCH.Compare.Local_compareOneToOne(srcItem.raysList.ToArray(), dbItem.raysList.ToArray(), shadows_unknown, shadows_db, ref matchedCount, ref MatchingResult);

            matchingLevel = srcItem.AvgNbBlocks8 < dbItem.AvgNbBlocks8 ? (int)(100 * (float)res / srcItem.AvgNbBlocks8 + 0.5) : (int)(100 * (float)res / dbItem.AvgNbBlocks8 + 0.5);

            Logging.LogMessage(String.Format("MATCH %:NEW:{0}% ({1}/[{2}-{3}]) - #blobs.NbNeurons]", matchingLevel.ToString(), res.ToString(), srcItem.AvgNbBlocks8.ToString(), dbItem.AvgNbBlocks8.ToString()));

            if (matchingLevel > 100)
                matchingLevel = 100;

            return matchingLevel;
        }

        /// <summary>
        /// Writes each 64-bit element of every shadow's bits as 8 bytes, lowest byte first, one
        /// after another. The buffer holds Length × ShadowBytes bytes, so the writes stay inside it
        /// only while each shadow's bits take no more than ShadowBytes bytes.
        /// </summary>
        private static unsafe byte[] GetBytes_yu(Shadow[] buf_shadow)
        {
            byte[] bytes = new byte[buf_shadow.Length * Helper.ShadowBytes];

            fixed (byte* start = bytes)
            {
                byte* dst = start;
                for (int i = 0; i < buf_shadow.Length; i++)
                {
                    for (int j = 0; j < buf_shadow[i].bits.Length; j++)
                    {
                        *dst = (byte)buf_shadow[i].bits[j];
                        *(dst + 1) = (byte)(buf_shadow[i].bits[j] >> 8);
                        *(dst + 2) = (byte)(buf_shadow[i].bits[j] >> 16);
                        *(dst + 3) = (byte)(buf_shadow[i].bits[j] >> 24);

                        *(dst + 4) = (byte)(buf_shadow[i].bits[j] >> 32);
                        *(dst + 5) = (byte)(buf_shadow[i].bits[j] >> 40);
                        *(dst + 6) = (byte)(buf_shadow[i].bits[j] >> 48);
                        *(dst + 7) = (byte)(buf_shadow[i].bits[j] >> 56);
                        // Example: element 0x0102030405060708 is written as 08 07 06 05 04 03 02
                        // 01.
                        dst = dst + 8;
                    }
                }
            }
            return bytes;
        }
        #region Stone Location Recalculations
        /// <summary>
        /// Remeasures both ratios from four relative moves, (+45,0), (−90,0), (+45,+45) and
        /// (0,−90), leaving the stage at (0,−45) from where it began. The spots after the first two
        /// moves are 90 roll steps apart, and those after the last two are 90 pitch steps apart.
        /// Results between 0.65 and 0.9 update RollPPM, PitchPPM and configuration; anything else
        /// throws before changing them. cal_RollPPM and cal_PitchPPM in memory are not touched.
        /// </summary>
        public void recalculatePPM()
        {
            int[][] mtr_step = new int[4][];
            double[][] cal_result = new double[4][];

            int[] myarray = { 45, 0 }; mtr_step[0] = myarray;
            int[] myarray1 = { -90, 0 }; mtr_step[1] = myarray1;
            int[] myarray2 = { 45, 45 }; mtr_step[2] = myarray2;
            int[] myarray3 = { 0, -90 }; mtr_step[3] = myarray3;
            double[] myarray4 = { 0, 0 }; cal_result[0] = myarray4;
            double[] myarray5 = { 0, 0 }; cal_result[1] = myarray5;
            double[] myarray6 = { 0, 0 }; cal_result[2] = myarray6;
            double[] myarray7 = { 0, 0 }; cal_result[3] = myarray7;

            Point Tmp_Point = new Point();
            Point PositionPoint = new Point();
            Logging.LogMessage(" *** Starting recalculation of PPM Values *** ");
            try
            {
                LaserManager.SetPowerLevel(350);

                IsiDeviceManager.EnableMotor(true);

                for (int i = 0; i < 4; i++)
                {
                    Logging.LogMessage("Moving Motor to: ( " + mtr_step[i][0].ToString() + " , " + mtr_step[i][1].ToString() + " )");
                    IsiDeviceManager.MoveMotor((sbyte)mtr_step[i][0], (sbyte)mtr_step[i][1]);
                    Bitmap image = m_cameraManager.CaptureBMP();
                    Bitmap bmp = BitmapManager._ISiGetCropped(image, LaserManager.RawPowerLevel(3), 0);
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    // The spot search covers pixels 107–405 and runs right after the move, with no
                    // pause before the capture.
                    double Best_Weight = GetWeight(data, 106, 106, 300, ref Tmp_Point, ref PositionPoint);
                    cal_result[i][0] = PositionPoint.X;
                    cal_result[i][1] = PositionPoint.Y;
                    Logging.LogMessage("At iteration " + i.ToString() +": Spot Weight: " + Best_Weight.ToString() + " PositionX: " + cal_result[i][0].ToString() + " PositionY: " + cal_result[i][1].ToString());
                }
                // Example: spots (200,250) and (272,250) give 72 / 90 = 0.8, which is accepted.
                double tmp_RollPPM = Math.Sqrt(Math.Pow((cal_result[0][0] - cal_result[1][0]), 2) + Math.Pow((cal_result[0][1] - cal_result[1][1]), 2)) / 90;
                double tmp_PitchPPM = Math.Sqrt(Math.Pow((cal_result[2][0] - cal_result[3][0]), 2) + Math.Pow((cal_result[2][1] - cal_result[3][1]), 2)) / 90;
                Logging.LogMessage("RollPPM = " + tmp_RollPPM.ToString() + " PitchPPM = " + tmp_PitchPPM.ToString());

                if (tmp_RollPPM > 0.9 || tmp_RollPPM < 0.65 || tmp_PitchPPM > 0.9 || tmp_PitchPPM < 0.65)
                {
                    Logging.LogMessage("WARNING: Unexpected value for PixelsPerMotor. Config was NOT Updated");
                    throw new System.Exception("Calculated values for PPMs were out of range! RollPPM: " + RollPPM.ToString() + " PitchPPM: " + PitchPPM.ToString());
                }
                else
                {
                    RollPPM = tmp_RollPPM;
                    PitchPPM = tmp_PitchPPM;

                    Settings.SaveConfig("Calibration_RollPPM", RollPPM.ToString());
                    Settings.SaveConfig("Calibration_PitchPPM", PitchPPM.ToString());
                }
                
                LaserManager.SetPowerLevel(Settings.PowerLevel);
                Thread.Sleep(500);
                IsiDeviceManager.EnableMotor(false);
                
            }
            catch (Exception exp)
            {
                // Failures disable the motor and restore working power before rethrowing.
                Thread.Sleep(500);
                IsiDeviceManager.EnableMotor(false);
                LaserManager.SetPowerLevel(Settings.PowerLevel);
                Logging.LogException(exp);
                throw exp;
            }
        }
        #endregion

        /// <summary>
        /// Steps Settings.PowerLevel by one toward the power that gives targetNumSpots, re-counting
        /// spots after each change. It stops when the count is within MinSpotsDiff percent, after
        /// LaserAdjustCounter rounds, when the level turns back, or when the level leaves 1–64. The
        /// first count uses the current level without sending it to the laser.
        /// </summary>
        public void adjustLaserPower(int targetNumSpots)
        {
            Logging.LogMessage(" *** Running Laser Adjustment! *** ");
            int adjCntr = 0;
            int prev = 0;
            int prev2 = 0;
            int currentPwrLvl = Settings.PowerLevel;
            m_cameraManager.SetCameraSnapMode();
            Bitmap image = m_cameraManager.CaptureBMP();
            Bitmap bmp = BitmapManager._ISiProcessImage(image, LaserManager.RawPowerLevel(Settings.PowerLevel), 0);

            SourceItem srcItem = new SourceItem(bmp);
            srcItem.CalculateRects();
            srcItem.CreateAllShadows(Config.getTolerance(m_shapeCat));
            Thread.Sleep(500);
            Logging.LogMessage("Target Num Spots: " + targetNumSpots.ToString() + " current num spots = " + srcItem.AvgNbBlocks8.ToString());
            // Example: target 40 with 34 counted gives 100 × 6 / 40 = 15 %, so with MinSpotsDiff
            // 10 the loop raises the power.
            while ((adjCntr < Settings.LaserAdjustCounter) && (100 * Math.Abs((targetNumSpots - srcItem.AvgNbBlocks8)) / (double)targetNumSpots > Settings.MinSpotsDiff))
            {
                // Cancelling restores the live-view level, sends it to the laser, and throws.
                if (cancelBtnHit)
                {
                    Settings.PowerLevel = Settings.LiveViewPowerLevel;
                    LaserManager.SetPowerLevel(Settings.PowerLevel);
                    throw new System.Exception("Operation was cancelled.");
                }
                Logging.LogMessage("Laser Adjustment Counter = " + adjCntr.ToString());
                if (targetNumSpots > srcItem.AvgNbBlocks8)
                {
                    Settings.PowerLevel += 1;
                    Logging.LogMessage("Laser Power changed from " + (Settings.PowerLevel - 1).ToString() + " to " + Settings.PowerLevel.ToString());
                }
                else
                {
                    Settings.PowerLevel -= 1;
                    Logging.LogMessage("Laser Power changed from " + (Settings.PowerLevel + 1).ToString() + " to " + Settings.PowerLevel.ToString());
                }
                prev2 = prev;
                prev = currentPwrLvl;
                currentPwrLvl = Settings.PowerLevel;
                // prev2 equals the new level only when the last two steps went in opposite
                // directions. P → P+1 → P gives prev2 = P, so the loop stops at a level it has
                // already tried.
                if (prev2 == currentPwrLvl)
                {
                    Logging.LogMessage("Laser Adjustment: up-down detected... Current = " + currentPwrLvl.ToString() + " Previous = " + prev.ToString() + " Previous2 = " + prev2.ToString());
                    break;
                }
                // Clamping stores 1 or 64 in Settings and ends the loop without sending that level
                // to the laser.
                if (Settings.PowerLevel <= 0)
                {
                    Settings.PowerLevel = 1;
                    break;
                }
                else if (Settings.PowerLevel >= 65)
                {
                    Settings.PowerLevel = 64;
                    break;
                }
                LaserManager.SetPowerLevel(Settings.PowerLevel);
                image = m_cameraManager.CaptureBMP();
                bmp = BitmapManager._ISiProcessImage(image, LaserManager.RawPowerLevel(Settings.PowerLevel), 0);

                srcItem = new SourceItem(bmp);
                srcItem.CalculateRects();
                srcItem.CreateAllShadows(Config.getTolerance(m_shapeCat));
                Logging.LogMessage("New Num Spots: " + srcItem.AvgNbBlocks8.ToString());
                adjCntr++;
                Thread.Sleep(500);
            }
            Logging.LogMessage("Laser Adjustment complete! New Laser Power = " + Settings.PowerLevel.ToString() + " Target Num Spots = " + targetNumSpots.ToString() + " New Num Spots = " + srcItem.AvgNbBlocks8.ToString());
            Logging.LogMessage(" *** Laser Adjustment Ended *** ");
            Thread.Sleep(200);
            m_cameraManager.SetCameraStreamMode();
        }

        #region Calibrate LaserandXY
        /// <summary>
        /// Zooms in and shows the calibration stone dialog; the rest runs only on OK. It then zooms
        /// out, captures at working power, counts spots and writes a pass or fail LaserMessage,
        /// which is how the outcome is reported. Counts below 15 are reported as too few before the
        /// configured range is checked, so for a configured minimum under 15 the range message
        /// never covers counts below 15.
        /// </summary>
        public void calibrateLaserandXYPosition()
        {
            LaserManager.SetPowerLevel(Settings.PowerLevel);
            m_cameraManager.ZoomIn(5.9f);
            DialogResult result = new CalibrationStoneForm().ShowDialog();
            if(result == DialogResult.OK)
            {
                m_cameraManager.ZoomOut(1.9f);
                ShowCalibrationRecord = true;
                int calLaserCountMin = int.Parse(System.Configuration.ConfigurationManager.AppSettings["LaserCalibrationMinSpot"].ToString());
                int calLaserCountMax = int.Parse(System.Configuration.ConfigurationManager.AppSettings["LaserCalibrationMaxSpot"].ToString());
                // MinSpots is forced to 0 for this count and restored at the end, even after an
                // error, since the catch does not rethrow.
                int minSpots = Config.MinSpots; Config.MinSpots = 0;
                bool failed = false;
                try
                {
                    m_cameraManager.SetCameraSnapMode();
                    Bitmap image = m_cameraManager.CaptureBMP();
                    //Initialize Source Item at Full Power for the Look at, this is just to get the spot count
                    Bitmap bmp = BitmapManager._ISiProcessImage(image, LaserManager.RawPowerLevel(Settings.PowerLevel), 0);
                    SourceItem srcItem = new SourceItem(bmp);
                    srcItem.CalculateRects();
                    srcItem.CreateAllShadows(0);
                    if (!Directory.Exists("C:\\Fendevo\\temp\\")) Directory.CreateDirectory("C:\\Fendevo\\temp\\");
                    // The capture is saved under a name built from the short date with '/'
                    // replaced by '-', so runs on the same day write to the same file name.
                    image.Save("C:\\Fendevo\\temp\\Calibration" + (DateTime.Now.ToShortDateString().Replace('/', '-')) + ".bmp", ImageFormat.Bmp);
                    if (srcItem.AvgNbBlocks8 < 15)
                    {
                        LaserMessage = "Laser Calibration produced too few reflections. It is possible the stone was not put in during calibration. " +
                                                  "Number Spots = " + srcItem.AvgNbBlocks8.ToString() + ". Ecpected ramge: " + calLaserCountMin + " - " + calLaserCountMax + ". Laser was kept at Laser Power 5.";
                        failed = true;
                    }
                    else if (srcItem.AvgNbBlocks8 > calLaserCountMax || srcItem.AvgNbBlocks8 < calLaserCountMin)
                    {
                        LaserMessage = "Laser Calibration produced an unexpected number of reflections. " +
                                                  "Number Spots = " + srcItem.AvgNbBlocks8.ToString() + ". Expected ramge: " + calLaserCountMin + " - " + calLaserCountMax + ". Laser was kept at Laser Power 5.";
                        failed = true;
                    }
                    else
                    {
                        LaserMessage = "Laser Calibration produced the correct number of reflections. " +
                                                  "Number Spots = " + srcItem.AvgNbBlocks8.ToString() + ". Expected ramge: " + calLaserCountMin + " - " + calLaserCountMax + ".";
                    }
                    m_cameraManager.SetCameraStreamMode();
                }
                catch (Exception e)
                {
                    LaserMessage = "Error during Laser Calibration: " + e.Message + "\n\nPossible Reason: Stone not placed in scanner.";
                    failed = true;
                    Logging.LogException(e);
                }
                // Working power is re-sent on every outcome after the dialog, including errors.
                IsiDeviceManager.SetLaserPower(Settings.PowerLevel);
                Config.MinSpots = minSpots;
            }
        }
        #endregion
        #endregion
    }
}
