/*
 * Drives the calibration self-check end to end against a local server stub. The first
 * SendCalibration, for a fresh serial with no record yet, only shows one message. A
 * calibration-stone fingerprint is then saved as the record named after that serial. A second
 * SendCalibration must deliver exactly one calibration verification row, carrying the stone's
 * code, the serial and a score from 90 to 100. The finally block puts the serial back, stops the
 * client and stub, and removes the day's image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using FendevoServerStub;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // DataManager.SendCalibration, the calibration self-check: the day's calibration image (written by the laser
    // calibration with the calibration stone in the scanner) matched against the scanner's stored calibration record
    // (Standard edition), the score sent to the Fendevo server
    public partial class DeviceTests
    {
        [Fact]
        public void CalibrationSelfCheckMatchesTheDaysImageWithTheStoredRecord()
        {
            // Built the same way as the day's image the laser calibration writes, with slashes
            // replaced so the date is valid in a file name.
            string image = "C:\\Fendevo\\temp\\Calibration" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".bmp";
            string serial = Settings.ScannerSerialNumber, store = Path.Combine(rig.Folder, "server", "GlobalFendevo.db");
            WSManager.Start();
            // The stub listens at the client's own endpoint, so WSManager must start first to
            // supply that address.
            FendevoServer.Start(WSManager.channelFactory.Endpoint.Address.Uri.ToString(), Path.GetDirectoryName(store), "Data Source=Fendevo.sdf");
            try
            {
                // a scanner with no calibration record of its own yet
                Settings.ScannerSerialNumber = "GP-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Calibrate does nothing if another test already calibrated this rig.
                rig.Calibrate();
                rig.Show(rig.StoneA);
                using (Answer("CalibrationStoneForm", "OK"))
                    rig.Aligner.calibrateLaserandXYPosition();
                List<string> shown = new List<string>();
                using (Answer("MessageBoxForm", "OK", shown))
                    DataManager.SendCalibration();
                Assert.Single(shown);

                // the calibration stone captured and saved as the scanner's record
                AutoAlignManager.updateAutoAlignSettings(AutoAlignMode.Manual, null);
                double simulant = 0;
                string message = "", location = "C" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper();
                int power = 0;
                // Manual mode skips alignment, so the fingerprint is the stone as shown.
                Bitmap fingerprint = (Bitmap)rig.Device.Fendevo("Round Brilliant", "Round", ref simulant, ref message, ref power, 1.0);
                DataManager.SaveRecord(new User { LoginName = "tech" }, "Calib" + Settings.ScannerSerialNumber, fingerprint, null,
                    new ShapeObject("Round Brilliant", "Round"), fingerprint, "", 0m, "", 0.5m, 5m, 5m, 3m, location,
                    Settings.ScannerSerialNumber, "26", "PC1", "", false, "", "", power, 495);
                DataManager.SendCalibration();

                // Reads the stub's database directly. The three columns are joined by spaces so
                // the single row splits into code, serial and score.
                List<string> sent = WSManagerTests.Arrived(store, "SELECT DiamondCode || ' ' || GPSerialNumber || ' ' || VerifyPerc FROM GlobalVerification WHERE IsCalibration = 1");
                string[] row = Assert.Single(sent).Split(' ');
                // The code the self-check sends is the record's location with -1000 appended.
                Assert.Equal(new[] { location + "-1000", Settings.ScannerSerialNumber }, new[] { row[0], row[1] });
                Assert.InRange(int.Parse(row[2]), 90, 100);
            }
            finally
            {
                Settings.ScannerSerialNumber = serial;
                WSManager.Stop();
                FendevoServer.Stop();
                File.Delete(image);
                if (Directory.Exists("C:\\Fendevo\\temp\\"))
                    Directory.Delete("C:\\Fendevo\\temp\\");
            }
        }
    }
}
