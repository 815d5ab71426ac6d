/*
 * Looks up measured-stone data and customer contact data for a workstation, picking the source
 * from the configured location code. Stone data covers shape, weight, dimensions, report number
 * and lab, and sometimes colour, clarity, rough data and the LG flag. It also loads CSV exports
 * into the ImportedData table, which some of the lookups read later. GetImportData is the single
 * entry point for stone data: it tries a configurable view, then ODBC, then OLE DB, then a
 * per-location reader, then a two-database audit path, and finally a stored procedure. Database
 * stone readers return null when no row matches, while the CSV readers return a default-filled
 * object. The CSV loaders must run before the GN01 and DDT1 readers and the ExtraLink lookup can
 * find their rows.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Configuration;
using System.Xml;
using System.Linq;
using ALRELIA.GP.Common;

namespace ALRELIA.GP.Logic.Managers
{
    /// <summary>
    /// Every member is static and the class holds no fields, so calls share only configuration
    /// values, database contents and the files in the fixed local folders. Concurrent callers
    /// therefore work on the same tables and files.
    /// </summary>
    public class ImportManager
    {
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //---NYC1-------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        #region NY CENTER CODES
        //-----------------------------------------------------------------------------
        //NY-Center Codes
        //-----------------------------------------------------------------------------
        private static string ConvertFantasyShape(string fshape)
        {
            // Maps a source shape code or name to a display shape name by exact, case-sensitive
            // match. Anything not listed, including lowercase spellings such as "rd", keeps the
            // "Other" default set here. A null argument also gives "Other", because a C# switch on
            // a null string matches no case and goes to the default.
            string value = "Other";
            switch(fshape)
            {
                case "AS": value = "Asscher";break;
                case "ASSCHER": value = "Asscher";break;
                case "RAS": value = "Asscher";break;
                case "SEM": value = "Asscher";break;
                case "CU": value = "Cushion";break;
                case "CUSHION": value = "Cushion";break;
                case "EM": value = "Emerald";break;
                case "EC": value = "Emerald";break;
                case "EMERALD": value = "Emerald";break;
                case "HS": value = "Heart";break;
                case "HEART": value = "Heart";break;
                case "MQ": value = "Marquise";break;
                case "MARQUISE": value = "Marquise";break;
                case "OV": value = "Oval";break;
                case "OVAL": value = "Oval";break;
                case "PS": value = "Pear";break;
                case "PEAR": value = "Pear";break;
                // Five different codes share the "Princess" result: "PR", "PI", "SQ", "PX" and
                // "SMB", as well as the full word.
                case "PR": value = "Princess";break;
                case "PI": value = "Princess";break;
                case "SQ": value = "Princess";break;
                case "PX": value = "Princess";break;
                case "SMB": value = "Princess";break;
                case "PRINCESS": value = "Princess";break;
                // "RD", "BR", "RB" and "RBC" give "Round Brilliant", but the spelled-out "ROUND"
                // gives plain "Round". A code and its full word therefore do not always produce
                // the same display name.
                case "RD": value = "Round Brilliant";break;
                case "BR": value = "Round Brilliant";break;
                case "RB": value = "Round Brilliant";break;
                case "RBC": value = "Round Brilliant";break;
                case "ROUND": value = "Round";break;
                case "FM": value = "Firemark";break;
                case "FIREMARK": value = "Firemark";break;
                case "TR": value = "Triangle";break;
                case "TRIANGLE": value = "Triangle";break;
            }
            return value;
        }
        #endregion
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //---DCO1-------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        #region DENVER IMPORT FUNCTIONS
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //Denver Codes
        //-----------------------------------------------------------------------------
        public static string ConvertToStateName(string StateAbrv)
        {
            // Anything longer than two characters is treated as a full name already and returned
            // unchanged, so "Colorado" comes back as is. A null argument throws here, because
            // Length is read before any other check.
            if(StateAbrv.Length > 2) return StateAbrv;

            string value = "";
            // Matching is exact and case-sensitive on the two-letter code, so "co" or a one-letter
            // input reaches the default and yields "". Callers get an empty string, never null,
            // for unknown codes. US states, territories and Canadian provinces share this one
            // table.
            switch(StateAbrv)
            {
                case "AL": value = "Alabama"; break;
                case "AK": value = "Alaska"; break;
                case "AB": value = "Alberta"; break;
                case "AS": value = "American Samoa"; break;
                case "AZ": value = "Arizona"; break;
                case "AR": value = "Arkansas"; break;
                case "BC": value = "British Columbia"; break;
                case "CA": value = "California"; break;
                case "CO": value = "Colorado"; break;
                case "CT": value = "Connecticut"; break;
                case "DE": value = "Delaware"; break;
                case "DC": value = "District of Columbia"; break;
                case "FM": value = "Fed. States of Micronesia"; break;
                case "FL": value = "Florida"; break;
                case "GA": value = "Georgia"; break;
                case "GU": value = "Guam"; break;
                case "HI": value = "Hawaii"; break;
                case "ID": value = "Idaho"; break;
                case "IL": value = "Illinois"; break;
                case "IN": value = "Indiana"; break;
                case "IA": value = "Iowa"; break;
                case "KS": value = "Kansas"; break;
                case "KY": value = "Kentucky"; break;
                case "LA": value = "Louisiana"; break;
                case "ME": value = "Maine"; break;
                case "MB": value = "Manitoba"; break;
                case "MH": value = "Marshall Islands"; break;
                case "MD": value = "Maryland"; break;
                case "MA": value = "Massachusetts"; break;
                case "MI": value = "Michigan"; break;
                case "MN": value = "Minnesota"; break;
                case "MS": value = "Mississippi"; break;
                case "MO": value = "Missouri"; break;
                case "MT": value = "Montana"; break;
                case "NE": value = "Nebraska"; break;
                case "NV": value = "Nevada"; break;
                case "NB": value = "New Brunswick"; break;
                case "NH": value = "New Hampshire"; break;
                case "NJ": value = "New Jersey"; break;
                case "NM": value = "New Mexico"; break;
                case "NY": value = "New York"; break;
                case "NL": value = "Newfoundland and Labrador  "; break;
                case "NC": value = "North Carolina"; break;
                case "ND": value = "North Dakota"; break;
                case "MP": value = "Northern Marianas"; break;
                case "NT": value = "Northwest Territories  "; break;
                case "NS": value = "Nova Scotia"; break;
                case "NU": value = "Nunavut"; break;
                case "OH": value = "Ohio"; break;
                case "OK": value = "Oklahoma"; break;
                case "ON": value = "Ontario"; break;
                case "OR": value = "Oregon"; break;
                case "PA": value = "Pennsylvania"; break;
                case "PE": value = "Prince Edward Island"; break;
                case "PR": value = "Puerto Rico"; break;
                case "QC": value = "Québec"; break;
                case "RI": value = "Rhode Island"; break;
                case "SK": value = "Saskatchewan"; break;
                case "SC": value = "South Carolina"; break;
                case "SD": value = "South Dakota"; break;
                case "TN": value = "Tennessee"; break;
                case "TX": value = "Texas"; break;
                case "UT": value = "Utah"; break;
                case "VT": value = "Vermont"; break;
                case "VI": value = "Virgin Islands"; break;
                case "VA": value = "Virginia"; break;
                case "WA": value = "Washington"; break;
                case "WV": value = "West Virginia"; break;
                case "WI": value = "Wisconsin"; break;
                case "WY": value = "Wyoming"; break;
                case "YT": value = "Yukon Territory"; break;
                // Unknown codes produce "", which callers can test for with an empty-string check
                // rather than a null check.
                default: value = ""; break;
            }
            return value;
        }
        //-----------------------------------------------------------------------------
        public static string ConvertToStateAbrv(string StateName)
        {
            // A two-character input is taken to be a code already and returned as given, without
            // uppercasing, so "ny" comes back as "ny". A null argument throws on the Length read.
            if (StateName.Length == 2) return StateName;

            string value = "";
            // The name is uppercased before matching, which makes the lookup case-insensitive:
            // "new york" and "New York" both give "NY". Unlisted names, including names with extra
            // or trailing spaces, return "". The Québec entry needs the accented letter, so an
            // unaccented "Quebec" also gives "".
            switch (StateName.ToUpper())
            {
                case "ALABAMA": value = "AL"; break;
                case "ALASKA": value = "AK"; break;
                case "AMERICAN SAMOA": value = "AS"; break;
                case "ARIZONA": value = "AZ"; break;
                case "ARKANSAS": value = "AR"; break;
                // The three armed-forces entries exist only in this direction: ConvertToStateName
                // has no case for AA, AE or AP and returns "" for them.
                case "ARMED FORCES (AA)": value = "AA"; break;
                case "ARMED FORCES (AE)": value = "AE"; break;
                case "ARMED FORCES (AP)": value = "AP"; break;
                case "CALIFORNIA": value = "CA"; break;
                case "COLORADO": value = "CO"; break;
                case "CONNECTICUT": value = "CT"; break;
                case "DELAWARE": value = "DE"; break;
                case "DISTRICT OF COLUMBIA": value = "DC"; break;
                case "FLORIDA": value = "FL"; break;
                case "GEORGIA": value = "GA"; break;
                case "GUAM": value = "GU"; break;
                case "HAWAII": value = "HI"; break;
                case "IDAHO": value = "ID"; break;
                case "ILLINOIS": value = "IL"; break;
                case "INDIANA": value = "IN"; break;
                case "IOWA": value = "IA"; break;
                case "KANSAS": value = "KS"; break;
                case "KENTUCKY": value = "KY"; break;
                case "LOUISIANA": value = "LA"; break;
                case "MAINE": value = "ME"; break;
                case "MARIANA ISLANDS": value = "MP"; break;
                case "MARSHALL ISLANDS": value = "MH"; break;
                case "MARYLAND": value = "MD"; break;
                case "MASSACHUSETTS": value = "MA"; break;
                case "MICHIGAN": value = "MI"; break;
                case "MINNESOTA": value = "MN"; break;
                case "MISSISSIPPI": value = "MS"; break;
                case "MISSOURI": value = "MO"; break;
                case "MONTANA": value = "MT"; break;
                case "NEBRASKA": value = "NE"; break;
                case "NEVADA": value = "NV"; break;
                case "NEW HAMPSHIRE": value = "NH"; break;
                case "NEW JERSEY": value = "NJ"; break;
                case "NEW MEXICO": value = "NM"; break;
                case "NEW YORK": value = "NY"; break;
                case "NORTH CAROLINA": value = "NC"; break;
                case "NORTH DAKOTA": value = "ND"; break;
                case "OHIO": value = "OH"; break;
                case "OKLAHOMA": value = "OK"; break;
                case "OREGON": value = "OR"; break;
                case "PENNSYLVANIA": value = "PA"; break;
                case "PUERTO RICO": value = "PR"; break;
                case "RHODE ISLAND": value = "RI"; break;
                case "SOUTH CAROLINA": value = "SC"; break;
                case "SOUTH DAKOTA": value = "SD"; break;
                case "TENNESSEE": value = "TN"; break;
                case "TEXAS": value = "TX"; break;
                case "UTAH": value = "UT"; break;
                case "VERMONT": value = "VT"; break;
                case "VIRGIN ISLANDS": value = "VI"; break;
                case "VIRGINIA": value = "VA"; break;
                case "WASHINGTON": value = "WA"; break;
                case "WEST VIRGINIA": value = "WV"; break;
                case "WISCONSIN": value = "WI"; break;
                case "WYOMING": value = "WY"; break;
                case "ALBERTA": value = "AB"; break;
                case "BRITISH COLUMBIA": value = "BC"; break;
                case "MANITOBA": value = "MB"; break;
                case "NEW BRUNSWICK": value = "NB"; break;
                case "NEWFOUNDLAND AND LABRADOR": value = "NL"; break;
                case "NORTHWEST TERRITORIES": value = "NT"; break;
                case "NOVA SCOTIA": value = "NS"; break;
                case "NUNAVUT": value = "NU"; break;
                case "ONTARIO": value = "ON"; break;
                case "PRINCE EDWARD ISLAND": value = "PE"; break;
                case "QUÉBEC": value = "QC"; break;
                case "SASKATCHEWAN": value = "SK"; break;
                case "YUKON TERRITORY": value = "YT"; break;
                default: value = ""; break;
            }
            return value;
        }
        //-----------------------------------------------------------------------------
        public static string CleanCountryName(string country)
        {
            string rcountry = country;

            // Only the exact strings "US" and "USA" are rewritten. Every other value comes back
            // unchanged, because the default branch echoes the input; this includes "us", "United
            // States" and null.
            switch (country)
            {
                case "US": rcountry = "United States"; break;
                case "USA": rcountry = "United States"; break;
                default: rcountry = country; break;
            }

            return rcountry;
        }
        //-----------------------------------------------------------------------------
        public static string CleanPhoneNumber(string phone)
        {
            string outstring =  phone;
            
            // Removes every space first, then at most one leading hyphen. So " - 12 34" becomes
            // "-1234" and then "1234", while "--12" keeps one hyphen and becomes "-12". Hyphens
            // elsewhere are kept. A null argument throws at the Replace call.
            outstring = outstring.Replace(" ", "");
            // Only the first character is checked and only one character is removed, so this test
            // must come after the space removal above. Otherwise " -12" would keep its hyphen.
            if(outstring.StartsWith("-")) outstring = outstring.Remove(0, 1);

            return outstring;
        }
        #endregion
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //---ALL CENTERS-------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        #region ALL CENTER IMPORT CODES
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //Get Import Data via different sources such as Excel, ODBC or some center may just use database for import
        //-----------------------------------------------------------------------------    
        public static ImportData GetImportData(string stoneNumber, bool useODBC, bool useAccess)
        {
            // The outer try covers every branch below, including the per-location readers that
            // have no handler of their own.
            try
            {
                try
                {
                    // The exact, case-sensitive string "True" is required; a missing key reads as
                    // null, and "true" does not match. When it matches, the view reader's result
                    // is returned as is, even when it is null, so no later branch is tried.
                    if (ConfigurationManager.AppSettings["AutoImportByView"] == "True")
                        return GetImportDatafromView(stoneNumber);
                }
                catch (Exception ex)
                {
                    // Only a failure while reading the setting ends up here, because
                    // GetImportDatafromView catches and logs its own errors. After logging,
                    // selection continues with the ODBC, OLE DB and location branches.
                    gpConfig.Logging.LogException(ex);
                }

                // ODBC takes precedence over the OLE DB flag: when both flags are true, the OLE DB
                // branch is never reached.
                if (useODBC)
                    return GetImportDataODBC(stoneNumber);
                // The OLE DB flag selects a reader only for DCO1 and SJL1. For any other location
                // the flag is ignored and selection continues with the location list below.
                if (useAccess)
                {
                    if (Common.Config.LocationCode == "DCO1")
                        return GetImportDataAccessforDCO1(stoneNumber);
                    if (Common.Config.LocationCode == "SJL1")
                        return GetImportDataAccessforSJL1(stoneNumber);
                }
                // The location tests run in order and the first match returns. Most are exact
                // comparisons. Some codes share a reader: FDJ2 uses the FDJ1 reader, BBY2 the
                // column-0 CSV reader, and YUGP, NWGP and LSGP the show CSV reader. KEL1 reaches
                // its reader whether or not the OLE DB flag is set.
                if (Common.Config.LocationCode == "DVT1")
                    return GetImportDataforDVT1(stoneNumber);
                if (Common.Config.LocationCode == "BDL1")
                    return GetImportDataforBDL1(stoneNumber);
                if (Common.Config.LocationCode == "KGK1")
                    return GetImportDataforKGK1(stoneNumber);
                if (Common.Config.LocationCode == "KEL1")
                    return GetImportDataAccessforKEL1(stoneNumber);
                if (Common.Config.LocationCode == "AGA3")
                    return GetImportDataforAGA3(stoneNumber);
                if (Common.Config.LocationCode == "OCC1")
                    return GetImportDataforOCC1(stoneNumber);
                if (Common.Config.LocationCode == "BBY1")
                    return GetImportDataforBBY1(stoneNumber);
                if (Common.Config.LocationCode == "BBY2")
                    return GetImportDataforBBY1_temp(stoneNumber);
                if (Common.Config.LocationCode == "BBY3")
                    return GetImportDataforBBY3(stoneNumber);
                // This is the only substring test: any code containing "KSL", such as "AKSL2",
                // reaches the KSL reader. A null location code passes the equality tests above but
                // throws here, and the outer catch turns that into a null result.
                if (Common.Config.LocationCode.Contains("KSL"))
                    return GetImportDataforKSL(stoneNumber);
                if (Common.Config.LocationCode == "LN01")
                    return GetImportDataforLN01(stoneNumber);
                if (Common.Config.LocationCode == "GN01")
                    return GetImportDataforGN01(stoneNumber);
                if (Common.Config.LocationCode == "FJD1")
                    return GetImportDataforFJD1(stoneNumber);
                if (Common.Config.LocationCode == "FDJ1")
                    return GetImportDataforFDJ1(stoneNumber);
                if (Common.Config.LocationCode == "FDG1")
                    return GetImportDataforFDG1(stoneNumber);
                if (Common.Config.LocationCode == "EXD1")
                    return GetImportDataforEXD1(stoneNumber);
                if (Common.Config.LocationCode == "NMB1")
                    return GetImportDataforNMB1(stoneNumber);
                if (Common.Config.LocationCode == "VKJ1")
                    return GetImportDataforVKJ1(stoneNumber);
                if (Common.Config.LocationCode == "BEL1")
                    return GetImportDataforBEL1(stoneNumber);
                if (Common.Config.LocationCode == "FDJ2")
                    return GetImportDataforFDJ1(stoneNumber);
                if (Common.Config.LocationCode == "DDT1")
                    return GetImportDataforDDT1(stoneNumber);
                if (Common.Config.LocationCode == "YUGP" || Common.Config.LocationCode == "NWGP" || Common.Config.LocationCode == "LSGP")
                    return GetImportDataforShow(stoneNumber);
                if (Common.Config.LocationCode == "XLD1")
                    return GetImportDataforXLD1(stoneNumber);
               
                // These defaults drive the audit path. When no audit row exists, the service stays
                // empty, the "alreza" test fails and control drops through to the stored
                // procedure.
                ImportData _data = null;
                string _certno = "";
                string _service = "";
                string _Historyreport = "";
                // Only NY02 and NY04 consult the audit database first. A stone whose audit service
                // does not mention "alreza" still ends in the stored-procedure lookup below.
                if(ALRELIA.GP.Common.Config.LocationCode=="NY02" || ALRELIA.GP.Common.Config.LocationCode=="NY04")
                {
                    //AUDIT DATABASE
                    SqlConnection _auditdb = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
                    SqlCommand _auditcmd = new SqlCommand();

                    _auditcmd.Connection = _auditdb;
                    _auditcmd.CommandType = System.Data.CommandType.Text;
                    _auditcmd.CommandText = "Select [service],[certnumber],[BN_Report_Number] from [g_diamond] where [barcode] = @barcode";
                    _auditcmd.Parameters.AddWithValue("@barcode",stoneNumber);

                    _auditdb.Open();
                    // CloseConnection ties the connection to the reader, so closing auditReader
                    // also closes _auditdb.
                    SqlDataReader auditReader = _auditcmd.ExecuteReader(CommandBehavior.CloseConnection);

                    if(auditReader.Read())
                    {
                        // DBNull values become empty strings, so the later ToLower call and the
                        // certificate lookup never receive DBNull.
                        _service = (auditReader["service"] == System.DBNull.Value) ? "" : auditReader["service"].ToString();
                        _certno = (auditReader["certnumber"] == System.DBNull.Value) ? "" : auditReader["certnumber"].ToString();
                    }
                    auditReader.Close();

                    // Runs for every NY02 or NY04 stone, whatever its service. The certificate
                    // goes through a second query that takes the report number of the first
                    // barcode, in sort order, sharing that certificate. When no audit row was
                    // found, the certificate is "" and that is what gets searched.
                    _Historyreport = GetHistoryReportNumber(_certno);

                    // ToLower makes the test case-insensitive, so "ALREZA Grade" and "alreza" both
                    // qualify. Inside this branch the method always returns, with null when the
                    // grading database has no row for the history report number.
                    if (_service.ToLower().Contains("alreza"))
                    {
                        _auditdb = new SqlConnection(ConfigurationManager.AppSettings["ALRELIAGradingConnectionString"]);
                        _auditcmd = new SqlCommand();

                        _auditcmd.Connection = _auditdb;
                        _auditcmd.CommandType = System.Data.CommandType.Text;
                        // The grading source has its own column names: Length_Max, Width_Min,
                        // Depth and Weight. They are copied onto the same ImportData fields the
                        // other readers fill. RoughWeight is fixed at zero, and the lot and rough
                        // identifiers are not assigned on this path.
                        _auditcmd.CommandText = @"SELECT 
                                           [ReportLab]
	                                      ,[ReportNumber]
                                          ,[Shape]
	                                      ,[Length_Max]
                                          ,[Width_Min]
                                          ,[Depth]
                                          ,[Weight]
                                    FROM [lv_sta_GIAinfo]
                                    Where [ReportNumber] = @ReportNumber";
                        _auditcmd.Parameters.AddWithValue("@ReportNumber", _Historyreport);

                        _auditdb.Open();
                        SqlDataReader gradingReader = _auditcmd.ExecuteReader(CommandBehavior.CloseConnection);

                        if (gradingReader.Read())
                        {
                            // The object is created only when a row was read, so a missing report
                            // leaves _data null for the return below.
                            _data = new ImportData();
                            // Unlike the view readers, there is no shape-mapping fallback here. An
                            // unrecognised shape name leaves shapeObject as GetShapeObject returns
                            // it.
                            _data.shapeObject = DataManager.GetShapeObject(gradingReader["Shape"].ToString());
                            // decimal.Parse uses the current culture. It throws on DBNull, whose
                            // ToString is empty, and on non-numeric text. The exception reaches
                            // the outer catch, which logs it and returns null for the whole
                            // lookup.
                            _data.weight = decimal.Parse(gradingReader["Weight"].ToString());
                            _data.CertNo = gradingReader["ReportNumber"].ToString();
                            _data.RoughWeight = 0;
                            _data.dim1 = decimal.Parse(gradingReader["Length_Max"].ToString());
                            _data.dim2 = decimal.Parse(gradingReader["Width_Min"].ToString());
                            _data.depth = decimal.Parse(gradingReader["Depth"].ToString());
                            _data.ReportLab = gradingReader["ReportLab"].ToString();
                        }
                        gradingReader.Close();
                       
                        return _data;
                    }
                }
                //--------------------------
                SqlConnection db = new SqlConnection(ALRELIA.GP.gpConfig.Settings.ImportConnectionString);
                SqlCommand cmd = new SqlCommand();

                cmd.Connection = db;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = Common.Config.ImportSP;
                cmd.Parameters.AddWithValue("@itemID", stoneNumber);

                db.Open();
                // CloseConnection closes db when dr is closed below, so no separate connection
                // close is needed on the normal path.
                SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

                if (dr.Read())
                {
                    _data = new ImportData();
                    // The direct cast to string throws when shape is DBNull. Like any parse
                    // failure below, the outer catch logs it and the result becomes null.
                    _data.shapeObject = DataManager.GetShapeObject((string)dr["shape"]);
                    _data.weight = decimal.Parse(dr["weight"].ToString());
                    _data.CertNo = dr["CertNumber"].ToString();
                    _data.RoughWeight = 0;
                    _data.dim1 = decimal.Parse(dr["Dim1"].ToString());
                    _data.dim2 = decimal.Parse(dr["Dim2"].ToString());
                    _data.depth = decimal.Parse(dr["Dim3"].ToString());
                    _data.ReportLab = dr["ReportLab"].ToString();
                    // The procedure may or may not return LotNumber, RoughID and RoughWeight.
                    // Reading a column the result set lacks throws, so each optional field is
                    // wrapped separately and falls back to "" or 0 without affecting the others.
                    // Convert.ToDecimal on DBNull also throws and gives 0.
                    try
                    {
                        _data.LotNumber = dr["LotNumber"].ToString();
                    }
                    catch
                    {
                        _data.LotNumber = "";
                    }
                    try
                    {
                        _data.RoughID = dr["RoughID"].ToString();
                    }
                    catch
                    {
                        _data.RoughID = "";
                    }
                    try
                    {
                        _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                    }
                    catch
                    {
                        _data.RoughWeight = 0;
                    }
                
                }
                dr.Close();

                return _data;
            }
            catch (Exception ex)
            {
                // Any exception from any branch above is logged here and reported to the caller as
                // null, the same value that means "no such stone".
                gpConfig.Logging.LogException(ex);
                return null;
            }
        }
        //-----------------------------------------------------------------------------------------------
        public static string GetHistoryReportNumber(string certnumber)
        {
            string report = "";
            // The connection is opened before the try, so a failure to connect propagates to the
            // caller. Failures after that point are caught and make the result null rather than
            // "".
            SqlConnection db = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            db.Open();

            try
            { 
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = db;
                cmd.CommandType = System.Data.CommandType.Text;
                // TOP 1 with ORDER BY barcode picks the first barcode in sort order when several
                // stones share a certificate number, so the while loop runs at most once. No row
                // gives "", a DBNull report number gives "", and a query failure gives null;
                // callers must handle all three.
                cmd.CommandText = @"SELECT top 1 [BN_Report_Number]
                                      FROM [g_diamond]
                                      where [certnumber] = @certnumber
                                      Order by [barcode]";
                cmd.Parameters.Add(new SqlParameter("@certnumber", certnumber));

                // The reader is opened without CloseConnection, which is why the connection is
                // closed explicitly after the try.
                SqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    report = (dr["BN_Report_Number"] == System.DBNull.Value) ? "" : dr["BN_Report_Number"].ToString();
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                // The null return marks a failed query, as distinct from "" for a missing or empty
                // report number.
                report = null;
            }
            // Runs after both the success path and the catch, so the connection opened above is
            // closed in either case.
            db.Close();
            return report;
           
        }
        //-----------------------------------------------------------------------------------------------
        private static ImportData GetImportDatafromView(string stoneNumber)
        {
            // Used when the AutoImportByView setting is "True". Returns null when no row matches
            // or on any error. Errors are logged here and never reach GetImportData's handler.
            ImportData _data = null;
            try
            {
                //EasySoft DB
                SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
                SqlCommand cmd = new SqlCommand();

                cmd.Connection = db;
                cmd.CommandType = System.Data.CommandType.Text;

                // A missing ImportViewQuery key makes ToString throw; the catch logs it and the
                // method returns null. An empty value selects the built-in view query. A custom
                // query must take its key from @StockNumber and return columns named Shape,
                // Weight, Report Number, Length, Width, Depth and Report Lab, because those names
                // are read below.
                string importQuery = ConfigurationManager.AppSettings["ImportViewQuery"].ToString();

                if(importQuery.Length > 0)
                    cmd.CommandText = importQuery;
                else
                    cmd.CommandText = "Select * from [FENDEVOSVIEW] where [Stock Number] = @StockNumber";

                // The parameter is added whichever query text was chosen, so a configured query
                // that names its parameter differently fails when executed.
                cmd.Parameters.AddWithValue("@StockNumber", stoneNumber);

                db.Open();
                SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

                if (dr.Read())
                {
                    _data = new ImportData();
                    // Shape resolution has two steps. The raw value is tried as a shape name
                    // first; only when that yields null is the trimmed value passed through the
                    // shape mapping. The cast to string throws on DBNull, which is logged and
                    // yields null.
                    _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);

                    if (_data.shapeObject == null)
                    {
                        //Try to map the shape name used in source view to a name we can rollback to
                        _data.shapeObject = DataManager.getShapeFromMapping(dr["Shape"].ToString().Trim());
                    }

                    // A DBNull or non-numeric weight or dimension throws. The catch logs it and
                    // returns null, discarding the partly filled object, because _data is returned
                    // only from the variable as it stands.
                    _data.weight = decimal.Parse(dr["Weight"].ToString());
                    _data.CertNo = dr["Report Number"].ToString();
                    _data.RoughWeight = 0;
                    _data.dim1 = decimal.Parse(dr["Length"].ToString());
                    _data.dim2 = decimal.Parse(dr["Width"].ToString());
                    _data.depth = decimal.Parse(dr["Depth"].ToString());
                    // The lab column here is "Report Lab", whereas the fixed-view readers for
                    // BEL1, XLD1, BDL1 and KGK1 read "Lab Report". A view shared by both paths
                    // must supply the name each path reads.
                    _data.ReportLab = dr["Report Lab"].ToString();
                    // The view carries no lot or rough data, so those fields are set to empty and
                    // zero explicitly.
                    _data.LotNumber = "";
                    _data.RoughID = "";
                    _data.RoughWeight = 0;
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                gpConfig.Logging.LogException(ex);
            }

            return _data;
        }
        //-----------------BEL1---------------------------------------------------------------------
        private static ImportData GetImportDataforBEL1(string stoneNumber)
        {
            // Reads one row from the fixed stock view by exact stock number. There is no exception
            // handling here: a connection failure, DBNull shape or unparsable number propagates to
            // GetImportData, which logs it and returns null. No matching row also gives null.
            ImportData _data = null;
            
            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from [FENDEVOSVIEW] where [Stock Number] = @StockNumber";

            cmd.Parameters.AddWithValue("@StockNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                // Same two-step shape resolution as the view reader: the direct name first, then
                // the trimmed mapped name when the direct lookup yields null.
                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);

                if (_data.shapeObject == null)
                {
                    //Try to map the shape name used in source view to a name we can rollback to
                    _data.shapeObject = DataManager.getShapeFromMapping(dr["Shape"].ToString().Trim());
                }

                _data.weight = decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["Report Number"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = decimal.Parse(dr["Length"].ToString());
                _data.dim2 = decimal.Parse(dr["Width"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                // This reader takes the lab from "Lab Report"; the setting-driven view reader
                // reads "Report Lab" instead.
                _data.ReportLab = dr["Lab Report"].ToString();

                // Lot and rough fields are emptied and zeroed explicitly, because the view carries
                // no such columns.
                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();
            
            return _data;
        }
        //-----------------XLD1---------------------------------------------------------------------
        private static ImportData GetImportDataforXLD1(string stoneNumber)
        {
            // Same query, columns and failure behaviour as the BEL1 reader; XLD1 reaches it
            // through its own branch in GetImportData.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from [FENDEVOSVIEW] where [Stock Number] = @StockNumber";

            cmd.Parameters.AddWithValue("@StockNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);

                if (_data.shapeObject == null)
                {
                    //Try to map the shape name used in source view to a name we can rollback to
                    _data.shapeObject = DataManager.getShapeFromMapping(dr["Shape"].ToString().Trim());
                }

                _data.weight = decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["Report Number"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = decimal.Parse(dr["Length"].ToString());
                _data.dim2 = decimal.Parse(dr["Width"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["Lab Report"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            return _data;
        }
        //-----------------BDL1---------------------------------------------------------------------
        private static ImportData GetImportDataforBDL1(string stoneNumber)
        {
            // Identical to the BEL1 reader in query, columns and failure behaviour; BDL1 reaches
            // it through its own branch in GetImportData.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from [FENDEVOSVIEW] where [Stock Number] = @StockNumber";

            cmd.Parameters.AddWithValue("@StockNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);

                if (_data.shapeObject == null)
                {
                    //Try to map the shape name used in source view to a name we can rollback to
                    _data.shapeObject = DataManager.getShapeFromMapping(dr["Shape"].ToString().Trim());
                }

                _data.weight = decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["Report Number"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = decimal.Parse(dr["Length"].ToString());
                _data.dim2 = decimal.Parse(dr["Width"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["Lab Report"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            return _data;
        }
        //-----------------KGK1---------------------------------------------------------------------
        private static ImportData GetImportDataforKGK1(string stoneNumber)
        {
            // Differs from the other fixed-view readers only in its connection, which comes from
            // its own app-setting key rather than Common.Config.ImportConnectionString, so KGK1
            // needs that key configured. A missing key leaves the connection string unset, and
            // Open throws, which GetImportData logs as a null result.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(ConfigurationManager.AppSettings["EasysoftConnectionString"]);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from [FENDEVOSVIEW] where [Stock Number] = @StockNumber";

            cmd.Parameters.AddWithValue("@StockNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);

                if (_data.shapeObject == null)
                {
                    //Try to map the shape name used in source view to a name we can rollback to
                    _data.shapeObject = DataManager.getShapeFromMapping(dr["Shape"].ToString().Trim());
                }

                _data.weight = decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["Report Number"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = decimal.Parse(dr["Length"].ToString());
                _data.dim2 = decimal.Parse(dr["Width"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["Lab Report"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            return _data;
        }
        //-----------------FDG1---------------------------------------------------------------------
        private static ImportData GetImportDataforFDG1(string stoneNumber)
        {
            // FDG1 reads a different view, keyed on stocknumber, that also returns colour and
            // clarity. Each nullable column is checked for DBNull and replaced by 0 or "". A row
            // with missing measurements therefore still produces a record; only a DBNull shape or
            // non-numeric text throws.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"Select [stocknumber]
                                        ,[ReportNumber]
                                        ,[lab]
                                        ,[shape]
                                        ,[weight]
                                        ,[Length]
                                        ,[Width]
                                        ,[Depth]
                                        ,[color]
                                        ,[clarity]
                                from [vFendevo] where [stocknumber] = @StoneNumber";

            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();

                string shapename = dr["shape"].ToString();

                _data.shapeObject = DataManager.GetShapeObject((string)dr["shape"]);
                // DBNull.ToString gives "", which decimal.Parse rejects, so the DBNull test must
                // run before parsing. Numeric text such as "1.02" parses under the current
                // culture.
                _data.weight = dr["weight"] == System.DBNull.Value ? 0 : decimal.Parse(dr["weight"].ToString());               
                _data.CertNo = dr["ReportNumber"] == System.DBNull.Value ? "" : dr["ReportNumber"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = dr["Length"] == System.DBNull.Value ?  0 : decimal.Parse(dr["Length"].ToString());
                _data.dim2 = dr["Width"] == System.DBNull.Value ?  0 : decimal.Parse(dr["Width"].ToString());
                _data.depth = dr["Depth"] == System.DBNull.Value ?  0 : decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["lab"] == System.DBNull.Value ? "" : dr["lab"].ToString();
                // Colour and clarity are filled here; most other stone readers leave these fields
                // unassigned.
                _data.Color = dr["color"] == System.DBNull.Value ? "" : dr["color"].ToString();
                _data.Clarity = dr["clarity"] == System.DBNull.Value ? "" : dr["clarity"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            return _data;
        }
        //----------------------------------------------------------------------------
        public static bool CheckLGStatus(string StoneNumber)
        {
            // Reports whether the audit record for a barcode has a service text containing "Lab
            // Grown", "LG" or "HDS". The match is case-sensitive and by substring, so "Lab Grown
            // Diamond" qualifies, "lab grown" does not, and any text containing the capitals "LG"
            // counts. No row, a DBNull service or a null stone number (sent as "") gives false.
            bool result = false;
            
            SqlConnection db = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "SELECT [service] from [g_diamond] where [barcode] = @barcode";
            cmd.Parameters.AddWithValue("@barcode", StoneNumber ?? "");

            db.Open();
            // No handler here: a connection or query failure propagates to the caller rather than
            // returning false.
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                string service = dr["service"].ToString();

                if (service.Contains("Lab Grown") || service.Contains("LG") || service.Contains("HDS"))
                {
                    result = true;
                }
            }
            dr.Close();

            return result;
        }
        //------------------------------------------------------------------------------
        private static ImportData GetImportDataODBC(string stoneNumber) 
        {
            ImportData _data = null;

            OdbcConnection _adb = new OdbcConnection(Common.Config.ImportConnectionString);

            // The command text is the configured procedure name followed by one ODBC placeholder,
            // so a procedure named GetStone becomes "GetStone ?". ODBC binds parameters by
            // position, so the name given to the parameter below plays no part in binding. A null
            // stone number is sent as "".
            string _cmd = Common.Config.ImportSP + " ?";
            
            OdbcCommand _acmd = new OdbcCommand(_cmd, _adb);
            _acmd.Parameters.AddWithValue("@stoneNumber", stoneNumber ?? "");

            _adb.Open();
            OdbcDataReader _adr = _acmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (_adr.Read())
            {
                _data = new ImportData();
                // No handler in this method. A DBNull shape, a non-numeric weight or dimension, or
                // a connection failure propagates to GetImportData and becomes a logged null.
                _data.shapeObject = DataManager.GetShapeObject((string)_adr["shape"]);
                _data.weight = decimal.Parse(_adr["weight"].ToString());
                _data.CertNo = _adr["CertNumber"].ToString();
                _data.dim1 = decimal.Parse(_adr["Dim1"].ToString());
                _data.dim2 = decimal.Parse(_adr["Dim2"].ToString());
                _data.depth = decimal.Parse(_adr["Dim3"].ToString());
                _data.ReportLab = _adr["ReportLab"].ToString();
                // Optional columns: a result set without them makes the indexer throw, and each
                // field falls back independently to "" or 0.
                try
                {
                    _data.LotNumber = _adr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = _adr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(_adr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
            }

            // Closing the reader also closes the ODBC connection, because it was opened with
            // CloseConnection.
            _adr.Close();
            return _data;
        }
        //------------------------------------------------------------------------------
        private static ImportData GetImportDataforOCC1(string stoneNumber)
        {
            // Reads the stones table, whose key is the stock number with a fixed "001-" prefix and
            // hyphen layout. Each measured field is parsed in its own try block, so a missing or
            // malformed value becomes 0 or "" instead of failing the whole lookup. Connection and
            // query failures still propagate.
            ImportData _data = null;
            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select stnShape
                                ,stnWeightMin
                                ,stnCert
                                ,stnLab
                                ,stnLengthMin
                                ,stnWidthMin
                                ,stnDepthMin
                                from stones
                                WHERE stnItemKey = @StoneNumber";

            // Normalises the key before querying. Without a hyphen, the first three characters and
            // the next five are split out: "12345678" becomes "001-123-45678" and a ninth
            // character is dropped. A shorter input throws ArgumentOutOfRangeException, which
            // GetImportData logs as null. With a hyphen the prefix is simply prepended, so
            // "123-45678" also becomes "001-123-45678".
            if (!stoneNumber.Contains("-"))
            {
                stoneNumber = "001-" + stoneNumber.Substring(0, 3) + "-" + stoneNumber.Substring(3, 5);
            }
            else
            {
                stoneNumber = "001-" + stoneNumber;
            }
            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                string shapename = "";

                // GetImportData sends only OCC1 here, so the mapping branch is the one that runs.
                // The mapped ShapeName is preferred. If the mapping call throws, or returns null
                // so that reading ShapeName throws, the trimmed raw value is used instead.
                if (ALRELIA.GP.Common.Config.LocationCode == "OCC1")
                {
                    try
                    {
                        shapename = DataManager.getShapeFromMapping(dr["stnShape"].ToString().Trim()).ShapeName;
                    }
                    catch
                    {
                        shapename = dr["stnShape"].ToString().Trim();
                    }
                }
                else
                {
                    shapename = dr["stnShape"].ToString().Trim();
                }

                // GetShapeObject then resolves the chosen name. There is no second fallback, so an
                // unknown name leaves shapeObject as GetShapeObject returns it.
                _data.shapeObject = DataManager.GetShapeObject(shapename);
                //-----------------------------------------------
                try
                {
                    // A DBNull weight reads as "" and fails to parse, landing in the catch with
                    // weight 0. The same pattern covers the dimensions below, so a zero can mean
                    // either a real zero or an unreadable value.
                    _data.weight = decimal.Parse(dr["stnWeightMin"].ToString());
                }
                catch
                {
                    _data.weight = 0;
                }
                //-----------------------------------------------
                try
                {
                    // ToString on DBNull gives "", so a missing certificate yields an empty CertNo
                    // without reaching the catch.
                    _data.CertNo = dr["stnCert"].ToString();
                }
                catch
                {
                    _data.CertNo = "";
                }
                _data.RoughWeight = 0;
                //-----------------------------------------------
                try
                {
                    _data.dim1 = decimal.Parse(dr["stnLengthMin"].ToString());
                }
                catch
                {
                    _data.dim1 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.dim2 = decimal.Parse(dr["stnWidthMin"].ToString());
                }
                catch
                {
                    _data.dim2 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.depth = decimal.Parse(dr["stnDepthMin"].ToString());
                }
                catch
                {
                    _data.depth = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.ReportLab = dr["stnLab"].ToString();
                }
                catch
                {
                    _data.ReportLab = "";
                }
                //--------------------------------------------
                //--------------------------------------------
                try
                {
                    // The select list above names only seven stn columns, so LotNumber, RoughID
                    // and RoughWeight are not in the result. The indexer throws for each, and each
                    // field takes its default "" or 0.
                    _data.LotNumber = dr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = dr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
                //--------------------------------------------
            }
            dr.Close();

            return _data;
        }
        //-----------------DVT1---------------------------------------------------------------------
        private static ImportData GetImportDataforDVT1(string stoneNumber)
        {
            // DVT1 counterpart of the OCC1 reader. It uses the same stones query, key
            // normalisation and per-field fallbacks, and also logs the mapped shape name.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select stnShape
                                ,stnWeightMin
                                ,stnCert
                                ,stnLab
                                ,stnLengthMin
                                ,stnWidthMin
                                ,stnDepthMin
                                from stones
                                WHERE stnItemKey = @StoneNumber";

            // Same key layout as OCC1: "12345678" and "123-45678" both become "001-123-45678".
            // Fewer than eight characters without a hyphen throws.
            if (!stoneNumber.Contains("-"))
            {
                stoneNumber = "001-" + stoneNumber.Substring(0, 3) + "-" + stoneNumber.Substring(3, 5);
            }
            else
            {
                stoneNumber = "001-" + stoneNumber;
            }
            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                string shapename = "";

                if (ALRELIA.GP.Common.Config.LocationCode == "DVT1")
                {
                    try
                    {
                        shapename = DataManager.getShapeFromMapping(dr["stnShape"].ToString().Trim()).ShapeName;
                        // Logged only when the mapping succeeded. When the mapping throws, the log
                        // call is skipped and the raw name is used.
                        gpConfig.Logging.LogMessage("Shape = " + shapename);
                    }
                    catch
                    {
                        shapename = dr["stnShape"].ToString().Trim();
                    }
                }
                else
                {
                    shapename = dr["stnShape"].ToString().Trim();
                }

                _data.shapeObject = DataManager.GetShapeObject(shapename);
                //-----------------------------------------------
                try
                {
                    _data.weight = decimal.Parse(dr["stnWeightMin"].ToString());
                }
                catch
                {
                    _data.weight = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.CertNo = dr["stnCert"].ToString();
                }
                catch
                {
                    _data.CertNo = "";
                }
                _data.RoughWeight = 0;
                //-----------------------------------------------
                try
                {
                    _data.dim1 = decimal.Parse(dr["stnLengthMin"].ToString());
                }
                catch
                {
                    _data.dim1 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.dim2 = decimal.Parse(dr["stnWidthMin"].ToString());
                }
                catch
                {
                    _data.dim2 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.depth = decimal.Parse(dr["stnDepthMin"].ToString());
                }
                catch
                {
                    _data.depth = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.ReportLab = dr["stnLab"].ToString();
                }
                catch
                {
                    _data.ReportLab = "";
                }
                //--------------------------------------------
                //--------------------------------------------
                try
                {
                    // Not in the select list, so this and the two reads after it always take their
                    // fallback values.
                    _data.LotNumber = dr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = dr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
                //--------------------------------------------
            }
            dr.Close();

            return _data;
        }
        //------------------------------------------------------------------------------
        private static ImportData GetImportDataAccessforDVT1(string stoneNumber)
        {
            // OLE DB counterpart of the DVT1 reader, connecting through
            // Common.Config.ImportConnectionString; the query, key normalisation and field
            // fallbacks match the SQL Server version. OLE DB binds parameters by position, so the
            // single added value fills the one placeholder in the WHERE clause whatever its name.
            ImportData _data = null;

            //EasySoft DB
            OleDbConnection db = new OleDbConnection(Common.Config.ImportConnectionString);
            OleDbCommand cmd = new OleDbCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select stnShape
                                ,stnWeightMin
                                ,stnCert
                                ,stnLab
                                ,stnLengthMin
                                ,stnWidthMin
                                ,stnDepthMin
                                from stones
                                WHERE stnItemKey = @StoneNumber";

            // Same normalisation as the SQL Server readers: "12345678" becomes "001-123-45678".
            if (!stoneNumber.Contains("-"))
            {
                stoneNumber = "001-" + stoneNumber.Substring(0, 3) + "-" + stoneNumber.Substring(3, 5);
            }
            else
            {
                stoneNumber = "001-" + stoneNumber;
            }
            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            // CloseConnection lets the reader's Close below release the OLE DB connection as well.
            OleDbDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                string shapename = "";

                // The shape is mapped only when the configured location is DVT1; under any other
                // location the trimmed raw name goes straight to GetShapeObject.
                if (ALRELIA.GP.Common.Config.LocationCode == "DVT1")
                {
                    try
                    {
                        shapename = DataManager.getShapeFromMapping(dr["stnShape"].ToString().Trim()).ShapeName;
                        gpConfig.Logging.LogMessage("Shape = " + shapename);
                    }
                    catch
                    {
                        shapename = dr["stnShape"].ToString().Trim();
                    }
                }
                else
                {
                    shapename = dr["stnShape"].ToString().Trim();
                }

                _data.shapeObject = DataManager.GetShapeObject(shapename);
                //-----------------------------------------------
                try
                {
                    _data.weight = decimal.Parse(dr["stnWeightMin"].ToString());
                }
                catch
                {
                    _data.weight = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.CertNo = dr["stnCert"].ToString();
                }
                catch
                {
                    _data.CertNo = "";
                }
                _data.RoughWeight = 0;
                //-----------------------------------------------
                try
                {
                    _data.dim1 = decimal.Parse(dr["stnLengthMin"].ToString());
                }
                catch
                {
                    _data.dim1 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.dim2 = decimal.Parse(dr["stnWidthMin"].ToString());
                }
                catch
                {
                    _data.dim2 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.depth = decimal.Parse(dr["stnDepthMin"].ToString());
                }
                catch
                {
                    _data.depth = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.ReportLab = dr["stnLab"].ToString();
                }
                catch
                {
                    _data.ReportLab = "";
                }
                //--------------------------------------------
                //--------------------------------------------
                try
                {
                    _data.LotNumber = dr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = dr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
                //--------------------------------------------
            }
            dr.Close();

            return _data;
        }
        //-----------------KSL---------------------------------------------------------------------
        private static ImportData GetImportDataforKSL(string stoneNumber)
        {
            // Looks first in the ImportedData table of the database named by
            // Common.Config.DBValue. Only when that table has no row does it fall back to an OLE
            // DB view at the import connection. In both branches the shape goes through the shape
            // mapping rather than a direct name lookup.
            ImportData _data = null;

            //GPTools DB
            SqlConnection db = new SqlConnection(Common.Config.DBValue);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from ImportedData where [StoneNumber] = @StoneNumber";
            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                // The cast throws on a DBNull shape, and there is no handler here. The exception
                // reaches GetImportData and the lookup returns null instead of trying the
                // fallback.
                _data.shapeObject = DataManager.getShapeFromMapping((string)dr["Shape"]);
                _data.weight = decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["ReportNumber"].ToString();
                _data.dim1 = decimal.Parse(dr["Dimension1"].ToString());
                _data.dim2 = decimal.Parse(dr["Dimension2"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["ReportLab"].ToString();

                // LG is set true only when Fluorescence contains "none" in any letter case, such
                // as "None" or "NONE". A DBNull or any other value gives false.
                string Fluorescence = (dr["Fluorescence"] == System.DBNull.Value) ? "" : dr["Fluorescence"].ToString();

                if (Fluorescence.ToLower().Contains("none"))
                {
                    _data.LG = true;
                }
                else
                {
                    _data.LG = false;
                }
            }
            dr.Close();
            db.Close();

            // Runs only when the local table had no row. The fallback returns its result directly
            // without storing it in the local table, and it leaves LG unassigned.
            if (_data == null)
            {
                //data not found in local table, go find imported data to add in
                OleDbConnection adb = new OleDbConnection(Common.Config.ImportConnectionString);
                OleDbCommand acmd = new OleDbCommand();

                acmd.Connection = adb;
                acmd.CommandType = System.Data.CommandType.Text;
                // The view is keyed on Stonename and uses generic column names (CertNumber, Dim1,
                // Dim2, Dim3), unlike the local table's ReportNumber and Dimension columns.
                acmd.CommandText = "Select * from vImportGPdata where Stonename = @StoneNumber";
                acmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

                adb.Open();
                OleDbDataReader adr = acmd.ExecuteReader(CommandBehavior.CloseConnection);

                if (adr.Read())
                {
                    _data = new ImportData();
                    // No per-field protection here: a DBNull or non-numeric value throws, and
                    // GetImportData logs it as null.
                    _data.weight = decimal.Parse(adr["weight"].ToString());
                    _data.CertNo = adr["CertNumber"].ToString();
                    _data.RoughWeight = 0;
                    _data.dim1 = decimal.Parse(adr["Dim1"].ToString());
                    _data.dim2 = decimal.Parse(adr["Dim2"].ToString());
                    _data.depth = decimal.Parse(adr["Dim3"].ToString());
                    _data.ReportLab = adr["ReportLab"].ToString();
                    _data.shapeObject = DataManager.getShapeFromMapping((string)adr["shape"]);

                    // Optional columns with independent defaults, as in the stored-procedure path.
                    try
                    {
                        _data.LotNumber = adr["LotNumber"].ToString();
                    }
                    catch
                    {
                        _data.LotNumber = "";
                    }
                    try
                    {
                        _data.RoughID = adr["RoughID"].ToString();
                    }
                    catch
                    {
                        _data.RoughID = "";
                    }
                    try
                    {
                        _data.RoughWeight = Convert.ToDecimal(adr["RoughWeight"]);
                    }
                    catch
                    {
                        _data.RoughWeight = 0;
                    }
                }
                adr.Close();
            }
            return _data;
        }
        //------------------------------------------------------------------------------
        private static ImportData GetImportDataAccessforSJL1(string stoneNumber)
        {
            // SJL1's OLE DB reader, chosen by GetImportData when the OLE DB flag is set. Otherwise
            // it uses the same stones query, "001-" key normalisation and per-field fallbacks as
            // the OCC1 reader.
            ImportData _data = null;

            //EasySoft DB
            OleDbConnection db = new OleDbConnection(Common.Config.ImportConnectionString);
            OleDbCommand cmd = new OleDbCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select stnShape
                                ,stnWeightMin
                                ,stnCert
                                ,stnLab
                                ,stnLengthMin
                                ,stnWidthMin
                                ,stnDepthMin
                                from stones
                                WHERE stnItemKey = @StoneNumber";

            // Same normalisation: "12345678" and "123-45678" both become "001-123-45678"; a
            // shorter hyphen-free key throws.
            if (!stoneNumber.Contains("-"))
            {
                stoneNumber = "001-" + stoneNumber.Substring(0, 3) + "-" + stoneNumber.Substring(3, 5);
            }
            else
            {
                stoneNumber = "001-" + stoneNumber;
            }
            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            OleDbDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                string shapename = "";

                // The mapping applies only when the configured location is SJL1, which is the only
                // location GetImportData sends here.
                if (ALRELIA.GP.Common.Config.LocationCode == "SJL1")
                {
                    try
                    {
                        shapename = DataManager.getShapeFromMapping(dr["stnShape"].ToString().Trim()).ShapeName;
                        gpConfig.Logging.LogMessage("Shape = " + shapename);
                    }
                    catch
                    {
                        shapename = dr["stnShape"].ToString().Trim();
                    }
                }
                else
                {
                    shapename = dr["stnShape"].ToString().Trim();
                }

                _data.shapeObject = DataManager.GetShapeObject(shapename);
                //-----------------------------------------------
                try
                {
                    _data.weight = decimal.Parse(dr["stnWeightMin"].ToString());
                }
                catch
                {
                    _data.weight = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.CertNo = dr["stnCert"].ToString();
                }
                catch
                {
                    _data.CertNo = "";
                }
                _data.RoughWeight = 0;
                //-----------------------------------------------
                try
                {
                    _data.dim1 = decimal.Parse(dr["stnLengthMin"].ToString());
                }
                catch
                {
                    _data.dim1 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.dim2 = decimal.Parse(dr["stnWidthMin"].ToString());
                }
                catch
                {
                    _data.dim2 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.depth = decimal.Parse(dr["stnDepthMin"].ToString());
                }
                catch
                {
                    _data.depth = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.ReportLab = dr["stnLab"].ToString();
                }
                catch
                {
                    _data.ReportLab = "";
                }
                //--------------------------------------------
                //--------------------------------------------
                try
                {
                    _data.LotNumber = dr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = dr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
                //--------------------------------------------
            }
            dr.Close();

            return _data;
        }
        //------------------KEL1--------------------------------------------------------------------
        public static ImportData GetImportDataAccessforKEL1(string stoneNumber)
        {
            // Public. It is the only stones reader whose whole body sits in one try block: any
            // failure is logged and the method returns _data as it stands, which is null unless
            // the failure happened after a row was read. It queries through SqlClient, not OLE DB.
            ImportData _data = null;
            try{
            // Normalises "prefix-number" keys. Exactly one hyphen gives two parts; the number part
            // is left-padded with zeros to five characters and "001-" is prepended, so "12-34"
            // becomes "001-12-00034". A number part already five or more characters long is kept
            // as is. Keys with no hyphen, or two or more, are queried unchanged.
            string[] parts = stoneNumber.Split('-');
            if(parts.Length ==  2)
            {
            string p1 = parts[0];
            string p2 = parts[1];
             int l = p2.Length;
            // The bound is taken from the original length, so the loop adds exactly 5 minus that
            // many zeros; for length 5 or more it does not run.
            for (int i = 0; i < 5 - l; i++)
            {

                p2 = "0" + p2;
            }
            stoneNumber = "001-" + p1 + "-" + p2;
            }


            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select stnShape
                                ,stnWeightMin
                                ,stnCert
                                ,stnLab
                                ,stnLengthMin
                                ,stnWidthMin
                                ,stnDepthMin
                                from stones
                                WHERE stnItemKey = @StoneNumber";

            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                string shapename = "";

                // GetImportData sends only KEL1 here, so the mapped shape name is preferred and
                // logged. Other callers of this public method under a different location get the
                // raw name.
                if (ALRELIA.GP.Common.Config.LocationCode == "KEL1")
                {
                    try
                    {
                        shapename = DataManager.getShapeFromMapping(dr["stnShape"].ToString().Trim()).ShapeName;
                        gpConfig.Logging.LogMessage("Shape = " + shapename);
                    }
                    catch
                    {
                        shapename = dr["stnShape"].ToString().Trim();
                    }
                }
                else
                {
                    shapename = dr["stnShape"].ToString().Trim();
                }

                _data.shapeObject = DataManager.GetShapeObject(shapename);
                //-----------------------------------------------
                try
                {
                    _data.weight = decimal.Parse(dr["stnWeightMin"].ToString());
                }
                catch
                {
                    _data.weight = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.CertNo = dr["stnCert"].ToString();
                }
                catch
                {
                    _data.CertNo = "";
                }
                _data.RoughWeight = 0;
                //-----------------------------------------------
                try
                {
                    _data.dim1 = decimal.Parse(dr["stnLengthMin"].ToString());
                }
                catch
                {
                    _data.dim1 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.dim2 = decimal.Parse(dr["stnWidthMin"].ToString());
                }
                catch
                {
                    _data.dim2 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.depth = decimal.Parse(dr["stnDepthMin"].ToString());
                }
                catch
                {
                    _data.depth = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.ReportLab = dr["stnLab"].ToString();
                }
                catch
                {
                    _data.ReportLab = "";
                }
                //--------------------------------------------
                //--------------------------------------------
                try
                {
                    // These three columns are not selected above, so each falls back to "" or 0.
                    _data.LotNumber = dr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = dr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
                //--------------------------------------------
            }
            dr.Close();

            }
            catch(Exception ex){gpConfig.Logging.LogException(ex);}
            // Reached after both success and a logged failure, which is why the result may be a
            // partly filled object.
            return _data;
        }
        //------------------------------------------------------------------------------
        private static ImportData GetImportDataAccessforDCO1(string stoneNumber)
        {
            // A dictionary built on every call translates the source's shape names into names
            // GetShapeObject knows. Keys are case-sensitive: "ROUND" becomes "Round Brilliant",
            // but "Round" is not a key and passes through unchanged.
            ImportData _data = null;

            //Change ShapeNames To Those Used By Access Import DCO1
            Dictionary<string, string> ShapeMapping = new Dictionary<string, string>();
            ShapeMapping.Add("Marquise-P8-P8", "Marquise");
            ShapeMapping.Add("Round-P8-P8", "Round");
            ShapeMapping.Add("Pear-P8-P8", "Pear");
            ShapeMapping.Add("Princess-P4-P4", "Princess");
            ShapeMapping.Add("ROUND", "Round Brilliant");
            ShapeMapping.Add("TRIARC", "Triangle");

            //EasySoft DB
            OleDbConnection db = new OleDbConnection(Common.Config.ImportConnectionString);
            OleDbCommand cmd = new OleDbCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select StoneShape
                                ,StoneWeight
                                ,StoneCertificateId
                                ,StoneAssociatedLab
                                ,StoneLength
                                ,StoneWidth
                                ,StoneHeight
                                from Stones
                                WHERE StoneName = @StoneNumber";

            // Keyed on StoneName exactly as given, without the "001-" normalisation the
            // stones-table readers apply.
            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            OleDbDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                //-----------------------------------------------
                string shapename = "";
                try
                {
                    // The dictionary indexer throws KeyNotFoundException for unlisted names, and
                    // the catch uses the trimmed raw name, so unlisted shapes still reach
                    // GetShapeObject.
                    shapename = ShapeMapping[dr["StoneShape"].ToString().Trim()];
                }
                catch
                {
                    shapename = dr["StoneShape"].ToString().Trim();
                }

                _data.shapeObject = DataManager.GetShapeObject(shapename);
                //-----------------------------------------------
                try
                {
                    _data.weight = decimal.Parse(dr["StoneWeight"].ToString());
                }
                catch
                {
                    _data.weight = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.CertNo = dr["StoneCertificateId"].ToString();
                }
                catch
                {
                    _data.CertNo = "";
                }
                _data.RoughWeight = 0;
                //-----------------------------------------------
                try
                {
                    _data.dim1 = decimal.Parse(dr["StoneLength"].ToString());
                }
                catch
                {
                    _data.dim1 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.dim2 = decimal.Parse(dr["StoneWidth"].ToString());
                }
                catch
                {
                    _data.dim2 = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.depth = decimal.Parse(dr["StoneHeight"].ToString());
                }
                catch
                {
                    _data.depth = 0;
                }
                //-----------------------------------------------
                try
                {
                    _data.ReportLab = dr["StoneAssociatedLab"].ToString();
                }
                catch
                {
                    _data.ReportLab = "";
                }
                //--------------------------------------------
                //--------------------------------------------
                try
                {
                    // LotNumber, RoughID and RoughWeight are not among the selected columns, so
                    // each takes its fallback.
                    _data.LotNumber = dr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = dr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
                //--------------------------------------------
            }
            dr.Close();

            return _data;
        }
        //------------------------------------------------------------------------------
        private static ImportData GetImportDataforDDT1(string stoneNumber)
        {
            // Reads the ImportedData rows that LoadImportDataforDDT1 writes, over the same
            // connection string, keyed on StoneNumber. Lot and rough fields are not assigned.
            // There is no handler, so errors become a logged null in GetImportData.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from ImportedData where [StoneNumber] = @StoneNumber";
            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                // The loader removes spaces from stored text, so "Round Brilliant" was saved as
                // "RoundBrilliant" and the mapping receives the space-free form.
                _data.shapeObject = DataManager.getShapeFromMapping((string)dr["Shape"]);
                _data.weight = decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["ReportNumber"].ToString();
                _data.dim1 = decimal.Parse(dr["Dimension1"].ToString());
                _data.dim2 = decimal.Parse(dr["Dimension2"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["ReportLab"].ToString();
            }
            dr.Close();

            return _data;
        }
        //------------------------------------------------------------------------------
        public static ImportClientInfo GetClientDataforALRELIA(string ClientID)
        {
            // Reads one customer by its [No.] key, splits the single Name field into first and
            // last names, and resolves the country code to a display name. Errors are logged, and
            // the method returns _data as it stands: null when the failure came before the row was
            // read.
            ImportClientInfo _data = null;

            try
            {
                //ALRELIA DB
                 SqlConnection db = new SqlConnection(ConfigurationManager.AppSettings["ALRELIACustomerConnectionString"]);
                SqlCommand cmd = new SqlCommand();

                cmd.Connection = db;
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = @"SELECT * FROM [Customer] WHERE [No.] = @ClientID";
                cmd.Parameters.AddWithValue("@ClientID", ClientID );

                db.Open();
                SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

                if (dr.Read())
                {
                    _data = new ImportClientInfo();
                    // ClientID echoes the argument rather than a value read from the row.
                    _data.ClientID = ClientID;

                    string fullname = dr["Name"].ToString();

                    // Splits on single spaces. Two parts give first and last names; three parts
                    // put the first two in FirstName, so "A B C" gives "A B" and "C". A double
                    // space makes an extra empty part, so "A  B" gives FirstName "A " and LastName
                    // "B". One word, or four or more, keeps the whole name in FirstName with an
                    // empty LastName.
                    string[] names = fullname.Split(' ');

                    if (names.Length == 2)
                    {
                        _data.FirstName = names[0];
                        _data.LastName = names[1];
                    }
                    else if (names.Length == 3)
                    {
                        _data.FirstName = names[0] + " " + names[1];
                        _data.LastName = names[2];
                    }
                    else
                    {
                        _data.FirstName = fullname;
                        _data.LastName = "";
                    }
                    _data.Address = dr["Address"].ToString();
                    _data.Address2 = dr["Address 2"].ToString();
                    _data.City = dr["City"].ToString();
                    _data.State = dr["State"].ToString();
                    _data.Zip = dr["ZIP Code"].ToString();
                    
                    string countrycode = dr["Country Code"].ToString();

                    // The code "US" becomes "USA" without a lookup. Anything else, including "",
                    // goes through the Countries table.
                    if (countrycode == "US")
                    {
                         _data.Country = "USA";
                    }
                    else
                    {
                        // The customer reader is still open on db at this point, so the country
                        // lookup uses its own connection built from the same connection string.
                        SqlConnection cdb = new SqlConnection(db.ConnectionString);
                        SqlCommand ccmd = new SqlCommand("SELECT [CountryName] FROM [Countries] WHERE [CountryCode] = @CountryCode", cdb);
                        ccmd.Parameters.AddWithValue("@CountryCode", countrycode);

                        cdb.Open();
                        SqlDataReader dc = ccmd.ExecuteReader(CommandBehavior.CloseConnection);

                        if (dc.Read())
                        {
                            string countryname = dc["CountryName"].ToString();

                            //use the country list to match name with list list
                            List<string> ctys = DataManager.ReadCountries();

                            // Matching is case-insensitive and stores the list's own spelling, so
                            // a table name "FRANCE" is saved as the list writes it. With no match,
                            // or no Countries row, Country is not assigned. If several entries
                            // match, the last one wins.
                            foreach (string s in ctys)
                            {
                                if (s.ToUpper() == countryname.ToUpper())
                                {
                                    _data.Country = s;
                                }
                            }
                        }

                        dc.Close();
                    }

                    // Phone and email are copied as stored; CleanPhoneNumber is not applied here.
                    _data.Phone = dr["Phone No."].ToString();
                    _data.emailAddress = dr["E-Mail"].ToString();

                }
                dr.Close();
            }
            catch (Exception ex)
            {
                gpConfig.Logging.LogException(ex);
            } 
            return _data;
        }
        //-----------------OCC1---------------------------------------------------------------------
        public static ImportClientInfo GetClientDatafromforOCC1(string ClientID)
        {
            // Always returns a non-null object. ClientID stays unset when no customer row exists,
            // while the address, phone and email queries still run and may fill their fields.
            ImportClientInfo _data = new ImportClientInfo();

            //EasySoft DB
             SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
             SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select cuFirstName
                            ,cuLastName
                            from customers
                            WHERE cuKey = @customerID";

            // One command object serves four queries. The @customerID parameter is added once and
            // stays in the collection; only CommandText changes between queries.
            cmd.Parameters.AddWithValue("@customerID", ClientID);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data.ClientID = ClientID;
                try
                {
                     _data.FirstName = dr["cuFirstName"].ToString();
                }
                catch
                {
                    _data.FirstName = "";
                }
                try
                {
                    _data.LastName = dr["cuLastName"].ToString();
                }
                catch
                {
                    _data.LastName = "";
                }
                
            }
            // CloseConnection on each reader closes db when the reader closes, which is why the
            // connection is reopened before every following query.
            dr.Close();

            //-----Query table for address
             cmd.CommandText = @"select cuaStreet
                            ,cuaStreet2
                            ,cuaCity
                            ,cuaState
                            ,cuaZip
                            ,cuaCountry
                            from CustomerAddr
                            WHERE cuaCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                // Each field has its own try, so one unreadable column does not discard the rest
                // of the address. Only the first address row is used.
                try
                {
                    _data.Address = dr["cuaStreet"].ToString();
                }
                catch
                {
                    _data.Address = "";
                }
                try
                {
                    _data.Address2 = dr["cuaStreet2"].ToString();
                }
                catch
                {
                    _data.Address2 = "";
                }
                try
                {
                    _data.City = dr["cuaCity"].ToString();
                }
                catch
                {
                    _data.City = "";
                }
                try
                {
                    _data.Country = dr["cuaCountry"].ToString();
                }
                catch
                {
                    _data.Country = "";
                }
                try
                {
                    _data.State = dr["cuaState"].ToString();
                }
                catch
                {
                    _data.State = "";
                }
                try
                {
                    _data.Zip = dr["cuaZip"].ToString();
                }
                catch
                {
                    _data.Zip = "";
                }
            }
            dr.Close();
            //-----Query table for phone
            cmd.CommandText = @"select cupPhone
                            from CustomerPhone
                            WHERE cupCustKey = @customerID";

            db.Open();
            // Only the first phone row is read; any further rows are ignored.
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {

                try
                {
                    _data.Phone = dr["cupPhone"].ToString();
                }
                catch
                {
                    _data.Phone = "";
                }
                
            }
            dr.Close();
            //----------
            //-----Query table for email
            cmd.CommandText = @"select cueEmail
                            from customerEmail
                            WHERE cueCustKey = @customerID";

            db.Open();
            // Only the first email row is used, and no handler covers a failed connection or
            // query, which propagates to the caller.
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.emailAddress = dr["cueEmail"].ToString();
                }
                catch
                {
                    _data.emailAddress = "";
                }
            }
            dr.Close();
            //----------
            return _data;
        }
        //-----------------DVT1---------------------------------------------------------------------
        public static ImportClientInfo GetClientDatafromforDVT1(string ClientID)
        {
            // Same four-query pattern as the OCC1 client reader, against the same table and column
            // names: name, first address, first phone and first email. An object is returned even
            // when nothing is found.
            ImportClientInfo _data = new ImportClientInfo();

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select cuFirstName
                            ,cuLastName
                            from customers
                            WHERE cuKey = @customerID";

            cmd.Parameters.AddWithValue("@customerID", ClientID);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data.ClientID = ClientID;
                try
                {
                    _data.FirstName = dr["cuFirstName"].ToString();
                }
                catch
                {
                    _data.FirstName = "";
                }
                try
                {
                    _data.LastName = dr["cuLastName"].ToString();
                }
                catch
                {
                    _data.LastName = "";
                }

            }
            // Closing the reader also closes db, so each later query reopens it.
            dr.Close();

            //-----Query table for address
            cmd.CommandText = @"select cuaStreet
                            ,cuaStreet2
                            ,cuaCity
                            ,cuaState
                            ,cuaZip
                            ,cuaCountry
                            from CustomerAddr
                            WHERE cuaCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.Address = dr["cuaStreet"].ToString();
                }
                catch
                {
                    _data.Address = "";
                }
                try
                {
                    _data.Address2 = dr["cuaStreet2"].ToString();
                }
                catch
                {
                    _data.Address2 = "";
                }
                try
                {
                    _data.City = dr["cuaCity"].ToString();
                }
                catch
                {
                    _data.City = "";
                }
                try
                {
                    _data.Country = dr["cuaCountry"].ToString();
                }
                catch
                {
                    _data.Country = "";
                }
                try
                {
                    _data.State = dr["cuaState"].ToString();
                }
                catch
                {
                    _data.State = "";
                }
                try
                {
                    _data.Zip = dr["cuaZip"].ToString();
                }
                catch
                {
                    _data.Zip = "";
                }
            }
            dr.Close();
            //-----Query table for phone
            cmd.CommandText = @"select cupPhone
                            from CustomerPhone
                            WHERE cupCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {

                try
                {
                    _data.Phone = dr["cupPhone"].ToString();
                }
                catch
                {
                    _data.Phone = "";
                }

            }
            dr.Close();
            //----------
            //-----Query table for email
            cmd.CommandText = @"select cueEmail
                            from customerEmail
                            WHERE cueCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.emailAddress = dr["cueEmail"].ToString();
                }
                catch
                {
                    _data.emailAddress = "";
                }
            }
            dr.Close();
            //----------
            return _data;
        }
        //--------------------------------------------------------------------------------
        public static ImportClientInfo GetClientDatafromAccessforDVT1(string ClientID)
        {
            // OLE DB version of the four-query client reader. OLE DB binds parameters by position,
            // and each query has exactly one placeholder, so the single parameter added at the
            // start serves all four.
            ImportClientInfo _data = new ImportClientInfo();

            //EasySoft DB
            OleDbConnection db = new OleDbConnection(Common.Config.ImportConnectionString);
            OleDbCommand cmd = new OleDbCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select cuFirstName
                            ,cuLastName
                            from customers
                            WHERE cuKey = @customerID";

            cmd.Parameters.AddWithValue("@customerID", ClientID);

            db.Open();
            // CloseConnection again means every reader Close also closes the OLE DB connection,
            // matching the reopen before each query.
            OleDbDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data.ClientID = ClientID;
                try
                {
                    _data.FirstName = dr["cuFirstName"].ToString();
                }
                catch
                {
                    _data.FirstName = "";
                }
                try
                {
                    _data.LastName = dr["cuLastName"].ToString();
                }
                catch
                {
                    _data.LastName = "";
                }

            }
            dr.Close();

            //-----Query table for address
            cmd.CommandText = @"select cuaStreet
                            ,cuaStreet2
                            ,cuaCity
                            ,cuaState
                            ,cuaZip
                            ,cuaCountry
                            from CustomerAddr
                            WHERE cuaCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.Address = dr["cuaStreet"].ToString();
                }
                catch
                {
                    _data.Address = "";
                }
                try
                {
                    _data.Address2 = dr["cuaStreet2"].ToString();
                }
                catch
                {
                    _data.Address2 = "";
                }
                try
                {
                    _data.City = dr["cuaCity"].ToString();
                }
                catch
                {
                    _data.City = "";
                }
                try
                {
                    _data.Country = dr["cuaCountry"].ToString();
                }
                catch
                {
                    _data.Country = "";
                }
                try
                {
                    _data.State = dr["cuaState"].ToString();
                }
                catch
                {
                    _data.State = "";
                }
                try
                {
                    _data.Zip = dr["cuaZip"].ToString();
                }
                catch
                {
                    _data.Zip = "";
                }
            }
            dr.Close();
            //-----Query table for phone
            cmd.CommandText = @"select cupPhone
                            from CustomerPhone
                            WHERE cupCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {

                try
                {
                    _data.Phone = dr["cupPhone"].ToString();
                }
                catch
                {
                    _data.Phone = "";
                }

            }
            dr.Close();
            //----------
            //-----Query table for email
            cmd.CommandText = @"select cueEmail
                            from customerEmail
                            WHERE cueCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.emailAddress = dr["cueEmail"].ToString();
                }
                catch
                {
                    _data.emailAddress = "";
                }
            }
            dr.Close();
            //----------
            return _data;
        }
        //--------------------------------------------------------------------------------
        public static ImportClientInfo GetClientDatafromAccessforSJL1(string ClientID)
        {
            // SJL1 client reader; identical in tables, columns, parameter reuse and fallbacks to
            // the OLE DB DVT1 reader.
            ImportClientInfo _data = new ImportClientInfo();

            //EasySoft DB
            OleDbConnection db = new OleDbConnection(Common.Config.ImportConnectionString);
            OleDbCommand cmd = new OleDbCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select cuFirstName
                            ,cuLastName
                            from customers
                            WHERE cuKey = @customerID";

            cmd.Parameters.AddWithValue("@customerID", ClientID);

            db.Open();
            OleDbDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data.ClientID = ClientID;
                try
                {
                    _data.FirstName = dr["cuFirstName"].ToString();
                }
                catch
                {
                    _data.FirstName = "";
                }
                try
                {
                    _data.LastName = dr["cuLastName"].ToString();
                }
                catch
                {
                    _data.LastName = "";
                }

            }
            dr.Close();

            //-----Query table for address
            cmd.CommandText = @"select cuaStreet
                            ,cuaStreet2
                            ,cuaCity
                            ,cuaState
                            ,cuaZip
                            ,cuaCountry
                            from CustomerAddr
                            WHERE cuaCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.Address = dr["cuaStreet"].ToString();
                }
                catch
                {
                    _data.Address = "";
                }
                try
                {
                    _data.Address2 = dr["cuaStreet2"].ToString();
                }
                catch
                {
                    _data.Address2 = "";
                }
                try
                {
                    _data.City = dr["cuaCity"].ToString();
                }
                catch
                {
                    _data.City = "";
                }
                try
                {
                    _data.Country = dr["cuaCountry"].ToString();
                }
                catch
                {
                    _data.Country = "";
                }
                try
                {
                    _data.State = dr["cuaState"].ToString();
                }
                catch
                {
                    _data.State = "";
                }
                try
                {
                    _data.Zip = dr["cuaZip"].ToString();
                }
                catch
                {
                    _data.Zip = "";
                }
            }
            dr.Close();
            //-----Query table for phone
            cmd.CommandText = @"select cupPhone
                            from CustomerPhone
                            WHERE cupCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {

                try
                {
                    _data.Phone = dr["cupPhone"].ToString();
                }
                catch
                {
                    _data.Phone = "";
                }

            }
            dr.Close();
            //----------
            //-----Query table for email
            cmd.CommandText = @"select cueEmail
                            from customerEmail
                            WHERE cueCustKey = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.emailAddress = dr["cueEmail"].ToString();
                }
                catch
                {
                    _data.emailAddress = "";
                }
            }
            dr.Close();
            //----------
            return _data;
        }
        //-----------------WCA1---------------------------------------------------------------------
        public static ImportClientInfo GetClientDataforWCA1(string ClientID) 
        {
            // The argument is a display name, not a key. It must split on one space into exactly
            // two parts: "A B" is accepted, while "A" or "A B C" returns an empty object without
            // touching the database. The UUID found for that name becomes ClientID and keys the
            // address, phone and email queries.
            ImportClientInfo _data = new ImportClientInfo();

            //clientinfo = FirstName + " " + LastName in WCA Source View
            string[] nameParts = ClientID.Split(' ');
            
            if (nameParts.Length != 2)
                return _data;

            string _firstName = nameParts[0];
            string _lastName = nameParts[1];

            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"select UUID
                            from NAMES
                            WHERE FIRST_NM = @FirstName AND LAST_NM = @LastName";

            cmd.Parameters.AddWithValue("@FirstName", _firstName);
            cmd.Parameters.AddWithValue("@LastName", _lastName);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            // When several people share the name, only the first row returned is used.
            if (dr.Read())
            {
                try
                {
                    _data.ClientID = dr["UUID"].ToString();
                }
                catch
                {
                    _data.ClientID = "";
                }
                _data.FirstName = _firstName;
                _data.LastName = _lastName;
            }
            dr.Close();

            //-----Query table for address
            cmd.CommandText = @"select 
                             STREET
                            ,CITY
                            ,STATE_PROV
                            ,POSTAL_CODE
                            ,COUNTRY
                            from ADDRESSES
                            WHERE UUID = @customerID";

            // Added alongside the two name parameters, which stay in the collection; the address,
            // phone and email queries reference only @customerID.
            cmd.Parameters.AddWithValue("@customerID", _data.ClientID);

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.Address = dr["STREET"].ToString();
                }
                catch
                {
                    _data.Address = "";
                }
                // The address source has a single street column, so Address2 is always "".
                _data.Address2 = "";
                try
                {
                    _data.City = dr["CITY"].ToString();
                }
                catch
                {
                    _data.City = "";
                }
                try
                {
                    // A DBNull country defaults to "USA". The direct cast to string means a
                    // non-string country value throws and is caught as "".
                    _data.Country = (dr["COUNTRY"].Equals(System.DBNull.Value)) ? "USA" : (string)dr["COUNTRY"];
                }
                catch
                {
                    _data.Country = "";
                }
                try
                {
                    // The state is trimmed, unlike the other address fields, so padded values come
                    // back without surrounding spaces.
                    _data.State = dr["STATE_PROV"].ToString().Trim();
                }
                catch
                {
                    _data.State = "";
                }
                try
                {
                    _data.Zip = dr["POSTAL_CODE"].ToString();
                }
                catch
                {
                    _data.Zip = "";
                }
            }
            dr.Close();
            //-----Query table for phone
            cmd.CommandText = @"select 
                                PHONE_NUMBER
                               ,PHONE_DESC
                            from PHONE_NUMBERS
                            WHERE OWNER_UUID = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            string mobile = "";
            string work = "";

            // All phone rows are read. A description containing "Mobile" (case-sensitive) goes to
            // mobile, anything else to work, and later rows overwrite earlier ones of the same
            // kind. A mobile number wins over a work number: rows ("Work", "1") and ("Mobile",
            // "2") give Phone "2". With only work rows the last one is kept; with no rows Phone is
            // "".
            while (dr.Read())
            {
                string desc;

                try
                {
                    desc = dr["PHONE_DESC"].ToString();
                }
                catch
                {
                    desc = "";
                }

                if (desc.Contains("Mobile"))
                {
                    try
                    {
                        mobile = dr["PHONE_NUMBER"].ToString();
                    }
                    catch
                    {
                        mobile = "";
                    }
                }
                else
                {
                    try
                    {
                        work = dr["PHONE_NUMBER"].ToString();
                    }
                    catch
                    {
                        work = "";
                    }
                }
            }
            dr.Close();

            if (mobile != "")
            {
                _data.Phone = mobile;
            }
            else
            {
                _data.Phone = work;
            }
            //----------
            //-----Query table for email
            cmd.CommandText = @"select EMAIL1
                            from EMAILS
                            WHERE OWNER_UUID = @customerID";

            db.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                try
                {
                    _data.emailAddress = dr["EMAIL1"].ToString();
                }
                catch
                {
                    _data.emailAddress = "";
                }
            }
            dr.Close();
            //----------
            return _data;
        }
        //-----------------AGA3---------------------------------------------------------------------
        public static ImportClientInfo GetClientDataforAGA3(string ClientID)
        {
            ImportClientInfo _data = new ImportClientInfo();
            int ID = 0;
            try
            {
                // The customer key must be an integer. int.Parse accepts surrounding spaces but
                // rejects anything else, and a rejected key returns null, whereas the other client
                // readers return an empty object. ClientID keeps the caller's original string, so
                // " 42" queries 42 but stores " 42".
                ID = int.Parse(ClientID);
            }
            catch (Exception ex)
            {
                return null;
            }
            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            // ISNULL turns missing address, phone and email values into "". The LEFT JOIN brings
            // in only an email flagged as default, so a customer without one still returns a row
            // with an empty emailAddress.
            cmd.CommandText = @"SELECT c.[CustomerId] AS ClientId
                    ,c.[First]  as FirstName
                    ,c.[Last] AS LastName
                    ,isnull(c.[Addr1],'') as [Address]
                    ,isnull(c.[Addr2],'') as [Address2]
                    ,isnull(c.[City],'') AS city
                    ,isnull(c.[state],'') as State
                    ,isnull(c.[zip],'') as ZIP
                    ,isnull(c.[Country],'') AS Country
                    ,isnull(c.[cPhone1],'') as Phone
                    ,isnull(e.[Email],'') as emailAddress
                    FROM [dbo].[Customer] c
                    LEFT JOIN [dbo].[CustomerEmailAddress] e ON e.[CustomerId] = c.[CustomerId] ANd e.[isDefault] = 1
                    where c.[CustomerId] = @ClientID
                    ";
            // The parsed integer is sent rather than the string, so the comparison with CustomerId
            // is numeric.
            cmd.Parameters.AddWithValue("@ClientID", ID);
            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                // If reading any field fails, ClientID is cleared and the fields already copied
                // stay.
                try
                {
                    _data.ClientID = ClientID;
                    _data.FirstName = dr["FirstName"].ToString();
                    _data.LastName = dr["LastName"].ToString();
                    _data.Address = dr["Address"].ToString();
                    _data.Address2 = dr["Address2"].ToString();
                    _data.City = dr["city"].ToString();
                    _data.State = dr["State"].ToString().Trim();
                    _data.Zip = dr["ZIP"].ToString();
                    _data.Country = dr["Country"].ToString();
                    _data.Phone = dr["Phone"].ToString();
                    _data.emailAddress = dr["emailAddress"].ToString();

                }
                catch
                {
                     _data.ClientID = "";
                }
            }
            dr.Close();
            return _data;

        }
        //------------------------------------------------------------------------------
        private static ImportData GetImportDataforAGA3(string stoneNumber)
        {
            // Everything from the first "~" onward is dropped before querying, so "A100~2" is
            // looked up as "A100"; a key without "~" is used as given.
            if (stoneNumber.Contains("~"))
            {
                stoneNumber = stoneNumber.Substring(0, stoneNumber.IndexOf("~"));
            }

            ImportData _data = null;

            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            // The weight comes from the default certificate row when one exists, and otherwise
            // from the parcel itself. A database function splits the size text into length, width
            // and depth, with 0 when missing. If both weights are NULL, the weight reads as "" and
            // decimal.Parse throws, which GetImportData logs as a null result.
            cmd.CommandText = @"SELECT ISNULL(pg.[weight], p.[weight]) AS weight,
            ISNULL(m.[Length],0) AS Dim1, 
             ISNULL(m.[Width],0) AS Dim2, 
             ISNULL(m.[Depth],0) AS Dim3,
           ISNULL(s.[AlternateShapeFendeVo],'') AS shape,
            ISNULL(pg.[certno],'') AS CertNumber, 
             ISNULL(c.[desc],'') AS ReportLab
                FROM [dbo].[parcels] p 
                LEFT JOIN [dbo].[pargia] pg ON pg.stockno = p.stockno AND pg.ndefault = 1
                LEFT JOIN [dbo].[shape] s ON s.shape = p.Shape
                LEFT JOIN [dbo].[Codes] c ON c.code = pg.[by] AND c.[type] = 'CE'
                cross apply [dbo].[SplitMeasurements](ISNULL(pg.size,p.mm_size)) m
                WHERE p.stockno = @itemID
                    ";
            cmd.Parameters.AddWithValue("@itemID", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                // The shape name comes from an alternate-name column on the shape table, "" when
                // absent, and goes straight to GetShapeObject without mapping.
                _data.shapeObject = DataManager.GetShapeObject((string)dr["shape"]);
                _data.weight = decimal.Parse(dr["weight"].ToString());
                _data.CertNo = dr["CertNumber"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = decimal.Parse(dr["Dim1"].ToString());
                _data.dim2 = decimal.Parse(dr["Dim2"].ToString());
                _data.depth = decimal.Parse(dr["Dim3"].ToString());
                _data.ReportLab = dr["ReportLab"].ToString();
                // The query selects none of these three columns, so each takes its fallback value.
                try
                {
                    _data.LotNumber = dr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = dr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
            }
            dr.Close();

            return _data;
        }
        #endregion
        //-----------------BBY1---------------------------------------------------------------------
        public static void LoadBBY1ImportXMLFile()
        {
            // Creates the temp folder if needed and downloads the packet list from the URL in the
            // BBY1PacketListUrl setting to a fixed local file, replacing any earlier copy. Any
            // failure, including a missing setting, is reported in an error message box rather
            // than thrown, so the caller cannot tell whether the download worked.
            try
            {
                if (!(System.IO.Directory.Exists(@"C:\Fendevo\temp")))
                    System.IO.Directory.CreateDirectory(@"C:\Fendevo\temp");

                WebClient client = new WebClient();
                client.DownloadFile(ConfigurationManager.AppSettings["BBY1PacketListUrl"],
                    "C:\\\\Fendevo\\\\temp\\\\BBY1Import.xml");

            }
            catch (Exception ex)
            {
                // Showing a message box here ties this method to a UI thread; it blocks until the
                // user dismisses it.
                MessageBox.Show("Error encountered while retrieving import data: " + ex.Message ,"Could not finish Import XML File Download",MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private static ImportData GetImportDataFromXML(string stoneNumber)
        {
            // Returns a new object even when fields cannot be read; a missing packet throws rather
            // than returning null.
            ImportData _data = new ImportData();
            XmlElement curpkt = null;
            XmlElement stocknumbers = null;
            XmlElement root = null;
            
            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, the document loads without fetching any external
            // resources it references.
            doc.XmlResolver = null;
            // Reads the packet list from the temp folder that LoadBBY1ImportXMLFile downloads
            // into, so that download has to happen first; without the file, Load throws.
            doc.Load("C:\\Fendevo\\temp\\BBY1Import.xml");
            root = doc.DocumentElement;
            curpkt = doc.CreateElement("pkt");
            stocknumbers = doc.CreateElement("pktCode");
            
            // Selects the pkt element whose pktCode child equals the stone number exactly. When no
            // packet matches, curpkt is null and the next line throws NullReferenceException; a
            // packet without SHAPE or CRTWT throws the same way.
            curpkt = (XmlElement)root.SelectSingleNode("/pkts/pkt[pktCode='" + stoneNumber + "']");

            string shape = curpkt.GetElementsByTagName("SHAPE").Item(0).InnerText;
            // Weight text is parsed under the current culture, so a decimal separator that does
            // not match it throws FormatException.
            decimal weight = decimal.Parse(curpkt.GetElementsByTagName("CRTWT").Item(0).InnerText);

            
            _data.weight = weight;
            _data.shapeObject = DataManager.GetShapeObject(shape);

            // The packet list supplies only shape and carat weight, so dimensions and rough weight
            // are zeroed and report fields emptied.
            _data.dim1 = 0;
            _data.dim2 = 0;
            _data.depth = 0;
            _data.RoughWeight = 0;
            _data.CertNo = "";
            _data.ReportLab = "";

            return _data;
        }
        //-------------------BBY1-------------------------------------------------------------------
        private static ImportData GetImportDataforBBY1(string stoneNumber)
        {
            ImportData _data = new ImportData();

            // Reads the whole stock CSV from the temp folder on every call. Columns by position: 1
            // is the stone number, 2 the shape, 3 to 5 length, width and depth, and 6 the weight.
            // No report data is taken.
            string[] lines = System.IO.File.ReadAllLines(@"C:\Fendevo\temp\FendevoStock.csv");

            // Every line is scanned and the last matching line wins. A header line is skipped
            // naturally unless its second field equals the stone number. A line with fewer than
            // two fields throws IndexOutOfRangeException, and a comma inside a field shifts the
            // columns. With no match the method returns a default-filled object rather than null.
            foreach (string line in lines)
            {
                string[] pktobj = line.Split(',');

                // Both sides are trimmed, so surrounding spaces in the file or the argument do not
                // prevent a match; letter case still must agree.
                if (pktobj[1].Trim() == stoneNumber.Trim())
                {
                    _data.weight = decimal.Parse(pktobj[6].Trim());
                    _data.dim1 = decimal.Parse(pktobj[3].Trim());
                    _data.dim2 = decimal.Parse(pktobj[4].Trim());
                    _data.depth = decimal.Parse(pktobj[5].Trim());
                    _data.CertNo = "";
                    _data.ReportLab = "";
                    _data.shapeObject = DataManager.GetShapeObject(pktobj[2].Trim());
                }
            }
            return _data;
        }
        //-------------------Show-------------------------------------------------------------------
        private static ImportData GetImportDataforShow(string stoneNumber)
        {
            ImportData _data = new ImportData();

			// Same scan over the show CSV, with two more columns: 7 is the report number and 8 the
			// lab. A matching line with fewer than nine fields throws when those are read.
			string[] lines = System.IO.File.ReadAllLines(@"C:\Fendevo\temp\FendevoStock_Show.csv");

            foreach (string line in lines)
            {
                string[] pktobj = line.Split(',');

                // Matching is on column 1 as in the BBY1 reader, and the last matching line again
                // wins.
                if (pktobj[1].Trim() == stoneNumber.Trim())
                {
                    _data.weight = decimal.Parse(pktobj[6].Trim());
                    _data.dim1 = decimal.Parse(pktobj[3].Trim());
                    _data.dim2 = decimal.Parse(pktobj[4].Trim());
                    _data.depth = decimal.Parse(pktobj[5].Trim());
                    _data.CertNo = pktobj[7].Trim();
                    _data.ReportLab = pktobj[8].Trim();
                    _data.shapeObject = DataManager.GetShapeObject(pktobj[2].Trim());
                }
            }
            return _data;
        }
        //-------------------BBY1_temporary-------------------------------------------------------------------
        private static ImportData GetImportDataforBBY1_temp(string stoneNumber)
        {
            // Same stock CSV as the BBY1 reader, but keyed on column 0, with column 1 used as the
            // report number. Columns 2 to 6 keep their meaning, and an unmatched stone again
            // yields a default-filled object.
            ImportData _data = new ImportData();

            string[] lines = System.IO.File.ReadAllLines(@"C:\Fendevo\temp\FendevoStock.csv");

            foreach (string line in lines)
            {
                string[] pktobj = line.Split(',');

                if (pktobj[0].Trim() == stoneNumber.Trim())
                {
                    _data.weight = decimal.Parse(pktobj[6].Trim());
                    _data.dim1 = decimal.Parse(pktobj[3].Trim());
                    _data.dim2 = decimal.Parse(pktobj[4].Trim());
                    _data.depth = decimal.Parse(pktobj[5].Trim());
                    _data.CertNo = pktobj[1].Trim();
                    _data.ReportLab = "";
                    _data.shapeObject = DataManager.GetShapeObject(pktobj[2].Trim());
                }
            }
            return _data;
        }
        //-------------------BBY3-------------------------------------------------------------------
       private static ImportData GetImportDataforBBY3(string stoneNumber)
        {
            // Calls a fixed stored procedure with @ItemId instead of the configured ImportSP, and
            // reads named columns Shape, Weight, ReportNumber, Length, Width, Depth and ReportLab.
            // No handler, so failures reach GetImportData.
            ImportData _data = null;
            
            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "usp_FendeVo";
            cmd.Parameters.AddWithValue("@ItemId", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);
                _data.weight = decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["ReportNumber"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = decimal.Parse(dr["Length"].ToString());
                _data.dim2 = decimal.Parse(dr["Width"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["ReportLab"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            return _data;
        }
        //-------------------GN01-------------------------------------------------------------------
        //read from csv file in GN01-
        public static void LoadImportDataforGN01()
        {
            // Processes every CSV in the import folder, then every CSV in its Studs subfolder,
            // writing rows into ImportedData and moving each handled file to the Processed folder
            // so it is not read again. Files with fewer than two lines are moved unread. A file
            // whose header lacks a required column is logged and left in place, so it is retried
            // on every run.
            gpConfig.Logging.LogMessage("try to import data for GN");

            string path = "C:\\Fendevo\\Import\\";
            string pathDes = "C:\\Fendevo\\Import\\Processed\\";
            string newPath = "";

            // When the import folder is missing nothing is done, including the Studs pass, because
            // that pass sits inside this check.
            if (System.IO.Directory.Exists(path))
            {
                string[] csvFiles = System.IO.Directory.GetFiles(path, "*.csv");

                if (csvFiles.Length > 0)
                {
                    foreach (string file in csvFiles)
                    {
                        string[] lines = System.IO.File.ReadAllLines(file);

                        // A file needs a header and at least one data row; anything shorter is
                        // moved aside without any database work.
                        if (lines.Length < 2)
                        {
                            gpConfig.Logging.LogMessage("Bad File, not enough Lines");
                            // The destination is formed by swapping the folder prefix in the full
                            // path. File.Move throws if a file of that name already exists in the
                            // Processed folder, and nothing here catches it.
                            newPath = file.Replace(path, pathDes);
                            System.IO.File.Move(file, newPath);
                        }
                        else
                        {
                            // Every index starts at -1 because getIndexesGN01 fills only a slot
                            // that still holds -1; any other starting value would be treated as
                            // already found.
                            int StoneNumberIndex = -1;
                            int WeightIndex = -1;
                            int ShapeIndex = -1;
                            int Dimension1Index = -1;
                            int Dimension2Index = -1;
                            int DepthIndex = -1;
                            int ReportLabIndex = -1;
                            int ReportNumberIndex = -1;
                            int ExtraLinkIndex = -1;
                            int ColorIndex = -1;
                            int ClarityIndex = -1;
                            int PolishIndex = -1;
                            int SymmetryIndex = -1;

                            string header = lines[0];
                            string errormsg = "";
                            if (getIndexesGN01(header, ref StoneNumberIndex, ref WeightIndex, ref ShapeIndex
                                , ref Dimension1Index, ref Dimension2Index, ref DepthIndex, ref ReportLabIndex, ref ReportNumberIndex
                                , ref ExtraLinkIndex, ref ColorIndex, ref ClarityIndex, ref PolishIndex, ref SymmetryIndex, ref errormsg) == false)
                            {
                                // The file is not moved on a header error, so the same log line
                                // recurs each time the loader runs until the header is corrected.
                                gpConfig.Logging.LogMessage(file + " has error header: " + errormsg);
                            }
                            else
                            {
                                // Rows are written before the file is moved. If a row fails,
                                // getItemsValuesGN01 rethrows, the move is skipped and the
                                // exception leaves this method, so rows already written stay and
                                // the file is processed again next time.
                                getItemsValuesGN01(lines, StoneNumberIndex, WeightIndex, ShapeIndex, Dimension1Index, Dimension2Index, DepthIndex, ReportLabIndex, ReportNumberIndex
                                ,ColorIndex, ClarityIndex, PolishIndex, SymmetryIndex,ExtraLinkIndex);
                                //Finished Import, Move to Processed Folder
                                newPath = file.Replace(path, pathDes);
                                System.IO.File.Move(file, newPath);
                            }
                        }
                    }
                }

                //Stud Reportings

                 path = "C:\\Fendevo\\Import\\Studs";
                pathDes = "C:\\Fendevo\\Import\\Processed\\";
                newPath = "";

                // Studs files use the same header rules, but each row is written as two records by
                // getItemsValuesGN01EarStuds. Only the stone, weight, shape, dimension, report and
                // link indexes are passed to that writer.
                csvFiles = System.IO.Directory.GetFiles(path, "*.csv");

                if (csvFiles.Length > 0)
                {
                    foreach (string file in csvFiles)
                    {
                        string[] lines = System.IO.File.ReadAllLines(file);

                        // Unlike the first pass, nothing is logged for a short file before it is
                        // moved.
                        if (lines.Length < 2)
                        {
                            newPath = file.Replace(path, pathDes);
                            System.IO.File.Move(file, newPath);
                        }
                        else
                        {
                            int StoneNumberIndex = -1;
                            int WeightIndex = -1;
                            int ShapeIndex = -1;
                            int Dimension1Index = -1;
                            int Dimension2Index = -1;
                            int DepthIndex = -1;
                            int ReportLabIndex = -1;
                            int ReportNumberIndex = -1;
                            int ClarityIndex = -1;
                            int ColorIndex = -1;
                            int ExtraLinkIndex = -1;
                            int SymmetryIndex = -1;
                            int PolishIndex = -1;
                            string header = lines[0];
                            string errormsg = "";
                            if (getIndexesGN01(header, ref StoneNumberIndex, ref WeightIndex, ref ShapeIndex
                                , ref Dimension1Index, ref Dimension2Index, ref DepthIndex, ref ReportLabIndex, ref ReportNumberIndex
                                , ref ExtraLinkIndex, ref ColorIndex, ref ClarityIndex, ref PolishIndex, ref SymmetryIndex ,  ref errormsg) == false)
                            {
                                gpConfig.Logging.LogMessage(file + " has error header: " + errormsg);
                            }
                            else
                            {
                                getItemsValuesGN01EarStuds(lines, StoneNumberIndex, WeightIndex, ShapeIndex, Dimension1Index, Dimension2Index, DepthIndex, ReportLabIndex, ReportNumberIndex,ExtraLinkIndex);
                                //Finished Import, Move to Processed Folder
                                newPath = file.Replace(path, pathDes);
                                System.IO.File.Move(file, newPath);
                            }
                        }
                    }
                }
            }
        }
        //------------------------------------------------------
         public static void LoadImportDataforDDT1()
        {
            // Same folder workflow for DDT1, but with the getIndexes header names. A file whose
            // header lacks any of the eight required columns is moved to Processed unread, instead
            // of being left for retry. GetFiles throws if the folder does not exist.
            string path = "C:\\Fendevo\\Import\\";
            string pathDes = "C:\\Fendevo\\Import\\Processed\\";
            string newPath = "";

            string[] csvFiles = System.IO.Directory.GetFiles(path, "*.csv");

            if (csvFiles.Length > 0)
            {
                foreach (string file in csvFiles)
                {
                    string[] lines = System.IO.File.ReadAllLines(file);

                    if (lines.Length < 2)
                    {
                        newPath = file.Replace(path, pathDes);
                        System.IO.File.Move(file, newPath);
                    }
                    else
                    {
                        // All slots start at -1 because getIndexes fills only slots that still
                        // hold that value.
                        int StoneNumberIndex = -1;
                        int WeightIndex = -1;
                        int ShapeIndex = -1;
                        int Dimension1Index = -1;
                        int Dimension2Index = -1;
                        int DepthIndex = -1;
                        int ReportLabIndex = -1;
                        int ReportNumberIndex = -1;

                        string header = lines[0];

                        //Determine position of DxLSA.input data fields
                        //(Currently the import data is only manipulated via index)

                        //Make sure theres enough stuff to continue

                        if (getIndexes(header, ref StoneNumberIndex, ref WeightIndex, ref ShapeIndex
                                , ref Dimension1Index, ref Dimension2Index, ref DepthIndex, ref ReportLabIndex, ref ReportNumberIndex 
) == false)
                        {
                            //File Format not correct, Move to Processed Folder
                            newPath = file.Replace(path, pathDes);
                            System.IO.File.Move(file, newPath);
                            // continue skips the row writer for this file; the move above has
                            // already taken it out of the import folder.
                            continue;
                        }

                        //Read from CSV file in DXLSA
                        getItemsValues(lines, StoneNumberIndex, WeightIndex, ShapeIndex, Dimension1Index, Dimension2Index, DepthIndex, ReportLabIndex, ReportNumberIndex);
                      
                        //Finished Import, Move to Processed Folder
                        newPath = file.Replace(path, pathDes);
                        System.IO.File.Move(file, newPath);
                    }
                }
            }
        }
        //-----------------LN01---------------------------------------------------------------------
        private static ImportData GetImportDataforLN01(string stoneNumber)
        {
            // Reads ImportedData keyed on PolishedID and takes the weight from PolishedWeight,
            // columns the loaders here do not write. Lot and rough fields come from optional
            // columns with defaults. No handler, so failures become a logged null in
            // GetImportData.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from [ImportedData] where [PolishedID] = @PolishedID";

            cmd.Parameters.AddWithValue("@PolishedID", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();

                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);
                _data.weight = decimal.Parse(dr["PolishedWeight"].ToString());
                _data.CertNo = dr["ReportNumber"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = decimal.Parse(dr["Dimension1"].ToString());
                _data.dim2 = decimal.Parse(dr["Dimension2"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["ReportLab"].ToString();

                try
                {
                    _data.LotNumber = dr["LotNumber"].ToString();
                }
                catch
                {
                    _data.LotNumber = "";
                }
                try
                {
                    _data.RoughID = dr["RoughID"].ToString();
                }
                catch
                {
                    _data.RoughID = "";
                }
                try
                {
                    _data.RoughWeight = Convert.ToDecimal(dr["RoughWeight"]);
                }
                catch
                {
                    _data.RoughWeight = 0;
                }
            }
            dr.Close();
            return _data;
        }
        //--------------------------------------------------
        public static string GetGN01SarinURL(string stoneNumber)
        {
            // Returns the ExtraLink that LoadImportDataforGN01 stored for a stone: "" when the
            // stone is missing or the link is NULL. Errors are not caught.
            string rlink = "";
            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select [ExtraLink] from [ImportedData] where [StoneNumber] = @StoneNumber";

            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                rlink = (dr["ExtraLink"] == System.DBNull.Value) ? "" : dr["ExtraLink"].ToString();
            }
            dr.Close();

            return rlink;
        }
        //-------------------GN01-------------------------------------------------------------------
        private static ImportData GetImportDataforGN01(string stoneNumber)
        {
            // Reads the GN01 rows written by the CSV loader, keyed on StoneNumber. The loader
            // removed all spaces from stored stone numbers, so a key with inner spaces does not
            // match.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from [ImportedData] where [StoneNumber] = @StoneNumber";

            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();

                // The stored shape is the space-free text from the CSV, passed to GetShapeObject
                // without mapping.
                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);
                _data.weight = decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["ReportNumber"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = decimal.Parse(dr["Dimension1"].ToString());
                _data.dim2 = decimal.Parse(dr["Dimension2"].ToString());
                _data.depth = decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["ReportLab"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;

                // LG depends on the stone number alone: true only when it starts with a capital
                // "L", so "L123" is true while "l123" and "AL1" are false.
                if (stoneNumber.IndexOf("L") == 0)
                {
                    _data.LG = true;
                }
                else
                {
                   _data.LG = false;
                }
            }
            dr.Close();
            return _data;
        }
        //--------------------------------------------------
        private static ImportData GetImportDataforFJD1(string stoneNumber)
        {
            // FJD1 reads a print view with per-column DBNull defaults and fills colour and clarity
            // as well as the usual fields. No handler, so failures reach GetImportData.
            ImportData _data = null;

            //EasySoft DB
             SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"Select [stocknumber]
                                        ,[reportno]
                                        ,[lab]
                                        ,[shape]
                                        ,[weight]
                                        ,[dim1]
                                        ,[dim2]
                                        ,[dim3]
                                        ,[color]
                                        ,[clarity]
                                from [vgem_print] where [stocknumber] = @StoneNumber";

            cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                string shapename = dr["shape"].ToString();

                // The source code "SE" is passed to GetShapeObject as the name "SQ. EMERALD";
                // every other value is passed as read. A DBNull shape reads as "" here and then
                // throws on the cast below.
                if (shapename == "SE")
                {
                    _data.shapeObject = DataManager.GetShapeObject("SQ. EMERALD");
                }
                else
                {
                    _data.shapeObject = DataManager.GetShapeObject((string)dr["shape"]);
                }

                _data.weight = dr["weight"] == System.DBNull.Value ? 0 : decimal.Parse(dr["weight"].ToString());
                _data.CertNo = dr["reportno"] == System.DBNull.Value ? "" : dr["reportno"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = dr["dim1"] == System.DBNull.Value ?  0 : decimal.Parse(dr["dim1"].ToString());
                _data.dim2 = dr["dim2"] == System.DBNull.Value ?  0 : decimal.Parse(dr["dim2"].ToString());
                _data.depth = dr["dim3"] == System.DBNull.Value ?  0 : decimal.Parse(dr["dim3"].ToString());
                _data.ReportLab = dr["lab"] == System.DBNull.Value ? "" : dr["lab"].ToString();
                _data.Color = dr["color"] == System.DBNull.Value ? "" : dr["color"].ToString();
                _data.Clarity = dr["clarity"] == System.DBNull.Value ? "" : dr["clarity"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            return _data;
        }
        //--------------------------------------------
        private static ImportData GetImportDataforFDJ1(string stoneNumber)
        {
            // Same shape rule and DBNull defaults as FJD1, against a three-part view name; FDJ2
            // also uses this reader. The catch discards any error without logging, so a failed
            // connection and a missing stone both come back as null.
            ImportData _data = null;
            try
            {
                //DataExpress DB
                SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
                SqlCommand cmd = new SqlCommand();

                cmd.Connection = db;
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = @"Select [StockNumber]
                                            ,[Weight]
                                            ,[Shape]
                                            ,[Color]
                                            ,[Clarity]
                                            ,[Length]
                                            ,[Width]
                                            ,[Depth]
                                            ,[Lab]
                                            ,[ReportNumber]
                                            ,[RFID_NO]
                                    from [DXLSA].[dbo].[vFendevo] where [StockNumber] = @StoneNumber";

                cmd.Parameters.AddWithValue("@StoneNumber", stoneNumber);

                db.Open();
                SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

                if (dr.Read())
                {
                    _data = new ImportData();

                    string shapename = dr["Shape"].ToString();

                    if (shapename == "SE")
                    {
                        _data.shapeObject = DataManager.GetShapeObject("SQ. EMERALD");
                    }
                    else
                    {
                        _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);
                    }

                    _data.weight = dr["Weight"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Weight"].ToString());
                    _data.CertNo = dr["ReportNumber"] == System.DBNull.Value ? "" : dr["ReportNumber"].ToString();
                    _data.RoughWeight = 0;
                    _data.dim1 = dr["Length"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Length"].ToString());
                    _data.dim2 = dr["Width"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Width"].ToString());
                    _data.depth = dr["Depth"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Depth"].ToString());
                    _data.ReportLab = dr["Lab"] == System.DBNull.Value ? "" : dr["Lab"].ToString();
                    _data.Color = dr["Color"] == System.DBNull.Value ? "" : dr["Color"].ToString();
                    _data.Clarity = dr["Clarity"] == System.DBNull.Value ? "" : dr["Clarity"].ToString();

                    _data.LotNumber = "";
                    _data.RoughID = "";
                    _data.RoughWeight = 0;
                }
                dr.Close();
            }
            catch (Exception ex)
            { }
            return _data;
        }
        //--------------------------------------------
        private static ImportData GetImportDataforEXD1(string stoneNumber)
        {
            // Keys on LotNo and takes the weight from the Qty column; shapes go through the shape
            // mapping. The colour and clarity reads use lower-case names while the query selects
            // Color and Clarity. SqlDataReader falls back to a case-insensitive name match, so
            // they resolve.
            ImportData _data = null;

            //EasySoft DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"Select [LotNo]
                                        ,[CertiNo]
                                        ,[Lab]
                                        ,[Shape]
                                        ,[Qty]
                                        ,[Length]
                                        ,[Width]
                                        ,[Height] 
                                        ,[Color]
                                        ,[Clarity] 
                                from [vwErp_FendeVo_FD001] where [LotNo] = @LotNo";

            cmd.Parameters.AddWithValue("@LotNo", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                _data.shapeObject = DataManager.getShapeFromMapping((string)dr["Shape"]);
                _data.weight = dr["Qty"] == System.DBNull.Value ?  0 : decimal.Parse(dr["Qty"].ToString());
                _data.CertNo = dr["CertiNo"] == System.DBNull.Value ? "" : dr["CertiNo"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = dr["Length"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Length"].ToString());
                _data.dim2 = dr["Width"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Width"].ToString());
                _data.depth = dr["Height"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Height"].ToString());
                _data.ReportLab = dr["Lab"] == System.DBNull.Value ? "" : dr["Lab"].ToString();
                _data.Color = dr["color"] == System.DBNull.Value ? ""  : dr["color"].ToString();
                _data.Clarity = dr["clarity"] == System.DBNull.Value ? "" : dr["clarity"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            // The reader's Close already closed the connection through CloseConnection; this call
            // leaves it closed.
            db.Close();

            return _data;
        }
        //-------------------------------------------
        private static ImportData GetImportDataforNMB1(string stoneNumber)
        {
            // NMB1 reads every column of the stock view and uses Shape, Weight, ReportNumber,
            // Length, Width, Depth, Lab, color and clarity. Errors are logged here and the method
            // returns _data as it stands, so they never reach GetImportData's handler.
            ImportData _data = null;
            try
            {
             //EasySoft DB
              SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"Select *
                                from [vFendevo] where [StockNumber] = @StockNumber";

            cmd.Parameters.AddWithValue("@StockNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);
                _data.weight = dr["Weight"] ==System.DBNull.Value ? 0 :  decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["ReportNumber"] == System.DBNull.Value ? "" : dr["ReportNumber"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = dr["Length"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Length"].ToString());
                _data.dim2 = dr["Width"] == System.DBNull.Value ? 0 :decimal.Parse(dr["Width"].ToString());
                _data.depth = dr["Depth"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["Lab"] == System.DBNull.Value ? "" : dr["Lab"].ToString();
                _data.Color = dr["color"] == System.DBNull.Value ? "" : dr["color"].ToString();
                _data.Clarity = dr["clarity"] == System.DBNull.Value ? "" : dr["clarity"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            db.Close();
            }
            catch (Exception ex)
            {
                gpConfig.Logging.LogException(ex);
            
            }
            return _data;
        }
        //--------------------------------------------------
        private static ImportData GetImportDataforVKJ1(string stoneNumber)
        {
            // Same view and fields as the NMB1 reader but without a handler, so errors reach
            // GetImportData and become a logged null there.
            ImportData _data = null;

            //DataExpress DB
            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"Select *
                                from [vFendevo] where [StockNumber] = @StockNumber";

            cmd.Parameters.AddWithValue("@StockNumber", stoneNumber);

            db.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                _data = new ImportData();
                _data.shapeObject = DataManager.GetShapeObject((string)dr["Shape"]);
                _data.weight = dr["Weight"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Weight"].ToString());
                _data.CertNo = dr["ReportNumber"] == System.DBNull.Value ? "" : dr["ReportNumber"].ToString();
                _data.RoughWeight = 0;
                _data.dim1 = dr["Length"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Length"].ToString());
                _data.dim2 = dr["Width"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Width"].ToString());
                _data.depth = dr["Depth"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Depth"].ToString());
                _data.ReportLab = dr["Lab"] == System.DBNull.Value ? "" : dr["Lab"].ToString();
                _data.Color = dr["color"] == System.DBNull.Value ? "" : dr["color"].ToString();
                _data.Clarity = dr["clarity"] == System.DBNull.Value ? "" : dr["clarity"].ToString();

                _data.LotNumber = "";
                _data.RoughID = "";
                _data.RoughWeight = 0;
            }
            dr.Close();

            db.Close();
            return _data;
        }
        //------------------------------------------------------
        private static bool getIndexes(string header
                                , ref int StoneNumberIndex
                                , ref int WeightIndex
                                , ref int ShapeIndex
                                , ref int Dimension1Index
                                , ref int Dimension2Index
                                , ref int DepthIndex
                                , ref int ReportLabIndex
                                , ref int ReportNumberIndex)
        {
            // Finds the positions of eight fields in the comma-separated header by
            // case-insensitive comparison with fixed names; "cItemNo,nOnHand,cShape" gives stone
            // 0, weight 1 and shape 2. The first matching column wins, and the else-if chain lets
            // a column fill at most one slot. The result is true only when the missing-name list
            // is empty.
            bool bval = false;
            string missingheader = "";
            
            if (!string.IsNullOrEmpty(header))
            {
                // Cells are not trimmed, so a header cell with surrounding spaces or quotes does
                // not match its name.
                string[] allvalues = header.Split(',');

                for (int i = 0; i < allvalues.Length; i++)
                {
                    //Match Stone Certificate Number
                    if (WeightIndex == -1 && allvalues[i].ToUpper() == "NONHAND")
                        WeightIndex = i;
                    else if (StoneNumberIndex == -1 && allvalues[i].ToUpper() == "CITEMNO")
                        StoneNumberIndex = i;
                    else if (ShapeIndex == -1 && allvalues[i].ToUpper() == "CSHAPE")
                        ShapeIndex = i;
                    else if (Dimension1Index == -1 && allvalues[i].ToUpper() == "NMEASUREL")
                        Dimension1Index = i;
                    else if (Dimension2Index == -1 && allvalues[i].ToUpper() == "NMEASUREW")
                        Dimension2Index = i;
                    else if (DepthIndex == -1 && allvalues[i].ToUpper() == "NMEASURED")
                        DepthIndex = i;
                    else if (ReportLabIndex == -1 && allvalues[i].ToUpper() == "CCERT")
                        ReportLabIndex = i;
                     else if (ReportNumberIndex == -1 && allvalues[i].ToUpper() == "CCERTNO")
                        ReportNumberIndex = i;
                }
            }
            //DXLSA.input requires the Stone Number
            if (StoneNumberIndex == -1)
                missingheader += "STONENUMBER, ";
            if (WeightIndex == -1)
                missingheader += "WEIGHT, ";
            if (ShapeIndex == -1)
                missingheader += "SHAPE, ";
            if (Dimension1Index == -1)
                missingheader += "DIMENSION1, ";
            if (Dimension2Index == -1)
                missingheader += "DIMENSION2, ";
            if (DepthIndex == -1)
                missingheader += "DEPTH, ";
            if (ReportLabIndex == -1)
                missingheader += "REPORTLAB, ";
            if (ReportNumberIndex == -1)
                missingheader += "REPORTNUMBER, ";

            // Any single missing name makes the result false, which LoadImportDataforDDT1 treats
            // as a malformed file.
            if (missingheader.Length > 0)
            {
                bval = false;
            }
            else
            {
                bval = true;
            }
            return bval;
        }
        private static bool getIndexesGN01(string header
                                    , ref int StoneNumberIndex
                                    , ref int WeightIndex
                                    , ref int ShapeIndex
                                    , ref int Dimension1Index
                                    , ref int Dimension2Index
                                    , ref int DepthIndex
                                    , ref int ReportLabIndex
                                    , ref int ReportNumberIndex
                                    , ref int ExtraLinkIndex
                                    , ref int ColorIndex
                                    , ref int ClarityIndex
                                    , ref int PolishIndex
                                    , ref int SymmetryIndex
                                    ,ref string errormsg)
        {
            bool bval = false;
            errormsg = "";
            string missingheader = "";

            // GN01 header matching is exact and case-sensitive except for shape, which is compared
            // lower-cased. Weight may be headed "CT", "Total Carat Weight" or "Qty"; the stone
            // number "No.", "Serial No." or "Item No."; symmetry "Symm." or "Symmetry". Only stone
            // number, weight and shape are required; the other indexes stay -1 when absent and the
            // writers skip them.
            if (!string.IsNullOrEmpty(header))
            {
                string[] allvalues = header.Split(',');

                for (int i = 0; i < allvalues.Length; i++)
                {

                    // Weight is tested first, so a column headed "Qty" is always taken as weight,
                    // even in a file that also has another carat column later.
                    if (WeightIndex == -1 && (allvalues[i] == "CT" || allvalues[i] == "Total Carat Weight" || allvalues[i] == "Qty"))
                    {
                        gpConfig.Logging.LogMessage("Find Weight header");
                        WeightIndex = i;
                    }
                    else if (StoneNumberIndex == -1 && (allvalues[i] == "No." || allvalues[i] == "Serial No." || allvalues[i] == "Item No."))
                    {
                        gpConfig.Logging.LogMessage("Find stonenumber header");
                        StoneNumberIndex = i;
                    }
                    else if (ShapeIndex == -1 && allvalues[i].ToLower() == "shape")
                    {
                        gpConfig.Logging.LogMessage("Find shape header");
                        ShapeIndex = i;
                    }
                    else if (Dimension1Index == -1 && allvalues[i] == "Length")
                        Dimension1Index = i;
                    else if (Dimension2Index == -1 && allvalues[i] == "Width")
                        Dimension2Index = i;
                    else if (DepthIndex == -1 && allvalues[i] == "Height")
                        DepthIndex = i;
                    else if (ReportLabIndex == -1 && allvalues[i] == "Cert")
                        ReportLabIndex = i;
                    else if (ReportNumberIndex == -1 && allvalues[i] == "Cert #")
                        ReportNumberIndex = i;
                    else if (ExtraLinkIndex == -1 && allvalues[i] == "Sarine Page")
                        ExtraLinkIndex = i;
                    else if (ColorIndex == -1 && allvalues[i] == "Color")
                        ColorIndex = i;
                    else if (ClarityIndex == -1 && allvalues[i] == "Clarity")
                        ClarityIndex = i;
                    else if (PolishIndex == -1 && allvalues[i] == "Polish")
                        PolishIndex = i;
                    else if (SymmetryIndex == -1 && (allvalues[i] == "Symm." || allvalues[i] == "Symmetry"))
                        SymmetryIndex = i;
                }
            }
            //DXLSA.input requires the Stone Number
            if (StoneNumberIndex == -1)
                missingheader += "STONENUMBER, ";
            if (WeightIndex == -1)
                missingheader += "WEIGHT, ";
            if (ShapeIndex == -1)
                missingheader += "SHAPE, ";

            // errormsg lists what is missing in fixed order with a trailing separator; a header
            // without weight and shape gives "WEIGHT, SHAPE, ".
            if (missingheader.Length > 0)
            {
                errormsg = missingheader;
                bval = false;
            }
            else
            {
                bval = true;
            }
            return bval;
        }
        //-------------------------------------------------------------
        private static void getItemsValuesGN01(string[] lines
                                            , int StoneNumberIndex
                                            , int WeightIndex
                                            , int ShapeIndex
                                            , int Dimension1Index
                                            , int Dimension2Index
                                            , int DepthIndex
                                            , int ReportLabIndex
                                            , int ReportNumberIndex
                                            , int ColorIndex
                                            , int ClarityIndex
                                            , int PolishIndex
                                            , int SymmetryIndex
                                            , int LinkIndex)
        {
            string[] columns;
            decimal weight = 0;
            string shape = "";
            decimal dim1 = 0;
            decimal dim2 = 0;
            decimal dim3 = 0;
            string rlab = "";
            string rnumber = "";
            string sarinlink = "";
            string color = "";
            string clarity = "";
            string polish = "";
            string symmetry = "";
            string stonenumber = "";
            try
            {
                gpConfig.Logging.LogMessage("Now try to insert data");

                // One connection stays open for the whole file. The readers here are opened
                // without CloseConnection, so closing each one leaves the connection open for the
                // next statements.
                SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
                SqlCommand cmd = new SqlCommand();

                cmd.Connection = db;
                cmd.CommandType = System.Data.CommandType.Text;
                db.Open();

                string headerline = lines[0];
                // The header's field count is the reference: any data row whose count differs
                // after quote handling is skipped silently.
                int numberoffields = headerline.Split(',').Length;

                // Starts at 1 to skip the header. The per-row values are reset on each pass, so
                // nothing from a previous row carries into the next.
                for (int i = 1; i < lines.Length; i++)
                {
                    weight = 0m;
                    shape = "";
                    dim1 = 0;
                    dim2 = 0;
                    dim3 = 0;
                    rlab = "";
                    rnumber = "";
                    color = "";
                    clarity = "";
                    polish = "";
                    symmetry = "";
                    bool recordfound = false;
                    
                    string tline = lines[i].Trim();
                    // Quote handling splits the line on double quotes and keeps only segments that
                    // begin or end with a comma, each trimmed. For A1,"1,234",Round the segments
                    // are "A1,", "1,234" and ",Round". The middle one neither starts nor ends with
                    // a comma, so the line becomes "A1,,Round" with an empty middle column.
                    if (tline.Contains("\""))
                    {
                        string[] tstr = tline.Split('\"');
                        tline = "";
                        for (int j = 0; j < tstr.Length; j++)
                        {
                            if (tstr[j].IndexOf(',') == 0 || tstr[j].LastIndexOf(',') == tstr[j].Length - 1)
                            {
                                tline = tline + tstr[j].Trim();
                            }
                        }
                    }
                    columns = tline.Split(',');

                    if (columns.Length != numberoffields) continue;
                    
                    // Every space is removed, not just those at the ends, so "Round Brilliant" is
                    // stored as "RoundBrilliant" and "A 12" as "A12". A non-numeric weight throws;
                    // the catch below logs and rethrows, ending the file midway.
                    stonenumber = columns[StoneNumberIndex].ToString().Trim().Replace(" ", "");
                    weight = decimal.Parse(columns[WeightIndex].ToString().Trim().Replace(" ", ""));
                    shape = columns[ShapeIndex].ToString().Trim().Replace(" ", "");

                    //Get Dimensions if provided
                    if (Dimension1Index != -1)
                    {
                        // An empty optional dimension becomes 0; non-empty, non-numeric text
                        // throws like the weight.
                        string tmp = columns[Dimension1Index].ToString().Trim().Replace(" ", "");
                        dim1 = (tmp != "") ? decimal.Parse(tmp) : 0;
                    }
                    if (Dimension2Index != -1)
                    {
                        string tmp = columns[Dimension2Index].ToString().Trim().Replace(" ", "");
                        dim2 = (tmp != "") ? decimal.Parse(tmp) : 0;
                    }
                    if (DepthIndex != -1)
                    {
                        string tmp = columns[DepthIndex].ToString().Trim().Replace(" ", "");
                        dim3 = (tmp != "") ? decimal.Parse(tmp) : 0;
                    }
                    //Get Report if provided
                    if (ReportLabIndex != -1)
                    {
                        rlab = columns[ReportLabIndex].ToString().Trim().Replace(" ", "");
                    }
                    if (ReportNumberIndex != -1)
                    {
                        rnumber = columns[ReportNumberIndex].ToString().Trim().Replace(" ", "");
                    }
                    if (ColorIndex != -1)
                    {
                        color = columns[ColorIndex].ToString().Trim().Replace(" ", "");
                    }
                    else
                    {
                        color = "";
                    }
                    if (ClarityIndex != -1)
                    {
                        clarity = columns[ClarityIndex].ToString().Trim().Replace(" ", "");
                    }
                    else
                    {
                        clarity = "";
                    }
                    if (PolishIndex != -1)
                    {
                        polish = columns[PolishIndex].ToString().Trim().Replace(" ", "");
                    }
                    else
                    {
                        polish = "";
                    }
                    if (SymmetryIndex != -1)
                    {
                        symmetry = columns[SymmetryIndex].ToString().Trim().Replace(" ", "");
                    }
                    else
                    {
                        symmetry = "";
                    }

                    if (LinkIndex != -1)
                    {
                        sarinlink = columns[LinkIndex].ToString().Trim().Replace(" ", "");
                    }
                    else
                    {
                        sarinlink = "";
                    }
                    // The existence check and the write use the same command. A row with a
                    // matching StoneNumber is updated in full; otherwise a new row is inserted.
                    // DateAdded is set to the server time in both cases.
                    cmd.CommandText = @"SELECT * FROM [ImportedData]
                                    WHERE [StoneNumber] = @StoneNumber";
                    // Parameters are cleared before each statement because the command is reused
                    // for every row and for both the check and the write.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@StoneNumber", stonenumber);

                    // No CloseConnection here, because the connection must stay open for the write
                    // that follows and for later rows.
                    SqlDataReader dr = cmd.ExecuteReader();

                    if (dr.Read())
                    {
                        //already exist
                        dr.Close();
                        recordfound = true;
                    }
                    dr.Close();

                    if (recordfound)
                    {
                        cmd.CommandText = @"UPDATE [ImportedData]
                                   SET [StoneNumber] = @StoneNumber
                                      ,[Weight] = @Weight
                                      ,[Shape] = @Shape
                                      ,[Dimension1] = @Dimension1
                                      ,[Dimension2] = @Dimension2
                                      ,[Depth] = @Depth
                                      ,[DateAdded] = getdate()
                                      ,[ReportNumber] = @ReportNumber
                                      ,[ReportLab] = @ReportLab
                                      ,[ExtraLink] = @ExtraLink
                                 WHERE [StoneNumber] = @StoneNumber";

                    }
                    else
                    {
                        cmd.CommandText = @"INSERT INTO [ImportedData]
                                   ([StoneNumber]
                                   ,[Weight]
                                   ,[Shape]
                                   ,[Dimension1]
                                   ,[Dimension2]
                                   ,[Depth]
                                   ,[DateAdded]
                                   ,[ReportNumber]
                                   ,[ReportLab]
                                   ,[ExtraLink]
                                 )
                             VALUES
                                   (@StoneNumber
                                   ,@Weight
                                   ,@Shape
                                   ,@Dimension1
                                   ,@Dimension2
                                   ,@Depth
                                   ,getdate()
                                   ,@ReportNumber
                                   ,@ReportLab
                                   ,@ExtraLink
                                   )";
                    }

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@StoneNumber", stonenumber);
                    cmd.Parameters.AddWithValue("@Weight", weight);
                    cmd.Parameters.AddWithValue("@Shape", shape);
                    cmd.Parameters.AddWithValue("@Dimension1", dim1);
                    cmd.Parameters.AddWithValue("@Dimension2", dim2);
                    cmd.Parameters.AddWithValue("@Depth", dim3);
                    cmd.Parameters.AddWithValue("@ReportNumber", rnumber);
                    cmd.Parameters.AddWithValue("@ReportLab", rlab);
                    cmd.Parameters.AddWithValue("@ExtraLink", sarinlink);

                    cmd.ExecuteNonQuery();

                }
                db.Close();
            }
            catch (Exception ex)
            {
                gpConfig.Logging.LogException(ex);
                // The exception is logged and rethrown, so LoadImportDataforGN01 sees the failure
                // and leaves the file in place; rows written before the failure remain.
                throw;
            }
        }
        private static void getItemsValuesGN01EarStuds(string[] lines
                                            , int StoneNumberIndex
                                            , int WeightIndex
                                            , int ShapeIndex
                                            , int Dimension1Index
                                            , int Dimension2Index
                                            , int DepthIndex
                                            , int ReportLabIndex
                                            , int ReportNumberIndex
                                            , int LinkIndex)
        {
            // Writes two ImportedData records for each CSV row, one for the stone number as given
            // and one for the same number with "-1" appended, each with half the row's weight.
            // Rows are not checked for field count or quotes, so a short row throws
            // IndexOutOfRangeException, which leaves this method uncaught.
            string[] columns;
            decimal weight = 0;
            decimal weight1 = 0;
            string shape = "";
            decimal dim1 = 0;
            decimal dim2 = 0;
            decimal dim3 = 0;
            string rlab = "";
            string rnumber = "";
            string tmp = "";
            string sarinlink = "";
            string stonenumber = "";
            string stonenumber1 = "";

            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            db.Open();

            for (int i = 1; i < lines.Length; i++)
            {
                bool recordfound = false;
                columns = lines[i].Split(',');
                stonenumber = columns[StoneNumberIndex].ToString().Trim().Replace(" ", "");
                // "S100" yields the pair "S100" and "S100-1"; both keys are upserted independently
                // below.
                stonenumber1 = stonenumber + "-1";

                // Halves the weight and, when the half has more than two decimals, shifts 0.005
                // from one half to the other. For 1.25 the half is 0.625, which differs from its
                // two-decimal form. The "-1" stone then gets 0.625 + 0.005 = 0.630 and the first
                // gets 0.630 - 0.01 = 0.620, still summing to 1.25. For 1.20 both halves stay
                // 0.60.
                weight =  decimal.Parse(columns[WeightIndex].ToString().Trim().Replace(" ","")) / 2 ;
                if (weight - decimal.Parse(weight.ToString("0.00")) != 0)
                {
                    weight1 = weight + Convert.ToDecimal(0.005);
                    weight = weight1 - Convert.ToDecimal(0.01);
                }
                else
                    weight1 = weight;

                shape = columns[ShapeIndex].ToString().Trim().Replace(" ", "");

                //Get Dimensions if provided
                tmp = "";
                if (Dimension1Index != -1)
                {
                    tmp = columns[Dimension1Index].ToString().Trim().Replace(" ", "");
                }
                dim1 = (tmp != "") ? decimal.Parse(tmp) : 0;
                tmp = "";
                if (Dimension2Index != -1)
                {
                    tmp = columns[Dimension2Index].ToString().Trim().Replace(" ", "");
                }
                dim2 = (tmp != "") ? decimal.Parse(tmp) : 0;
                tmp = "";
                if (DepthIndex != -1)
                {
                    tmp = columns[DepthIndex].ToString().Trim().Replace(" ", "");
                }
                dim3 = (tmp != "") ? decimal.Parse(tmp) : 0;
                //Get Report if provided
                if (ReportLabIndex != -1)
                {
                    rlab = columns[ReportLabIndex].ToString().Trim().Replace(" ", "");
                }
                if (ReportNumberIndex != -1)
                {
                    rnumber = columns[ReportNumberIndex].ToString().Trim().Replace(" ", "");
                }

                if (LinkIndex != -1)
                {
                    sarinlink = columns[LinkIndex].ToString().Trim().Replace(" ", "");
                }

                // First upsert, for the stone number as given, with the lower half weight.
                cmd.CommandText = @"SELECT * FROM [ImportedData]
                                    WHERE [StoneNumber] = @StoneNumber";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StoneNumber", stonenumber);

                SqlDataReader dr = cmd.ExecuteReader();

                if (dr.Read())
                {
                    //already exist
                    dr.Close();
                    recordfound = true;
                }
                dr.Close();

                if (recordfound)
                {
                    cmd.CommandText = @"UPDATE [ImportedData]
                                   SET [StoneNumber] = @StoneNumber
                                      ,[Weight] = @Weight
                                      ,[Shape] = @Shape
                                      ,[Dimension1] = @Dimension1
                                      ,[Dimension2] = @Dimension2
                                      ,[Depth] = @Depth
                                      ,[DateAdded] = getdate()
                                      ,[ReportNumber] = @ReportNumber
                                      ,[ReportLab] = @ReportLab
                                      ,[ExtraLink] = @ExtraLink
                                 WHERE [StoneNumber] = @StoneNumber";

                }
                else
                {
                    cmd.CommandText = @"INSERT INTO [ImportedData]
                                   ([StoneNumber]
                                   ,[Weight]
                                   ,[Shape]
                                   ,[Dimension1]
                                   ,[Dimension2]
                                   ,[Depth]
                                   ,[DateAdded]
                                   ,[ReportNumber]
                                   ,[ReportLab]
                                   ,[ExtraLink])
                             VALUES
                                   (@StoneNumber
                                   ,@Weight
                                   ,@Shape
                                   ,@Dimension1
                                   ,@Dimension2
                                   ,@Depth
                                   ,getdate()
                                   ,@ReportNumber
                                   ,@ReportLab
                                   ,@ExtraLink)";
                }

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StoneNumber", stonenumber);
                cmd.Parameters.AddWithValue("@Weight", weight);
                cmd.Parameters.AddWithValue("@Shape", shape);
                cmd.Parameters.AddWithValue("@Dimension1", dim1);
                cmd.Parameters.AddWithValue("@Dimension2", dim2);
                cmd.Parameters.AddWithValue("@Depth", dim3);
                cmd.Parameters.AddWithValue("@ReportNumber", rnumber);
                cmd.Parameters.AddWithValue("@ReportLab", rlab);
                cmd.Parameters.AddWithValue("@ExtraLink", sarinlink);

                cmd.ExecuteNonQuery();

                // Second upsert, for the "-1" stone, with the other half weight; both records
                // share shape, dimensions, report and link.
                cmd.CommandText = @"SELECT * FROM [ImportedData]
                                    WHERE [StoneNumber] = @StoneNumber";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StoneNumber", stonenumber1);

                dr = cmd.ExecuteReader();

                // Reset before the second check so the first stone's result cannot decide whether
                // the "-1" stone is updated or inserted.
                recordfound = false;
                if (dr.Read())
                {
                    //already exist
                    dr.Close();
                    recordfound = true;
                }
                dr.Close();

                if (recordfound)
                {
                    cmd.CommandText = @"UPDATE [ImportedData]
                                   SET [StoneNumber] = @StoneNumber
                                      ,[Weight] = @Weight
                                      ,[Shape] = @Shape
                                      ,[Dimension1] = @Dimension1
                                      ,[Dimension2] = @Dimension2
                                      ,[Depth] = @Depth
                                      ,[DateAdded] = getdate()
                                      ,[ReportNumber] = @ReportNumber
                                      ,[ReportLab] = @ReportLab
                                      ,[ExtraLink] = @ExtraLink
                                 WHERE [StoneNumber] = @StoneNumber";

                }
                else
                {
                    cmd.CommandText = @"INSERT INTO [ImportedData]
                                   ([StoneNumber]
                                   ,[Weight]
                                   ,[Shape]
                                   ,[Dimension1]
                                   ,[Dimension2]
                                   ,[Depth]
                                   ,[DateAdded]
                                   ,[ReportNumber]
                                   ,[ReportLab]
                                   ,[ExtraLink])
                             VALUES
                                   (@StoneNumber
                                   ,@Weight
                                   ,@Shape
                                   ,@Dimension1
                                   ,@Dimension2
                                   ,@Depth
                                   ,getdate()
                                   ,@ReportNumber
                                   ,@ReportLab
                                   ,@ExtraLink)";
                }

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StoneNumber", stonenumber1);
                cmd.Parameters.AddWithValue("@Weight", weight1);
                cmd.Parameters.AddWithValue("@Shape", shape);
                cmd.Parameters.AddWithValue("@Dimension1", dim1);
                cmd.Parameters.AddWithValue("@Dimension2", dim2);
                cmd.Parameters.AddWithValue("@Depth", dim3);
                cmd.Parameters.AddWithValue("@ReportNumber", rnumber);
                cmd.Parameters.AddWithValue("@ReportLab", rlab);
                cmd.Parameters.AddWithValue("@ExtraLink", sarinlink);
                
                cmd.ExecuteNonQuery();
                
            }
            // Reached only when every row succeeded; a failure leaves this method before the
            // close.
            db.Close();
        }
        /// <summary>
        /// DDT1 row writer. getIndexes guarantees every index, so all eight columns are read
        /// unconditionally. Missing trailing fields in a row throw IndexOutOfRangeException, which
        /// propagates out of LoadImportDataforDDT1 before the file is moved.
        /// </summary>
        private static void getItemsValues(string[] lines
                                            ,int StoneNumberIndex
                                            ,int WeightIndex
                                            ,int ShapeIndex
                                            ,int Dimension1Index
                                            ,int Dimension2Index
                                            ,int DepthIndex
                                            ,int ReportLabIndex
                                            ,int ReportNumberIndex)
        {
            string[] columns;
            decimal weight = 0;
            string shape = "";
            decimal dim1 = 0;
            decimal dim2 = 0;
            decimal dim3 = 0;
            string rlab = "";
            string rnumber = "";
            string stonenumber = "";

            SqlConnection db = new SqlConnection(Common.Config.ImportConnectionString);
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = db;
            cmd.CommandType = System.Data.CommandType.Text;
            db.Open();

            // Rows are split on plain commas, with no quote handling or field-count check,
            // starting after the header.
            for (int i = 1; i < lines.Length; i++)
            {
                columns = lines[i].Split(',');
                stonenumber = columns[StoneNumberIndex].ToString().Trim().Replace(" ", "");
                // Spaces are stripped from every value as in the GN01 writer, so stored stone
                // numbers and shapes are space-free.
                weight = decimal.Parse(columns[WeightIndex].ToString().Trim().Replace(" ",""));
                shape = columns[ShapeIndex].ToString().Trim().Replace(" ", "");
                
                //Get Dimensions if provided
                string tmp = columns[Dimension1Index].ToString().Trim().Replace(" ","");
                dim1 = (tmp != "") ?  decimal.Parse(tmp) : 0;
                tmp = columns[Dimension2Index].ToString().Trim().Replace(" ", "");
                dim2 = (tmp != "") ?  decimal.Parse(tmp) : 0;
                tmp = columns[DepthIndex].ToString().Trim().Replace(" ", "");
                dim3 = (tmp != "") ? decimal.Parse(tmp) : 0;
                //Get Report if provided
                rlab = columns[ReportLabIndex].ToString().Trim().Replace(" ","");
                rnumber = columns[ReportNumberIndex].ToString().Trim().Replace(" ","");
              
                cmd.CommandText = @"SELECT * FROM [ImportedData]
                                    WHERE [StoneNumber] = @StoneNumber";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@StoneNumber", stonenumber);

                SqlDataReader dr = cmd.ExecuteReader();

                // Insert-only: an existing StoneNumber row is left untouched, so re-importing a
                // corrected file does not change stored values. ExtraLink is not written.
                if (dr.Read())
                {
                    //already exist
                    dr.Close();
                }
                else
                {
                    // The reader must be closed before the insert runs on the same command and
                    // connection.
                    dr.Close();
                    cmd.CommandText = @"INSERT INTO [ImportedData]
                                   ([StoneNumber]
                                   ,[Weight]
                                   ,[Shape]
                                   ,[Dimension1]
                                   ,[Dimension2]
                                   ,[Depth]
                                   ,[DateAdded]
                                   ,[ReportNumber]
                                   ,[ReportLab])
                             VALUES
                                   (@StoneNumber
                                   ,@Weight
                                   ,@Shape
                                   ,@Dimension1
                                   ,@Dimension2
                                   ,@Depth
                                   ,getdate()
                                   ,@ReportNumber
                                   ,@ReportLab)";

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@StoneNumber", stonenumber);
                    cmd.Parameters.AddWithValue("@Weight", weight);
                    cmd.Parameters.AddWithValue("@Shape", shape);
                    cmd.Parameters.AddWithValue("@Dimension1", dim1);
                    cmd.Parameters.AddWithValue("@Dimension2", dim2);
                    cmd.Parameters.AddWithValue("@Depth", dim3);
                    cmd.Parameters.AddWithValue("@ReportNumber", rnumber);
                    cmd.Parameters.AddWithValue("@ReportLab", rlab);

                    cmd.ExecuteNonQuery();
                }
            }
            // The shared connection is closed after the last row; an exception earlier leaves this
            // method before reaching it.
            db.Close();
        }
    }
}
