using System;
using System.Linq;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Common;


namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// .Scanner Flow
    /// .Init Scanner
    /// </summary>
    public class ScannerManager
    {
        /// <summary>The nine views of a stone, as image indices.</summary>
        public enum Direction { CENTER = 0, TR, MR, BR, BC, BL, ML, TL, TC }



        internal static int XY_MinSpeed = 0;
        internal static int XY_MaxSpeed = 100;



        internal static int Gimble_MinSpeed = 0;
        internal static int Gimble_MaxSpeed = 20;



        /// <summary>
        /// Positions are cached from the last ReportMotorStatus or ReportXYMotorStatus reply. The
        /// get...Pos methods return these cached values, not live ones.
        /// </summary>
        private static int xDir = 0;
        private static int yDir = 0;
        private static int currentRollPos = 0;
        private static int currentPitchPos = 0;
        private static int currentXpos = 0;
        private static int currentYpos = 0;

        private static int currStageSpeed = 0;
        private static int currXYSpeed = 0;


        private static bool _mvarCalibrated = false;




        #region "Device Interface Methods"

        /// <summary>
        /// Get/Set scanner's serial number 
        /// </summary>
        public static string ScannerSerialNumber
        {
            get
            {
                return Settings.ScannerSerialNumber;
            }
            set
            {
                // Each assignment writes the configuration immediately via SaveConfig.
                Settings.ScannerSerialNumber = value;
                Settings.SaveConfig();
            }
        }
       /// <summary>
        /// Get/Set scanner's firmware version
       /// </summary>
        public static string FirmwareVersion
        {
            get
            {
                return Settings.ScannerFirmwareVersion;
            }
            set
            {
                // Also saved immediately on every assignment.
                Settings.ScannerFirmwareVersion = value;
                Settings.SaveConfig();
            }
        }

        
        /// <summary>
        ///  See if the device is properly calibrated.
        /// </summary>
        /// <returns>IsCalibrated</returns>
        internal static bool IsCalibrated()
        {
            return _mvarCalibrated;
        }
        /// <summary>
        ///  Sets whether the device is calibrated and, if so,
        ///  reads the scanner's properties.
        /// </summary>
        internal static void SetCalibrated(bool calibrated)
        {
            // The flag is set before the firmware query, so if GetScannerProperties throws, the
            // device still counts as calibrated.
            _mvarCalibrated = calibrated;
            if (calibrated)
                GetScannerProperties();
        }
        /// <summary>
        /// Pre-Reqs: IsCalibrated() must be true.
        /// Gets the revision string of the scanner.
        /// Can throw IsiException if there is a 
        /// communication problem with the scanner
        /// </summary>
        /// <returns>Revision of the scanner</returns>
        internal static string GetSWVersion()
        {
            string ret = "";
            // "24" is the hex code of '$' (0x24); the same pairing holds for '%' and "25", '&' and
            // "26", '#' and "23". The version is returned as the raw reply entry at index 4,
            // unparsed.
            PortManager.ExecuteCommand("$", 7, 4, "24", //'$'
                new System.Action(() =>
                {
                    throw new IsiException("Could not retrieve the firmware's version.");
                }),
                new System.Action<string[]>((responseData) =>
                {
                    // ret stays "" unless this callback runs.
                    ret  = responseData[4];
                })
            );
            return ret;
        }
        /// <summary>
        /// Update the properties which come from the scanner,
        /// like version number
        /// </summary>
        public static void GetScannerProperties()
        {
            // Sends a serial command and saves the config. Throws IsiException if the scanner does
            // not answer.
            FirmwareVersion = GetSWVersion();
        }
        /// <summary>
        /// We have connection problems in 02.06 software,
        /// So just close port and open it for a second time
        /// </summary>
        /// <remarks></remarks>
        public static void RefreshConnection()
        {


            // Does nothing unless calibrated. BeingPortRefresh is true only while the refresh runs
            // and is cleared on failure too; any exception is swallowed.
            try
            {
                if (_mvarCalibrated)
                {
                    Config.BeingPortRefresh = true;
                    PortManager.RefreshConnection();
                    Config.BeingPortRefresh = false;
                }
            }
            catch (Exception)
            {
                Config.BeingPortRefresh = false;
            }

        }

        /// <summary>
        /// Pre-Reqs: IsCalibrated() must be true.
        /// Gets the serial number of the scanner.
        /// Can throw IsiException if there is a 
        /// communication problem with the scanner,
        /// or even if the scanner has not been
        /// calibrated,
        /// </summary>
        /// <returns>Serial number of the scanner</returns>
        internal static string GetDeviceSerialNo()
        {

            string[] ret = new string[2];


            // Two fields are read, but only the one at index 5 is returned.
            PortManager.ExecuteCommand("%", 8, 4, "25", //'%'
                new System.Action(() =>
                {
                    throw new IsiException("Could not retrieve the serial number of the scanner.");
                }),
                new System.Action<string[]>((responseData) =>
                {
                    ret[0] = responseData[4];
                    ret[1] = responseData[5];
                })
            );
            return ret[1];
        }

        internal static void  InsureLidClosed()
        {
            try
            {
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("The lid on the Scanner must be closed." + System.Environment.NewLine + "Error message: " + ex.Message);
            }
     
        }


        /// <summary> Do we have Wavelet Laser to signal us</summary>
        public static bool CheckLaserStatus()
        {

            bool ret = false;
            try
            {
                // Bit 0x20 of the status decides: 0x2A has it set (true), 0x0A does not (false).
                int Status = ReportStatus();

                if ((Status & 0x20) != 0)  // Logic Board Wave Dither
                {
                    ret = true;
                }
                else
                { ret = false; }


               
            }
            catch (Exception ex)
            {
                // Any failure is shown in a message box and the method returns false. Callers
                // therefore cannot tell a failed query from the bit being clear.
                System.Windows.Forms.MessageBox.Show("The lid on the Scanner must be closed." + System.Environment.NewLine + "Error message: " + ex.Message);
            }

            return ret;
        }






        /// <summary>
        /// Pre-Reqs: IsCalibrated() must be true and a connection must be open.
        /// Requests a status update from the scanner.
        /// Can throw IsiException if there is a 
        /// communication problem with the scanner.
        /// </summary>
        /// <returns></returns>
        private static int ReportStatus()
        {

            int ret = 0;
            // IsiException passes through, and any other failure is wrapped in IsiException, so
            // callers need catch only that type.
            try
            {
                PortManager.ExecuteCommand("&", 7, 4, "26", //'&'
                    new System.Action(() =>
                    {
                        throw new IsiException("The scanner's response to the ReportStatus command is invalid.");
                    }),
                    new System.Action<string[]>((responseData) =>
                    {

                        // A single hex entry, e.g. "2A" gives 42.
                        ret = Convert.ToInt32(responseData[4], 16);
                    })
                );
            }
            catch (IsiException ex)
            {
                throw ex;

            }
            catch (Exception ex)
            {
                throw new IsiException("The scanner is not responding to commands.\r\n Command: ReportStatus \r\n" + ex.Message);

            }

            return ret;
        }


        /// <summary>
        /// Get Laser Power 
        /// </summary>
        internal static int GetLaserPower()
        {

            int ret = -1;
            try
            {
                PortManager.ExecuteCommand("#", 8, 4, "23", //'#'
                    new System.Action(() =>
                    {
                        throw new IsiException("Laser Level fail");
                    }),
                    new System.Action<string[]>((responseData) =>
                    {
                        // 16-bit little-endian value: entry 4 is the low byte and entry 5 the
                        // high. "34" and "12" give 0x1234 = 4660.
                        ret = Convert.ToInt32(responseData[5], 16) * 256 + Convert.ToInt32(responseData[4], 16);
                    })
                );
            }
            catch (IsiException ex)
            {
                throw ex;

            }
            catch (Exception ex)
            {
                throw new IsiException("The scanner is not responding to commands.\r\n Command: SetLaserState \r\n" + ex.Message);

            }

            return ret;
        }

        /// <summary>Enable or disable the gimble motors.</summary>
        /// <param name="enable">False to disable motors, true to enable motors.</param>
        /// <remarks></remarks>
        public static void EnableMotor(bool enable)
        {
            // A command is sent only when the requested state differs from the cached
            // Settings.GimbleMotorEnable. If the cache disagrees with the hardware, nothing is
            // sent.
            if (!(Settings.GimbleMotorEnable  == enable))
            {
                char on_off = (char)0;
                if (enable)
                    on_off = '\x1';

                // The second byte is 0x00 for off and 0x01 for on.
                PortManager.ExecuteCommand("0" + Convert.ToChar(on_off), 7, 5, "80", new System.Action(() =>
                {
                    throw new IsiException("Could not enable or disable motor");
                }));
                // Not reached if the command throws, so a failed command leaves the cached state
                // unchanged.
                Settings.GimbleMotorEnable = enable;

                 
            }
        }


        internal static void CenterStage(bool useOffsetXY)
        {
            try
            {

                Logging.LogMessage("Center Stage");
                // Cycles the motors off then on with 250 ms pauses, ending with them enabled
                // whatever the starting state. The off step sends a command only if the cache said
                // enabled.
                ScannerManager.EnableMotor(false);
                System.Threading.Thread.Sleep(250);
                ScannerManager.EnableMotor(true);
                System.Threading.Thread.Sleep(250);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            try
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }



        /// <summary>
        /// Controls move of stage in either roll or pitch direction
        /// </summary>
        /// <param name="r">Roll movement in the range of 
        /// X_(-4.5mm) Y_(4.5mm - up) Y_(-4.5mm - down) X_(4.5mm) Y_(0) steps representation of mm 1 step =  51.2 steps per mm. 41.38 steps in 5 degrees.</param>
        /// <param name="p">Yaw movement in the range of 
        ///  X_(-6.0mm) Y_(3.68mm - up CLOCK WISE) Y_(-3.68mm  - down COUNTER CLOCK WISE) X_(6.0mm) Y_(0)steps representation of mm 1 step =  51.2 steps per mm. 33.707 steps in 1 degree.</param>
        internal static void MoveMotor(sbyte r, sbyte p)
        {
            // With the motors disabled in the cache, the call does nothing and raises no error.
            if (Settings.GimbleMotorEnable)
            {
                // mtrGimbleTo takes pitch first, so p is passed as x and r as y.
                try
                {
                    // left/right motion in mm. 1 step =  51.2 steps per mm
                    // top/bot motion in mm. 1 step =  51.2 steps per mm
                    mtrGimbleTo(p, r);
                                      

                // Pauses Settings.MotorSleepTime ms after every move, which also paces repeated
                // pad moves from MoveMotorOnPad.
                System.Threading.Thread.Sleep(Settings.MotorSleepTime);

                }
                catch (Exception ex)
                {
                    throw ex;
                }

            }
        }


        /// <summary>
        /// Controls move of gimble in either roll or pitch direction
        /// </summary>
        /// <param name="r">Roll movement in the range of 
        /// X_(-4.5mm) Y_(4.5mm - up) Y_(-4.5mm - down) X_(4.5mm) Y_(0) steps representation of mm 1 step =  51.2 steps per mm. 41.38 steps in 5 degrees.</param>
        /// <param name="p">Yaw movement in the range of 
        ///  X_(-6.0mm) Y_(3.68mm - up CLOCK WISE) Y_(-3.68mm  - down COUNTER CLOCK WISE) X_(6.0mm) Y_(0) steps representation of mm 1 step =  51.2 steps per mm. 33.707 steps in 1 degrees.</param>
        internal static void MoveMotorOnPad(sbyte r, sbyte p)
        {
            // called when user uses the mouse/wacom pad to move the scanner

            try
            {
                MoveMotor(r, p);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Set's Stage Zero Position
        /// </summary>
        /// <param name="_SetRollAxis">Roll movement in the X Axis</param>
        /// <param name="_SetPitchAxis">Pitch movement in the Y Axis</param>
        internal static void SetZeroPosition_Stage(bool _SetRollAxis, bool _SetPitchAxis)
        {
            int _output = 0;

            // Axis mask: 1 is roll only, 2 pitch only, 3 both. With neither selected, no command
            // is sent.
            if (_SetRollAxis && !_SetPitchAxis) _output = 1;
            if (!_SetRollAxis && _SetPitchAxis) _output = 2;
            if (_SetRollAxis && _SetPitchAxis) _output = 3;
            if (_output == 0) return;
            PortManager.ExecuteCommand("5" + Convert.ToChar(_output) + Convert.ToChar(0), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could reset stage zero position ");
            }));

        }
        internal static void MoveToZeroPosition_Yaw()
        {
            PortManager.ExecuteCommand("C" + Convert.ToChar(0) + Convert.ToChar(0), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could bring Yaw back to zero position ");
            }));

        }

        public static void SetShippingMode_Status(bool status)
        {
            // true sends 0x01, false sends 0x00.
            PortManager.ExecuteCommand("e" + Convert.ToChar((status)?1:0), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Shipping Mode could not be set");
            }));            
        }

        /// <summary>
        /// Set's XY Zero Position
        /// </summary>
        /// <param name="_SetXAxis">Roll movement in the X Axis</param>
        /// <param name="_SetYAxis">Pitch movement in the Y Axis</param>
        internal static void SetZeroPosition_XY(bool _SetXAxis, bool _SetYAxis)
        {
            int _output = 0;

            // Same mask as SetZeroPosition_Stage: 1 is X, 2 is Y, 3 both; with none, nothing is
            // sent.
            if (_SetXAxis && !_SetYAxis) _output = 1;
            if (!_SetXAxis && _SetYAxis) _output = 2;
            if (_SetXAxis && _SetYAxis) _output = 3;
            if (_output == 0) return;
            PortManager.ExecuteCommand("@" + Convert.ToChar(_output) + Convert.ToChar(0), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could reset XY zero position ");
            }));

        }

        /// <summary>
        /// Controls gimble movement
        /// </summary>
        /// <param name="x">(Pitch) 100s(Clockwise) 1 step = 11.2421 (| a 30 = gtr 5deg.) 1 degree = 6.73469 steps  | a 10 = gtr 1.5 deg 1 deg = 6.73469 ??</param> 
        /// <param name="y">(Roll) 100s(Down) 1 step = 21.3931 (| a 15 = gtr 5deg.) 1 degree = 4.1379 steps | a 5 = gtr 1.20 deg 1 deg = 4.166667 ??</param>
        private static void mtrGimbleTo(sbyte x, sbyte y)
        {
            // Each sbyte is sign-extended and sent as a 16-bit little-endian pair: 5 becomes 05
            // 00, -5 becomes FB FF.
            byte _lx = (byte)(((Int32)(x)) & 0xFF);
            byte _hx = (byte)((((Int32)(x)) >> 8) & 0xFF);
            byte _ly = (byte)(((Int32)(y)) & 0xFF);
            byte _hy = (byte)((((Int32)(y)) >> 8) & 0xFF);
            PortManager.ExecuteCommand("d" + Convert.ToChar(_lx) + Convert.ToChar(_hx) + Convert.ToChar(_ly) + Convert.ToChar(_hy), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not move Gimble to position " + x.ToString() + " " + y.ToString() );

            }));

        }

        /// <summary>
        /// Controls Roll stage movement
        /// </summary>
        /// <param name="x">movement in the range of 1mm -  8.5mm (205.2) 5 degrees = 41.3793 steps = 1mm</param>
        private static void mtrRollTo(sbyte x)
        {
            // Same encoding as mtrGimbleTo: -3 goes out as FD FF.
            byte _lx = (byte)(((Int32)(x)) & 0xFF);
            byte _hx = (byte)((((Int32)(x)) >> 8) & 0xFF);

            PortManager.ExecuteCommand("1" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
             {
                 throw new IsiException("Could not ROLL stage to position " + x.ToString());

             }));

        }

        /// <summary>
        /// Controls Pitch stage movement
        /// </summary>
        private static void mtrPitchTo(sbyte y)
        {
            // Same encoding as mtrGimbleTo.
            byte _lx = (byte)(((Int32)(y)) & 0xFF);
            byte _hx = (byte)((((Int32)(y)) >> 8) & 0xFF);

            PortManager.ExecuteCommand("2" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
             {
                 throw new IsiException("Could not PITCH  stage to position " + y.ToString());

             }));

        }







        /// <summary>
        /// Controls Pri Camera Zoom movement
        /// </summary>
        internal static void MovePriCameraZoom(int r)
        {
            mtrPriZoomTo(r);
        }

        /// <summary>
        /// Controls Secondary Camera Zoom movement
        /// </summary>
        internal static void MoveSecondaryCameraZoom(int r)
        {
               mtrSecondaryZoomTo(r);
        }

        /// <summary>
        ///  Controls Pri Camera focus movement
        /// </summary>
        internal static void MovePriCamerafocus(int r)
        {
            mtrPrifocusTo(r);
        }

        /// <summary>
        /// Controls Secondary Camera Focus movement
        /// </summary>
        internal static void MoveSecondaryCamerafocus(int r)
        {
               mtrSecondaryfocusTo(r);
           
        }

        /// <summary>
        /// Controls Pri Camera IRIS movement
        /// </summary>
        internal static void MovePriCameraIRIS(int r)
        {
            mtrPriIRISTo(r);
        }

        /// <summary>
        /// Controls Secondary Camera IRIS movement
        /// </summary>
        internal static void MoveSecondaryCameraIRIS(int r)
        {
                mtrSecondaryIRISTo(r);
        }

        /// <summary>
        /// Controls Primary Camera Zoom movement
        /// </summary>
        private static void mtrPriZoomTo(int x)
        {
            // Only the low 16 bits of x are sent, low byte first. 300 gives 2C 01, -1 gives FF FF,
            // and 70000 wraps to 4464 (70 11).
            byte _lx = (byte)(x & 0xFF);
            byte _hx = (byte)((x >> 8) & 0xFF);

            PortManager.ExecuteCommand("S" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Move Pri Zoom to position " + x.ToString());

            }));
        }



        /// <summary>
        /// Controls Secondary Camera Zoom movement
        /// </summary>
        private static void mtrSecondaryZoomTo(int x)
        {

            // Same 16-bit little-endian encoding as mtrPriZoomTo; values above 65535 wrap.
            byte _lx = (byte)(x & 0xFF);
            byte _hx = (byte)((x >> 8) & 0xFF);

            PortManager.ExecuteCommand("\\" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Move Pri Zoom to position " + x.ToString());

            }));

        }

        /// <summary>
        /// Controls Primary Camera Focus movement
        /// </summary>
        private static void mtrPrifocusTo(int x)
        {
            // Same 16-bit little-endian encoding as mtrPriZoomTo.
            byte _lx = (byte)(x & 0xFF);
            byte _hx = (byte)((x >> 8) & 0xFF);

            PortManager.ExecuteCommand("T" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Move Pri Focus to position " + x.ToString());

            }));
        }


        /// <summary>
        /// Controls Secondary Camera Focus movement
        /// </summary>
        private static void mtrSecondaryfocusTo(int x)
        {
            // Same 16-bit little-endian encoding as mtrPriZoomTo.
            byte _lx = (byte)(x & 0xFF);
            byte _hx = (byte)((x >> 8) & 0xFF);

            PortManager.ExecuteCommand("]" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Move Sec Focus to position " + x.ToString());

            }));
        }




        /// <summary>
        /// Controls Primary Camera IRIS movement
        /// </summary>
        private static void mtrPriIRISTo(int x)
        {
            // Same 16-bit little-endian encoding as mtrPriZoomTo.
            byte _lx = (byte)(x & 0xFF);
            byte _hx = (byte)((x >> 8) & 0xFF);

            PortManager.ExecuteCommand("U" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Move Pri Iris to position " + x.ToString());

            }));
        }


        /// <summary>
        /// Controls Secondary Camera IRIS movement
        /// </summary>
        private static void mtrSecondaryIRISTo(int x)
        {
            // Same 16-bit little-endian encoding as mtrPriZoomTo.
            byte _lx = (byte)(x & 0xFF);
            byte _hx = (byte)((x >> 8) & 0xFF);

            PortManager.ExecuteCommand("^" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Move Sec Iris to position " + x.ToString());

            }));
        }

        internal static void SetMotorSpeed_Stage(int s)
        {
            // The speed goes as one byte. Convert.ToChar throws OverflowException for negative s,
            // and RS232Port.Send keeps only the low byte, so 300 goes out as 0x2C (44).
            PortManager.ExecuteCommand("A" + Convert.ToChar(s), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Set Stage Speed to " + s.ToString());

            }));
        }

        internal static void SetMotorSpeed_XY(int s)
        {
            // One speed byte, encoded as in SetMotorSpeed_Stage.
            PortManager.ExecuteCommand("B" + Convert.ToChar(s), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Set XY Speed to " + s.ToString());

            }));
        }





        internal static void SetMotorSpeed_Yaw(int s)
        {
            // One speed byte, encoded as in SetMotorSpeed_Stage.
            PortManager.ExecuteCommand("G" + Convert.ToChar(s), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Set Stage Speed to " + s.ToString());

            }));
        }

        internal static void SetMotorSpeed_DLA(int s)
        {
            // One speed byte, encoded as in SetMotorSpeed_Stage.
            PortManager.ExecuteCommand("L" + Convert.ToChar(s), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Set DLA Speed to " + s.ToString());

            }));
        }


        internal static void Restart()
        {

            PortManager.ExecuteCommand("'", 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Restart Fail");
            }));


        }



        /// <summary>Requests the gimble motor status from the scanner.</summary>
        /// <remarks></remarks>
        internal static void ReportMotorStatus()
        {

            int[] ret = new int[3];

            try
            {
                // The reply has 12 entries: roll comes from entries 4 (low) and 5 (high), pitch
                // from 7 and 8.
                PortManager.ExecuteCommand("3", 12, 4, "33", new System.Action(() =>
                {
                    throw new IsiException("Get Gimble Status fail");
                }),
                    new System.Action<string[]>((responseData) =>
                {
                    // Positions are decoded unsigned, 0..65535, with no sign extension. A reply of
                    // FB FF therefore reads as 65531, not -5.
                    ret[0] = Convert.ToInt32(responseData[5], 16) * 256 + Convert.ToInt32(responseData[4], 16);
                    ret[1] = Convert.ToInt32(responseData[8], 16) * 256 + Convert.ToInt32(responseData[7], 16);
                    ret[2] = Convert.ToInt32(responseData[6], 16);
                    currentRollPos = ret[0];
                    currentPitchPos = ret[1];




                })
                );
            }
            catch (IsiException ex)
            {
                throw ex;

            }
            catch (Exception ex)
            {
                throw new IsiException("The scanner is not responding to commands.\r\n Command: ReportStatus \r\n" + ex.Message);

            }
        }

        internal static void ReportXYMotorStatus()
        {
            int[] ret = new int[3];

            try
            {
                // Same layout as ReportMotorStatus: X from entries 4 and 5, Y from 7 and 8, both
                // unsigned.
                PortManager.ExecuteCommand("8", 12, 4, "38", new System.Action(() =>
                {
                    throw new IsiException("Get XY Status fail");
                }),
                    new System.Action<string[]>((responseData) =>
                {
                    ret[0] = Convert.ToInt32(responseData[5], 16) * 256 + Convert.ToInt32(responseData[4], 16);
                    ret[1] = Convert.ToInt32(responseData[8], 16) * 256 + Convert.ToInt32(responseData[7], 16);
                    ret[2] = Convert.ToInt32(responseData[6], 16);
                    currentXpos = ret[0];
                    currentYpos = ret[1];




                })
                );
            }
            catch (IsiException ex)
            {
                throw ex;

            }
            catch (Exception ex)
            {
                throw new IsiException("The scanner is not responding to commands.\r\n Command: ReportStatus \r\n" + ex.Message);

            }
        }


        /// <summary>
        /// Get Roll Motor Position
        /// </summary>
        public static int getRollPos()
        {
            return(currentRollPos);
        }

        /// <summary>
        /// Get Pitch Motor Position
        /// </summary>
        public static int getPitchPos()
        {
            return (currentPitchPos);
        }


        /// <summary>
        /// Get X Motor Position
        /// </summary>
        public static int getXMtrPos()
        {
            return (currentXpos);
        }

        /// <summary>
        /// Get Y Motor Position
        /// </summary>
        public static int getYMtrPos()
        {
            return (currentYpos);
        }

         
        /// <summary>
        /// Get XY Speed
        /// </summary>
        public static int getXYSpeed()
        {
            return (currXYSpeed);
        }

        /// <summary>
        /// Get Stage Speed
        /// </summary>
        public static int getStageSpeed()
        {
            return (currStageSpeed);
        }


        /// <summary>
        /// Controls DLA  movement
        /// </summary>
        internal static void mtrDLATo(int x)
        {
            byte _lx = (byte)(x & 0xFF);
            byte _hx = (byte)((x >> 8) & 0xFF);

            // Same 16-bit little-endian encoding as mtrPriZoomTo.
            PortManager.ExecuteCommand("I" + Convert.ToChar(_lx) + Convert.ToChar(_hx), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not move X to position " + x.ToString());

            }));
        }


        /// <summary>
        /// Save Secondary Camera Position
        /// </summary>
        internal static void SaveSecondaryCameraPos()
        {
            try
            {
                PortManager.ExecuteCommand("N", 7, 5, "80", new System.Action(() =>
                {
                    throw new IsiException("Save Secondary Camera Position Fail");


                }));
            }
            catch (IsiException ex)
            {
                throw ex;

            }
            catch (Exception ex)
            {
                throw new IsiException("The scanner is not responding to commands.\r\n Command: Save Secondary Camera Position \r\n" + ex.Message);

            }
        }

        internal static void SetPrimZoomSpeed_Stage(int s)
        {
            // One speed byte, encoded as in SetMotorSpeed_Stage.
            PortManager.ExecuteCommand("Y" + Convert.ToChar(s), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Set Pri Zoom Speed to " + s.ToString());

            }));
        }

        internal static void SetSecondaryZoomSpeed_Stage(int s)
        {
            // One speed byte, encoded as in SetMotorSpeed_Stage.
            PortManager.ExecuteCommand("b" + Convert.ToChar(s), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Set Sec Zoom to " + s.ToString());

            }));
        }


        internal static void SetPrimFocusSpeed_Stage(int s)
        {
            // One speed byte, encoded as in SetMotorSpeed_Stage.
            PortManager.ExecuteCommand("Z" + Convert.ToChar(s), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Set Pri focus to " + s.ToString());

            }));
        }

        internal static void SetSecondaryFocusSpeed_Stage(int s)
        {
            // One speed byte, encoded as in SetMotorSpeed_Stage.
            PortManager.ExecuteCommand("c" + Convert.ToChar(s), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not Set secondary focus Speed to " + s.ToString());

            }));
        }


        #endregion

    }

}
