/*
 * Saves a stone through the shared Save helper and checks that its photos, colour and clarity,
 * capture details and simulant score read back as written, each by the key its reader takes:
 * diamond code for photos and grades, stone number for capture details and score. It also checks
 * the match thresholds, the shape, label, barcode and zip lookups, and what comes back for an
 * unknown shape or a stone never saved. Photos are compared as BMP bytes through Bmp, so each one
 * is a plain solid colour.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using ALRELIA.GP.GPMATCH;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Helpers;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // A saved stone's photos, colour, capture details and simulant score; the match settings and lookups
    public partial class StandardEditionTests
    {
        /// <summary>
        /// A 64x48 bitmap filled with one colour, so its BMP bytes depend only on the colour; the
        /// caller owns the bitmap and must dispose it.
        /// </summary>
        static Bitmap Photo(Color color)
        {
            Bitmap photo = new Bitmap(64, 48);
            using (Graphics g = Graphics.FromImage(photo))
                g.Clear(color);
            return photo;
        }

        [Fact]
        public void PhotosColourAndCaptureDetailsOfAStoneReadBack()
        {
            // Save returns the stone number, and GetGPID maps it to the diamond code that the
            // photo and grade calls are keyed by.
            string stone = Save(Fingerprints.Draw(81, 0, 0, 1.0), 0.8m);
            string code = DataManager.GetGPID(stone);
            Bitmap top = Photo(Color.SteelBlue), brilliance = Photo(Color.Gold);
            try
            {
                // Saving the secondary photo also writes a BMP named after the stone number under
                // C:\Fendevo, checked byte for byte against the source.
                DataManager.SaveSecPhoto(code, top);
                Assert.Equal(Bmp(top), File.ReadAllBytes("C:\\Fendevo\\" + stone + ".bmp"));
            }
            finally
            {
                // Deleted in finally so the file is removed even when the byte check fails.
                File.Delete("C:\\Fendevo\\" + stone + ".bmp");
            }
            DataManager.SaveBrPhoto(code, brilliance);
            Assert.Equal(Bmp(top), Bmp(DataManager.GetSecPhoto(code)));
            Assert.Equal(Bmp(brilliance), Bmp(DataManager.GetBrPhoto(code)));

            DataManager.SaveColorClarity(code, "F", "VS1");
            // Colour and clarity come back as one string joined by a semicolon.
            Assert.Equal("F;VS1", DataManager.get_Color_Clarity(code));

            // Capture details are keyed by stone number; "Standard" is the user Save logs in, and
            // the serial number is the one Save passes.
            DataManager.SaveCaptureMode(stone, "Manual");
            Assert.Equal(new[] { "Manual", "Standard", "GP-TEST-0001" },
                new[] { DataManager.GetCaptureMode(stone), DataManager.GetCaptureUser(stone), DataManager.GetSerialNumber(stone) });

            // the score SaveRecord's getSimScore reads back
            DataManager.SaveSimulantRecord(stone, 0.42);
            // getSimScore is private and static, so it is reached by reflection; Invoke returns a
            // boxed double, which is compared to 0.42.
            Assert.Equal(0.42, typeof(DataManager).GetMethod("getSimScore", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { stone }));
        }

        [Fact]
        public void MatchThresholdsAndLookupsReadTheirRows()
        {
            // The order matches the four values given to update_Thresholds, so element i of the
            // expected array belongs to types[i].
            MatchingType[] types = { MatchingType.One2One, MatchingType.One2ALL, MatchingType.IncOne2One, MatchingType.IncOne2ALL };
            DataManager.update_Thresholds("Princess", 70, 65, 45, 42);
            try
            {
                // The shape is passed with a trailing space and still finds the "Princess" row.
                Assert.Equal(new[] { 70, 65, 45, 42 }, types.Select(t => DataManager.get_Thresholds("Princess ", t, false, false)));
            }
            finally
            {
                // The thresholds row is shared database state, so it is put back in finally even
                // when the check fails.
                DataManager.update_Thresholds("Princess", 60, 60, 40, 40);
            }
            // The shape categories come back sorted by name.
            Assert.Equal(new[] { "Cushion", "Other", "Princess", "Round", "Square" }, DataManager.ReadAllShapesCatergory());
            Assert.Equal("SE", DataManager.GetFSDLabelShapeMapping("SQ. EMERALD"));
            // the shapes of the saved stones
            Save(Fingerprints.Draw(83, 0, 0, 1.0), 0.5m);
            // Saved just before, so at least one active stone has the Round Brilliant shape.
            Assert.Contains("Round Brilliant", DataManager.ReadActiveShapesName());
            Assert.Contains("Round", DataManager.ReadActiveShapesCatergory());
            Assert.Equal("DB: Fendevo", DataManager.GetProviderTitle());

            // a barcode "11" + group number + rest gets its group's code; a zip code its state and cities
            WSManagerTests.Rows("Fendevo.sdf", "DELETE FROM def_BarcodeLookup WHERE BarcodeNum = '123'; INSERT INTO def_BarcodeLookup VALUES ('123', 'AB');"
                + "DELETE FROM ZipcodeData WHERE Zipcode = 99501; INSERT INTO ZipcodeData VALUES (99501, 'Alaska', 'Anchorage'), (99501, 'Alaska', 'Spenard')");
            // The barcode number is found despite its surrounding spaces.
            Assert.Equal("AB", DataManager.get_BarcodeGroupCode(" 123 "));
            // "1112345678" splits into "11", group "123" and rest "45678"; group 123 maps to AB,
            // giving "AB45678".
            Assert.Equal("AB45678", BarcodeHelper.getBarcode("1112345678"));
            State_Cities_Zip zip = DataManager.getCityandStatebyZip(99501);
            Assert.Equal("Alaska", zip.State);
            // Both rows for 99501 share one state; the cities are sorted because their order is
            // not fixed.
            Assert.Equal(new[] { "Anchorage", "Spenard" }, zip.Cities.OrderBy(c => c));
        }

        // an unknown shape takes the thresholds of "Other" (not the 1000 of no row); a stone not there has nothing to read
        [Fact]
        public void UnknownShapeAndMissingStoneFallBack()
        {
            // 60 is the One2One threshold restored for the shape rows.
            Assert.Equal(60, DataManager.get_Thresholds("Moon", MatchingType.One2One, false, false));
            Assert.Equal("", DataManager.GetFSDLabelShapeMapping("Moon"));
            // The first diamond code a save in this location would get, but nothing was saved here
            // in this run.
            Assert.Null(DataManager.GetGPRecord_by_diamondID(_location + "-1000"));
            Assert.False(DataManager.RecordExists(_location + "-none"));
            Assert.Equal("", DataManager.GetGPID(_location + "-none"));
            Assert.Null(DataManager.GetSecPhoto(_location + "-1000"));
        }
    }
}
