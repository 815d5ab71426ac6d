/*
 * Locates a bright spot inside a square region of camera frames taken at set motor roll and pitch
 * positions, and checks detected spots against a calibration. Process or ProcessMT moves the
 * motor, captures and crops a frame, then finds the rectangle whose first-byte pixel values most
 * exceed a fixed threshold, and stores its weight and centre on the block. CompareTwoBlock and
 * Compare then test a pair of processed blocks in three ways. Their weights must be similar, and
 * the distance and line angle between their spots must match those between their calibration
 * blocks' spots. Compare also tallies passes in each block's Score, so blocks must be processed,
 * and calibration blocks filled in, before comparing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ALRELIA.GP.gpConfig;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// One detection region: its top-left corner in the cropped frame, the motor position used to
    /// view it, and the spot found there.
    /// </summary>
    class AutoAlignBlock
    {
        /// <summary>
        /// Centre of the found spot relative to the block's top-left corner; RealSpotLocation is
        /// this plus _blockLocation.
        /// </summary>
        private Point _SpotLocation = new Point();
        public string Name;
        public Point _blockLocation;
        public int _motor_pitch;
        public int _motor_roll;
        /// <summary>
        /// Sum of (pixel value minus threshold) over the best rectangle; set by GetMaxSubarrray, or
        /// from the return of AutoAlignManager.GetWeight in ProcessMT.
        /// </summary>
        public double SpotWeight;
        public Rectangle RealSpotRect = Rectangle.Empty;
        public Point RealSpotLocation = new Point();
        /// <summary>
        /// Number of passed Compare calls this block took part in; each pass adds one here and one
        /// on the other block.
        /// </summary>
        public int Score = 0;
        public int totalZoneBrightness = 0;

        /// <summary>
        /// Calibration block whose RealSpotLocation is the reference for the distance and angle
        /// tests; both blocks in a comparison need one, or those tests throw a
        /// NullReferenceException.
        /// </summary>
        public AutoAlignBlock CalBlock = null;

        private CameraManager m_CameraManager;

        /// <summary>
        /// Stores settings only; no motor or camera work happens until Process or ProcessMT.
        /// </summary>
        public AutoAlignBlock(string name, int locx, int locy, int motor_roll, int motor_pitch, AutoAlignBlock calBlock,
                              CameraManager a_CameraManager)
        {
            Name = name;
            _blockLocation = new Point(locx, locy);
            _motor_pitch = motor_pitch;
            _motor_roll = motor_roll;
            CalBlock = calBlock;

            m_CameraManager = a_CameraManager;
        }

        /// <summary>
        /// Static form of the three-part match test that returns the verdict instead of changing
        /// scores, and always uses the BL size margin whatever the block names.
        /// </summary>
        public static bool CompareTwoBlock(AutoAlignBlock targetBlock, AutoAlignBlock SourceBlock)
        {
            bool a_Result = false;
            double actualPercThreadhold = AutoAlignManager.AA_SizeMatchMarginPerc_BL;

            Logging.LogMessage("Comparing " + SourceBlock.Name + " and " + targetBlock.Name);

            bool _PosPassed = true;
            bool _WeightPassed = true;
            bool _DegreesPassed = true;

            // Comparing weight //
            double actualPerc = SourceBlock.SpotWeight < targetBlock.SpotWeight
                                    ? SourceBlock.SpotWeight/targetBlock.SpotWeight
                                    : targetBlock.SpotWeight/SourceBlock.SpotWeight;

            Logging.LogMessage(string.Format("Size diff {0:0.00}% .......", actualPerc));

            // actualPerc is the smaller weight over the larger, so 0 to 1 for positive weights;
            // scaled by 100 it is compared with a percentage margin, e.g. weights 800 and 1000
            // give 80, which fails a margin of 85.
            if ((actualPerc*100) < actualPercThreadhold)
            {
                _WeightPassed = false;
                Logging.LogMessage("FAILED SIZE MATCH ..................");
            }

            // Comparing Distance //
            double Calibration_DistInPixels = Math.Sqrt(
                Math.Pow((SourceBlock.CalBlock.RealSpotLocation.X - targetBlock.CalBlock.RealSpotLocation.X), 2) +
                Math.Pow((SourceBlock.CalBlock.RealSpotLocation.Y - targetBlock.CalBlock.RealSpotLocation.Y), 2));

            // Checks that the two spots keep the spacing their calibration blocks had: e.g.
            // calibration spots 100 px apart and current ones 94 px apart give distDiff 6, which
            // is tested against AA_DistanceMatchMargin.
            double actualDistance = Math.Sqrt(
                Math.Pow((SourceBlock.RealSpotLocation.X - targetBlock.RealSpotLocation.X), 2) +
                Math.Pow((SourceBlock.RealSpotLocation.Y - targetBlock.RealSpotLocation.Y), 2));

            double distDiff = Math.Abs(Calibration_DistInPixels - actualDistance);


            Logging.LogMessage(string.Format("Calibration_DistInPixels: {0:0.00} actualDistance: {1:0.00} Diff: {2:0.00}",
                                             Calibration_DistInPixels, actualDistance, distDiff));

            if (distDiff > AutoAlignManager.AA_DistanceMatchMargin)
            {
                _PosPassed = false;
                Logging.LogMessage("FAILED DISTANCE MATCH ..................");
            }

            double Calibration_X_Diff = targetBlock.CalBlock.RealSpotLocation.X - SourceBlock.CalBlock.RealSpotLocation.X;
            double Calibration_Y_Diff = targetBlock.CalBlock.RealSpotLocation.Y - SourceBlock.CalBlock.RealSpotLocation.Y;

            double actual_X_Diff = targetBlock.RealSpotLocation.X - SourceBlock.RealSpotLocation.X;
            double actual_Y_Diff = targetBlock.RealSpotLocation.Y - SourceBlock.RealSpotLocation.Y;

            // Atan of dy/dx gives the line's slope angle in -90..90 degrees, so the order and
            // direction of the pair don't matter: offsets (3,4) and (-3,-4) both give about 53.13;
            // a zero dx with non-zero dy gives ±90.
            double Calibration_Angle = RadianToDegree(Math.Atan(Calibration_Y_Diff/Calibration_X_Diff));
            double actual_Angle = RadianToDegree(Math.Atan(actual_Y_Diff/actual_X_Diff));

            double angleDiff = Math.Abs(actual_Angle - Calibration_Angle);

            Logging.LogMessage(string.Format("Angle diff {0:0.00}% .......", angleDiff));
            if (angleDiff > AutoAlignManager.AA_AngleMatchMarginDegrees)
            {
                _DegreesPassed = false;
                Logging.LogMessage("FAILED ANGLE MATCH ..................");
            }

            // All three tests must pass; each one is evaluated and logged even after an earlier
            // failure.
            if ((_PosPassed && (_WeightPassed != false) && _DegreesPassed))
            {
                a_Result = true;
            }

            return a_Result;
        }

        /// <summary>
        /// Applies the same three tests as CompareTwoBlock, but the size margin depends on this
        /// block's name and a pass raises Score on both blocks, so running it once per pair counts
        /// mutual matches.
        /// </summary>
        public void Compare(AutoAlignBlock targetBlock)
        {
            // Any block whose name contains the character 1 is left out of every comparison, and
            // its Score is unchanged here.
            if (this.Name.Contains("1") || targetBlock.Name.Contains("1"))
            {
                Logging.LogMessage("Skipping " + this.Name + " comparison with " + targetBlock.Name);
                return;
            }

            // Later checks win, so a name containing both MR and BL uses the BL margin; with none
            // of the four codes the margin stays 0 and the size test cannot fail for non-negative
            // weights.
            double actualPercThreadhold = 0;

            if (Name.Contains("MR"))
                actualPercThreadhold = AutoAlignManager.AA_SizeMatchMarginPerc_MR;
            if (Name.Contains("BR"))
                actualPercThreadhold = AutoAlignManager.AA_SizeMatchMarginPerc_BR;
            if (Name.Contains("BC"))
                actualPercThreadhold = AutoAlignManager.AA_SizeMatchMarginPerc_BC;
            if (Name.Contains("BL"))
                actualPercThreadhold = AutoAlignManager.AA_SizeMatchMarginPerc_BL;

            Logging.LogMessage("Comparing " + Name + " with " + targetBlock.Name);
            Logging.LogMessage("SpotWeight Threadhold is " + actualPercThreadhold);

            bool _PosPassed = true;
            bool _WeightPassed = true;
            bool _DegreesPassed = true;

            // Comparing weight //
            double actualPerc = SpotWeight < targetBlock.SpotWeight
                                    ? SpotWeight/targetBlock.SpotWeight
                                    : targetBlock.SpotWeight/SpotWeight;

            Logging.LogMessage(string.Format("Size diff {0:0.00}% .......", actualPerc));

            if ((actualPerc*100) < actualPercThreadhold)
            {
                _WeightPassed = false;
                Logging.LogMessage("FAILED SIZE MATCH ..................");
            }

            // Comparing Distance //

            double Calibration_DistInPixels = Math.Sqrt(
                Math.Pow((CalBlock.RealSpotLocation.X - targetBlock.CalBlock.RealSpotLocation.X), 2) +
                Math.Pow((CalBlock.RealSpotLocation.Y - targetBlock.CalBlock.RealSpotLocation.Y), 2));

            double actualDistance = Math.Sqrt(
                Math.Pow((RealSpotLocation.X - targetBlock.RealSpotLocation.X), 2) +
                Math.Pow((RealSpotLocation.Y - targetBlock.RealSpotLocation.Y), 2));

            double distDiff = Math.Abs(Calibration_DistInPixels - actualDistance);


            Logging.LogMessage(string.Format("Calibration_DistInPixels: {0:0.00} actualDistance: {1:0.00} Diff: {2:0.00}",
                                             Calibration_DistInPixels, actualDistance, distDiff));

            if (distDiff > AutoAlignManager.AA_DistanceMatchMargin)
            {
                _PosPassed = false;
                Logging.LogMessage("FAILED DISTANCE MATCH ..................");
            }

            double Calibration_X_Diff = targetBlock.CalBlock.RealSpotLocation.X - CalBlock.RealSpotLocation.X;
            double Calibration_Y_Diff = targetBlock.CalBlock.RealSpotLocation.Y - CalBlock.RealSpotLocation.Y;

            double actual_X_Diff = targetBlock.RealSpotLocation.X - RealSpotLocation.X;
            double actual_Y_Diff = targetBlock.RealSpotLocation.Y - RealSpotLocation.Y;

            // As in CompareTwoBlock, atan ignores direction, so only the line's slope is compared,
            // not which side the target lies on.
            double Calibration_Angle = RadianToDegree(Math.Atan(Calibration_Y_Diff/Calibration_X_Diff));
            double actual_Angle = RadianToDegree(Math.Atan(actual_Y_Diff/actual_X_Diff));

            double angleDiff = Math.Abs(actual_Angle - Calibration_Angle);

            Logging.LogMessage(string.Format("Angle diff {0:0.00}% .......", angleDiff));
            if (angleDiff > AutoAlignManager.AA_AngleMatchMarginDegrees)
            {
                _DegreesPassed = false;
                Logging.LogMessage("FAILED ANGLE MATCH ..................");
            }

            // Both scores rise together, which keeps the tallies symmetric across a pair.
            if ((_PosPassed && (_WeightPassed != false) && _DegreesPassed))
            {
                Score++;
                targetBlock.Score++;
            }
        }

        private static double RadianToDegree(double angle)
        {
            return angle*(180.0/Math.PI);
        }

        /// <summary>
        /// Handles one block on the calling thread: moves to this block's motor position, then
        /// captures, crops and scans. Returns false after logging any exception, otherwise true.
        /// </summary>
        public bool Process(string path)
        {
            bool _success = true;
            try
            {
                Logging.LogMessage(Name + ": Processing block ...." + _blockLocation.X + "x" + _blockLocation.Y);
                Logging.LogMessage(Name + ": Moving motor to ...." + _motor_roll + "x" + _motor_pitch);
                // Roll and pitch are cast to sbyte, so they are expected to fit in -128..127.
                IsiDeviceManager.MoveMotor((sbyte) _motor_roll, (sbyte) _motor_pitch);

                Bitmap raw = m_CameraManager.CaptureBMP();

                // Crops the raw frame using LaserManager.RawPowerLevel(1); the block coordinates
                // index into this cropped image, not the raw one.
                Bitmap trim = BitmapManager._ISiGetCropped(raw, LaserManager.RawPowerLevel(1), 0);

                // Locked as 24bpp read-only so GetMaxSubarrray can read pixels through Scan0 and
                // Stride; the lock must be released before the bitmap is disposed.
                BitmapData bmData = trim.LockBits(new Rectangle(0, 0, trim.Width, trim.Height),
                                                  ImageLockMode.ReadOnly,
                                                  PixelFormat.Format24bppRgb);

                Logging.LogMessage(Name + ": starting MaxSubarrray: Block location:" + _blockLocation.X + "x" +
                                   _blockLocation.Y);

                // Fills SpotWeight, RealSpotRect, _SpotLocation and RealSpotLocation on this
                // block.
                GetMaxSubarrray(bmData, _blockLocation.X, _blockLocation.Y,
                                AutoAlignManager.AA_BlockSize);

                trim.UnlockBits(bmData);

                Logging.LogMessage(Name + ": MaxSubarrray results: " + _SpotLocation.X + "x" + _SpotLocation.Y +
                                   " ... Weight: " + SpotWeight + " ..... Real Location:" + RealSpotLocation.X + "x" +
                                   RealSpotLocation.Y);

                raw.Dispose();
                trim.Dispose();

                // Forces collection of the frame bitmaps and pumps pending window messages before
                // the next block is handled.
                GC.Collect();
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return false;
            }

            return _success;
        }

        /// <summary>
        /// Processes every block in blockList rather than this one. Motor moves and captures run
        /// one after another on the calling thread, while each capture's cropping and spot search
        /// run on its own thread, overlapping with the next move. The method waits for all threads
        /// and always returns true.
        /// </summary>
        public bool ProcessMT(List<AutoAlignBlock> blockList, string path)
        {
            Thread[] _WorkingThreads = new Thread[blockList.Count];

            for (int _index = 0; _index < blockList.Count; _index++)
            {
                // A copy per iteration is needed because a for loop shares one index variable
                // across all closures; without it the threads could read a later or out-of-range
                // index.
                int currIndex = _index;

                Logging.LogMessage(blockList[currIndex].Name + ": Processing block ...." + blockList[currIndex]._blockLocation.X + "x" +
                                   blockList[currIndex]._blockLocation.Y);
                Logging.LogMessage(blockList[currIndex].Name + ": Moving motor to ...." + blockList[currIndex]._motor_roll + "x" +
                                   blockList[currIndex]._motor_pitch);
                IsiDeviceManager.MoveMotor((sbyte)blockList[currIndex]._motor_roll, (sbyte)blockList[currIndex]._motor_pitch);
                Bitmap raw = m_CameraManager.CaptureBMP();

                // Each thread writes only its own block's fields and disposes its own raw and
                // cropped bitmaps.
                _WorkingThreads[currIndex] = new Thread(delegate()
                                                            {
                                                                Bitmap trim = BitmapManager._ISiGetCropped(raw,
                                                                    LaserManager.RawPowerLevel(1), 0);

                                                                // With a non-empty path, the cropped frame is saved
                                                                // in that folder under the block's Name plus .bmp,
                                                                // and the folder is created if it does not exist.
                                                                if (!string.IsNullOrEmpty(path))
                                                                {
                                                                    if (!Directory.Exists(path))
                                                                        Directory.CreateDirectory(path);

                                                                    string _savefilename = path + "\\" + blockList[currIndex].Name + ".bmp";
                                                                    Logging.LogMessage(blockList[currIndex].Name + ":Saving bmp for test .... " +
                                                                                       _savefilename);
                                                                    trim.Save(_savefilename);
                                                                }

                                                                BitmapData bmData = trim.LockBits(new Rectangle(0, 0, trim.Width, trim.Height),
                                                                                                  ImageLockMode.ReadOnly,
                                                                                                  PixelFormat.Format24bppRgb);


                                                                Logging.LogMessage(blockList[currIndex].Name + ": starting MaxSubarrray: Block location:" +
                                                                                   blockList[currIndex]._blockLocation.X + "x" +
                                                                                   blockList[currIndex]._blockLocation.Y);

                                                                // Unlike Process, the spot search here is
                                                                // AutoAlignManager.GetWeight, which returns the
                                                                // weight and writes both locations through ref;
                                                                // RealSpotRect is not updated.
                                                                blockList[currIndex].SpotWeight = AutoAlignManager.GetWeight(bmData,
                                                                                                                             blockList[currIndex
                                                                                                                                 ]._blockLocation.X,
                                                                                                                             blockList[currIndex
                                                                                                                                 ]._blockLocation.Y,
                                                                                                                             AutoAlignManager.AA_BlockSize,
                                                                                                                             ref blockList[currIndex
                                                                                                                                 ]._SpotLocation,
                                                                                                                             ref blockList[currIndex
                                                                                                                                 ].RealSpotLocation);


                                                                trim.UnlockBits(bmData);
                                                                trim.Dispose();
                                                                raw.Dispose();

                                                                Logging.LogMessage(blockList[currIndex].Name + ": MaxSubarrray results: " +
                                                                                   blockList[currIndex]._SpotLocation.X + "x" +
                                                                                   blockList[currIndex]._SpotLocation.Y +
                                                                                   " ... Weight: " + blockList[currIndex].SpotWeight +
                                                                                   " ..... Real Location:" + blockList[currIndex].RealSpotLocation.X + "x" +
                                                                                   blockList[currIndex].RealSpotLocation.Y);
                                                            });

                _WorkingThreads[currIndex].Start();
                Application.DoEvents();
            }

            // Waits for every worker so all block results are set before the method returns.
            for (int i = 0; i < blockList.Count; i++)
            {
                if (_WorkingThreads[i].IsAlive)
                    _WorkingThreads[i].Join();
            }

            return true;
        }

        /// <summary>
        /// Get the subworray with the highest value
        /// </summary>
        /// <param name="bmData">24bpp image data</param>
        /// <param name="tlx">top left corner x</param>
        /// <param name="tly">top left corner y</param>
        /// <param name="bSize">block size</param>
        private unsafe void GetMaxSubarrray(BitmapData bmData, int tlx, int tly, int bSize)
        {
            // Finds the rectangle inside the block with the largest sum of (first byte of each
            // 24-bit pixel minus 128), so pixels above the threshold add and darker ones subtract.
            // It fixes a left column _x1, grows the right column _x, keeps per-row sums of the
            // columns between them, and runs a one-dimensional maximum-run search down those row
            // sums.
            int _y, _x1, _x, _toty;
            const int _threshold = 128;
            // Indices start at 1, so row 0 and column 0 of the block are never read; the block
            // must lie inside the locked image because pointer addresses are not bounds-checked.
            int _x2 = bSize - 1;
            int _y2 = bSize - 1;
            int[,] _partSums = new int[bSize, bSize];
            var _Image = (byte*) bmData.Scan0.ToPointer();


            int _maxX1 = 0, _maxY1 = 0, _maxX2 = 0, _maxY2 = 0, _maxSum = -9999;

            // Clearing the row sums at _x1 - 1 makes _partSums[_x, y] hold the total over columns
            // _x1.._x only.
            for (_x1 = 1; _x1 <= _x2; _x1++)
            {
                // M(i,0)=0 for all i
                for (_y = 1; _y <= _y2; _y++)
                    _partSums[_x1 - 1, _y] = 0;

                // elements (i,j) for j=m,m+1,...,n
                for (_x = _x1; _x <= _x2; _x++)
                {
                    // Running sum for the current downward run of rows, reset to zero when
                    // negative so a run never carries a loss forward.
                    _toty = 0;

                    int _colMax = -9999;

                    int _colY1 = 0;

                    int _colY2 = 0;

                    // Start row of the current run; copied into _colY1 only when the run sets a
                    // new best.
                    int _tempY1 = 1;

                    for (_y = 1; _y <= _y2; _y++)
                    {
                        // Byte offset of pixel (tlx+_x, tly+_y): the row times Stride plus three
                        // bytes per pixel; only the first of the three bytes is read.
                        int _pos = (tly + _y)*bmData.Stride + (tlx + _x)*3;

                        var _currentPixel = _Image + _pos;
                        _partSums[_x, _y] = _partSums[_x - 1, _y] + *_currentPixel - _threshold;

                        _toty = _toty + _partSums[_x, _y];

                        // Example with row sums -5, 10, -3, 8, -20: the run resets after -5, then
                        // the best grows to 10 at row 2 and to 15 at row 4, giving rows 2..4 with
                        // sum 15.
                        if (_toty > _colMax)
                        {
                            _colMax = _toty;
                            _colY2 = _y;
                            _colY1 = _tempY1;
                        }

                        if (_toty < 0)
                        {
                            _toty = 0;
                            _tempY1 = _y + 1;
                        }
                    }

                    // Keeps the best rectangle over all column pairs; ties keep the first one
                    // found.
                    if (_colMax > _maxSum)
                    {
                        _maxSum = _colMax;
                        _maxX2 = _x;
                        _maxY2 = _colY2;
                        _maxX1 = _x1;
                        _maxY1 = _colY1;
                    }
                }
            }

            // With a block size of 1 the loops never run, so the weight stays -9999 and the spot
            // sits at the block corner with zero size.
            SpotWeight = _maxSum;

            // Width and height are the differences of the inclusive end indices, so a spot
            // covering columns 3..8 gets width 5.
            RealSpotRect = new Rectangle(_blockLocation.X + _maxX1, _blockLocation.Y + _maxY1, (_maxX2 - _maxX1),
                                         (_maxY2 - _maxY1));

            // Midpoint with integer division, e.g. columns 3..8 give 5; the offsets are relative
            // to the block and are shifted into image coordinates below.
            _SpotLocation.X = (_maxX2 + _maxX1)/2;
            _SpotLocation.Y = (_maxY2 + _maxY1)/2;

            RealSpotLocation.X = _blockLocation.X + _SpotLocation.X;
            RealSpotLocation.Y = _blockLocation.Y + _SpotLocation.Y;
        }
    }
}
