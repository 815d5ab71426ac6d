using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Web.FendevoServer;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // DataManager's jobs between the local database and the global server, on stones that another location sent
    public partial class SqlServerJobsTests
    {
        /// <summary>A stone as another location's program sends it, both fingerprints, three days ago; the location is the
        /// diamond code's first part.</summary>
        void SentByAnotherLocation(string diamondCode, string stockNumber, int seed)
        {
            FendevoInfo front = WSManagerTests.Stone(diamondCode, Fingerprints.Draw(seed, 0, 0, 1.0));
            FendevoInfo back = WSManagerTests.Stone(diamondCode, Fingerprints.Draw(seed + 1, 0, 0, 1.0));
            front.StoneNumber = stockNumber;
            // The location is what precedes the first dash: TST5-1000 gives TST5.
            front.LocationCode = diamondCode.Split('-')[0];
            front.DateCreated = DateTime.Now.AddDays(-3);
            // the images as the program sends them, after ConfigManager.BitmapExtraBytes
            front.GpImage = ConfigManager.BitmapExtraBytes.Concat(front.GpImage).ToArray();
            back.GpImage = ConfigManager.BitmapExtraBytes.Concat(back.GpImage).ToArray();
            WSManager.SaveFendevo_New(front, back);
            WSManagerTests.AllSent();
        }


        /// <summary>The server up, anna logged in, two stones of TST5 on the server.</summary>
        void TST5SentTwoStones()
        {
            StartFendevoServer();
            ContextManager.CurrentUser = SecurityManager.LogIn("anna", "secret", false);
            SentByAnotherLocation("TST5-1000", "S5A", 71);
            SentByAnotherLocation("TST5-1001", "S5B", 73);
        }

        static void LogOutAndRemoveImageCopies()
        {
            // Logged out so that the next test does not start with this user.
            ContextManager.CurrentUser = null;
            // SaveLocalRecord's copy of each image, I:\Data_Image\FendeVo\<stone>.bmp
            foreach (string file in Directory.GetFiles(Environment.CurrentDirectory, "I:*"))
                File.Delete(file);
        }

        [Fact]
        public void StonesTheServerHoldsComeDownAndLostOnesAreMarked()
        {
            TST5SentTwoStones();
            try
            {
                SentByAnotherLocation("TST6-1000", "S6A", 75);
                // The second call brings nothing, since stones already here are not counted again.
                Assert.Equal(2, DataManager.SynGlobalDate("TST5"));
                Assert.Equal(0, DataManager.SynGlobalDate("TST5"));
                Assert.Equal(1, DataManager.SynGlobalDateBEL("TST6"));
                // Each stone needs its second image, its features on both sides and a location
                // code equal to the first four characters of its code.
                Assert.Equal(new[] { "TST5-1000 S5A 1000", "TST5-1001 S5B 1001", "TST6-1000 S6A 1000" }, In("Fendevo",
                    "SELECT DiamondCode || ' ' || StoneNumber || ' ' || StoneID FROM Fendevos WHERE length(Image2) > 54 AND NbBlocks82 > 0 "
                    + "AND NbBlocks8 > 0 AND LocationCode = substr(DiamondCode, 1, 4) ORDER BY 1"));

                // the India stones: the INM number's barcode through the stored procedure; by the queue, the barcode given
                Run(_connection, "INSERT INTO INMNumberBarcodes (INMNumber, barcode) VALUES ('INM182554', 'B554')");
                SentByAnotherLocation("GCS1-1000", "INM182554", 77);
                // Stock number INM182554 comes down under its barcode, B554.
                Assert.Equal(1, DataManager.SynGlobalDataALRELIAIndia("INM182554"));
                SentByAnotherLocation("GCS1-1001", "INM182565", 79);
                // both listed, the one already here kept as it is
                Assert.Equal(2, DataManager.SynGlobalDataALRELIAIndiaByQueue("GCS1-1001", "B565"));
                Assert.Equal(new[] { "GCS1-1000 B554 GCS1", "GCS1-1001 B565 SYS1" }, In("Fendevo",
                    "SELECT DiamondCode || ' ' || StoneNumber || ' ' || LocationCode FROM Fendevos WHERE length(Image2) > 54 AND DiamondCode LIKE 'GCS1%' ORDER BY 1"));

                WSManager.ReportLost(new LostInfo { DiamondCode = "TST5-1001", LocationCode = "TST1", ScannerSerialNumber = "GP-TEST-0001" });
                // The lost report made on the server marks the local row.
                DataManager.SynGlobalLostStones();
                Assert.Equal(new[] { "TST5-1001" }, In("Fendevo", "SELECT DiamondCode FROM Fendevos WHERE LostOrStolen = 1"));
            }
            finally
            {
                LogOutAndRemoveImageCopies();
            }
        }

        // an INM number's barcode looked up more times than the pool has connections: each lookup gives its connection back
        [Fact]
        public void BarcodeLookupsGiveTheirConnectionBack()
        {
            Run(_connection, "INSERT INTO INMNumberBarcodes (INMNumber, barcode) VALUES ('INM182554', 'B554')");
            // A pool of one connection with a two-second timeout: if the first lookup held its
            // connection, the second could not open one.
            MyDBConnection.SetValue(null, _connection + ";Max Pool Size=1;Connect Timeout=2");
            Assert.Equal(new[] { "B554", "B554" }, new[] { DataManager.GetBarcodeByINMNumber("INM182554"), DataManager.GetBarcodeByINMNumber("INM182554") });
        }

        // a stone the server does not have: nothing comes down; with nothing to fix on the server, the fix-up stops its loop
        [Fact]
        public void StoneTheServerDoesNotHaveComesNotDown()
        {
            StartFendevoServer();
            // Zero for a stone the server does not have, and no row is added.
            Assert.Equal(0, DataManager.SynGlobalDataALRELIAIndiaByQueue("GCS1-1000", "B554"));
            Assert.Equal(0, DataManager.SynGlobalDate("TST5"));
            Assert.Empty(In("Fendevo", "SELECT DiamondCode FROM Fendevos"));
            // Stops by throwing an exception with the message Terminate Loop!
            Assert.Equal("Terminate Loop!", Assert.Throws<Exception>(() => DataManager.updateGlobalRecords(1)).Message);
        }

        // a stone downloaded here is fixed on the server from the local copy; the rest of the server's stones lacking the
        // corrected raw image are sent again from their server copy, then the queue is waited for
        [Fact]
        public void StonesAreFixedUpOnTheServer()
        {
            TST5SentTwoStones();
            try
            {
                Assert.Equal(2, DataManager.SynGlobalDate("TST5"));
                SentByAnotherLocation("TST6-1000", "S6A", 75);
                string fixedOnes = "SELECT DiamondCode || ' ' || LocationCode FROM GlobalFendevo WHERE length(RawImageCorrected) > 54 "
                    + "AND length(RawImageCorrected2) > 54 AND NbBlocks82 > 0 ORDER BY 1";

                // Only TST5-1000 is fixed, and its server copy takes the local location TST1.
                DataManager.fixNY02GPData(new List<string> { "TST5-1000" });
                Assert.Equal(new[] { "TST5-1000 TST1" }, WSManagerTests.Rows(ServerStore, fixedOnes));
                // The remaining server stones are fixed as well and end up at TST1 too.
                DataManager.updateGlobalRecords(1);
                Assert.Equal(new[] { "TST5-1000 TST1", "TST5-1001 TST1", "TST6-1000 TST1" }, WSManagerTests.Rows(ServerStore, fixedOnes));
            }
            finally
            {
                LogOutAndRemoveImageCopies();
            }
        }
    }
}
