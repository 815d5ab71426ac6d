using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using Xunit;

namespace ALRELIA.GP.Tests
{
    public partial class DeviceTests
    {
        // A light-performance scan as the LP screen takes it: the stone's view with the stage tilted towards each
        // ScannerManager.Direction (the centre untilted), cut to the 512 view as a capture is, then graded
        // (UpdateScales measures the nine views).
        private LPData ScanLightPerformance(string code)
        {
            // These are screen offsets per direction, indexed by the Direction's numeric value, so
            // its values must run from 0 to 8. Index 0 is the centre and stays untilted.
            int[] x = { 0, 1, 1, 1, 0, -1, -1, -1, 0 }, y = { 0, -1, 0, 1, 1, 1, 0, -1, -1 };
            IsiDeviceManager.EnableMotor(true);
            IsiDeviceManager.SetLaserPower(Settings.PowerLevel);
            LPData scan = new LPData();
            foreach (int d in Enum.GetValues(typeof(ScannerManager.Direction)))
            {
                // Roll moves the view to the lower left and pitch to the lower right, so a shift
                // along (x, y) takes 6*(y-x) roll and 6*(x+y) pitch steps. For example, (1,0)
                // gives roll -6 and pitch 6, which moves the view about 6.4 pixels right. The
                // values never exceed 12, so they fit in an sbyte.
                sbyte roll = (sbyte)(6 * (y[d] - x[d])), pitch = (sbyte)(6 * (x[d] + y[d]));
                IsiDeviceManager.MoveMotor(roll, pitch);
                scan.setRawImage(BitmapManager._ISiGetCropped(rig.Camera.CaptureBMP(), LaserManager.RawPowerLevel(Settings.PowerLevel), 0), d);
                // The moves are relative: this brings the stage back to the centre, so every
                // direction tilts from the same place.
                IsiDeviceManager.MoveMotor((sbyte)-roll, (sbyte)-pitch);
            }
            scan.setStoneInfo("LP-A", code, "Round Brilliant", "Round", "", "", "1.02", "6.4", "6.45", "3.9");
            scan.UpdateScales();
            return scan;
        }

        // Stone A scanned twice (the second time at a higher laser power: brighter) and saved in the Standard edition beside its
        // record: the latest scan comes back with its counts, symmetry, views and grades, the first by getLPDataParita
        [Fact]
        public void LightPerformanceScansAreSavedAndReadBack()
        {
            // A random location makes the rows and queued files easy to find and delete in the
            // finally block.
            string location = "L" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper(), queue = Settings.Get("GPTransactionsFolder");
            // Saving queues transactions as XML files in this folder, and it has to exist.
            Directory.CreateDirectory(queue);
            try
            {
                rig.Show(rig.StoneA);
                ContextManager.CurrentUser = SecurityManager.LogIn("", "", false);
                string code = location + "-1000";
                LPData first = ScanLightPerformance(code);
                DataManager.SaveRecord(ContextManager.CurrentUser, "LP-A", first.getRawImage(0), null, DataManager.GetShapeObject("Round Brilliant"),
                    first.getRawImage(0), "", 0m, "", 1.02m, 6.4m, 6.45m, 3.9m, location, "GP-TEST-0001", "1.0", "PC1", "", false, "", "", 32, 495);
                DataManager.saveLPData(first);
                // The second scan takes Settings.PowerLevel as well. The per-test Dispose restores
                // it.
                Settings.PowerLevel = 40;
                LPData second = ScanLightPerformance(code);
                DataManager.saveLPData(second);

                LPData latest = DataManager.getLPData(code), oldest = DataManager.getLPDataParita(code);
                Assert.True(second.getTotalBrightness() > first.getTotalBrightness());
                Assert.Equal(new[] { second.getTotalNumSpots(), second.getTotalBrightness() }, new[] { latest.getTotalNumSpots(), latest.getTotalBrightness() });
                Assert.Equal(second.getRotationalSymScore(), latest.getRotationalSymScore(), 4);
                Assert.Equal(new[] { second.LightReturnScale, second.OpticalSymmetryScale, second.ScintillationScale },
                    new[] { latest.LightReturnScale, latest.OpticalSymmetryScale, latest.ScintillationScale });
                Assert.Equal("LP-A", latest.getStoneInfoText("StoneNumber"));
                // The spot count and light are measured again from each stored view, so each
                // image's round trip through the database is checked.
                Func<LPData, int, int[]> measured = (scan, d) =>
                {
                    int spots = 0, light = 0;
                    LPManager.CalculateScores_BLOB(scan.getRawImage(d), ref spots, ref light);
                    return new[] { spots, light };
                };
                for (int d = 0; d < 9; d++)
                {
                    Assert.Equal(measured(second, d), measured(latest, d));
                    Assert.Equal(measured(first, d), measured(oldest, d));
                }
                // getLPDataParita leaves the totals unread; getLPDataParita1 takes a scan in no order
                Assert.Equal(0, oldest.getTotalNumSpots());
                Assert.Contains(DataManager.getLPDataParita1(code).getTotalBrightness(), new[] { first.getTotalBrightness(), second.getTotalBrightness() });

                // the grades again, from the totals (UpdateScalesParita: symmetry^light return^scintillation) and for the
                // report from the row (get_LP_dataForReport grades by the shape name, "Round Brilliant": another table)
                Assert.Equal(latest.OpticalSymmetryScale + "^" + latest.LightReturnScale + "^" + latest.ScintillationScale,
                    DataManager.UpdateScalesParita(latest.getTotalNumSpots(), latest.getTotalBrightness(), latest.getRotationalSymScore(), "Round", 1.02));
                string[] fancy = DataManager.UpdateScalesParita(latest.getTotalNumSpots(), latest.getTotalBrightness(), latest.getRotationalSymScore(), "Round Brilliant", 1.02).Split('^');
                // UpdateScalesParita gives symmetry^light return^scintillation. The report lists
                // light return, symmetry and scintillation, each after a comma.
                Assert.Equal("," + fancy[1] + "," + fancy[0] + "," + fancy[2], DataManager.get_LP_dataForReport(code));
                Assert.Equal("," + fancy[1], DataManager.get_LP_dataForReportforGN(code));
            }
            finally
            {
                // the scans (7 MB each) out of Fendevo.sdf, the queued transactions out of the queue
                WSManagerTests.Rows("Fendevo.sdf", "DELETE FROM LightPerformance WHERE DiamondCode = '" + location + "-1000'");
                // The serializer's lock is held so that no queued file is being written while it
                // is read and deleted.
                lock (GPSerializer.fileAccesslock)
                    foreach (string file in Directory.GetFiles(queue, "*.xml").Where(f => File.ReadAllText(f).Contains(location)))
                        File.Delete(file);
            }
        }
    }
}
