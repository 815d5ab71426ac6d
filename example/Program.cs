// The start of the Fendevo scanner program without its main window: what the main window does at start and for one
// stone, through the libraries' own classes, each step's result printed.
// Run: ALRELIA.GP.Example.exe user password stoneNumber [shapeName weight] (the shape and weight when the stock system
// has none); its settings are in App.config.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.GPMATCH;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using TIS.Imaging;

namespace ALRELIA.GP.Example
{
    /// <summary>
    /// Runs the scanner's start-up and one stone's enrolment and checks from the command line,
    /// printing each result. It logs in, starts the WS manager, builds a form holding two imaging
    /// controls, chains the camera, align, capture and device managers on them, and calibrates. The
    /// stone's shape and weight come from its import, else from the fourth and fifth arguments. A
    /// first capture is saved as the stone's record. A second capture is then scored one-to-one
    /// against that stored record, its verdict saved, and finally searched for among the location's
    /// records.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Read before logging in: with fewer than three arguments this line throws
            // IndexOutOfRangeException, and nothing else runs.
            string stoneNumber = args[2];
            try
            {
                ContextManager.CurrentUser = SecurityManager.LogIn(args[0], args[1], false);
            }
            catch (UserNotFoundException)
            {
                Console.WriteLine("Log in refused for " + args[0]);
                // Only UserNotFoundException is caught here, and it gives exit code 1; this return
                // comes before WSManager.Start, so nothing needs stopping.
                return 1;
            }
            User user = ContextManager.CurrentUser;
            Console.WriteLine("User: " + user.LoginName + " (" + user.UserLevel.levelName + ")");
            WSManager.Start();

            Form mainForm = new Form { Text = "Fendevo" };
            ICImagingControl primary = new ICImagingControl(), secondary = new ICImagingControl();
            mainForm.Controls.Add(primary);
            mainForm.Controls.Add(secondary);
            IsiDeviceManager.SetMainForm(mainForm);
            CameraManager camera = new CameraManager(primary);
            camera.ChangeCameraDevice(true);
            AutoAlignManager aligner = new AutoAlignManager(camera);
            CaptureManager capture = new CaptureManager(aligner, camera);
            IsiDeviceManager device = new IsiDeviceManager(camera, capture, aligner, primary, secondary);
            device.ShowCalibration(true);
            Console.WriteLine("Calibrated: " + IsiDeviceManager.IsiCalibrated());

            ImportData import = ImportManager.GetImportData(stoneNumber, false, false);
            // When the import is null, both fallbacks need the fourth and fifth arguments, and
            // decimal.Parse reads the weight with the current culture's decimal separator.
            ShapeObject shape = import != null ? import.shapeObject : DataManager.GetShapeObject(args[3]);
            decimal weight = import != null ? import.weight : decimal.Parse(args[4]);
            Console.WriteLine("Import: " + (import != null ? "from the stock system" : "none, from the command line") + ": "
                + shape.ShapeName + " (" + shape.ShapeCatName + "), " + weight + " ct");

            double simulantScore = 0;
            string simulantMessage = "";
            int laserPower = 0;
            // The ref values are printed and stored after the call; the laser power left in them
            // goes into both the saved record and the verification.
            Bitmap fingerprint = (Bitmap)device.Fendevo(shape.ShapeName, shape.ShapeCatName, ref simulantScore, ref simulantMessage, ref laserPower, (double)weight);
            Console.WriteLine("Captured: " + (fingerprint != null) + ", simulant score " + simulantScore);
            DataManager.SaveRecord(user, stoneNumber, fingerprint, null, shape, fingerprint, "", 0, "", weight, 0, 0, 0, Config.LocationCode,
                Settings.ScannerSerialNumber, Settings.ScannerFirmwareVersion, Environment.MachineName, "", Config.RegisterOnSave, "", "",
                Settings.PowerLevel, laserPower);
            string diamondCode = DataManager.GetGPID(stoneNumber);
            Console.WriteLine("Saved: " + stoneNumber + " as " + diamondCode);

            // This second capture of the same stone is the one verified and searched; it
            // overwrites the simulant values and laser power of the first.
            Bitmap again = (Bitmap)device.Fendevo(shape.ShapeName, shape.ShapeCatName, ref simulantScore, ref simulantMessage, ref laserPower, (double)weight);
            GPRecord stored = DataManager.GetGPRecord(stoneNumber);
            SourceItem storedItem = new SourceItem((Bitmap)stored.GpImage, stored.NbNeurons, stored.DistinctRays, stored.DistinctShadows, stored.NbBlocks8, stored.DistinctAngles);
            // The stored item is rebuilt from the saved image and its saved counts, while the new
            // capture has its rects and then its shadows computed here, with the shape category's
            // tolerance, before the two are scored.
            SourceItem seen = new SourceItem(again);
            seen.CalculateRects();
            seen.CreateAllShadows(Config.getTolerance(shape.ShapeCatName));
            int score = AutoAlignManager.GetOneToOneScore_Yu(seen, storedItem);
            // A score equal to the category's one-to-one threshold counts as a match.
            string result = score >= DataManager.get_Thresholds(shape.ShapeCatName, MatchingType.One2One, false, false) ? "MATCH" : "NO MATCH";
            VerifyManager.SaveVerification(stoneNumber, diamondCode, Config.LocationCode, user.LoginName, score, laserPower, result,
                Environment.MachineName, "", again, null);
            Console.WriteLine("Verified: " + result + ", score " + score + "; stored: " + VerifyManager.RecordExists(stoneNumber, Config.LocationCode));

            List<Result>[] found = SearchManager.Search(again, shape.ShapeCatName, weight, 0, 0, 0, new List<string> { Config.LocationCode }, null);
            // found needs an entry for each score from 0 to 100, null where no record reached that
            // score; walking down from 100 and skipping nulls prints at most the three best
            // scores, so lists at 97, 91, 60 and 12 print 97, 91 and 60.
            foreach (int i in Enumerable.Range(0, 101).Reverse().Where(i => found[i] != null).Take(3))
                Console.WriteLine("Found, score " + i + ": " + string.Join(", ", found[i].Select(r => r.stoneNumber)));

            WSManager.Stop();
            return 0;
        }
    }
}
