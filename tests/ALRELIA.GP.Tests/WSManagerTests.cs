/*
 * Tests that drive WSManager against a FendevoServer, which listens at the URI of WSManager's own
 * channel-factory endpoint and keeps its store in a new temporary folder. Queued calls become XML
 * files in the folder named by the GPTransactionsFolder app setting. The helpers poll that folder
 * and set GPDeserializer.GoEvent until it is empty, then read the server's SQLite store directly
 * with plain SQL. The constructor starts both sides and Dispose stops them and deletes the store.
 * WSManager and FendevoServer are used only through static members, so the "Config file"
 * collection keeps these tests apart from others in that collection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Web.FendevoServer;
using FendevoServerStub;
using Mono.Data.Sqlite;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // WSManager as the program uses it, against the Fendevo server stand-in (started at the address of the endpoint, its
    // store a fresh folder each test): the queue of transactions, sent by GPDeserializer, and the direct calls. Stones of
    // the Standard edition's local database (Fendevo.sdf) get a location of their own; the server writes LiveSearch2's
    // hits into that database's SearchResult table.
    [Collection("Config file")]
    public partial class WSManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named store
        /// folder.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "WSManagerTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read once for the class; if the setting is absent this is null, Directory.Exists(null)
        /// is false and the constructor skips the cleanup.
        /// </summary>
        static readonly string _queue = ConfigurationManager.AppSettings["GPTransactionsFolder"];

        public WSManagerTests()
        {
            // Every file goes, not only *.xml, so nothing left by an earlier test is counted by
            // Queued or sent again.
            if (Directory.Exists(_queue))
                foreach (string file in Directory.GetFiles(_queue))
                    File.Delete(file);
            // Start runs before channelFactory is read, so the server is bound to the address
            // WSManager will call.
            WSManager.Start();
            FendevoServer.Start(WSManager.channelFactory.Endpoint.Address.Uri.ToString(), _data, "Data Source=Fendevo.sdf");
        }

        public void Dispose()
        {
            // Stopping WSManager before the server keeps the sender from trying the server once it
            // is gone; the recursive delete then removes the server's files.
            WSManager.Stop();
            FendevoServer.Stop();
            Directory.Delete(_data, true);
        }

        static int Queued()
        {
            // Only .xml files count as pending transactions.
            return Directory.GetFiles(_queue, "*.xml").Length;
        }

        // waits for the sender to empty the queue; an item that failed for want of an earlier one is tried again
        internal static bool AllSent()
        {
            // At most 200 rounds of 100 ms, about 20 seconds; each round wakes the sender so a
            // retry does not wait for its own timer.
            for (int i = 0; i < 200 && Queued() > 0; i++)
            {
                Thread.Sleep(100);
                GPDeserializer.GoEvent.Set();
            }
            // Counted again after the loop, so a timeout gives false instead of passing silently.
            return Queued() == 0;
        }

        // the rows of a query on a stand-in's store once the queue's sender delivered them (woken meanwhile)
        internal static List<string> Arrived(string file, string sql)
        {
            // Queried once before any wait; then up to 100 retries of 100 ms, and an empty list
            // comes back if nothing arrived in about 10 seconds.
            List<string> rows = Rows(file, sql);
            for (int i = 0; i < 100 && rows.Count == 0; i++)
            {
                Thread.Sleep(100);
                GPDeserializer.GoEvent.Set();
                rows = Rows(file, sql);
            }
            return rows;
        }

        // the first column of the rows of a query on the server's store
        List<string> Stored(string sql)
        {
            // The server's global store is the file GlobalFendevo.db inside this test's folder.
            return Rows(Path.Combine(_data, "GlobalFendevo.db"), sql);
        }

        // the first column of the rows of a query on a SQLite file (a stand-in's store)
        internal static List<string> Rows(string file, string sql)
        {
            List<string> values = new List<string>();
            // A new connection for each query, closed before returning, so the test never holds
            // the file open while the server writes to it.
            using (SqliteConnection cn = new SqliteConnection("Data Source=" + file + ";Journal Mode=Default"))
            {
                cn.Open();
                using (SqliteCommand cmd = new SqliteCommand(sql, cn))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        values.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture));
            }
            return values;
        }

        // what a call gives on a machine of another culture (dates and decimals written otherwise)
        internal static T InCulture<T>(string name, Func<T> call)
        {
            // Only the current thread's CurrentCulture is swapped, and the finally restores it
            // even when the call throws.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try { return call(); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        // image bytes as the program sends them: ConfigManager.BitmapExtraBytes before a BMP
        static byte[] Image(int shade)
        {
            MemoryStream stream = new MemoryStream();
            // The prefix is written first, so the BMP header starts right after
            // ConfigManager.BitmapExtraBytes.
            stream.Write(ConfigManager.BitmapExtraBytes, 0, ConfigManager.BitmapExtraBytes.Length);
            // A 4×4 picture whose one gray pixel at (1,2) marks it: shade 40 gives (40,40,40),
            // which the tests read back with GetPixel(1,2). The shade must lie in 0–255, or
            // FromArgb throws.
            using (Bitmap bmp = new Bitmap(4, 4, PixelFormat.Format24bppRgb))
            {
                bmp.SetPixel(1, 2, Color.FromArgb(shade, shade, shade));
                bmp.Save(stream, ImageFormat.Bmp);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Features are computed in the same order the search test uses: rects first, then shadows
        /// with argument 0.
        /// </summary>
        static SourceItem Features(Bitmap fingerprint)
        {
            SourceItem item = new SourceItem(fingerprint);
            item.CalculateRects();
            item.CreateAllShadows(0);
            return item;
        }

        // a stone as DataManager.SaveRecord sends it
        internal static FendevoInfo Stone(string diamondCode, Bitmap fingerprint)
        {
            SourceItem item = Features(fingerprint);
            MemoryStream bmp = new MemoryStream();
            // Unlike Image, GpImage here is a plain BMP with no extra bytes in front.
            fingerprint.Save(bmp, ImageFormat.Bmp);
            return new FendevoInfo
            {
                DiamondCode = diamondCode, StoneNumber = "S" + diamondCode, ShapeName = "Round Brilliant", ShapeCategoryName = "Round",
                Weight = 1.01m, Dimension1 = 6.41m, Dimension2 = 6.45m, Depth = 3.98m, DateModified = DateTime.Now, ModifiedBy = "tester",
                GpImage = bmp.ToArray(), NbNeurons = item.blobMap.blobs.Length, NbDistinct = item.shadowsList.Count,
                DistinctRays = item.raysList.ToArray(), DistinctShadows = Helper.GetBytes(item.shadowsList.ToArray()),
                NbBlocks8 = item.AvgNbBlocks8, LocationCode = "TST1", ScannerSerialNumber = "GP-TEST-0001"
            };
        }

        /// <summary>
        /// A stone with no fingerprint features, only a marked image; its scanner serial is "GP-"
        /// plus the location, and it sets DateCreated, not DateModified.
        /// </summary>
        static FendevoInfo Stone(string diamondCode, string location, string shape, int shade)
        {
            return new FendevoInfo
            {
                DiamondCode = diamondCode, StoneNumber = "S" + diamondCode, LocationCode = location, ScannerSerialNumber = "GP-" + location,
                ShapeName = shape, ShapeCategoryName = "Fancy", Weight = 0.5m, GpImage = Image(shade), DateCreated = DateTime.Now
            };
        }

        void Send(params FendevoInfo[] stones)
        {
            foreach (FendevoInfo stone in stones)
                WSManager.SaveFendevo(stone);
            // A single wait after all the saves, so every stone has reached the server before the
            // test goes on.
            Assert.True(AllSent());
        }

        [Fact]
        public void StopHoldsTheQueueAndStartSendsIt()
        {
            // With the sender stopped, the saved simulant stays in the folder as one file even
            // after a second.
            WSManager.Stop();
            WSManager.SaveSimulant(new SimulantInfo { DiamondCode = "TST2-2000", SimScore = 0.75 });
            Thread.Sleep(1000);
            Assert.Equal(1, Queued());

            WSManager.Start();
            Assert.True(AllSent());
            // The score comes back as "0.75" because Rows reads it with invariant culture.
            Assert.Equal(new[] { "0.75" }, Stored("SELECT SimScore FROM GlobalSimulant WHERE DiamondCode = 'TST2-2000'"));
        }

        // DataManager.SaveRecord (Standard edition) with both fingerprints, read back by another location's GetGPRecord
        [Fact]
        public void StoneSavedLocallyReachesTheServerThroughTheQueue()
        {
            // "T" plus the first seven GUID hex characters upper-cased, so the location, and with
            // it the diamond code, is new on every run.
            string location = "T" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper();
            Bitmap front = Fingerprints.Draw(51, 0, 0, 1.0), back = Fingerprints.Draw(52, 0, 0, 1.0);
            DataManager.SaveRecord(new User { LoginName = "tester" }, location + "S", front, back, new ShapeObject("Round Brilliant", "Round"),
                front, "LOT1", 2.5m, "R1", 1.01m, 6.41m, 6.45m, 3.98m, location, "GP-TEST-0001", "1.0", "PC1", "saved", false, "", "", 32, 495);
            Assert.True(AllSent());

            // The test expects the saved stone's diamond code to be the location followed by
            // "-1000", and no stone with "-1001".
            GPRecord record = WSManager.GetGPRecord(location + "-1000", IDType.DiamondCode);
            Assert.Equal(location + "S", record.StoneNumber);
            Assert.Equal("Round", record.ShapeCatName);
            Assert.Equal(1.01m, record.Weight);
            Assert.Equal(new Size(512, 512), record.GpImage.Size);
            Assert.Equal(new Size(512, 512), record.GpImage2.Size);
            Assert.True(record.NbBlocks8 > 0 && record.NbBlocks82 > 0);
            // Front and back are drawn from different seeds (51 and 52), so their ray lists are
            // expected to differ.
            Assert.NotEqual(record.DistinctRays, record.DistinctRays2);
            Assert.Null(WSManager.GetGPRecord(location + "-1001", IDType.DiamondCode));
        }

        // every queue method, read back through WSManager's reads or from the server's store
        [Fact]
        public void EveryQueuedTransactionArrives()
        {
            // b and b2 share diamond code TST2-3001 and are the two fingerprints of one stone,
            // marked with shades 20 and 30.
            FendevoInfo a = Stone("TST2-3000", "TST2", "Pear", 10), b = Stone("TST2-3001", "TST2", "Pear", 20), b2 = Stone("TST2-3001", "TST2", "Pear", 30);
            WSManager.SaveFendevo(a);
            WSManager.SaveFendevo_New(b, b2);
            a.Weight = 0.52m;
            WSManager.UpdateFendevo(a);
            FendevoInfo b2New = Stone("TST2-3001", "TST2", "Pear", 40);
            // The new second image has shade 40: the record must show 40, and the single
            // update-history row must keep the previous shade 30.
            WSManager.UpdateFendevo_New(b, b2New);
            RegistrationInfo reg = new RegistrationInfo { DiamondCode = a.DiamondCode, LocationCode = "TST2", ScannerSerialNumber = "GP-TST2",
                CertNumber = "C1", FirstName = "Ann", LastName = "Lee", City = "Antwerp", Email = "ann@example.com", ShapeName = "Pear", Weight = 0.52m };
            WSManager.SaveRegistration(reg);
            // The same object is sent again with the city changed, and the stored registration
            // must end up with "Ghent".
            reg.City = "Ghent";
            WSManager.UpdateRegistration(reg);
            WSManager.SendGNCert(reg);
            WSManager.SendLPEmail(reg);
            WSManager.SaveVerification(new VerificationInfo { DiamondCode = a.DiamondCode, VerifyResult = "MATCH", VerifyPerc = 93, VerifiedOn = DateTime.Now });
            WSManager.SendCalibrationVerityRecord(new VerificationInfo { DiamondCode = "CAL", VerifyResult = "PASS", VerifyPerc = 88, VerifiedOn = DateTime.Now });
            WSManager.SaveLightPerformance(new LightPerformanceInfo { DiamondCode = a.DiamondCode, Mounted = true, DateCreated = DateTime.Now, ImgCenter = Image(99) });
            WSManager.UpdateLabGrownFlag(b.DiamondCode);
            WSManager.SaveSimulant(new SimulantInfo { DiamondCode = a.DiamondCode, SimScore = 0.25 });
            // The call passes no location, yet the expected notice row carries TST1.
            WSManager.RaiseGPlaserPowerWarning("laser low");
            Assert.True(AllSent());

            Assert.Equal(0.52m, WSManager.GetGPRecord(a.DiamondCode, IDType.DiamondCode).Weight);
            GPRecord recordB = WSManager.GetGPRecord(b.DiamondCode, IDType.DiamondCode);
            Assert.Equal(Color.FromArgb(40, 40, 40).ToArgb(), recordB.GpImage2.GetPixel(1, 2).ToArgb());
            GPUpdateHistoryInfo update = WSManager.GetGPUpdateInfo(b.DiamondCode).Single();
            Assert.Equal(Color.FromArgb(30, 30, 30).ToArgb(), update.GPImgOriginal2.GetPixel(1, 2).ToArgb());
            Assert.Empty(WSManager.GetGPUpdateInfo(a.DiamondCode));

            GPRegisterInfo registered = WSManager.GetRegInfo(a.DiamondCode);
            Assert.Equal("Ann", registered.FirstName);
            Assert.Equal("Ghent", registered.City);
            Assert.Null(WSManager.GetRegInfo(b.DiamondCode));
            // In SQLite, concatenating with NULL gives NULL, so IFNULL shows diamond code and
            // email where both are set, and location and message for the laser warning; ORDER BY
            // Kind fixes the order GNCert, LaserWarning, LPEmail.
            Assert.Equal(new[] { "GNCert TST2-3000 ann@example.com", "LaserWarning TST1 laser low", "LPEmail TST2-3000 ann@example.com" },
                Stored("SELECT Kind || ' ' || IFNULL(DiamondCode || ' ' || Email, LocationCode || ' ' || Message) FROM GlobalNotice ORDER BY Kind"));

            Assert.Equal(93, WSManager.GetVerificationInfo(a.DiamondCode).VerifyPerc);
            // A calibration check cannot be read as a stone's verification; it is stored only with
            // IsCalibration = 1.
            Assert.Null(WSManager.GetVerificationInfo("CAL"));
            Assert.Equal(new[] { "CAL PASS" }, Stored("SELECT DiamondCode || ' ' || VerifyResult FROM GlobalVerification WHERE IsCalibration = 1"));
            LightPerformanceInfo lp = WSManager.GetLPRecord(a.DiamondCode);
            Assert.True(lp.Mounted);
            Assert.Equal(Image(99), lp.ImgCenter);
            Assert.True(WSManager.CheckLabGrownFlag(b.DiamondCode));
            Assert.False(WSManager.CheckLabGrownFlag(a.DiamondCode));
            Assert.Equal(new[] { "0.25" }, Stored("SELECT SimScore FROM GlobalSimulant WHERE DiamondCode = 'TST2-3000'"));
        }

        [Fact]
        public void StoneCallsAnswerFromWhatWasSent()
        {
            FendevoInfo a = Stone("TST2-4000", "TST2", "Pear", 10), b = Stone("TST3-4000", "TST3", "Oval", 20);
            // Both stones must be on the server before the direct calls, which do not use the
            // queue.
            Send(a, b);

            WSManager.UpdateSecPhoto(new SecPhotoInfo { DiamondCode = a.DiamondCode, SecPhoto = Image(77) });
            Assert.Equal(Image(77), WSManager.GetSecPhoto(a.DiamondCode).SecPhoto);
            Assert.Null(WSManager.GetSecPhoto(b.DiamondCode));
            WSManager.UpdatePolishedDate("2021-05-06", a.DiamondCode);
            Assert.Equal("2021-05-06", WSManager.GetPolishedDate(a.DiamondCode));
            // An unknown diamond code gives an empty string, not null.
            Assert.Equal("", WSManager.GetPolishedDate("TST9-1"));

            WSManager.ReportLost(new LostInfo { DiamondCode = b.DiamondCode, LocationCode = "TST1", ScannerSerialNumber = "GP-TEST-0001" });
            Assert.Equal(new[] { b.DiamondCode }, WSManager.GetGlobalLostStonesDiamondCodes());
            // Reporting an unknown stone as lost throws an Exception whose message is "NotFound".
            Assert.Equal("NotFound", Assert.Throws<Exception>(() => WSManager.ReportLost(new LostInfo { DiamondCode = "TST9-1" })).Message);
            // Only the locations of sent stones are listed, in sorted order; TST1, which only
            // reported the loss, does not appear.
            Assert.Equal(new[] { "TST2", "TST3" }, WSManager.GetGlobalLocationCodes());
            Assert.Equal(new[] { "Oval", "Pear" }, WSManager.GetGlobalShape());
            Assert.Equal(new[] { "Fancy" }, WSManager.GetGlobalShapeCatergory());

            WSManager.SendCalibrationRecord(Image(55));
            Assert.Equal(new[] { "TST1 GP-TEST-0001" }, Stored("SELECT LocationCode || ' ' || ScannerSerialNumber FROM GlobalCalibration WHERE length(Image) > 54"));
            Assert.True(WSManager.isConnected());
            // Once the server is stopped, isConnected has to report false.
            FendevoServer.Stop();
            Assert.False(WSManager.isConnected());
        }

        // ComparOneToOne, LiveSearch (the India server's endpoint), LiveSearch2 and SearchRequest as DataManager calls them
        [Fact]
        public void SearchesFindTheSentStone()
        {
            Send(Stone("TST1-5000", Fingerprints.Draw(61, 0, 0, 1.0)), Stone("TST1-5001", Fingerprints.Draw(62, 0, 0, 1.0)));
            // The same seed as TST1-5000, drawn shifted and scaled, so a match is expected in the
            // 90–100 range, while TST1-5001 from seed 62 is not.
            Bitmap seen = Fingerprints.Draw(61, 3, -2, 0.9);
            Assert.InRange(DataManager.WSComparOneToOne("TST1-5000", seen), 90, 100);
            Assert.Equal("NotFound", Assert.Throws<Exception>(() => DataManager.WSComparOneToOne("TST1-5002", seen)).Message);

            SourceItem item = new SourceItem(seen);
            item.CalculateRects();
            item.CreateAllShadows(0);
            byte[] rays = item.raysList.ToArray(), shadows = Helper.GetBytes(item.shadowsList.ToArray());
            List<Result>[] live2 = DataManager.WSLiveSearch("TST1", "GP-TEST-0001", "Round", 1.01m, 6.41m, 6.45m, 3.98m, rays, shadows,
                item.AvgNbBlocks8, item.blobMap.blobs.Length, item.shadowsList.Count, WSserver.GIA_Global);
            // Each array index is a score and holds that score's hits or null, so the last
            // non-null index is the best score: if only index 95 held hits, best would be 95.
            int best = Array.FindLastIndex(live2, hits => hits != null);
            Assert.InRange(best, 90, 100);
            Assert.Equal(new[] { "STST1-5000" }, live2[best].Select(r => r.stoneNumber));
            Assert.Equal(1.01m, live2[best][0].Weight);

            SearchInfo searchInfo = new SearchInfo { LocationCode = "TST1", ScannerSerialNumber = "GP-TEST-0001", ShapeCatName = "Round", Weight = 1.01m,
                DistinctRays = rays, DistinctShadows = shadows, NbBlocks8 = item.AvgNbBlocks8, NbNeurons = item.blobMap.blobs.Length };
            // The India endpoint is answered by the same server, so the same score index must hold
            // the same single stone.
            List<Result>[] live = WSManager.LiveSearch(searchInfo, WSserver.GIA_India);
            Assert.Equal("STST1-5000", live[best].Single().stoneNumber);

            // The request itself only returns true; its hits are checked in
            // GlobalSearchRequestResult by stock number.
            Assert.True(DataManager.WSSearchRequest("TST1", "Round", 1.01m, false, 6.41m, 6.45m, 3.98m, false, seen, seen, "GP-TEST-0001",
                "", "", "", "", "", "", "", "", "client"));
            Assert.Equal(new[] { "STST1-5000" }, Stored("SELECT StockNumber FROM GlobalSearchRequestResult WHERE score >= 90"));
        }

        // the global inventory as InventoryManager asks for it: its SQL text run on the server's stones and registrations
        [Fact]
        public void GlobalInventoryListsTheSentStonesAndRegistrations()
        {
            // Three stones in three locations; the TST4 stone is there only to be left out by the
            // location filter.
            Send(Stone("TST2-6000", "TST2", "Pear", 10), Stone("TST3-6000", "TST3", "Oval", 20), Stone("TST4-6000", "TST4", "Oval", 30));
            WSManager.SaveRegistration(new RegistrationInfo { DiamondCode = "TST3-6000", LocationCode = "TST3", FirstName = "Ann", LastName = "Lee" });
            // The registration goes through the queue after the stones, so the queue is waited on
            // again.
            Assert.True(AllSent());

            List<string> locations = new List<string> { "TST2", "TST3" };
            var all = InventoryManager.GetGobalInventory(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), 0.1f, 1f, locations, null, null, "", "", -1, "", "");
            // With -1 both stones in TST2 and TST3 are listed, marked "NO" and "YES" by
            // registration, and they are sorted so the check ignores the server's order.
            Assert.Equal(new[] { "TST2-6000 NO", "TST3-6000 YES" }, all.Select(i => i.DiamondCode + " " + i.Registered).OrderBy(s => s));
            // With 0 and a "Starts with" filter on "STST3", only the registered TST3 stone is
            // expected, with its owner's name and weight 0.5.
            var registered = InventoryManager.GetGobalInventory(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), 0.1f, 1f, locations, null, null, "Starts with", "STST3", 0, "", "");
            Assert.Equal("TST3-6000 Ann Lee 0.5", string.Join(";", registered.Select(i => i.DiamondCode + " " + i.FirstName + " " + i.LastName + " " + i.Weight)));
            // a day ends at its next midnight: today's stones, and today's registrations where dates and decimals read otherwise
            Assert.Equal(2, InventoryManager.GetGobalInventory(DateTime.Today, DateTime.Today, 0.1f, 1f, locations, null, null, "", "", -1, "", "").Count);
            // Under de-DE, dates and decimals are written with other separators, yet today's
            // registration must still be found.
            registered = InCulture("de-DE", () => InventoryManager.GetGobalInventory(DateTime.Today, DateTime.Today, 0.1f, 1f, locations, null, null, "", "", 0, "", ""));
            Assert.Equal("TST3-6000", registered.Single().DiamondCode);
        }
    }
}
