/*
 * Seeds a components database with three rows and checks two migration paths. Rows one and three
 * carry stored bitmaps; row two carries a 60-byte array instead. Migrate writes Fendevos rows into
 * data_dumping. MigrateSingle runs once the Fendevo server is up; it stores CSA1-52 in the Fendevo
 * database and sends it to the server. The expected feature counts are recomputed with SourceItem
 * from the same bitmaps, so the assertions hold whatever the fingerprint code yields.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    public partial class SqlServerJobsTests
    {
        // EuroGRS's components become Fendevos rows with their fingerprints' features: BNY1's into data_dumping (a component
        // whose image is none is left out), CSA1-52 into the lab's Fendevo database and to the server as NY02's
        [Fact]
        public void EuroGRSComponentsBecomeFendevosWithTheirFeatures()
        {
            // Creating data_dumping first also points the DataDumpingConnectionString setting at
            // it, so Migrate has a target.
            Database("data_dumping");
            // Different seeds give two distinct fingerprints, so each migrated row can be matched
            // to its own bitmap.
            Bitmap bny = Fingerprints.Draw(7, 0, 0, 1.0), csa = Fingerprints.Draw(8, 0, 0, 1.0);
            using (SqlConnection cn = new SqlConnection(Database("EuroGRS")))
            {
                cn.Open();
                SqlCommand insert = new SqlCommand(@"INSERT INTO Components (ComponentId, RegistrationId, OutletCode, IsiComponentNumber, Shape, Weight,
                    Dimension1, Dimension2, Depth, FendevoedOn, FendevoImage) VALUES (1, 'BNY1-1', 'BNY1', 11, 'Round Brilliant', 1.5, 7.1, 7.2, 4.3,
                    '2015-03-04', @bny), (2, 'BNY1-2', 'BNY1', 12, 'Round Brilliant', 1.5, 7.1, 7.2, 4.3, '2015-03-04', @none),
                    (3, 'CSA1-52', 'CSA1', 13, 'Round Brilliant', 1.5, 7.1, 7.2, 4.3, '2015-03-04', @csa)", cn);
                insert.Parameters.AddWithValue("@bny", Stored(bny));
                // Row two gets these bytes instead of a stored bitmap, and the assertion below
                // expects it to produce no Fendevos row.
                insert.Parameters.AddWithValue("@none", new byte[60]);
                insert.Parameters.AddWithValue("@csa", Stored(csa));
                insert.ExecuteNonQuery();
            }

            // Only BNY1-1 should reach data_dumping here: BNY1-2 is skipped, and CSA1-52 is left
            // to MigrateSingle below.
            Migration.Migrate();
            // The same CalculateRects then CreateAllShadows(0) sequence is run on the same bitmap
            // to get the blob, block and shadow counts the migration should have stored.
            SourceItem item = new SourceItem(bny);
            item.CalculateRects();
            item.CreateAllShadows(0);
            // Traced: RegistrationId gives DiamondCode BNY1-1, IsiComponentNumber 11 gives
            // StoneID, ComponentId 1 gives StoneNumber, "Round Brilliant" gives category Round and
            // weight is 1.5, followed by the blob count, AvgNbBlocks8 and the shadow count.
            Assert.Equal(new[] { string.Join(" ", "BNY1-1 11 1 Round 1.5", item.blobMap.blobs.Length, item.AvgNbBlocks8, item.shadowsList.Count) },
                WSManagerTests.Rows(Path.Combine(_data, "data_dumping.db"), "SELECT DiamondCode || ' ' || StoneID || ' ' || StoneNumber || ' ' || ShapeCategoryName "
                    + "|| ' ' || Weight || ' ' || NbNeurons || ' ' || NbBlocks8 || ' ' || NbDistinct FROM Fendevos"));

            StartFendevoServer();
            // The server must be running first.
            Assert.True(Migration.MigrateSingle());
            item = new SourceItem(csa);
            item.CalculateRects();
            item.CreateAllShadows(0);
            // The stored distinct rays must equal the rays recomputed from the CSA1-52 bitmap.
            Assert.Equal(item.raysList.ToArray(), DataManager.GetGPRecord_by_diamondID("CSA1-52").DistinctRays);
            string sent = "SELECT LocationCode || ' ' || StockNumber || ' ' || NbNeurons FROM GlobalFendevo WHERE DiamondCode = 'CSA1-52'";
            // The server row carries location NY02 and StockNumber 3, which is ComponentId of
            // CSA1-52, plus the blob count as NbNeurons.
            Assert.Equal(new[] { "NY02 3 " + item.blobMap.blobs.Length }, WSManagerTests.Arrived(ServerStore, sent));
        }

        // a fingerprint's bytes as the registration databases keep them: ConfigManager.BitmapExtraBytes before a BMP
        static byte[] Stored(Bitmap fingerprint)
        {
            MemoryStream stream = new MemoryStream();
            // The prefix goes first, so the BMP header starts at offset BitmapExtraBytes.Length.
            stream.Write(ConfigManager.BitmapExtraBytes, 0, ConfigManager.BitmapExtraBytes.Length);
            fingerprint.Save(stream, ImageFormat.Bmp);
            return stream.ToArray();
        }
    }
}
