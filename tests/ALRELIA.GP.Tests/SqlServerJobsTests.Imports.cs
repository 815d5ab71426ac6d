using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // ImportManager's jobs, LocationCode set to each location in turn; the stock databases on the stand-in, files in the bin folder
    public partial class SqlServerJobsTests
    {
        /// <summary>ImportDB (ImportConnectionString, DBValue) with the rows of sql; the view branch off.</summary>
        string StockRows(string sql)
        {
            // Run goes to the same ImportDB string that is returned, so the caller can send more
            // SQL to it; an empty sql skips Run, and the test gets only the database, as
            // BatchLoadersFillImportedData and AStoneNotThereGivesNull need.
            string db = Database("ImportDB");
            Use("AutoImportByView", "false");
            if (sql.Length > 0)
                Run(db, sql);
            return db;
        }


        static ImportData ImportAt(string location, string stone, bool odbc = false)
        {
            // LocationCode is a shared setting, and the lookup branches on it, so it is saved
            // before the switch.
            string saved = Settings.Get("LocationCode");
            Settings.Set("LocationCode", location);
            try
            {
                return ImportManager.GetImportData(stone, odbc, false);
            }
            finally
            {
                // Restored in finally, so a lookup that throws cannot leave the location set for
                // later tests.
                Settings.Set("LocationCode", saved);
            }
        }

        /// <summary>
        /// Weight and the three measurements are compared as one array, so a failure shows all four
        /// at once; certificate and lab are joined with '|', so an empty pair must come back as
        /// exactly "|".
        /// </summary>
        static void AssertStone(ImportData d, string shape, decimal weight, string cert, string lab, decimal dim1, decimal dim2, decimal depth)
        {
            Assert.Equal(shape, d.shapeObject.ShapeName);
            Assert.Equal(new[] { weight, dim1, dim2, depth }, new[] { d.weight, d.dim1, d.dim2, d.depth });
            Assert.Equal(cert + "|" + lab, d.CertNo + "|" + d.ReportLab);
        }

        static string[] Fields(ImportClientInfo c)
        {
            // The order matches the expected arrays in ClientDetailsComeFromTheLocationsCustomers:
            // ID, names, two address lines, city, state, zip, country, phone, email.
            return new[] { c.ClientID, c.FirstName, c.LastName, c.Address, c.Address2, c.City, c.State, c.Zip, c.Country, c.Phone, c.emailAddress };
        }

        // AutoImportByView "True": the configured ImportViewQuery at any location, else FENDEVOSVIEW (a shape by its mapping)
        [Fact]
        public void ImportByViewTakesTheConfiguredQueryOrFendevosView()
        {
            // The same stock number V1 goes into both sources with different values, so the
            // asserted result shows which one was read: vgem_print gives Oval 1.01, and
            // FENDEVOSVIEW gives PS 0.9.
            StockRows(@"INSERT INTO vgem_print VALUES ('V1', 'G1', 'GIA', 'Oval', 1.01, 7.1, 5.2, 3.3, NULL, NULL);
                INSERT INTO FENDEVOSVIEW ([Stock Number], Shape, Weight, [Report Number], [Report Lab], Length, Width, Depth) VALUES ('V1', 'PS', 0.9, 'G2', 'IGI', 6.1, 4.2, 2.9)");
            // Set after StockRows, which had turned the view branch off.
            Use("AutoImportByView", "True");
            AssertStone(ImportAt("BEL1", "V1"), "Oval", 1.01m, "G1", "GIA", 7.1m, 5.2m, 3.3m);
            // With no configured query, the FENDEVOSVIEW row is read, and its shape code 'PS' must
            // come back as "Pear".
            Use("ImportViewQuery", "");
            AssertStone(ImportAt("TST1", "V1"), "Pear", 0.9m, "G2", "IGI", 6.1m, 4.2m, 2.9m);
        }

        [Fact]
        public void FendevosViewLocationsReadTheStone()
        {
            // The same row goes into both ImportDB and Easysoft, so each of the four locations
            // finds the stone in whichever of the two it reads.
            const string row = @"INSERT INTO FENDEVOSVIEW ([Stock Number], Shape, Weight, [Report Number], [Lab Report], Length, Width, Depth)
                VALUES ('E1', 'Round Brilliant', 1.5, 'R1', 'HRD', 7.4, 7.38, 4.5)";
            StockRows(row);
            Run(Database("Easysoft"), row);
            foreach (string location in new[] { "BEL1", "XLD1", "BDL1", "KGK1" })
                AssertStone(ImportAt(location, "E1"), "Round Brilliant", 1.5m, "R1", "HRD", 7.4m, 7.38m, 4.5m);
        }

        // vFendevo (FDG1, FDJ1/2 via DXLSA, NMB1, VKJ1), vgem_print (FJD1, "SE" named), vwErp_FendeVo_FD001 (EXD1, "SE" mapped)
        [Fact]
        public void ColourClarityViewLocationsReadTheStoneAndItsGrades()
        {
            // All three views hold stone C1 with equal values, so every location is held to the
            // same expectation; vgem_print and vwErp_FendeVo_FD001 give the shape as 'SE', which
            // must come back as "SQ. EMERALD".
            StockRows(@"INSERT INTO vFendevo VALUES ('C1', 'SQ. EMERALD', 1.2, 'R7', 'GIA', 6, 5.9, 4, 'F', 'VS1', NULL);
                INSERT INTO vgem_print VALUES ('C1', 'R7', 'GIA', 'SE', 1.2, 6, 5.9, 4, 'F', 'VS1');
                INSERT INTO vwErp_FendeVo_FD001 VALUES ('C1', 'R7', 'GIA', 'SE', 1.2, 6, 5.9, 4, 'F', 'VS1')");
            foreach (string location in new[] { "FDG1", "FJD1", "FDJ1", "FDJ2", "EXD1", "NMB1", "VKJ1" })
            {
                ImportData d = ImportAt(location, "C1");
                AssertStone(d, "SQ. EMERALD", 1.2m, "R7", "GIA", 6m, 5.9m, 4m);
                // Colour and clarity are joined, so one assertion checks both grades.
                Assert.Equal("F VS1", d.Color + " " + d.Clarity);
            }
        }

        // POS stones: OCC1/DVT1 key 001-nnn-nnnnn (or 001- before a key with '-'); KEL1 pads to 5 digits; shape mapped, else named
        [Fact]
        public void PosStonesLocationsNormaliseTheKey()
        {
            // Trace for OCC1 and DVT1: "12345678" becomes "001-123-45678", and "123-45678" (which
            // contains '-') becomes "001-" + key, the same key; 'MQ' is mapped to "Marquise".
            StockRows(@"INSERT INTO stones VALUES ('001-123-45678', 'MQ', 0.7, 'R3', 'AGS', 9.1, 4.6, 2.8), ('001-123-00045', 'Oval', 0.8, 'R4', 'GIA', 7, 5, 3)");
            foreach (string location in new[] { "OCC1", "DVT1" })
                foreach (string stone in new[] { "12345678", "123-45678" })
                    AssertStone(ImportAt(location, stone), "Marquise", 0.7m, "R3", "AGS", 9.1m, 4.6m, 2.8m);
            // KEL1 pads the last part "45" to "00045", giving "001-123-00045", the second row.
            AssertStone(ImportAt("KEL1", "123-45"), "Oval", 0.8m, "R4", "GIA", 7m, 5m, 3m);
        }

        // the default certificate's weight and measurements (dbo.SplitMeasurements), else the parcel's; "~n" dropped
        [Fact]
        public void Aga3ReadsTheParcelWithItsCertificate()
        {
            // A1 has two certificates: the row flagged 1 gives weight 1.12, G9, and "6.61 - 6.64 x
            // 4.07" split into 6.61, 6.64, 4.07; A2 has none, so the parcel's own 0.5 and "5.1 x
            // 5.12 x 3.1" are used.
            StockRows(@"INSERT INTO parcels VALUES ('A1', 1.1, 'RD', '6.60-6.62x4.05'), ('A2', 0.5, 'RD', '5.1 x 5.12 x 3.1');
                INSERT INTO pargia VALUES ('A1', 1, 1.12, 'G9', '6.61 - 6.64 x 4.07', 'G'), ('A1', 0, 1.3, 'OLD', '', 'G');
                INSERT INTO shape VALUES ('RD', 'Round Brilliant');
                INSERT INTO Codes VALUES ('G', 'CE', 'GIA')");
            // "A1~2" must find parcel A1 once the "~2" is dropped; Codes maps lab code 'G' to
            // "GIA".
            AssertStone(ImportAt("AGA3", "A1~2"), "Round Brilliant", 1.12m, "G9", "GIA", 6.61m, 6.64m, 4.07m);
            // With no certificate, both certificate number and lab come back empty.
            AssertStone(ImportAt("AGA3", "A2"), "Round Brilliant", 0.5m, "", "", 5.1m, 5.12m, 3.1m);
        }

        // BBY3's usp_FendeVo; any other location the procedure named by ImportSP, with lot and rough
        [Fact]
        public void StoredProceduresGiveTheStone()
        {
            // P1 is read through BBY3's procedure from vFendevo; P2 only exists in ImportedData,
            // which TST1 reaches through ImportSP.
            StockRows(@"INSERT INTO vFendevo VALUES ('P1', 'Heart', 0.6, 'R5', 'HRD', 5.5, 5.6, 3.3, NULL, NULL, NULL);
                INSERT INTO ImportedData (StoneNumber, Shape, Weight, ReportNumber, ReportLab, Dimension1, Dimension2, Depth, LotNumber, RoughID, RoughWeight)
                VALUES ('P2', 'Cushion', 2.01, 'R6', 'GIA', 7.7, 7.6, 5, 'LOT1', 'RGH1', 4.5)");
            AssertStone(ImportAt("BBY3", "P1"), "Heart", 0.6m, "R5", "HRD", 5.5m, 5.6m, 3.3m);
            ImportData d = ImportAt("TST1", "P2");
            AssertStone(d, "Cushion", 2.01m, "R6", "GIA", 7.7m, 7.6m, 5m);
            // Lot, rough ID and rough weight are only checked on the ImportSP path, where the
            // procedure returns them.
            Assert.Equal("LOT1 RGH1", d.LotNumber + " " + d.RoughID);
            Assert.Equal(4.5m, d.RoughWeight);
        }

        // useODBC: ImportSP through unixODBC and FreeTDS's driver (tdsodbc)
        [Fact]
        public void ImportByOdbcRunsTheProcedure()
        {
            StockRows(@"INSERT INTO ImportedData (StoneNumber, Shape, Weight, ReportNumber, ReportLab, Dimension1, Dimension2, Depth, LotNumber, RoughID, RoughWeight)
                VALUES ('O1', 'Princess', 0.81, 'R2', 'IGI', 5.1, 5, 3.7, 'LOT2', 'RGH2', 2.5)");
            Use("ImportConnectionString", "Driver=FreeTDS;Server=127.0.0.1;Port="
                + Regex.Match(_server, @",(\d+);").Groups[1].Value + ";TDS_Version=7.4;Database=ImportDB;UID=gp;PWD=gp");
            // The third argument of ImportAt turns on the ODBC path.
            ImportData d = ImportAt("TST1", "O1", true);
            AssertStone(d, "Princess", 0.81m, "R2", "IGI", 5.1m, 5m, 3.7m);
            Assert.Equal("LOT2 RGH2", d.LotNumber + " " + d.RoughID);
            Assert.Equal(2.5m, d.RoughWeight);
        }

        // NY02/NY04: GCALDB; service "alreza": the GIA info of the history report number, else ImportSP
        [Fact]
        public void NyLocationsAskTheLabFirst()
        {
            StockRows("INSERT INTO ImportedData (StoneNumber, Shape, Weight, ReportNumber, ReportLab, Dimension1, Dimension2, Depth) VALUES ('B2', 'Oval', 1, 'R8', 'IGI', 8, 6, 4)");
            // B1 and A0 share certnumber 555; A0's BN_Report_Number "2141" is the history report
            // number, not B1's own "OLD". B2's service is not "alreza", so it falls through to
            // ImportSP.
            Run(Database("GCALDB"), @"INSERT INTO g_diamond (barcode, service, certnumber, BN_Report_Number) VALUES
                ('B1', 'Alreza grading', 555, 'OLD'), ('A0', 'Alreza', 555, '2141'), ('B2', 'Lab Grown report', 556, NULL)");
            // The GIA info for report 2141 supplies B1's shape, measurements and weight.
            Run(Database("ALRELIAGrading"), @"INSERT INTO lv_sta_GIAinfo VALUES ('2141', 'GIA', 'Princess', 5.2, 5.1, 3.6, 0.9)");
            Assert.Equal("2141", ImportManager.GetHistoryReportNumber("555"));
            foreach (string location in new[] { "NY02", "NY04" })
            {
                AssertStone(ImportAt(location, "B1"), "Princess", 0.9m, "2141", "GIA", 5.2m, 5.1m, 3.6m);
                AssertStone(ImportAt(location, "B2"), "Oval", 1m, "R8", "IGI", 8m, 6m, 4m);
            }
            // a pool of one connection: each lookup must give its connection back
            Use("GCALDBConnectionString", Database("GCALDB") + ";Max Pool Size=1;Connect Timeout=2");
            // Two lookups in a row on a one-connection pool: if the first kept its connection, the
            // second would wait the 2 seconds and fail.
            Assert.True(ImportManager.CheckLGStatus("B2"));
            Assert.False(ImportManager.CheckLGStatus("B1"));
        }

        // ImportedData: GN01 ("L..." lab-grown), DDT1 (shape mapped), LN01 (polished id, weight), KSL (DBValue; fluorescence "none": LG)
        [Fact]
        public void ImportedDataLocationsReadTheStagingTable()
        {
            // L100 starts with 'L'; M200 has the code 'OV' and fluorescence 'None'; X1 carries
            // polished ID P9 with polished weight 0.55.
            StockRows(@"INSERT INTO ImportedData (StoneNumber, Shape, Weight, ReportNumber, ReportLab, Dimension1, Dimension2, Depth, Fluorescence, PolishedID, PolishedWeight) VALUES
                ('L100', 'Oval', 1, 'R1', 'GIA', 7, 5, 3, NULL, NULL, NULL), ('M200', 'OV', 1.1, 'R2', 'IGI', 7.1, 5.1, 3.1, 'None', NULL, NULL),
                ('X1', 'Oval', 2, 'R3', 'HRD', 9, 8, 6, 'Faint', 'P9', 0.55)");
            Assert.True(ImportAt("GN01", "L100").LG);
            ImportData x1 = ImportAt("GN01", "X1");
            AssertStone(x1, "Oval", 2m, "R3", "HRD", 9m, 8m, 6m);
            // X1 does not start with 'L', so GN01 does not mark it lab-grown.
            Assert.False(x1.LG);
            AssertStone(ImportAt("DDT1", "M200"), "Oval", 1.1m, "R2", "IGI", 7.1m, 5.1m, 3.1m);
            // KSL2 reads the same row as DDT1, and its fluorescence 'None' sets LG.
            ImportData ksl = ImportAt("KSL2", "M200");
            AssertStone(ksl, "Oval", 1.1m, "R2", "IGI", 7.1m, 5.1m, 3.1m);
            Assert.True(ksl.LG);
            // LN01 finds the row by polished ID P9 and takes the polished weight 0.55 in place of
            // the row's weight 2.
            AssertStone(ImportAt("LN01", "P9"), "Oval", 0.55m, "R3", "HRD", 9m, 8m, 6m);
        }

        // FendevoStock.csv: BBY1 keyed on column 1, BBY2 on column 0 (column 1 its report); the shows' own file
        [Fact]
        public void CsvLocationsReadTheStockFile()
        {
            // StockRows is not called here, so the view branch has to be turned off directly.
            Use("AutoImportByView", "false");
            // Columns: key, stock number, shape, length, width, depth, weight; the show file adds
            // report number and lab.
            File.WriteAllLines(@"C:\Fendevo\temp\FendevoStock.csv", new[] { "K1,S1,Pear,8.1,5.2,3.3,1.05", "K2,S2,Heart,6,6.1,3.9,0.77" });
            File.WriteAllLines(@"C:\Fendevo\temp\FendevoStock_Show.csv", new[] { "K3,S3,Oval,7,5,3,1.5,R9,GIA" });
            try
            {
                // BBY1 finds S1 in column 1; its weight 1.05 comes from the last column, and it
                // has no report or lab.
                AssertStone(ImportAt("BBY1", "S1"), "Pear", 1.05m, "", "", 8.1m, 5.2m, 3.3m);
                // BBY2 finds K2 in column 0 and takes column 1, "S2", as the report number.
                AssertStone(ImportAt("BBY2", "K2"), "Heart", 0.77m, "S2", "", 6m, 6.1m, 3.9m);
                foreach (string location in new[] { "YUGP", "NWGP", "LSGP" })
                    AssertStone(ImportAt(location, "S3"), "Oval", 1.5m, "R9", "GIA", 7m, 5m, 3m);
            }
            finally
            {
                // Deleted even when an assertion fails.
                File.Delete(@"C:\Fendevo\temp\FendevoStock.csv");
                File.Delete(@"C:\Fendevo\temp\FendevoStock_Show.csv");
            }
        }

        [Fact]
        public void ClientDetailsComeFromTheLocationsCustomers()
        {
            StockRows(@"INSERT INTO customers VALUES ('C7', 'Anna', 'Lee'); INSERT INTO CustomerAddr VALUES ('C7', '1 Main St', 'Apt 2', 'Denver', 'CO', '80202', 'USA');
                INSERT INTO CustomerPhone VALUES ('C7', '303-555'); INSERT INTO customerEmail VALUES ('C7', 'anna@example.com');
                INSERT INTO NAMES VALUES ('u-1', 'Bob', 'Ray'); INSERT INTO ADDRESSES VALUES ('u-1', '5 Elm', 'Austin', 'TX ', '73301', NULL);
                INSERT INTO PHONE_NUMBERS VALUES ('u-1', '512-1', 'Work'), ('u-1', '512-2', 'Mobile'), ('u-1', '512-3', 'Home');
                INSERT INTO EMAILS VALUES ('u-1', 'bob@example.com');
                INSERT INTO Customer (CustomerId, First, Last, City, state, Country, cPhone1) VALUES (42, 'Cy', 'Doe', 'Reno', 'NV ', 'USA', '775-1');
                INSERT INTO Customer (CustomerId, First, Last) VALUES (43, 'Di', 'Fox');
                INSERT INTO CustomerEmailAddress VALUES (42, 'old@example.com', 0), (42, 'cy@example.com', 1), (43, 'old43@example.com', 0)");
            // the country lookup copies the opened connection's string: a SQL login's must keep its password
            string customers = Database("ALRELIACustomer") + ";Persist Security Info=True";
            Use("ALRELIACustomerConnectionString", customers);
            // Countries maps DE to "GERMANY", which must come back as "Germany"; N2's code US has
            // no row there and must come back as "USA".
            Run(customers, @"INSERT INTO Customer ([No.], Name, Address, City, [Country Code], [Phone No.], [E-Mail]) VALUES
                ('N1', 'Ana Maria Costa', 'Hauptstr. 1', 'Berlin', 'DE', '+49 1', 'ana@example.com'), ('N2', 'Al Smith', '2 Oak', 'Reno', 'US', '1', 'al@example.com');
                INSERT INTO Countries VALUES ('DE', 'GERMANY')");
            string[] c7 = { "C7", "Anna", "Lee", "1 Main St", "Apt 2", "Denver", "CO", "80202", "USA", "303-555", "anna@example.com" };
            Assert.Equal(c7, Fields(ImportManager.GetClientDatafromforOCC1("C7")));
            Assert.Equal(c7, Fields(ImportManager.GetClientDatafromforDVT1("C7")));
            // WCA1 looks the client up by full name and takes the 'Mobile' number of the three;
            // "TX " loses its trailing space, and a NULL country becomes "USA".
            Assert.Equal(new[] { "u-1", "Bob", "Ray", "5 Elm", "", "Austin", "TX", "73301", "USA", "512-2", "bob@example.com" },
                Fields(ImportManager.GetClientDataforWCA1("Bob Ray")));
            // AGA3 takes the email flagged 1 over the one flagged 0, and its missing columns come
            // back as empty strings.
            Assert.Equal(new[] { "42", "Cy", "Doe", "", "", "Reno", "NV", "", "USA", "775-1", "cy@example.com" }, Fields(ImportManager.GetClientDataforAGA3("42")));
            // "C42" matches no numeric CustomerId, so the lookup gives null.
            Assert.Null(ImportManager.GetClientDataforAGA3("C42"));
            // a customer without a default email address is still found
            Assert.Equal(new[] { "43", "Di", "Fox", "", "", "", "", "", "", "", "" }, Fields(ImportManager.GetClientDataforAGA3("43")));
            // A three-word name splits at its last space: the first two words become the first
            // name.
            Assert.Equal(new[] { "N1", "Ana Maria", "Costa", "Hauptstr. 1", "", "Berlin", "", "", "Germany", "+49 1", "ana@example.com" },
                Fields(ImportManager.GetClientDataforALRELIA("N1")));
            ImportClientInfo n2 = ImportManager.GetClientDataforALRELIA("N2");
            Assert.Equal("Al Smith USA", n2.FirstName + " " + n2.LastName + " " + n2.Country);
            // Each conversion goes both ways in one assertion: abbreviation to name, a full name
            // kept, a lower-case name to its abbreviation, the country cleaned, and the phone's
            // leading '-' and spaces removed.
            Assert.Equal("New York|Texas|AK|United States|555-0100", string.Join("|", ImportManager.ConvertToStateName("NY"),
                ImportManager.ConvertToStateName("Texas"), ImportManager.ConvertToStateAbrv("alaska"), ImportManager.CleanCountryName("USA"),
                ImportManager.CleanPhoneNumber("-555 - 0100")));
        }

        // GN01's loose and studs files (a pair of studs halves the weight), DDT1's (new stones only): ImportedData, then Processed
        [Fact]
        public void BatchLoadersFillImportedData()
        {
            // Only the empty ImportDB is wanted; the loaders must fill ImportedData themselves.
            StockRows("");
            string import = @"C:\Fendevo\Import\", studs = @"C:\Fendevo\Import\Studs", processed = @"C:\Fendevo\Import\Processed\";
            foreach (string folder in new[] { import, studs, processed })
                Directory.CreateDirectory(folder);
            // "G 1" must be stored as "G1", since it is looked up as G1 below, with Cert and Cert
            // # as lab and report.
            File.WriteAllLines(Path.Combine(import, "loose.csv"), new[] { "No.,CT,Shape,Length,Width,Height,Cert,Cert #,Sarine Page,Color", "G 1,1.02,Oval,7.1,5.2,3.3,GIA,2141,http://sarine/g1,F" });
            // a loose file without the report's columns
            File.WriteAllLines(Path.Combine(import, "nocert.csv"), new[] { "No.,CT,Shape", "G2,0.5,Pear" });
            File.WriteAllLines(Path.Combine(studs, "studs.csv"), new[] { "Item No.,Total Carat Weight,Shape,Length,Width,Height", "E5,1.01,Round,5,5,3" });
            // a pool of one connection, as above
            Use("ImportConnectionString", Database("ImportDB") + ";Max Pool Size=1;Connect Timeout=2");
            try
            {
                ImportManager.LoadImportDataforGN01();
                AssertStone(ImportAt("GN01", "G1"), "Oval", 1.02m, "2141", "GIA", 7.1m, 5.2m, 3.3m);
                Assert.Equal("http://sarine/g1", ImportManager.GetGN01SarinURL("G1"));
                AssertStone(ImportAt("GN01", "G2"), "Pear", 0.5m, "", "", 0m, 0m, 0m);
                // 1.01 for a pair is split: 1.01 / 2 = 0.505, and the two halves are stored as 0.5
                // under E5 and 0.51 under E5-1, which sum back to 1.01.
                Assert.Equal(new[] { 0.5m, 0.51m }, new[] { ImportAt("GN01", "E5").weight, ImportAt("GN01", "E5-1").weight });

                // Written only after the GN01 load, so that loader does not take it; its G1 row
                // must not replace the stone already there.
                File.WriteAllLines(Path.Combine(import, "ddt.csv"), new[] { "CITEMNO,NONHAND,CSHAPE,NMEASUREL,NMEASUREW,NMEASURED,CCERT,CCERTNO", "D1,0.9,PS,8,5,3,IGI,777", "G1,5,HS,1,1,1,X,Y" });
                ImportManager.LoadImportDataforDDT1();
                AssertStone(ImportAt("DDT1", "D1"), "Pear", 0.9m, "777", "IGI", 8m, 5m, 3m);
                // G1 keeps 1.02, so the DDT1 loader skipped the existing stone rather than loading
                // its weight 5.
                Assert.Equal(1.02m, ImportAt("GN01", "G1").weight);
                // Every file that was loaded ends up in Processed; sorting makes the comparison
                // independent of directory order.
                Assert.Equal(new[] { "ddt.csv", "loose.csv", "nocert.csv", "studs.csv" }, Directory.GetFiles(processed).Select(Path.GetFileName).OrderBy(f => f));
            }
            finally
            {
                foreach (string folder in new[] { import, studs, processed })
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Bby1PacketListIsDownloadedFromItsAddress()
        {
            // Port 0 makes the OS pick a free port; the probe is stopped at once so the
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/webservice/";
            probe.Stop();
            const string xml = "<pkts><pkt><pktCode>P1</pktCode><SHAPE>Oval</SHAPE><CRTWT>1.1</CRTWT></pkt></pkts>";
            HttpListener http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            // Answers exactly one request with the XML, so the load must make its call before
            // serve.Wait returns.
            Task serve = Task.Run(() =>
            {
                HttpListenerResponse response = http.GetContext().Response;
                byte[] body = Encoding.UTF8.GetBytes(xml);
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            });
            Use("BBY1PacketListUrl", url + "packetlistservlet?usr=gp&pwd=gp");
            string file = "C:\\\\Fendevo\\\\temp\\\\BBY1Import.xml";
            // Recorded so that finally removes the temp folder only when the test created it.
            bool made = !Directory.Exists(@"C:\Fendevo\temp");
            try
            {
                using (DeviceTests.Answer("MessageBoxForm", "OK"))
                    ImportManager.LoadBBY1ImportXMLFile();
                // Waits for the one request to be served and rethrows any failure from the
                // listener task.
                serve.Wait();
                Assert.Equal(xml, File.ReadAllText(file));
            }
            finally
            {
                http.Close();
                File.Delete(file);
                if (made)
                    Directory.Delete(@"C:\Fendevo\temp");
            }
        }

        // a stone not there: null (an empty ImportData on the CSV paths)
        [Fact]
        public void AStoneNotThereGivesNull()
        {
            StockRows("");
            // Creates these databases empty, so the locations that read them find no rows.
            Database("Easysoft");
            Database("GCALDB");
            // Each of these sixteen locations must return null for an unknown stone.
            foreach (string location in new[] { "BEL1", "KGK1", "FDG1", "FJD1", "FDJ1", "EXD1", "NMB1", "OCC1", "KEL1", "AGA3", "BBY3", "GN01", "DDT1", "LN01", "NY02", "TST1" })
                Assert.Null(ImportAt(location, "NOPE1234"));
            File.WriteAllLines(@"C:\Fendevo\temp\FendevoStock.csv", new[] { "K1,S1,Pear,8.1,5.2,3.3,1.05" });
            try
            {
                // The CSV path gives an empty ImportData rather than null: no shape and a weight
                // of 0.
                ImportData none = ImportAt("BBY1", "S9");
                Assert.Null(none.shapeObject);
                Assert.Equal(0m, none.weight);
            }
            finally
            {
                File.Delete(@"C:\Fendevo\temp\FendevoStock.csv");
            }
        }
    }
}
