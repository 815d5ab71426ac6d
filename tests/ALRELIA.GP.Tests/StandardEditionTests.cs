using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using ALRELIA.GP.Common;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // The jobs of the Standard edition (Config.Edition "Standard"): the local database is the SQL CE stand-in's
    // Fendevo.sdf, made from Database/Fendevo.sql. MyDB and Config are shared statics, hence the collection.
    [Collection("Config file")]
    public partial class StandardEditionTests : IDisposable
    {
        /// <summary>
        /// "S" plus seven hex digits, upper case. It marks this test's stones and queue files apart
        /// from other tests'.
        /// </summary>
        readonly string _location = "S" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper();
        readonly string _queue = ConfigurationManager.AppSettings["GPTransactionsFolder"];

        public StandardEditionTests()
        {
            // the program starts the queue (WSManager.Start) before any save; the save queues the stone for the server,
            // which is not up here: the test's queued items are removed after it
            Directory.CreateDirectory(_queue);
        }

        public void Dispose()
        {
            // The lock is taken so no file is read while GPSerializer writes it. File.Exists
            // covers a file removed between listing and reading.
            lock (GPSerializer.fileAccesslock)
                foreach (string file in Directory.GetFiles(_queue, "*.xml"))
                    if (File.Exists(file) && File.ReadAllText(file).Contains(_location))
                        File.Delete(file);
        }

        // DataManager.SaveRecord as the capture screen calls it, with the Standard user
        string Save(Bitmap fingerprint, decimal weight)
        {
            // Location plus six hex digits, a new stone number for each save.
            string stoneNumber = _location + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The Standard edition logs in its user whatever the arguments, as the first test
            // shows.
            DataManager.SaveRecord(SecurityManager.LogIn("", "", false), stoneNumber, fingerprint, null,
                DataManager.GetShapeObject("Round Brilliant"), fingerprint, "LOT7", 2.5m, "R7", weight, 6.4m, 6.45m, 3.9m,
                _location, "GP-TEST-0001", "1.0", "PC1", "first scan", false, "", "", 32, 495);
            return stoneNumber;
        }

        internal static byte[] Bmp(Image image)
        {
            // BMP bytes let two images be compared pixel for pixel.
            MemoryStream ms = new MemoryStream();
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
            return ms.ToArray();
        }

        [Fact]
        public void StandardUserLogsInWithoutAPassword()
        {
            foreach (User user in new[] { SecurityManager.LogIn("anyone", "wrong", false), SecurityManager.SelectLogin("anyone") })
            {
                Assert.Equal("Standard", user.LoginName);
                Assert.True(user.IsActive);
                Assert.Equal("Admin", user.UserLevel.levelName);
            }
        }

        // the stone comes back with the features GPMATCH computes from its fingerprint, and the fingerprint itself
        [Fact]
        public void CapturedStoneIsSavedAndReadBackWithItsFeatures()
        {
            Bitmap fingerprint = Fingerprints.Draw(1, 0, 0, 1.0);
            string stoneNumber = Save(fingerprint, 1.25m);

            GPRecord record = DataManager.GetGPRecord(stoneNumber);
            // The fingerprint's features are computed the way GPMATCH does, to compare with what
            // the save stored.
            SourceItem item = new SourceItem(fingerprint);
            item.CalculateRects();
            item.CreateAllShadows(0);
            // The location is new for each test, so the first stone is 1000.
            Assert.Equal(_location + "-1000", record.DiamondCode);
            Assert.Equal(_location, record.LocationCode);
            Assert.Equal(new object[] { "Round Brilliant", "Round", 1.25m, 6.4m, 6.45m, 3.9m, "LOT7", "R7", "first scan", 32 },
                new object[] { record.ShapeName, record.ShapeCatName, record.Weight, record.Dimension1,
                    record.Dimension2, record.Depth, record.LotNumber, record.RoughID, record.Comments, record.powerlevel });
            // the rough's weight, by stone number and by diamond code; no polished date yet
            Assert.Equal(new object[] { 2.5m, 2.5m, 2.5m, "" }, new object[] { record.RoughWeight, DataManager.GetGPRecord_by_diamondID(record.DiamondCode).RoughWeight,
                DataManager.GetGlobalGPRecord_by_diamondID(record.DiamondCode).RoughWeight, record.polishedDate });
            // the shape joined by name: one of its stock codes (Shapes has a row per code)
            Assert.Equal("Round Brilliant", DataManager.getShapeFromMapping(record.ShapeMapping).ShapeName);
            // The window allows five minutes back between the save and this read.
            Assert.InRange(record.DateCreated, DateTime.Now.AddMinutes(-5), DateTime.Now);
            Assert.False(record.LostStolen);
            Assert.Null(record.VerifyResult);

            // 80 neurons, which Save does not pass.
            Assert.Equal(80, record.NbNeurons);
            Assert.Equal(item.AvgNbBlocks8, record.NbBlocks8);
            Assert.Equal(item.shadowsList.Count, record.NbDistinct);
            Assert.Equal(item.raysList.ToArray(), record.DistinctRays);
            Assert.Equal(Helper.GetBytes(item.shadowsList.ToArray()), record.DistinctShadows);
            Assert.Equal(item.anglesList.SelectMany(BitConverter.GetBytes).ToArray(), record.DistinctAngles);
            Assert.Equal(Bmp(fingerprint), Bmp(record.GpImage));
            Assert.Null(record.GpImage2);
        }

        // SearchManager.Search: the stone scanned again (a little off) is found at a high score, another stone low
        [Fact]
        public void LocalSearchFindsTheSavedStone()
        {
            string stone = Save(Fingerprints.Draw(1, 0, 0, 1.0), 1.25m);
            string other = Save(Fingerprints.Draw(2, 0, 0, 1.0), 1.26m);

            // The query fingerprint is shifted by 3 and -2 to stand for a second scan of the same
            // stone.
            List<Result>[] results = SearchManager.Search(Fingerprints.Draw(1, 3, -2, 1.0), "Round", 1.25m, 0, 0, 0,
                new List<string> { _location }, null);
            // The array's index is the score, 0 to 100. Single asserts each stone sits in exactly
            // one score's list.
            Func<string, int> score = s => Enumerable.Range(0, 101).Single(i => results[i] != null && results[i].Any(r => r.stoneNumber == s));
            Assert.InRange(score(stone), 90, 100);
            Assert.InRange(score(other), 0, 10);
            // Exactly the two saved stones: the location filter keeps other tests' stones out.
            Assert.Equal(2, results.Where(r => r != null).Sum(r => r.Count));
            // the weight's range in the query reads the same where decimals are written with a comma
            results = WSManagerTests.InCulture("de-DE", () => SearchManager.Search(Fingerprints.Draw(1, 3, -2, 1.0), "Round", 1.25m, 0, 0, 0,
                new List<string> { _location }, null));
            Assert.Equal(2, results.Where(r => r != null).Sum(r => r.Count));
        }

        [Fact]
        public void ShapeStateAndCountryLookupsReadTheSchemasRows()
        {
            List<ShapeObject> shapes = DataManager.GetShapeObjects();
            Assert.Equal(13, shapes.Count);
            // Only one Round Brilliant, though Shapes holds a row per stock code.
            Assert.Single(shapes, s => s.ShapeName == "Round Brilliant");
            // The name is found regardless of case.
            Assert.Equal("Square", DataManager.GetShapeObject("sq. emerald").ShapeCatName);
            Assert.Equal("Princess", DataManager.getShapeFromMapping("SMB").ShapeName);

            // 64 states across all countries, 13 of them for Canada.
            Assert.Equal(64, DataManager.GetStates().Count);
            Assert.Equal(13, DataManager.GetStates("Canada").Count);
            Assert.Equal("New York", DataManager.GetstatebyAbrv("ny").StateName);
            Assert.Equal("TX", DataManager.Getstate("Texas").StateAbrv);

            List<string> countries = DataManager.ReadCountries();
            Assert.Equal(24, countries.Count);
            // The list already comes back in ordinal order.
            Assert.Equal(countries.OrderBy(c => c, StringComparer.Ordinal), countries);
        }

        [Fact]
        public void MissingRecordAndUnknownLookupsReadAsNull()
        {
            Assert.Null(DataManager.GetGPRecord(_location + "-none"));
            Assert.Null(DataManager.GetShapeObject("Moon"));
            Assert.Null(DataManager.getShapeFromMapping("ZZ"));
            Assert.Null(DataManager.Getstate("Atlantis"));
            // An unknown country gives an empty list, not null.
            Assert.Empty(DataManager.GetStates("Atlantis"));
        }
    }
}
