/*
 * Saves stones as the capture screen does and light-performance scans as the LP screen does, and
 * through VerifyManager stores several verifications of one stone. It then reads them back in
 * every way: the latest, at a given time, the last date, the recent lists, and a stone never
 * verified. SaveStone and SaveLP are also used by the inventory case, which relies on their
 * diamond codes and on the grades from the spot count. Users and locations are unique per run, so
 * the per-user recent lists hold only this run's rows.
 */
using System;
using System.Drawing;
using System.Linq;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    public partial class WSManagerTests
    {
        // a stone of a location of its own saved as the capture screen saves it (Standard edition); its stone number
        static string SaveStone(string location, string suffix, ShapeObject shape, decimal weight)
        {
            // The seed depends only on the suffix's length, so suffixes of equal length give the
            // same fingerprint.
            Bitmap fingerprint = Fingerprints.Draw(70 + suffix.Length, 0, 0, 1.0);
            DataManager.SaveRecord(new User { LoginName = "tester" }, location + suffix, fingerprint, null, shape, fingerprint, "LOT1", 2.5m,
                "R1", weight, 6.41m, 6.45m, 3.98m, location, "GP-TEST-0001", "1.0", "PC1", "", false, "", "", 32, 495);
            return location + suffix;
        }

        // a light-performance scan of the stone by the current user, as the LP screen saves it
        static void SaveLP(string stoneNumber, string diamondCode, int spots)
        {
            // The using block disposes the LP data after the save.
            using (LPData lp = new LPData())
            {
                // Nine raw images, indices 0 to 8, each a blank 8x8 bitmap.
                for (int i = 0; i < 9; i++)
                    lp.setRawImage(new Bitmap(8, 8), i);
                lp.setStoneInfo(stoneNumber, diamondCode, "Round", "Round", "", "", "1.25", "6.41", "6.45", "3.98");
                lp.setTotalNumSpots(spots);
                // Brightness is derived from the spots: 120 spots give 12000.
                lp.setTotalBrightness(spots * 100);
                lp.setRotationalSymScore(0.9);
                DataManager.saveLPData(lp);
            }
        }

        // VerifyManager.SaveVerification stores both images and queues the verification; the reads give it back
        [Fact]
        public void VerificationIsStoredSentAndReadBack()
        {
            // A user unique to this run, so GetRecentRecords and GetRecentLPRecords see only these
            // rows.
            string location = "V" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper(), user = "v" + location;
            string stone = SaveStone(location, "S", DataManager.GetShapeObject("Round Brilliant"), 1.25m);
            ContextManager.CurrentUser = new User { LoginName = user };
            SaveLP(stone, location + "-1000", 120);
            Bitmap front = Fingerprints.Draw(81, 0, 0, 1.0), back = Fingerprints.Draw(82, 0, 0, 1.0);
            // The first verification has a front image only.
            VerifyManager.SaveVerification(stone, location + "-1000", location, user, 87, 32, "MATCH", "PC1", "ok", front, null);
            // Waiting over two seconds puts the second verification more than a second after the
            // first, so the read at its time finds it alone.
            System.Threading.Thread.Sleep(2100); // the read at a time takes the one within a second of it
            VerifyManager.SaveVerification(stone, location + "-1000", location, user, 95, 32, "MATCH", "PC1", "again", front, back);
            // A call with no images; of the three, only the 87 and 95 verifications reach the
            // server.
            VerifyManager.SaveVerification(stone, location + "-1000", location, user, 10, 32, "NO IMAGE", "PC1", "", null, null);
            Assert.True(AllSent());
            Assert.Equal(new[] { "87", "95" }, Stored("SELECT VerifyPerc FROM GlobalVerification WHERE DiamondCode = '" + location + "-1000' ORDER BY VerifyPerc"));

            Assert.True(VerifyManager.RecordExists(stone, location));
            VerifyRecord last = VerifyManager.GetVerifyRecord(stone, location);
            // The latest record read is the 95 one, not the later call without images.
            Assert.Equal(new object[] { 95, "MATCH", "again", user }, new object[] { last.VerifyPerc, last.VerifyResult, last.Comments, last.VerifiedBy });
            Assert.Equal(StandardEditionTests.Bmp(front), StandardEditionTests.Bmp(last.VerifyImage));
            // The plain read leaves the 180 degree image empty, while the read at a time, two
            // steps later, carries it.
            Assert.Null(last.VerifyImage180);
            Assert.Equal(last.VerifiedOn, VerifyManager.GetLastVerifyRecordDate(stone, location));
            VerifyRecord atTime = VerifyManager.GetVerifyRecord(stone, location, last.VerifiedOn.ToString());
            Assert.Equal(StandardEditionTests.Bmp(back), StandardEditionTests.Bmp(atTime.VerifyImage180));

            var recent = VerifyManager.GetRecentRecords(5, user);
            // Two recent records, one per verification that had images.
            Assert.Equal(new[] { stone + " Round Brilliant Round 1.25", stone + " Round Brilliant Round 1.25" },
                recent.Select(r => r.StoneNumber + " " + r.ShapeName + " " + r.ShapeCatName + " " + r.Weight));
            // One LP scan by this user, so Single succeeds.
            Assert.Equal(stone + " Round Brilliant", VerifyManager.GetRecentLPRecords(5, user).Select(r => r.StoneNumber + " " + r.ShapeCatName).Single());

            // a stone never verified
            Assert.False(VerifyManager.RecordExists(stone, "NONE"));
            Assert.Null(VerifyManager.GetVerifyRecord(location + "X", location));
            // A stone never verified gives the default DateTime instead of null.
            Assert.Equal(default(DateTime), VerifyManager.GetLastVerifyRecordDate(location + "X", location));
        }
    }
}
