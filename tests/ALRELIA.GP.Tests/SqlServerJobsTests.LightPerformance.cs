using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using Xunit;

namespace ALRELIA.GP.Tests
{
    public partial class SqlServerJobsTests
    {
        // A stone saved by anna at a location, and a light-performance scan of it saved as the LP screen saves one: nine
        // views of a stone with spots (drawn as the camera sees them, moved a little for each direction), graded first
        LPData Scanned(string stoneNumber, string location, int seed)
        {
            // Drawn exactly like view 0 below, so the stone's saved fingerprint and the scan's
            // centre view are the same image.
            Bitmap center = Fingerprints.Draw(seed, 0, 0, 1.0);
            // SaveRecord is passed the logged-in user, and that user stays current for the rest of
            // the test.
            ContextManager.CurrentUser = SecurityManager.LogIn("anna", "secret", false);
            DataManager.SaveRecord(ContextManager.CurrentUser, stoneNumber, center, null, new ShapeObject("Round Brilliant", "Round"), center,
                "", 0m, "", 1.02m, 6.4m, 6.45m, 3.9m, location, "GP-TEST-0001", "1.0", "BENCH", "", false, "", "", 32, 495);
            LPData scan = new LPData();
            // View d is drawn shifted by (2d, -d). View 0 is unshifted and view 8 is moved by (16,
            // -8).
            for (int d = 0; d < 9; d++)
                scan.setRawImage(Fingerprints.Draw(seed, 2 * d, -d, 1.0), d);
            // Takes the GP ID of the stone saved above, so it has to follow SaveRecord.
            scan.setStoneInfo(stoneNumber, DataManager.GetGPID(stoneNumber), "Round Brilliant", "Round", "", "", "1.02", "6.4", "6.45", "3.9");
            // Grades before saving: the grade columns of the stored row come from these scales.
            scan.UpdateScales();
            DataManager.saveLPData(scan);
            return scan;
        }


        // At NY02 SynGPLP writes the scan's grades and totals into its row (a grade missing: a warning, nothing written);
        // the scan reaches the Fendevo server, whose record grades as the local one (CalCulateLPDataFromGlobla);
        // SinkLPData copies it into the local table again, with the centre view's spots and brightness
        [Fact]
        public void LightPerformanceSavedAtNY02IsGradedSentAndSunkBack()
        {
            // Set before the scan is saved, since the NY02 behaviour below depends on this
            // location code.
            Use("LocationCode", "NY02");
            StartFendevoServer();
            LPData scan = Scanned("NY-1", "NY02", 5);
            string code = scan.getStoneInfoText("DiamondCode"), grades = "SELECT LP_BrillGrade || ',' || LP_OptSymGrade || ',' || LP_ScintillationGrade || ',' || "
                + "LP_TotalLightReturn || ',' || LP_TotalScintillationScore || ',' || LP_TotalSymScore FROM LightPerformance";
            // The stored row: grades in mixed case while the scales read upper case, and the
            // symmetry score to five decimals.
            string[] written = { "Excellent,Fair,Excellent," + scan.getTotalNumSpots() + "," + scan.getTotalBrightness() + "," + scan.getRotationalSymScore().ToString("0.00000") };
            Assert.Equal(new[] { "EXCELLENT", "FAIR", "EXCELLENT" }, new[] { scan.LightReturnScale, scan.OpticalSymmetryScale, scan.ScintillationScale });
            Assert.Equal(written, In("Fendevo", grades));
            List<string> shown = new List<string>();
            // Each message box is answered OK and its caption recorded in shown.
            using (DeviceTests.Answer("MessageBoxForm", "OK", shown))
                DataManager.SynGPLP("NY-1", "", "GOOD", "GOOD", "1", "2", "0.5");
            Assert.Equal(new[] { "Warning !" }, shown);
            Assert.Equal(written, In("Fendevo", grades));

            Assert.Equal(new[] { code }, WSManagerTests.Arrived(ServerStore, "SELECT DiamondCode FROM GlobalLightPerformance"));
            // The server's record is regraded here as a round stone, independently of the local
            // scan.
            LPData global = DataManager.CalCulateLPDataFromGlobla(WSManager.GetLPRecord(code), "Round");
            Assert.Equal(new object[] { scan.getTotalNumSpots(), scan.getTotalBrightness(), scan.LightReturnScale, scan.OpticalSymmetryScale, scan.ScintillationScale },
                new object[] { global.getTotalNumSpots(), global.getTotalBrightness(), global.LightReturnScale, global.OpticalSymmetryScale, global.ScintillationScale });

            // Adds a row (RecordID 2) beside the original one instead of replacing it, as the two
            // Printed values below show.
            DataManager.SinkLPData(code, "Round Brilliant", "Round", "NY-1", 1.02m);
            int spots = 0, light = 0;
            // The expected totals are computed from the centre view alone.
            LPManager.CalculateScores_BLOB(scan.getRawImage(0), ref spots, ref light);
            Assert.Equal(new[] { "NY-1,1.02," + spots + "," + light }, In("Fendevo", "SELECT StoneNumber || ',' || Weight || ',' || TotalNumSpots || ',' || TotalBrightness FROM LightPerformance WHERE RecordID = 2"));
            // Both rows hold the same centre and TC images, one distinct value each.
            Assert.Equal(new[] { "1,1" }, In("Fendevo", "SELECT COUNT(DISTINCT ImgCENTER) || ',' || COUNT(DISTINCT ImgTC) FROM LightPerformance"));
            // Marks every row of this diamond code, both of them here.
            DataManager.updateLP_Printed(code);
            Assert.Equal(new[] { "True", "True" }, In("Fendevo", "SELECT Printed FROM LightPerformance"));

            // the server's copy with a side view taken smaller than the centre view: each view is read from its own bytes
            MemoryStream side = new MemoryStream();
            // Same layout as the stored views: ConfigManager.BitmapExtraBytes, then the BMP.
            side.Write(ConfigManager.BitmapExtraBytes, 0, ConfigManager.BitmapExtraBytes.Length);
            new Bitmap(scan.getRawImage(1), 256, 256).Save(side, ImageFormat.Bmp);
            WSManagerTests.Rows(ServerStore, "UPDATE GlobalLightPerformance SET ImgTR = X'" + BitConverter.ToString(side.ToArray()).Replace("-", "") + "'");
            DataManager.SinkLPData(code, "Round Brilliant", "Round", "NY-1", 1.02m);
            // A third row (RecordID 3). Its ImgTR has the server bytes' length, not that of a
            // 512-sized view.
            Assert.Equal(new[] { side.Length.ToString() }, In("Fendevo", "SELECT length(ImgTR) FROM LightPerformance WHERE RecordID = 3"));
        }

