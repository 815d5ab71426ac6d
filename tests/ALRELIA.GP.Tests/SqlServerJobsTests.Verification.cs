/*
 * Saves one stone at TST1 and a shape for its stock number in the GCALDB database. It then sets
 * the location to NY02, which is the case where a verification copies that shape into the stone's
 * record. Two verifications are recorded, and the history is checked for order and for filtering
 * by location.
 */
using System.Data;
using System.Drawing;
using System.Linq;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    public partial class SqlServerJobsTests
    {
        // at NY02 a verification takes the stone's shape from the lab's GCALDB into the local Fendevos row;
        // GetVerifyHistory (its own SqlConnection) lists the stone's verifications, the latest first
        [Fact]
        public void VerificationAtNY02TakesTheLabsShapeAndShowsInTheHistory()
        {
            Bitmap fingerprint = Fingerprints.Draw(5, 0, 0, 1.0);
            DataManager.SaveRecord(new User { LoginName = "anna" }, "SQL-5", fingerprint, null, new ShapeObject("Round Brilliant", "Round"),
                fingerprint, "", 0m, "", 1m, 1m, 1m, 1m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "", false, "", "", 32, 495);
            // The shape cut is stored padded with spaces.
            Run(Database("GCALDB"), "INSERT INTO g_diamond (barcode, shapecut) VALUES ('SQL-5', ' Pear ')");
            // The NY02 location setting makes SaveVerification take the shape from GCALDB.
            Use("LocationCode", "NY02");

            VerifyManager.SaveVerification("SQL-5", "TST1-1000", "TST1", "anna", 91, 32, "MATCH", "BENCH", "", fingerprint, null);
            // The second verification, at 97 percent, also passes a second image.
            VerifyManager.SaveVerification("SQL-5", "TST1-1000", "TST1", "anna", 97, 32, "MATCH", "BENCH", "", fingerprint, fingerprint);

            // The padded ' Pear ' comes back trimmed.
            Assert.Equal("Pear", DataManager.GetGPRecord_by_diamondID("TST1-1000").ShapeName);
            DataTable history = VerifyManager.GetVerifyHistory("SQL-5", "TST1");
            // Newest first, so 97 comes before 91.
            Assert.Equal(new[] { 97, 91 }, history.Rows.Cast<DataRow>().Select(r => (int)r["VerifyPerc"]));
            // The history is filtered by location; TST2 has no rows.
            Assert.Equal(0, VerifyManager.GetVerifyHistory("SQL-5", "TST2").Rows.Count);
        }
    }
}
