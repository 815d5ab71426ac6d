/*
 * Runs one gem capture for the scanner. CaptureFendevo aligns the stone through AutoAlignManager
 * according to the current auto-align mode, then sets the laser power, grabs one camera frame,
 * scores it with SimulantManager and returns the processed image. It returns null when alignment
 * or capture fails, reporting the problem through message boxes or logging rather than throwing.
 * Both capture paths advance the static auto-align step counter by one. doDeepMiningXY holds
 * Config.MinSpots at 0 while its progress dialog runs.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Common;

namespace ALRELIA.GP.gpIsiDevice
{
    public class CaptureManager 
    {
        private AutoAlignManager m_autoAlignManager;
        private CameraManager m_cameraManage;

        public CaptureManager(AutoAlignManager autoAlignManager, CameraManager cameraManage)
        {
            this.m_autoAlignManager = autoAlignManager;
            this.m_cameraManage = cameraManage;
        }

        /// <summary>
        /// Returns the processed capture or null. The ref outputs are written only on the capture
        /// path: SimulantScore once the frame is scored, and CaptureLaserPower only after
        /// processing succeeds. If alignment aborts, the caller's values are left as they were.
        /// shapeCatName is used only in Cat_DLA mode.
        /// </summary>
        internal Bitmap CaptureFendevo(int powerLevel, string shapeName, string shapeCatName , ref double SimulantScore, ref string SimulantMsg, ref int CaptureLaserPower, double weight)
        {
                        
            if (Settings.Original_auto_mode == AutoAlignMode.Live_DLA)
            {
                m_cameraManage.EnableOverlayBitmapAtPath(TIS.Imaging.PathPositions.Device, false);
            }


            try
            {
                

                bool K81=false;
                if(shapeName.Contains("Kessler 81"))
                {
                    K81 = true;
                }


                // Config.shrink_the_zone is global, so it is cleared on every call; otherwise a
                // previous Emerald or Asscher capture would leave it set for the next stone. Shape
                // matching is a case-sensitive substring test, and location code FJD1 turns the
                // flag on for every shape.
                Config.shrink_the_zone = false;
                if (shapeName.Contains("Emerald") || shapeName.Contains("Asscher") || Config.LocationCode == "FJD1") 
                {
                    Config.shrink_the_zone = true;
                }
         

                // Live_DLA skips alignment here entirely. Cat_DLA first loads the settings for the
                // shape category and then aligns. Every other mode aligns with the settings
                // already in place.
                if (Settings.CurrentAutoAlignMode == AutoAlignMode.Live_DLA)
                {
                }
                else if (Settings.CurrentAutoAlignMode == AutoAlignMode.Cat_DLA)
                {
                    AutoAlignManager.updateAutoAlignSettings(AutoAlignMode.Cat_DLA, shapeCatName); 
                    m_autoAlignManager.NewAutoAlign(false, shapeName, weight);
                }
                else
                {                   
                    m_autoAlignManager.NewAutoAlign(false, shapeName, weight);
                }
            }
            catch (TableMissException ex)
            {
                // A missing table aborts the capture. The settings go back to the startup mode and
                // the cancel flag is cleared before the message is shown, and null is returned
                // after OK.
                AutoAlignManager.updateAutoAlignSettings(Settings.Original_auto_mode, null); 
                AutoAlignManager.updateCancelVal(false); 
                DialogResult res = MessageBox.Show(ex.Message, "Fendevo Interrupted!", MessageBoxButtons.OK);
                if (res == DialogResult.OK)
                    return null;
                    
            }
            catch (Exception ex)
            {
                // Any other failure also restores the startup settings. A message containing
                // "timed out" in any letter case is replaced by a motor message. A message
                // containing "cancelled" (a case-sensitive test on the original text) returns null
                // without any dialog.
                AutoAlignManager.updateAutoAlignSettings(Settings.Original_auto_mode, null);
                String exMsg = ex.Message;
                if (exMsg.ToLower().Contains("timed out"))
                {
                    exMsg = "Motor cannot perform the request movement";
                }
                if (ex.Message.Contains("cancelled"))
                    return null;
               
                DialogResult res = MessageBox.Show(exMsg, "Fendevo Interrupted!", MessageBoxButtons.OK);
                if (res == DialogResult.OK)
                    return null;
            }

            Logging.LogMessage("AutoAlignment complete - successful return.");
            //set our power level to 'correct' one
            LaserManager.SetPowerLevel(powerLevel);
            Logging.LogMessage("AA Cancel status updated. Laser Level set to: " + powerLevel);
            Logging.LogMessage("Starting Progress bar...");
            // The shared step counter moves on by one, so later progress labels such as the one in
            // doDeepMiningXY continue the numbering.
            int aaStep = AutoAlignManager.getAAStep() + 1;
            AutoAlignManager.updateAAStep(aaStep);
            Logging.LogMessage("Progress bar started.");

            Bitmap ret;
            try
            {
                Logging.LogMessage("Capturing images for simulant calculation... time: " + DateTime.Now.ToString());
                // One frame serves both results. The simulant score comes from a crop made at the
                // raw value of Settings.PowerLevel, while the returned image is processed at the
                // raw value of powerLevel; through IsiDeviceManager.Fendevo these are the same
                // level. The crop is disposed after scoring and the frame after processing.
                Bitmap bmp = m_cameraManage.CaptureBMP() ;
                Bitmap white = BitmapManager._ISiGetCropped(bmp, LaserManager.RawPowerLevel(Settings.PowerLevel), 0);
                SimulantScore = SimulantManager.GetScore(white);
                white.Dispose();

                Logging.LogMessage("Image capture successful...");
                
                Logging.LogMessage("Starting GP Image capture... time: " + DateTime.Now.ToString());

                ret = BitmapManager._ISiProcessImage(bmp, LaserManager.RawPowerLevel(powerLevel), 0);
                bmp.Dispose();

                Logging.LogMessage("Updating capture power");   //Update the power level temp variable for high yield/blocker from capture
                CaptureLaserPower = powerLevel;
            }

            catch (Exception ex)
            {
                // A capture or processing error is logged and becomes a null return; the alignment
                // and laser changes made above stay in effect.
                Logging.LogException(ex);
                ret = null;
            }
            Logging.LogMessage("Closing progress bar...");
            Logging.LogMessage("Returning Fendevo Image... time: " + DateTime.Now.ToString());

            if (Settings.Original_auto_mode == AutoAlignMode.Live_DLA)
            {
                //Disable the overlay bitmap.
                m_cameraManage.EnableOverlayBitmapAtPath(TIS.Imaging.PathPositions.Device, false);
            }

            return ret;
        }

        /// <summary>
        /// Returns false instead of throwing when the adjustment fails, after logging the
        /// exception.
        /// </summary>
        public bool dolaserAdjustment(int targetNumSpots)
        { //Should be called only after Basic auto alignment is complete and progress bar instance created

            try
            {
                m_autoAlignManager.adjustLaserPower(targetNumSpots);                
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);               
                return false;
            }

            return true;
        }

        /// <summary>
        /// Always returns true. It labels a cancelable dialog with the next step number, so a
        /// counter at 3 shows "Step 4". The dialog is closed again, the cancel flag is cleared and
        /// the motor is disabled.
        /// </summary>
        public bool doDeepMiningXY()
        { 
           
            ProgressBarDialog deepMiningProgressBar = new ProgressBarDialog();
            deepMiningProgressBar.enableCancelFeature();

            int aaStep = AutoAlignManager.getAAStep() + 1;
            AutoAlignManager.updateAAStep(aaStep);

            deepMiningProgressBar.updateLabelTexts("Capturing Fendevo. Please Wait...", "Please keep the Scanner lid closed.", "Step " + aaStep + ": Recalibrating XY Position for best capture...");
            
            // show_progress runs on its own thread so the dialog does not block this one; a
            // failure to start it is only logged.
            Thread dmPBThread = new Thread(new ThreadStart(deepMiningProgressBar.show_progress));
            try
            {
                dmPBThread.Start();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }


            // MinSpots is global configuration, so its value is saved here and written back before
            // returning; code between these points sees 0.
            int tempMinSpots = Config.MinSpots;
            Config.MinSpots = 0;


            // The dialog is closed only if its thread is still running. closeDialog runs on a new
            // thread that is joined before the dialog is disposed, followed by a 200 ms pause.
            if (dmPBThread.IsAlive)
            {
                try
                {
                    dmPBThread = new Thread(new ThreadStart(deepMiningProgressBar.closeDialog));
                    dmPBThread.Start();
                    dmPBThread.Join();
                    deepMiningProgressBar.Dispose();
                    Thread.Sleep(200);
                    
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex);
                }
            }

            AutoAlignManager.updateCancelVal(false);
            IsiDeviceManager.EnableMotor(false);

            Config.MinSpots = tempMinSpots;
            return true;
        }

        public static int DeepMiningScore = 0;

        public CameraManager get_CameraManager()
        {
            return m_cameraManage;
        }
    }
}