        // The global database holds the location's scan: getLPData_Local reads it back graded, SynLPProcesseddata writes
        // the local totals into it; retrieveLPDataMining gives the scan's totals with the lab's Sarin metrics and grades
        // (GCALDB); LP_data_convertion re-encodes the stored views as 1bpp bitmaps
        [Fact]
        public void LightPerformanceScanIsReadFromTheGlobalDatabaseSyncedMinedAndConverted()
        {
            LPData scan = Scanned("GL-1", "TST1", 6);
            string code = scan.getStoneInfoText("DiamondCode");
            string[] columns = { "DiamondCode", "DateCreated", "ImgCENTER", "ImgTR", "ImgMR", "ImgBR", "ImgBC", "ImgBL", "ImgML", "ImgTL", "ImgTC" };
            using (SqlConnection global = new SqlConnection(Database("GlobalFendevo")), local = new SqlConnection(_connection))
            {
                global.Open();
                local.Open();
                // One parameter per column, named after it, so the same column list serves both
                // parts of the statement.
                SqlCommand insert = new SqlCommand("INSERT INTO GlobalLightPerformance (" + string.Join(", ", columns) + ") VALUES (@" + string.Join(", @", columns) + ")", global);
                // Read once; each pass adds the parameter at index Count, taking column Count of
                // that single row, until all eleven are added.
                using (SqlDataReader row = new SqlCommand("SELECT " + string.Join(", ", columns) + " FROM LightPerformance", local).ExecuteReader())
                    for (row.Read(); insert.Parameters.Count < columns.Length; )
                        insert.Parameters.AddWithValue("@" + columns[insert.Parameters.Count], row[insert.Parameters.Count]);
                insert.ExecuteNonQuery();
            }
            // Read from the global database and graded for a round stone: the same totals and
            // scales as the local scan.
            LPData stored = DataManager.getLPData_Local(code, "Round");
            Assert.Equal(new object[] { scan.getTotalNumSpots(), scan.getTotalBrightness(), scan.LightReturnScale, scan.OpticalSymmetryScale, scan.ScintillationScale },
                new object[] { stored.getTotalNumSpots(), stored.getTotalBrightness(), stored.LightReturnScale, stored.OpticalSymmetryScale, stored.ScintillationScale });
            // The global table names the spot total TotalNumberSpot.
            DataManager.SynLPProcesseddata(code);
            Assert.Equal(new[] { scan.getTotalNumSpots() + "," + scan.getTotalBrightness() }, In("GlobalFendevo", "SELECT TotalNumberSpot || ',' || TotalBrightness FROM GlobalLightPerformance"));

            using (SqlConnection lab = new SqlConnection(Database("GCALDB")))
            {
                lab.Open();
                // No crown angle and no symmetry image path are inserted: the mined record reads
                // them as 0 and empty.
                new SqlCommand(@"INSERT INTO g_SarinInfo (barcode, DateModified, dmsign, TableSizePC, CuletDesc) VALUES ('GL-1', '2026-01-02', '+', 57.5, 'None');
                    INSERT INTO g_diamond (barcode, date_modified, opt_symmetry_text, Br_Grade_Text, OptBriImage) VALUES ('GL-1', '2026-01-02', 'Excellent', 'High', 'br/GL-1.png')", lab).ExecuteNonQuery();
            }
            LPDataMining mined = DataManager.retrieveLPDataMining("GL-1");
            Assert.Equal(new object[] { scan.getTotalNumSpots(), scan.getTotalBrightness(), 57.5m, 0m, "+", "None", "Excellent", "High", "br/GL-1.png", "" },
                new object[] { mined.SpotsTotal, mined.BrightnessTotal, mined.TableSizePC, mined.CrownAngle, mined.dmsign, mined.CuletDesc,
                    mined.ALRELIAOpticalSymmetry, mined.ALRELIABrillianceGradeText, mined.ALRELIABrillianceImageFilepath, mined.ALRELIASymmetryImageFilepath });

            // Works on every stored row, not just this one.
            DataManager.LP_data_convertion();
            LPData converted = DataManager.getLPData(code);
            Assert.Equal(new[] { PixelFormat.Format1bppIndexed, PixelFormat.Format1bppIndexed },
                new[] { converted.getRawImage(0).PixelFormat, converted.getRawImage((int)ScannerManager.Direction.TC).PixelFormat });
        }

        // The GN01 reports: a stone whose stock number starts with a letter is a row of the loose file with its light-return
        // grade; a pair of studs (777-1, 777-2) one row of the studs file with their averaged grade (get_average_LR)
        [Fact]
        public void GN01LightPerformanceReportsWriteARowPerStone()
        {
            LPData single = Scanned("A-100", "GN01", 7);
            Scanned("777-1", "GN01", 8);
            Scanned("777-2", "GN01", 9);
            // The report names carry today's short date with slashes turned to dashes, so the date
            // stays inside one file name.
            string date = DateTime.Now.ToShortDateString().Replace('/', '-');
            string[] files = { @"C:\\Temp\\FendevoIDLoose" + date + ".csv", @"C:\\Temp\\FendevoIDStuds" + date + ".csv",
                @"C:\\Temp\\FendevoIDLoose_Year2024.csv", @"C:\\Temp\\FendevoIDStuds_Year2024.csv" };
            // 80 spots a stud ("Round Brilliant" is graded as a fancy shape): good
            string[] studs = { "777,GN01-1001,GOOD,GN01-1002,GOOD" };
            try
            {
                // A-100 starts with a letter and goes to the loose file; 777-1 and 777-2 share 777
                // and make one studs row.
                DataManager.GetGN01Report();
                Assert.Equal(new[] { "stock#,GP ID,LightReturnScale", "A-100,GN01-1000," + single.LightReturnScale }, File.ReadAllLines(files[0]));
                Assert.Equal(studs, File.ReadAllLines(files[1]));

                DataManager.GetGN01FullReport();
                // The full report has no header, and each row ends with get_LP_dataForReport's
                // text for the GP ID.
                Assert.Equal(new[] { "A-100,GN01-1000" + DataManager.get_LP_dataForReport("GN01-1000") }, File.ReadAllLines(files[0]));
                Assert.Equal(studs, File.ReadAllLines(files[1]));

                // scans of 2024, graded by the centre view's 80 spots: fair for a round stone
                using (SqlConnection cn = new SqlConnection(_connection))
                {
                    cn.Open();
                    // Every scan is moved into the reported year, so the by-year files hold the
                    // same stones.
                    new SqlCommand("UPDATE LightPerformance SET DateCreated = '2024-05-01'", cn).ExecuteNonQuery();
                }
                DataManager.GetGN01ReportByYear("2024");
                Assert.Equal(new[] { "stock#,GP ID,LightReturnScale", "A-100,GN01-1000,FAIR" }, File.ReadAllLines(files[2]));
                Assert.Equal(studs, File.ReadAllLines(files[3]));
            }
            finally
            {
                // Runs on failure too. File.Delete does not throw for a file that was never
                // written.
                foreach (string file in files)
                    File.Delete(file);
            }
        }

        // a scan whose stone's row is no longer here is read all the same, without the stone's details
        [Fact]
        public void LightPerformanceScanWithoutItsStoneIsRead()
        {
            LPData scan = Scanned("LP-1", "TST1", 10);
            string code = scan.getStoneInfoText("DiamondCode");
            // Only the stone rows go; the LightPerformance row stays.
            Run(_connection, "DELETE FROM Fendevos");
            Assert.Equal(new[] { scan.getTotalNumSpots(), scan.getTotalNumSpots() },
                new[] { DataManager.getLPData(code).getTotalNumSpots(), DataManager.getLPDataParita1(code).getTotalNumSpots() });
            Assert.NotNull(DataManager.getLPDataParita(code).getRawImage(0));
        }
    }
}
