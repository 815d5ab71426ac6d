/*
 * Gives the rest of the application one entry point to the scanner hardware. Most members are
 * static pass-throughs to ScannerManager, LaserManager or BitmapManager with no logic of their
 * own. The instance members hold the capture, auto-align and camera managers plus two imaging
 * controls, and use them for calibration, gem capture and COM port recovery. A static main form
 * reference, set through SetMainForm, is what RestartGPApplication and ExitGPApplication close, so
 * it must be set before either is called. Calibration state lives in ScannerManager and gates
 * capture.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Common;
using TIS.Imaging;

namespace ALRELIA.GP.gpIsiDevice
{
    public class IsiDeviceManager 
    {
        // We're keeping a reference to the main form here so we can close it
        // We don't want to just use MainForm since this is within the same
        // assembly. We'd get a circular reference.
        static System.Windows.Forms.Form mainForm;

        /// <summary>
        /// Assigned only in the constructor and shared with the calibration dialog and the capture
        /// call.
        /// </summary>
        private CaptureManager m_captureManager;
        private AutoAlignManager m_AutoAlignManager;
        private CameraManager m_cameraManager; // this should be the same as m_priControl.Tag. Some refactoring is needed to improve the abstraction
        private TIS.Imaging.ICImagingControl m_Pricontrol;
        private TIS.Imaging.ICImagingControl m_Seccontrol;
        public IsiDeviceManager(CameraManager theManager, CaptureManager captureManager, AutoAlignManager a_AutoAlignManager, TIS.Imaging.ICImagingControl Pricontrol, TIS.Imaging.ICImagingControl Seccontrol)
        {
            this.m_captureManager = captureManager;
            this.m_AutoAlignManager = a_AutoAlignManager;
            this.m_cameraManager = theManager;
            this.m_Pricontrol = Pricontrol;
            this.m_Seccontrol = Seccontrol;
        }

        /// <summary>
        /// Returns the pointer from BitmapManager as is.
        /// </summary>
        public static IntPtr GetDetectedLed()
        {
           return BitmapManager._ISiGetDetectedLed();
        }

        /// <summary>
        /// Continuous live capture is turned off before the modal calibration dialog opens. After
        /// the dialog closes, three steps follow only when ScannerManager reports success: the live
        /// view laser power is applied, the auto-align settings are reset to the current mode, and
        /// the calibrated event is raised. A failed calibration leaves all three untouched.
        /// </summary>
        public void ShowCalibration(bool firstRun)
        {
            m_Pricontrol.LiveCaptureContinuous = false;
            using (Calibrating calibrating = new Calibrating(firstRun, m_captureManager,m_AutoAlignManager, m_cameraManager, m_Pricontrol,m_Seccontrol))
                calibrating.ShowDialog();
            
            // Now set the power level
            // Don't replace this with this.set_PowerLevel. For some reason, that seems to be slower, and it screws up
            // our overlay.

            // 1. Check that it's been calibrated successfully
            if (IsiCalibrated())
            {
                SetLaserPower(Settings.LiveViewPowerLevel);
                // Reset the Automode
                AutoAlignManager.updateAutoAlignSettings(Settings.CurrentAutoAlignMode, null);
                // now pass the info up to the form!
                GPEvents.RaiseGPCalibratedEvent();
            }
        }
        
        public static void SetMainForm(System.Windows.Forms.Form mForm)
        {
            mainForm = mForm;
        }

        /// <summary>
        /// Reads the state that SetCalibrated writes through ScannerManager.
        /// </summary>
        public static bool IsiCalibrated()
        {
            return ScannerManager.IsCalibrated();
        }

        /// <summary>
        /// Throws ScannerNotCalibratedException before any hardware is touched, then captures at
        /// Settings.PowerLevel. A null result means CaptureManager aborted the capture and has
        /// already reported it.
        /// </summary>
        public System.Drawing.Image Fendevo(string shapeName, string shapeCatName , ref double SimulantScore, ref string SimulantMsg, ref int CaptureLaserPower, double weight)
        {
            if (!ScannerManager.IsCalibrated())
            {
                throw new ScannerNotCalibratedException();
            }

            return m_captureManager.CaptureFendevo(Settings.PowerLevel, shapeName, shapeCatName, ref SimulantScore, ref SimulantMsg, ref CaptureLaserPower, weight);    
        }

        public static void SetLaserPower(int powerlevel)
        {
            LaserManager.SetPowerLevel(powerlevel);
        }

        public static void TurnLaserOn()
        {
            LaserManager.TurnLaserOn();
        }

        public static void TurnLaserOFF()
        {
            LaserManager.TurnLaserOff();
        }

        /// <summary>
        /// Recovery runs in order: find the port, reread the scanner properties, refresh the video
        /// device, then ask for an empty scanner and recalibrate with firstRun false. An exception
        /// at any of these steps, calibration included, offers a restart on OK and exits the
        /// application on Cancel.
        /// </summary>
        public void AttemptCOMPortFix()
        {
            try
            {
                PortManager.DetectComPort();

                ScannerManager.GetScannerProperties();

                CameraManager.RefreshVideoDevice();

                DialogResult res = MessageBox.Show("System Recalibration is required. Please ensure there is no gem in the Fendevo Scanner and hit 'OK' to continue.", "Recalibration Required", MessageBoxButtons.OK);
                if (res == DialogResult.OK)
                    this.ShowCalibration(false);
            }
            catch (Exception ex)
            {
                DialogResult cmres = MessageBox.Show(null,"Error: " + ex.Message + "\nPlease ensure the Fendevo Scanner is connected and turned on. Restart the Application to try again", "Couldn't Detect Fendevo", MessageBoxButtons.OKCancel);
                if (cmres == DialogResult.OK)
                {
                    RestartGPApplication();
                }
                else
                {
                    ExitGPApplication();
                }
            }
        }

        /// <summary>
        /// AppRestarting is set before the main form closes, so it is already true during any close
        /// handling. If SetMainForm was never called, Close throws NullReferenceException.
        /// </summary>
        public static void RestartGPApplication()
        {
            Settings.AppRestarting = true;
            mainForm.Close();
            Application.Restart();
        }

        /// <summary>
        /// Closes the main form before exiting and, like a restart, needs SetMainForm to have been
        /// called first.
        /// </summary>
        public static void ExitGPApplication()
        {
            mainForm.Close();
            Application.Exit();
        }

        public static void SetCalibrated(bool calibrated)
        {
            ScannerManager.SetCalibrated(calibrated);
        }
       

        public static void InsureLidClosed()
        {
            ScannerManager.InsureLidClosed();
        }

        public static int GetLaserPower()
        {
            return ScannerManager.GetLaserPower();
        }

        public static void Restart()
        {
            ScannerManager.Restart();
        }

        public static void SetMotorSpeed_DLA(int s)
        {
            ScannerManager.SetMotorSpeed_DLA(s);
        }

        public static void SetSecondaryFocusSpeed_Stage(int s)
        {
            ScannerManager.SetSecondaryFocusSpeed_Stage(s);
        }

        public static void SaveSecondaryCameraPos()
        {
            ScannerManager.SaveSecondaryCameraPos();
        }

        public static void mtrDLATo(int x)
        {
            ScannerManager.mtrDLATo(x);
        }


        public static void SetSecondaryZoomSpeed_Stage(int s)
        {
            ScannerManager.SetSecondaryZoomSpeed_Stage(s);
        }


        public static void SetPrimZoomSpeed_Stage(int s)
        {
            ScannerManager.SetPrimZoomSpeed_Stage(s);
        }

        public static void SetPrimFocusSpeed_Stage(int s)
        {
            ScannerManager.SetPrimFocusSpeed_Stage(s);
        }

        

        /// <summary>
        /// Returns true unconditionally; the hardware is not queried.
        /// </summary>
        public static bool isMotorSupported()
        {
            return true;
        }
        public static String GetScannerSerialNumber()
        {
            return ScannerManager.ScannerSerialNumber ;
        }

        public static String GetFirmwareVersion()
        {
            return ScannerManager.FirmwareVersion ;
        }


        public static void ReportMotorStatus()
        {
            ScannerManager.ReportMotorStatus();
        }

        public static void ReportXYMotorStatus()
        {
            ScannerManager.ReportXYMotorStatus();
        }

        public static void EnableMotor(bool enbl)
        {
            ScannerManager.EnableMotor(enbl);
        }

        public static void CenterStage(bool useOffsetXY)
        {
            ScannerManager.CenterStage(useOffsetXY);
        }

        /// <summary>
        /// Both angles must lie between -90 and 90, or IsiException is thrown before the scanner is
        /// called. For example, r = 90 passes, while r = 91 or -91 is rejected. An argument of -128
        /// makes Math.Abs throw OverflowException instead.
        /// </summary>
        public static void MoveMotor(sbyte r, sbyte p)
        {
            if (Math.Abs(r) > 90 || Math.Abs(p) > 90)
            {
                // this is an arbitrary limit based on the hardware - not sure how far it really can go
                // before the hardware itself can't move anymore.
                throw new IsiException("Motor movement out of range");
            }
            ScannerManager.MoveMotor(r, p);
        }

        /// <summary>
        /// Unlike MoveMotor, no range check is done here; the values go straight to ScannerManager.
        /// </summary>
        public static void MoveMotorOnPad(sbyte r, sbyte p)
        {
            // Supported lenghts are r:-100 to +93 
            //                      p: -100 to +97
            ScannerManager.MoveMotorOnPad(r, p);
        }

        public static void MovePriCameraZoom(int r)
        {
            ScannerManager.MovePriCameraZoom(r);
        }

        public static void MoveSecondaryCameraZoom(int r)
        {
            ScannerManager.MoveSecondaryCameraZoom(r);
        }

        public static void MovePriCamerafocus(int r)
        {
            ScannerManager.MovePriCamerafocus(r);
        }

        public static void MoveSecondaryCamerafocus(int r)
        {
            ScannerManager.MoveSecondaryCamerafocus(r);
        }

        public static void MovePriCameraIRIS(int r)
        {
            ScannerManager.MovePriCameraIRIS(r);
        }

        public static void MoveSecondaryCameraIRIS(int r)
        {
            ScannerManager.MoveSecondaryCameraIRIS(r);
        }


        public static void SetMotorSpeed_Stage(int spd)
        {
            ScannerManager.SetMotorSpeed_Stage(spd);
        }

        public static void SetMotorSpeed_XY(int spd)
        {
            ScannerManager.SetMotorSpeed_XY(spd);
        }

        public static void SetMotorSpeed_Yaw(int spd)
        {
            ScannerManager.SetMotorSpeed_Yaw(spd);
        }

        public static void SetZeroPosition_Stage(bool SetRollAxis, bool SetPitchAxis)
        {
            ScannerManager.SetZeroPosition_Stage(SetRollAxis, SetPitchAxis);
        }

        public static void SetZeroPosition_XY(bool SetXAxis, bool SetYAxis)
        {
            ScannerManager.SetZeroPosition_XY(SetXAxis, SetYAxis);
        }


        /// <summary>
        /// Does nothing when the recorded yaw position is already 0. Otherwise it enables the motor
        /// if Settings.GimbleMotorEnable is false, then moves yaw to zero. It records 0 in Config
        /// right after the move call and then blocks the calling thread for 3 seconds.
        /// </summary>
        public static void MoveToZeroPosition_Yaw()
        {

            if (Config.Yaw_Current_Position != 0)
            {

                if (!Settings.GimbleMotorEnable)
                {
                    EnableMotor(true);
                }
                ScannerManager.MoveToZeroPosition_Yaw();

                Config.Yaw_Current_Position = 0;
                Thread.Sleep(3000);
            }
        }
    }
}
