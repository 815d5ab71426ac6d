/*
 * Builds local stones in a location of their own, adds registrations, a verification, a photo,
 * grades and a light-performance scan, then reads the local inventory through every filter of
 * InventoryManager.GetInventory, as well as by a raw SQL condition. A second case sends stones to
 * the server and reads the India inventory from there. Each inventory item is flattened to one
 * space-joined string and sorted, so whole lists are compared without depending on row order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Web.FendevoServer;
using Xunit;

namespace ALRELIA.GP.Tests
{
    public partial class WSManagerTests
    {
        // the local inventory of a location: a stone verified, photographed, graded, LP-scanned and registered (twice here,
        // once on the server) and a bare one; each filter, and the verify-date mode
        [Fact]
        public void InventoryListsTheLocationsStonesByEachFilter()
        {
            // Diamond codes follow save order within a location: the first stone gets -1000 and
            // the second -1001.
            string location = "I" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper(), a = location + "-1000", b = location + "-1001";
            // Suffixes of different lengths make SaveStone draw different fingerprints (71 and
            // 72).
            string stoneA = SaveStone(location, "A", DataManager.GetShapeObject("Round Brilliant"), 1.31m);
            SaveStone(location, "BB", DataManager.GetShapeObject("Princess"), 0.8m);
            GPRecord recordA = DataManager.GetGPRecord_by_diamondID(a);
            // Stone A is registered twice locally, so the inventory must fold duplicate
            // registrations into one item.
            for (int i = 0; i < 2; i++)
                DataManager.SaveRegistration(recordA, "tester", "Ann", "Lee", "", "", "Antwerp", "", "", "", "", "", "", "", "", "PC1", "", new byte[0]);
            WSManager.SaveRegistration(new RegistrationInfo { DiamondCode = a, LocationCode = location, FirstName = "Ann", LastName = "Lee" });
            VerifyManager.SaveVerification(stoneA, a, location, "tester", 90, 32, "MATCH", "PC1", "", Fingerprints.Draw(83, 0, 0, 1.0), null);
            DataManager.SaveSecPhoto(a, Fingerprints.Draw(84, 0, 0, 1.0));
            // SaveSecPhoto also writes this BMP file; only the stored photo matters here.
            File.Delete(@"C:\Fendevo\" + stoneA + ".bmp");
            DataManager.SaveColorClarity(a, "G", "VS1");
            // SaveLP saves under the current user, so the user is set first.
            ContextManager.CurrentUser = new User { LoginName = "tester" };
            // With 250 spots (brightness 25000), the grades are read back as VERY GOOD, EXCELLENT,
            // EXCELLENT in itemA.
            SaveLP(stoneA, a, 250);
            Assert.True(AllSent());

            // With no first name, the date window is today only; with a name, both bounds are nine
            // years back, a window that holds no stone. The 0.5 to 1.5 weight range covers 1.31
            // and 0.8, a null shape filters nothing, and the id is matched with "Ends with".
            Func<string, string, int, string, string, bool, List<string>> list = (shape, id, registered, first, last, byVerifyDate) => InventoryManager.GetInventory(
                first == "" ? DateTime.Today : DateTime.Today.AddYears(-9), DateTime.Today.AddYears(first == "" ? 0 : -9), 0.5f, 1.5f, new List<string> { location },
                shape == null ? null : new List<string> { shape }, shape == null ? null : new List<string> { shape }, "Ends with", id, registered, first, last,
                byVerifyDate).Select(i => string.Join(" ", i.DiamondCode, i.StoneNumber, i.StrVerified, i.Photo, i.Registered, i.FirstName, i.LastName,
                    i.Color, i.Clarity, i.LightReturn, i.OpticalSymmetry, i.Scintillation)).OrderBy(s => s).ToList();
            // Stone B has no owner, grades or LP scan, so its last seven fields are empty and
            // leave trailing spaces.
            string itemA = a + " " + stoneA + " YES YES YES Ann Lee G VS1 VERY GOOD EXCELLENT EXCELLENT", itemB = b + " " + location + "BB NO NO NO       ";
            // an empty id filter filters nothing; the stone registered twice is listed once
            Assert.Equal(new[] { itemA, itemB }, list(null, "", -1, "", "", false));
            Assert.Equal(new[] { itemB }, list("Princess", "", -1, "", "", false));
            Assert.Equal(new[] { itemB }, list(null, "BB", -1, "", "", false));
            // Judging by the two results, 0 selects registered stones, 1 unregistered ones and -1
            // both.
            Assert.Equal(new[] { itemA }, list(null, "", 0, "", "", false));
            Assert.Equal(new[] { itemB }, list(null, "", 1, "", "", false));
            Assert.Equal(new[] { itemA }, list(null, "", -1, "Ann", "Lee", false)); // the owner's name, whatever the dates
            // by the date of verification (every location's stones)
            List<string> verified = list(null, "", -1, "", "", true);
            // In verify-date mode, A's owner names come back empty.
            Assert.Contains(a + " " + stoneA + " YES YES YES   G VS1 VERY GOOD EXCELLENT EXCELLENT", verified);
            // B was never verified, so no item for it appears at all.
            Assert.DoesNotContain(verified, s => s.StartsWith(b));

            // a raw condition: the local registrations joined, each a row
            Assert.Equal(new[] { a + " YES YES", a + " YES YES", b + " NO NO" }, InventoryManager.GetInventoryByCmd("g.[LocationCode] = '" + location + "'")
                .Select(i => i.DiamondCode + " " + i.Registered + " " + i.StrVerified).OrderBy(s => s));
        }

        // the India inventory asks the server for its three stock numbers of GCS1
        [Fact]
        public void IndiaInventoryListsItsStonesFromTheServer()
        {
            // Only 7000 and 7001 are expected back: 7002 belongs to GCS2, and 7003, though in
            // GCS1, carries a different stock number.
            FendevoInfo[] stones = { Stone("GCS1-7000", "GCS1", "Pear", 10), Stone("GCS1-7001", "GCS1", "Oval", 20), Stone("GCS2-7002", "GCS2", "Oval", 30),
                Stone("GCS1-7003", "GCS1", "Oval", 40) };
            string[] stockNumbers = { "INM182554", "INM183242", "INM182565", "INM999999" };
            for (int i = 0; i < stones.Length; i++)
                stones[i].StoneNumber = stockNumbers[i];
            Send(stones);
            // Only 7001 is registered, so it alone reads YES with an owner name.
            WSManager.SaveRegistration(new RegistrationInfo { DiamondCode = "GCS1-7001", LocationCode = "GCS1", FirstName = "Ravi", LastName = "Rao" });
            Assert.True(AllSent());

            // 7000 has no owner, so its string ends in a space after NO.
            Assert.Equal(new[] { "GCS1-7000 INM182554 Pear NO ", "GCS1-7001 INM183242 Oval YES Ravi" }, InventoryManager.GetGobalInventoryALRELIAIndia("any")
                .Select(i => string.Join(" ", i.DiamondCode, i.StoneNumber, i.ShapeName, i.Registered, i.FirstName)).OrderBy(s => s));
        }
    }
}
