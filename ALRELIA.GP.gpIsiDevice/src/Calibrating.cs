/*
 * A dialog that calibrates the scanner once it appears, then closes whether the run succeeds or
 * fails. The steps run on the UI thread in a fixed order. First the stage is centred and
 * calibrated. Next comes the table centre, then the pixels per motor step, then a re-centre, and
 * last the laser hole is found on a raw frame. The device is marked calibrated only when every
 * step has passed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ALRELIA.GP.gpConfig;
using TIS.Imaging;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// Runs the scanner's calibration when shown, with its progress on screen, then closes itself.
    /// </summary>
    public class Calibrating : Form
    {
        private readonly bool m_firstRun;
        private readonly CaptureManager m_captureManager;
        private readonly AutoAlignManager m_autoAlignManager;
        private readonly CameraManager m_cameraManager;
        private readonly ICImagingControl m_priControl;
        private readonly ICImagingControl m_secControl;
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();

        public Calibrating(bool firstRun, CaptureManager captureManager, AutoAlignManager autoAlignManager, CameraManager cameraManager, ICImagingControl priControl, ICImagingControl secControl)
        {
            m_firstRun = firstRun;
            m_captureManager = captureManager;
            m_autoAlignManager = autoAlignManager;
            m_cameraManager = cameraManager;
            m_priControl = priControl;
            m_secControl = secControl;

            Text = "Calibrating";
            ClientSize = new Size(420, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            status.Location = new Point(10, 10);
            status.Size = new Size(400, 30);
            progress.Location = new Point(10, 50);
            progress.Size = new Size(400, 20);
            progress.Maximum = 4;
            Controls.Add(status);
            Controls.Add(progress);
            // Shown fires once the window is first on screen, so the status text can be seen
            // before the blocking work starts.
            Shown += (s, e) => RunCalibration();
        }

        private void ShowStep(string text)
        {
            status.Text = text;
            // The four ShowStep calls match a Maximum of 4. Clamping keeps Value in range, since
            // ProgressBar throws when Value goes above Maximum.
            progress.Value = Math.Min(progress.Value + 1, progress.Maximum);
            // The calibration blocks the message loop, so the form is repainted here or the new
            // step would not show.
            Refresh();
        }

        private void RunCalibration()
        {
            try
            {
                Logging.LogMessage("Calibrating, first run: " + m_firstRun);
                // The flag is cleared first, so a failure partway through leaves the device marked
                // uncalibrated.
                IsiDeviceManager.SetCalibrated(false);
                ShowStep("Calibrating the stage ...");
                // the stage from its centre, the motors on
                AutoAlignManager.Centerstage();
                // A false result is turned into an exception, so the later steps do not run and
                // the error dialog reports it.
                if (!m_autoAlignManager.NewCalibrate())
                    throw new Exception("The stage calibration failed.");
                ShowStep("Finding the table center ...");
                m_autoAlignManager.findTableCenter();
                ShowStep("Measuring pixels per motor step ...");
                m_autoAlignManager.recalculatePPM();
                // its moves do not come back: the stage back to the centre just found
                AutoAlignManager.Centerstage();
                ShowStep("Locating the laser hole ...");
                m_autoAlignManager.GetPriLaserHolePosition(m_cameraManager.CaptureRawBMP());
                // Reached only when every step above has succeeded.
                IsiDeviceManager.SetCalibrated(true);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                MessageBox.Show(this, "Calibration failed: " + ex.Message, "Calibration", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The form closes on both paths, so the caller's modal ShowDialog returns either way.
            Close();
        }
    }
}
