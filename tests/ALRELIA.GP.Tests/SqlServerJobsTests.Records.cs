/*
 * Checks DataManager's save paths for stones that come from elsewhere and the reads over them.
 * SaveLocalRecord and SaveLocalCustRecord store downloaded stones under given diamond codes and
 * stone IDs, and the first also writes an image copy named after the stone number. The read checks
 * cover the recent list, record lookups, the daily counts and the reference-number lookup, against
 * those saves. A third test covers lookups that read other databases, made on demand with
 * Database, and the AdminSettings flags.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // Stones downloaded from the server saved here, the reads of stored stones, and the lookups that only SQL Server takes
    public partial class SqlServerJobsTests
    {

        [Fact]
        public void DownloadedStonesAreSavedOnceAndReadBack()
        {
            Bitmap fingerprint = Fingerprints.Draw(91, 0, 0, 1.0), other = Fingerprints.Draw(92, 0, 0, 1.0);
            ShapeObject round = new ShapeObject("Round Brilliant", "Round");
            // The finally removes the image copy even when the assertion fails, so a later run
            // does not find a leftover file.
            try
            {
                // the second copy of TST1-2000 is not saved
                foreach (decimal weight in new[] { 1.2m, 1.3m })
                    DataManager.SaveLocalRecord(null, "DL-1", fingerprint, WSManagerTests.Turned(fingerprint), round, fingerprint, "LOT9", 0m, "",
                        weight, 6.8m, 6.8m, 4.1m, "TST1", "GP-GCS1", "1.0", "SRV", "downloaded", false, "RN9", "GIA", 30, 490, "TST1-2000", 2000);
                // The copy is named after the stone number, not the diamond code.
                Assert.True(File.Exists("I:\\Data_Image\\FendeVo\\DL-1.bmp"));
            }
            finally
            {
                File.Delete("I:\\Data_Image\\FendeVo\\DL-1.bmp");
            }
            // This save passes no second image and its own diamond code TST1-2001 with stone ID
            // 2001.
            DataManager.SaveLocalCustRecord(new User { LoginName = "anna" }, "DL-2", other, null, round, other, "", 0m, "",
                0.5m, 5m, 5m, 3m, "TST1", "GP-BEL1", "1.0", "SRV", "", false, "", "", 30, 490, "TST1-2001", 2001);
            // a stone the database does not take (no diamond code): the caller is told
            Assert.ThrowsAny<Exception>(() => DataManager.SaveLocalCustRecord(new User { LoginName = "anna" }, "DL-4", other, null, round, other, "", 0m, "",
                0.5m, 5m, 5m, 3m, "TST1", "GP-BEL1", "1.0", "SRV", "", false, "", "", 30, 490, null, 2003));

            // Only DL-1 is listed, with weight 1.2 shown to three decimals as 1.200, so the second
            // save with 1.3 did not replace it. DL-2 is not in this list.
            Assert.Equal(new[] { "DL-1 1.200" }, DataManager.GetRecentRecords(10, "ALRELIAIndia").Select(r => r.StoneNumber + " " + r.Weight));
            GPRecord record = DataManager.GetGPRecord_by_diamondID("TST1-2000");
            // The certificate number, report lab and power level passed to SaveLocalRecord are
            // read back unchanged.
            Assert.Equal(new object[] { "DL-1", "RN9", "GIA", 30 }, new object[] { record.StoneNumber, record.CertNo, record.ReportLab, record.powerlevel });
            // A positive NbBlocks82 shows that features were computed for the turned second image.
            Assert.True(record.NbBlocks82 > 0);
            // DL-2 is found through the global-record lookup, with its 0.5 weight.
            Assert.Equal(0.5m, DataManager.GetGlobalGPRecord_by_diamondID("TST1-2001").Weight);
            Assert.Equal("TST1-2001", DataManager.GetGPID("DL-2"));
            Assert.True(DataManager.RecordExists("DL-2"));

            // the day's count: stones of this location captured, stones verified
            Run(_connection, "INSERT INTO Verifications (StoneNumber, VerifiedOn, VerifyResult) VALUES ('DL-1', getdate(), 'MATCH');"
                + "INSERT INTO registrations (DiamondCode, RefNumber, CertNumber, DateAdded) VALUES ('TST1-2000', 'REF-1', 'C-9', getdate())");
            int captured = 0, verified = 0;
            // Both counters are passed by ref and filled for the given day.
            DataManager.NumberOfADay(DateTime.Now, ref captured, ref verified);
            // Traced: captured is 2 for DL-1 and DL-2, both saved today at TST1. Verified is 1,
            // from the single Verifications row inserted above.
            Assert.Equal(new[] { 2, 1 }, new[] { captured, verified });
            // The same diamond code is found by either the registration's RefNumber or its
            // CertNumber.
            Assert.Equal(new[] { "TST1-2000", "TST1-2000" }, new[] { DataManager.get_reg_info("REF-1"), DataManager.get_reg_info("C-9") });
        }

        // a stone whose image copy cannot be written (here a folder in its place): the stone is stored all the same
        [Fact]
        public void DownloadedStoneIsSavedWhenItsImageCopyCannotBeWritten()
        {
            Bitmap fingerprint = Fingerprints.Draw(94, 0, 0, 1.0);
            // A directory at the file's path makes writing the image copy fail.
            Directory.CreateDirectory("I:\\Data_Image\\FendeVo\\DL-3.bmp");
            try
            {
                // The failure raises a message box; the answer is preset to OK so the test does
                // not wait on it.
                using (DeviceTests.Answer("MessageBoxForm", "OK"))
                    DataManager.SaveLocalRecord(null, "DL-3", fingerprint, null, new ShapeObject("Round Brilliant", "Round"), fingerprint, "", 0m, "",
                        1m, 6m, 6m, 4m, "TST1", "", "", "", "", false, "", "", -1, -1, "TST1-2002", 2002);
            }
            finally
            {
                Directory.Delete("I:\\Data_Image\\FendeVo\\DL-3.bmp");
            }
            // The diamond code is still stored for DL-3, so the failed copy did not stop the save.
            Assert.Equal("TST1-2002", DataManager.GetGPID("DL-3"));
        }

        [Fact]
        public void LookupsOnlySqlServerTakesReadTheirDatabases()
        {
            DataManager.SaveRecord(new User { LoginName = "anna" }, "B-700", Fingerprints.Draw(93, 0, 0, 1.0), null, new ShapeObject("Emerald", "Other"),
                Fingerprints.Draw(93, 0, 0, 1.0), "", 0m, "", 1m, 7m, 5m, 3m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "", false, "", "", 32, 495);
            // The lookup by "700" finds the stone saved as B-700.
            Assert.Equal("Emerald", DataManager.GetShapeObject_by_StoneNo("700").ShapeName);
            // a jewellery item's certificate, the certificate's first barcode, the stone of that number
            Run(Database("ImportDB"), "INSERT INTO g_diamond (barcode, certnumber, JewelryItem, date_modified) VALUES "
                + "('B-701', 77, 'JW-1', '2021-02-01'), ('B-700', 77, NULL, '2020-01-01')");
            // Both ImportDB rows share certificate 77. The expected "Other" is B-700's category,
            // the row with no jewellery number and the earlier date_modified, not B-701's.
            Assert.Equal("Other", DataManager.GetShapeObject_by_JWNo("JW-1").ShapeCatName);
            // An unknown jewellery number gives null rather than an exception.
            Assert.Null(DataManager.GetShapeObject_by_JWNo("JW-2"));
            Run(Database("GradingDiamonds"), "INSERT INTO DiamondOrderLineItemDetail VALUES ('G9-1', 'Cushion Modified')");
            Assert.Equal("Cushion Modified", DataManager.GetG9ShapeName("G9-1"));

            // With the ListAllMatch setting not yet 'True', the flag reads false.
            Assert.False(DataManager.ListAllMatches());
            Run(_connection, "UPDATE AdminSettings SET Value = 'True' WHERE [Key] = 'ListAllMatch'");
            // Only ListAllMatch is changed, so the verify-details flag, read from its own setting,
            // stays false.
            Assert.Equal(new[] { true, false }, new[] { DataManager.ListAllMatches(), DataManager.ListAllMatchOnVerifyDetails() });
            Assert.Equal("DB: " + new SqlConnection(_connection).DataSource, DataManager.GetProviderTitle());
        }
    }
}
