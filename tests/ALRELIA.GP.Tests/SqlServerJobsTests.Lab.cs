/*
 * Runs DataManager's SQL Server jobs against seeded databases and checks the rows they leave
 * behind. Each test first inserts source rows straight into a named database, through
 * SqlConnection or Run. It then calls the DataManager method under test and reads the results back
 * with In or with the WSManagerTests helpers on the server store. ContextManager.CurrentUser is
 * shared state: the registration test sets it before converting and clears it in a finally, and
 * the expected CreatedBy is anna.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // DataManager's jobs on the lab's databases (GCALDB, ALRELIAGrading), the locations' stock systems (ImportDB) and
    // the registration databases (PolaroidGRS)
    public partial class SqlServerJobsTests
    {
        [Fact]
        public void PolaroidComponentBecomesAFendevoRecord()
        {
            // The server must be running before the conversion, because the server copy of the
            // record is checked afterwards.
            StartFendevoServer();
            ContextManager.CurrentUser = SecurityManager.LogIn("anna", "secret", false);
            MemoryStream image = new MemoryStream();
            // The stored image is ConfigManager.BitmapExtraBytes followed by a BMP of a drawn
            // fingerprint; the NbNeurons, NbBlocks8 and DistinctAngles filters below pass only if
            // features were computed from it.
            image.Write(ConfigManager.BitmapExtraBytes, 0, ConfigManager.BitmapExtraBytes.Length);
            Fingerprints.Draw(81, 0, 0, 1.0).Save(image, ImageFormat.Bmp);
            using (SqlConnection cn = new SqlConnection(Database("PolaroidGRS")))
            {
                cn.Open();
                SqlCommand insert = new SqlCommand(@"INSERT INTO Components (ComponentId, RegistrationId, OutletCode, IsiComponentNumber, Shape,
                    Weight, Dimension1, Dimension2, Depth, FendevoedOn, FendevoImage) VALUES (1, 'PR-77', 'POL1', 4711, 'Round Brilliant',
                    0.75, 5.8, 5.81, 3.6, '2015-03-04', @image)", cn);
                insert.Parameters.AddWithValue("@image", image.ToArray());
                insert.ExecuteNonQuery();
            }
            try
            {
                DataManager.PolaroidConvertIntoGP("PR-77", "PolaroidGRS");
            }
            finally
            {
                ContextManager.CurrentUser = null;
            }

            // StoneID gets the component number 4711, LocationCode the outlet code POL1, and
            // StoneNumber and DiamondCode the registration id; the shape 'Round Brilliant' becomes
            // the category 'Round'.
            Assert.Equal(new[] { "4711 POL1 PR-77 Round 0.75 3.6 anna 2015-03-04" }, In("Fendevo", "SELECT StoneID || ' ' || LocationCode || ' ' || "
                + "StoneNumber || ' ' || ShapeCategoryName || ' ' || Weight || ' ' || Depth || ' ' || CreatedBy || ' ' || date(DateCreated) "
                + "FROM Fendevos WHERE DiamondCode = 'PR-77' AND NbNeurons > 20 AND NbBlocks8 > 0 AND length(DistinctAngles) > 0"));
            // The server copy carries TST1 where the local row has POL1, and its RawImageCorrected
            // must not be empty.
            WSManagerTests.Arrived(ServerStore, "SELECT 1 FROM GlobalFendevo");
            Assert.Equal(new[] { "PR-77 TST1 4711" }, WSManagerTests.Rows(ServerStore,
                "SELECT DiamondCode || ' ' || LocationCode || ' ' || StoneID FROM GlobalFendevo WHERE length(RawImageCorrected) > 0"));
        }

        [Fact]
        public void LabAndStockSystemsAreReadAndWritten()
        {
            string gcal = Database("GCALDB"), import = Database("ImportDB");
            // Both barcodes share certificate 5001, and the cid ' C77 ' has spaces around it that
            // the customer lookup is expected to trim.
            Run(gcal, @"INSERT INTO g_diamond (barcode, certnumber, service, cid, LotNumber) VALUES
                ('1234567890', 5001, 'GRADING', ' C77 ', 'KSL-9'), ('1234567801', 5001, 'RECHECK', 'C78', NULL)");
            Run(Database("ALRELIAGrading"), @"INSERT INTO lv_sta_LabItemState (ControlNumber) VALUES ('1234567890');
                INSERT INTO lv_sec_LabUser (LabUserId, WindowsLogonName) VALUES (7, 'LAB\bob')");
            Run(import, @"INSERT INTO ImportedData (StoneNumber) VALUES ('GN-1'); INSERT INTO tblStockMst (ItemCD) VALUES ('EX-1');
                INSERT INTO vgem_print (stocknumber, color, clarity) VALUES ('P1', 'D', 'VS1');
                INSERT INTO vwErp_FendeVo_FD001 (LotNo, Color, Clarity) VALUES ('L1', 'E', 'VS2');
                INSERT INTO FENDEVOSVIEW ([Stock Number], Shape, Color, Clarity) VALUES ('B1', 'Round', 'F', 'SI1');
                INSERT INTO vFendevo (StockNumber, Color, Clarity) VALUES ('V1', 'G', 'IF')");

            // the KSL stone's fingerprint file named in GCALDB and the lab's item; the certificate's image number is its name
            // (a trailing 0 of ten digits dropped)
            Assert.Equal("1234567890", DataManager.SinkKSLStoneNumberIntoALRELIA("KSL-9"));
            Assert.Equal(new[] { @"I:\DATA_IMAGE\FendeVo\1234567890.bmp" }, In("ALRELIAGrading", "SELECT FendevoFileURL FROM lv_sta_LabItemState"));
            // Of the two barcodes on certificate 5001, the expected value is 1234567890 without
            // its last digit.
            Assert.Equal("123456789", DataManager.GetRecordByCertNumber("5001"));
            Assert.Equal("RECHECK", DataManager.GetServicebyBarcode("1234567801"));
            Assert.Equal("C77", DataManager.GetCustomerbyBarcode("1234567890"));
            // The expected previous number is the RECHECK barcode that shares certificate 5001.
            Assert.Equal("1234567801", DataManager.GetPreviousStoneNumber("1234567890"));

            // NY02 finds a re-submitted stone under its previous barcode
            Bitmap fingerprint = Fingerprints.Draw(83, 0, 0, 1.0);
            // The record is saved under the old barcode at TST1, so its DiamondCode is TST1-1000.
            DataManager.SaveRecord(SecurityManager.LogIn("anna", "secret", false), "1234567801", fingerprint, null, new ShapeObject("Pear", "Fancy"),
                fingerprint, "", 0m, "", 0.9m, 7m, 5m, 3m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "", false, "", "", 32, 495);
            // The location is switched only after saving, so the lookup runs as NY02 while the
            // record keeps its TST1 code.
            Use("LocationCode", "NY02");
            Assert.Equal("1234567801 TST1-1000", string.Join(" ", new[] { DataManager.GetGPRecord("1234567890") }.Select(r => r.StoneNumber + " " + r.DiamondCode)));

            // the lab user of the Windows logon name in LVLogIn.txt (one file on Windows, whatever the case of its folder)
            string[] logIn = { @"C:\Temp\LVLogIn.txt", @"C:\temp\LVLogIn.txt" };
            foreach (string file in logIn)
                File.WriteAllText(file, "LAB\\bob\r\n");
            try
            {
                DataManager.AddG9LVcomment("1234567890", "fingerprint taken");
            }
            finally
            {
                // Deleting in the finally keeps the logon file from outliving a failed call.
                foreach (string file in logIn)
                    File.Delete(file);
            }
            // LabUserId 7 comes from LAB\bob, the logon name that is both written to the file and
            // seeded in lv_sec_LabUser.
            Assert.Equal(new[] { "7 1234567890 fingerprint taken" }, In("ALRELIAGrading", "SELECT LabUserId || ' ' || ControlNumber || ' ' || Comment FROM lv_om_ItemComments"));

            DataManager.GN01SaveSarinLink("GN-1", "http://sarin.example/GN-1");
            // This call passes an empty date; only the later call's date is expected, with true
            // stored as IsRegisteredInDevice 1.
            DataManager.UpdateEXDInventryDB("EX-1", true, "");
            DataManager.UpdateEXDInventryDB("EX-1", true, "2024-05-06");
            Assert.Equal(new[] { "http://sarin.example/GN-1" }, In("ImportDB", "SELECT ExtraLink FROM ImportedData"));
            Assert.Equal(new[] { "1 2024-05-06" }, In("ImportDB", "SELECT IsRegisteredInDevice || ' ' || date(LastVerifiedDate) FROM tblStockMst"));

            // VKJ1, FDG1, FDJ2 and NMB1 are all asked for stock number V1, so each is expected to
            // return the vFendevo row's color and clarity joined by ';'.
            Assert.Equal(new[] { "D;VS1", "E;VS2", "F;SI1", "G;IF", "G;IF", "G;IF", "G;IF" }, new[] { DataManager.GetFJD1ColorClarity("P1"),
                DataManager.GetEXD1ColorClarity("L1"), DataManager.GetBEL1ColorClarity("B1"), DataManager.GetVKJ1ColorClarity("V1"),
                DataManager.GetFDG1ColorClarity("V1"), DataManager.GetFDJ2ColorClarity("V1"), DataManager.GetNMB1ColorClarity("V1") });
        }

        [Fact]
        public void BlueSCQueueAndDownloadFlagAreKeptInGCALDB()
        {
            // C3 is already processed, so only C1 and C2 are expected in the queue.
            Run(Database("GCALDB"), @"INSERT INTO EightXBlueSCGenerationQueue (CertNumber, CreationDate, Processed) VALUES
                ('C1', getdate(), 0), ('C2', getdate(), 0), ('C3', getdate(), 1); INSERT INTO DownloadFendevo (DimaondCode) VALUES ('TST5-1000'), ('TST5-1001')");
            Assert.Equal(new[] { "C1", "C2" }, DataManager.GetBlueSCqueue());
            // Once C1 is marked done, the next queue read leaves it out.
            DataManager.SetBlueSCProcessDone("C1");
            Assert.Equal(new[] { "C2" }, DataManager.GetBlueSCqueue());
            // Only the named code is flagged as downloaded; TST5-1000 is not expected in the
            // result.
            DataManager.SetGPDownloadDone("TST5-1001");
            Assert.Equal(new[] { "TST5-1001" }, In("GCALDB", "SELECT DimaondCode FROM DownloadFendevo WHERE Downloaded = 1"));
        }
    }
}
