/*
 * Runs DataManager's record saves (repair, recapture, lab-grown flag, legacy record) and checks
 * each one twice: locally through DataManager, and on the server through WSManager or raw queries,
 * once AllSent reports the queue drained. Every case works in a new location from NewLocation, so
 * the first stone code there is -1000 and rows from other runs do not match. Where image bytes may
 * change on the way, fingerprints are compared through their GPMATCH features (Features) rather
 * than as bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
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
    // DataManager's record jobs that queue for the Fendevo server (Standard edition), each with a fingerprint as
    // IsiDeviceManager.Fendevo returns it (512x512, 24 bpp grey), its 180 degree capture and the raw corrected image
    public partial class WSManagerTests
    {
        readonly User _tester = new User { LoginName = "tester" };

        /// <summary>
        /// "R" and seven upper-case hex digits, new for each call.
        /// </summary>
        static string NewLocation()
        {
            return "R" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper();
        }

        /// <summary>
        /// Works on a clone, so the front fingerprint passed alongside is not rotated too.
        /// </summary>
        internal static Bitmap Turned(Bitmap fingerprint)
        {
            Bitmap turned = (Bitmap)fingerprint.Clone();
            turned.RotateFlip(RotateFlipType.Rotate180FlipNone);
            return turned;
        }

        /// <summary>
        /// The size of the image encoded as BMP, compared against the length of the blob the server
        /// stores.
        /// </summary>
        static int BmpLength(Image image)
        {
            MemoryStream ms = new MemoryStream();
            image.Save(ms, ImageFormat.Bmp);
            return (int)ms.Length;
        }

        // both fingerprints reach the server with the raw image (DataManager.RepairAndLostStones's gemp2 got none before)
        [Fact]
        public void RepairRecordIsSavedWithItsJobAndReachesTheServer()
        {
            // code starts null and is filled through ref with the diamond code the repair save
            // assigns.
            string location = NewLocation(), code = null;
            // The raw image is drawn at half scale, so it differs from the front fingerprint.
            Bitmap front = Fingerprints.Draw(71, 0, 0, 1.0), raw = Fingerprints.Draw(71, 0, 0, 0.5);
            DataManager.SaveRepairRecord(_tester, location + "J", front, Turned(front), new ShapeObject("Oval", "Other"), raw,
                "LOT2", 1.5m, "R2", 0.9m, 7.1m, 5.2m, 3.3m, location, "GP-TEST-0001", "1.0", "PC1", "repair", false, ref code, 32, 495);
            Assert.Equal(location + "-1000", code);
            // The repair job's row holds the new diamond code and the notes; || is string
            // concatenation in the query.
            Assert.Equal(new[] { location + "-1000 repair" }, Rows("Fendevo.sdf", "SELECT GPID || ' ' || Notes FROM Repairs WHERE JobID = '" + location + "J'"));

            GPRecord record = DataManager.GetGPRecord_by_diamondID(code);
            Assert.Equal(location + "J", record.StoneNumber);
            Assert.Equal(0.9m, record.Weight);
            // The turned fingerprint is kept as the second image at 512x512.
            Assert.Equal(new Size(512, 512), record.GpImage2.Size);
            // Features are computed for the second fingerprint as well.
            Assert.True(record.NbBlocks82 > 0);

            Assert.True(AllSent());
            // Both raw columns have the raw image's BMP length, so the same raw image is stored
            // for both fingerprints.
            Assert.Equal(new[] { BmpLength(raw) + " " + BmpLength(raw) }, Stored("SELECT length(RawImageCorrected) || ' ' || length(RawImageCorrected2) FROM GlobalFendevo WHERE DiamondCode = '" + code + "'"));
            Assert.Equal(record.DistinctRays2, WSManager.GetGPRecord(code, IDType.DiamondCode).DistinctRays2);
        }

        // a stone captured again: its row and features replaced, SaveFendevo and UpdateFendevo sent, the old image kept in the server's history
        [Fact]
        public void RecapturedStoneReplacesItsFingerprintHereAndOnTheServer()
        {
            string location = NewLocation();
            Bitmap first = Fingerprints.Draw(73, 0, 0, 1.0), again = Fingerprints.Draw(74, 0, 0, 1.0);
            DataManager.SaveRecord(_tester, location + "U", first, null, new ShapeObject("Pear", "Other"), first,
                "", 0m, "", 0.7m, 6m, 4m, 2.5m, location, "GP-TEST-0001", "1.0", "PC1", "", false, "", "", 32, 495);
            string code = location + "-1000";
            // Keyed by the existing diamond code, so the stone keeps -1000 while its fingerprint,
            // weight and cert number change.
            DataManager.UpdateStoneInfo(_tester, location + "U", new ShapeObject("Pear", "Other"), 0.71m, 6.1m, 4.1m, 2.6m, 1m, "R3", "LOT3",
                code, "recaptured", again, null, again, "RN3", "GIA", 33, 500, true);

            GPRecord record = DataManager.GetGPRecord(location + "U");
            // The local features now come from the new capture, not the first one.
            Assert.Equal(Features(again).raysList.ToArray(), record.DistinctRays);
            Assert.Equal(new object[] { 0.71m, "recaptured", "RN3" }, new object[] { record.Weight, record.Comments, record.CertNo });

            Assert.True(AllSent());
            GPRecord global = WSManager.GetGPRecord(code, IDType.DiamondCode);
            Assert.Equal(record.DistinctRays, global.DistinctRays);
            Assert.Equal(0.71m, global.Weight);
            // Exactly one history entry; its original image gives the first capture's rays.
            GPUpdateHistoryInfo history = WSManager.GetGPUpdateInfo(code).Single();
            Assert.Equal(Features(first).raysList.ToArray(), Features(history.GPImgOriginal).raysList.ToArray());
        }

        [Fact]
        public void LabGrownFlagIsKeptHereAndReachesTheServer()
        {
            string location = NewLocation();
            Bitmap fingerprint = Fingerprints.Draw(75, 0, 0, 1.0);
            // No shape is given; the lab-grown flag does not depend on it.
            DataManager.SaveRecord(_tester, location + "L", fingerprint, null, null, fingerprint,
                "", 0m, "", 0.3m, 4m, 4m, 2.5m, location, "GP-TEST-0001", "1.0", "PC1", "", false, "", "", 32, 495);
            Assert.False(DataManager.CheckLabGrownFlag(location + "L"));
            DataManager.updateLabGrownFlag(location + "L");
            Assert.True(DataManager.CheckLabGrownFlag(location + "L"));
            Assert.True(AllSent());
            // The server is asked by diamond code, the local check by stone number.
            Assert.True(WSManager.CheckLabGrownFlag(location + "-1000"));

            DataManager.RemoveLabGrownFlag(location + "L");
            Assert.False(DataManager.CheckLabGrownFlag(location + "L"));
        }

        // a legacy (Polaroid) stone keeps the number and dates it had
        [Fact]
        public void OldRecordKeepsItsNumberAndDatesAndReachesTheServer()
        {
            string location = NewLocation();
            Bitmap fingerprint = Fingerprints.Draw(76, 0, 0, 1.0);
            // A fixed past time, so the checks can tell it apart from the time of saving.
            DateTime taken = new DateTime(2015, 3, 4, 10, 20, 0);
            // The legacy save takes its diamond code (-76) and both dates from the caller instead
            // of assigning them.
            DataManager.SaveOldFendevoRecord(_tester, "REG76", fingerprint, "Heart", "Other", fingerprint, "", 0m, "", 1.1m, 6.6m, 6.7m, 4.1m,
                location, "", "", "PC1", "", false, location + "-76", "", -1, -1, location + "-76", 76, taken, taken);

            GPRecord record = DataManager.GetGlobalGPRecord_by_diamondID(location + "-76");
            Assert.Equal(new object[] { "REG76", "Heart", 1.1m, taken }, new object[] { record.StoneNumber, record.ShapeName, record.Weight, record.DateCreated });
            Assert.True(AllSent());
            // The first ten characters of the stored DateCreated hold the date part.
            Assert.Equal(new[] { "REG76 2015-03-04" }, Stored("SELECT StockNumber || ' ' || substr(DateCreated, 1, 10) FROM GlobalFendevo WHERE DiamondCode = '" + location + "-76'"));
        }
    }
}
