/*
 * Follows two saved stones from registration to transfer. SaveRegistration and UpdateRegistration
 * write and rewrite an owner record that GetRegistrationRecord reads back. RegisterGP and
 * SaveColorClarity then make the stones count for their location and appear in ReadGpItems, the
 * list for a .gp export. InsertPackage removes the packaged stones from that list and sets the
 * location's last transfer date.
 */
using System;
using System.Drawing;
using System.Linq;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    public partial class SqlServerJobsTests
    {
        // an owner registered, the registration corrected; the stones marked registered, listed for a .gp export and
        // transferred in a package
        [Fact]
        public void RegisteredStonesAreCountedExportedAndTransferredInAPackage()
        {
            Bitmap fingerprint = Fingerprints.Draw(6, 0, 0, 1.0);
            // Both stones are saved at TST1 with the same fingerprint, so they take TST1-1000 and
            // TST1-1001 in turn.
            foreach (string stoneNumber in new[] { "SQL-6", "SQL-7" })
                DataManager.SaveRecord(new User { LoginName = "anna" }, stoneNumber, fingerprint, null, new ShapeObject("Round Brilliant", "Round"),
                    fingerprint, "", 0m, "", 1.234m, 6.51m, 6.48m, 3.98m, "TST1", "GP-TEST-0001", "1.0", "BENCH", "", false, "", "", 32, 495);
            GPRecord stone = DataManager.GetGPRecord_by_diamondID("TST1-1000");

            DataManager.SaveRegistration(stone, "anna", "Ann", "Lee", "1 Main St", "", "Antwerp", "", "2000", "Belgium", "555", "ann@example.com",
                "Shop", "InsCo", "1000", "BENCH", "cert.pdf", new byte[] { 1, 2, 3 });
            GPRegisterInfo reg = DataManager.GetRegistrationRecord("TST1-1000");
            // The registration keeps weight 1.23 for the saved 1.234, and RefNumber holds the
            // stock number SQL-6.
            Assert.Equal(new object[] { "TST1", "anna", "Round Brilliant", 1.23m, 3.98m, "SQL-6", "Ann Lee", "Antwerp", "cert.pdf" },
                new object[] { reg.LocationCode, reg.RegisteredBy, reg.ShapeName, reg.Weight, reg.Depth, reg.RefNumber, reg.FirstName + " " + reg.LastName, reg.City, reg.PDFFileName });
            // The PDF bytes are stored and read back as given.
            Assert.Equal(new byte[] { 1, 2, 3 }, reg.PDFFileContent);
            // another stone registered at the same time keeps its registration
            Run(_connection, "INSERT INTO registrations (DiamondCode, City, DateAdded) SELECT 'TST2-1000', 'Bruges', DateAdded FROM registrations");
            // The update passes the original DateAdded. The TST2-1000 row shares that date but
            // keeps Bruges, so the update is limited to this stone's diamond code.
            DataManager.UpdateRegistration(stone, "bob", "Ann", "Lee", "1 Main St", "", "Ghent", "", "9000", "Belgium", "555", "ann@example.com",
                "Shop", "InsCo", "1000", reg.DateAdded, "BENCH", "", new byte[0]);
            reg = DataManager.GetRegistrationRecord("TST1-1000");
            // The trailing space is the empty PDF file name, cleared along with its content.
            Assert.Equal("bob Ghent 9000 ", reg.RegisteredBy + " " + reg.City + " " + reg.ZIPcode + " " + reg.PDFFileName);
            Assert.Empty(reg.PDFFileContent);
            Assert.Equal(new[] { "Bruges" }, In("Fendevo", "SELECT City FROM registrations WHERE DiamondCode = 'TST2-1000'"));
            // TST1-1001 was never registered, so null comes back.
            Assert.Null(DataManager.GetRegistrationRecord("TST1-1001"));

            // A stored owner registration alone does not count; only RegisterGP below does.
            Assert.Equal(0, RegistrationManager.GetRegistrationCount("TST1"));
            foreach (string diamondCode in new[] { "TST1-1000", "TST1-1001" })
            {
                DataManager.RegisterGP(diamondCode);
                // The color and clarity set here come back as the component's Color and Clarity.
                DataManager.SaveColorClarity(diamondCode, "G", "VS1");
            }
            Assert.Equal(2, RegistrationManager.GetRegistrationCount("TST1"));
            var items = RegistrationManager.ReadGpItems("TST1");
            // The export list keeps the full 1.234 weight, unlike the registration, and its
            // MetalPurity carries the stone's 3.98 depth.
            Assert.Equal(new[] { "1000 SQL-6 1.234 3.98", "1001 SQL-7 1.234 3.98" }, items.Select(i => i.ItemId + " " + i.StockNumber + " " + i.Weight + " " + i.MetalPurity));
            gpFile.Component component = items[0].Components.Single();
            // RegisteredOn is today's date as yyyyMMdd, and the salesperson is the login that
            // saved the stone.
            Assert.Equal("Round Brilliant G VS1 Diamond anna TST1-1000 " + DateTime.Today.ToString("yyyyMMdd"), string.Join(" ", component.Cut, component.Color,
                component.Clarity, component.GemType, component.SalesPersonName, component.RegistrationId, component.RegisteredOn));
            Assert.Equal(new Size(512, 512), component.FendevoImage.Size);

            // no transfer yet; the package of one stone leaves the other to export
            Assert.Equal(DateTime.MinValue, RegistrationManager.GetLastTransferDate("TST1"));
            // The notes argument is a quoted list of diamond codes. The returned ID finds the
            // package row checked below.
            int package = RegistrationManager.InsertPackage("TST1", 1, "anna", "'TST1-1000'");
            // Only SQL-7 is still left to export after TST1-1000 was packaged.
            Assert.Equal("SQL-7", RegistrationManager.ReadGpItems("TST1").Single().StockNumber);
            Assert.Equal(1, RegistrationManager.GetRegistrationCount("TST1"));
            // The last transfer date moves from DateTime.MinValue to now.
            Assert.InRange(RegistrationManager.GetLastTransferDate("TST1"), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.InRange(RegistrationManager.GetCurrentDate(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            // The package row keeps the location, record count, creator and notes as given.
            Assert.Equal(new[] { "TST1 1 anna 'TST1-1000'" }, In("Fendevo", "SELECT LocationCode || ' ' || NumberOfRecords || ' ' || CreatedBy || ' ' || Notes FROM Packages WHERE PackageID = " + package));
        }
    }
}
