/*
 * Grades a diamond's stored light-performance measurement and records new measurements fetched
 * from a web service. Both report methods run the same query, taking the newest LightPerformance
 * row joined to its Fendevos weight. They pick threshold triples from gpConfig.Settings by shape,
 * scale them by a weight band, and map three raw scores to EXCELLENT, VERY GOOD, GOOD or FAIR.
 * SinkLPData pulls a record through WSManager, decodes its nine images, scores them with LPManager
 * and inserts a row into the table the report methods read. Each method opens and closes its own
 * connection, so calls share no state beyond the database and configuration.
 */
using System;
using System.Data;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Web.FendevoServer;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Logic.Managers.WS;

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        /// <summary>
        /// Returns the three grades as comma-separated text in the order light return, optical
        /// symmetry, scintillation, behind a leading comma, for example ",EXCELLENT,VERY
        /// GOOD,GOOD". When no row matches or anything inside the try throws, the result is ",,,",
        /// so a caller always gets four comma-separated fields with the first one empty. Errors
        /// inside the try are logged through gpConfig.Logging rather than rethrown.
        /// </summary>
        public static String get_LP_dataForReport(String DiamondCode) 
        {
            string lpScales = "";
            // Connection and command come from MyDB and are used only through the IDb interfaces,
            // so this code does not depend on a specific ADO.NET provider.
            System.Data.IDbConnection LP_conn = MyDB.GetSqlConnection();
            System.Data.IDbCommand LP_cmd = MyDB.GetSqlCommand();
            try
            {
                LP_cmd.Connection = LP_conn;
                LP_cmd.CommandType = System.Data.CommandType.Text;
                // The inner join drops measurements whose DiamondCode has no Fendevos row, so such
                // stones fall into the not-found branch. Sorting by RecordID descending puts the
                // newest measurement first. Only that first row is read below, and older rows for
                // the same diamond are ignored.
                LP_cmd.CommandText = @"SELECT l.[ShapeName]
                                                      ,l.[TotalNumSpots]
                                                      ,l.[TotalBrightness]
                                                      ,l.[RotationalSymScore]
                                                      ,l.[StoneNumber]
                                                      ,g.[Weight]
                                                      ,g.[NbBlocks8]
                                                FROM [LightPerformance] as l
                                                Inner join [Fendevos] as g on g.[DiamondCode] = l.[DiamondCode]               
                                                WHERE g.[DiamondCode] = @DiamondCode order by l.RecordID desc";
                // DiamondCode is bound as a parameter rather than concatenated into the SQL text,
                // so its value cannot alter the query.
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));

                LP_conn.Open();
                // CloseConnection ties the connection to the reader, so LP_reader.Close below also
                // closes LP_conn. The explicit LP_conn.Close after the catch covers paths where
                // that line is never reached.
                IDataReader LP_reader = LP_cmd.ExecuteReader(CommandBehavior.CloseConnection);
                string StoneNo = "";
                // Read is called once, so at most one row, the newest by RecordID, is graded.
                if (LP_reader.Read())
                {
                    // A NULL ShapeName becomes an empty string through DBNull.ToString, which
                    // matches no named shape and so uses the Fancy3 thresholds.
                    string shape = LP_reader["ShapeName"].ToString();
                    StoneNo = LP_reader["StoneNumber"].ToString();
                    // Values are parsed from their string form, so a NULL numeric column becomes
                    // an empty string and Int32.Parse or Double.Parse throws FormatException. The
                    // catch then turns that into the ",,," result.
                    int TotalNumSpots = Int32.Parse(LP_reader["TotalNumSpots"].ToString());
                    int TotalBrightness = Int32.Parse(LP_reader["TotalBrightness"].ToString());
                    double RotationalSymScore = Double.Parse(LP_reader["RotationalSymScore"].ToString());
                    double weight = Double.Parse(LP_reader["Weight"].ToString());
                    // There are three thresholds per metric, one for each grade boundary. They
                    // start at zero, but every shape branch below, including the final else,
                    // overwrites all nine.
                    System.Double opticalSymmetry_EX = 0;
                    System.Double opticalSymmetry_VG = 0;
                    System.Double opticalSymmetry_G = 0;

                    System.Double lightReturn_EX = 0;
                    System.Double lightReturn_VG = 0;
                    System.Double lightReturn_G = 0;

                    System.Double scintillation_EX = 0;
                    System.Double scintillation_VG = 0;
                    System.Double scintillation_G = 0;

                    string OSresult = "";
                    string LRresult = "";
                    string Scresult = "";
                    //Check shape and set limits
                    if (shape.ToUpper() == "ROUND")
                    {
                        // Shape names are compared upper-cased, so "Round" and "round" both match.
                        // ROUND uses its own triple, PRINCESS the Fancy set, CUSHION the Fancy2
                        // set, and any other name the Fancy3 set.
                        opticalSymmetry_EX = gpConfig.Settings.LP_Optical_Symmetry_Round_EX;
                        opticalSymmetry_VG = gpConfig.Settings.LP_Optical_Symmetry_Round_VG;
                        opticalSymmetry_G = gpConfig.Settings.LP_Optical_Symmetry_Round_G;

                        lightReturn_EX = gpConfig.Settings.LP_Light_Return_Round_EX;
                        lightReturn_VG = gpConfig.Settings.LP_Light_Return_Round_VG;
                        lightReturn_G = gpConfig.Settings.LP_Light_Return_Round_G;

                        scintillation_EX = gpConfig.Settings.LP_Scintillation_Round_EX;
                        scintillation_VG = gpConfig.Settings.LP_Scintillation_Round_VG;
                        scintillation_G = gpConfig.Settings.LP_Scintillation_Round_G;
                    }
                    else if (shape.ToUpper() == "PRINCESS")
                    {
                        // PRINCESS reads the settings without a number suffix. The light-return,
                        // optical-symmetry and scintillation triples are all taken from that same
                        // set.
                        opticalSymmetry_EX = gpConfig.Settings.LP_Optical_Symmetry_Fancy_EX;
                        opticalSymmetry_VG = gpConfig.Settings.LP_Optical_Symmetry_Fancy_VG;
                        opticalSymmetry_G = gpConfig.Settings.LP_Optical_Symmetry_Fancy_G;

                        lightReturn_EX = gpConfig.Settings.LP_Light_Return_Fancy_EX;
                        lightReturn_VG = gpConfig.Settings.LP_Light_Return_Fancy_VG;
                        lightReturn_G =  gpConfig.Settings.LP_Light_Return_Fancy_G;
                   
                        scintillation_EX = gpConfig.Settings.LP_Scintillation_Fancy_EX;
                        scintillation_VG =gpConfig.Settings.LP_Scintillation_Fancy_VG;
                        scintillation_G = gpConfig.Settings.LP_Scintillation_Fancy_G;
                    }
                    else if (shape.ToUpper() == "CUSHION")
                    {
                        // CUSHION takes all nine limits from the Fancy2 settings.
                        opticalSymmetry_EX = gpConfig.Settings.LP_Optical_Symmetry_Fancy2_EX;
                        opticalSymmetry_VG = gpConfig.Settings.LP_Optical_Symmetry_Fancy2_VG;
                        opticalSymmetry_G = gpConfig.Settings.LP_Optical_Symmetry_Fancy2_G;

                        lightReturn_EX = gpConfig.Settings.LP_Light_Return_Fancy2_EX;
                        lightReturn_VG = gpConfig.Settings.LP_Light_Return_Fancy2_VG;
                        lightReturn_G = gpConfig.Settings.LP_Light_Return_Fancy2_G;

                        scintillation_EX = gpConfig.Settings.LP_Scintillation_Fancy2_EX;
                        scintillation_VG = gpConfig.Settings.LP_Scintillation_Fancy2_VG;
                        scintillation_G = gpConfig.Settings.LP_Scintillation_Fancy2_G;
                    }
                    else
                    {
                        // This is the catch-all branch: every unrecognised or empty shape name
                        // lands here. Giving another shape its own limits means adding a branch
                        // above this else.
                        opticalSymmetry_EX = gpConfig.Settings.LP_Optical_Symmetry_Fancy3_EX;
                        opticalSymmetry_VG = gpConfig.Settings.LP_Optical_Symmetry_Fancy3_VG;
                        opticalSymmetry_G = gpConfig.Settings.LP_Optical_Symmetry_Fancy3_G;

                        lightReturn_EX = gpConfig.Settings.LP_Light_Return_Fancy3_EX;
                        lightReturn_VG =gpConfig.Settings.LP_Light_Return_Fancy3_VG;
                        lightReturn_G = gpConfig.Settings.LP_Light_Return_Fancy3_G;

                        scintillation_EX = gpConfig.Settings.LP_Scintillation_Fancy3_EX;
                        scintillation_VG = gpConfig.Settings.LP_Scintillation_Fancy3_VG;
                        scintillation_G = gpConfig.Settings.LP_Scintillation_Fancy3_G;
                    }


                    //Check weight and adjust limits
                    if ((weight >= 2) && (weight < 4))
                    {
                        // Weight bands are half-open. A weight from 2 up to but not including 4
                        // uses the configurable MountedAdjustmentFactor, while heavier bands use
                        // the fixed factors 0.82, 0.74, 0.66, 0.58 and 0.50. A weight below 2,
                        // including zero or a negative value, matches no band and keeps the
                        // unscaled thresholds. Within a band, all nine thresholds are multiplied
                        // by the same factor.
                        opticalSymmetry_EX *= gpConfig.Settings.MountedAdjustmentFactor;
                        opticalSymmetry_VG *= gpConfig.Settings.MountedAdjustmentFactor;
                        opticalSymmetry_G *= gpConfig.Settings.MountedAdjustmentFactor;

                        lightReturn_EX *= gpConfig.Settings.MountedAdjustmentFactor;
                        lightReturn_VG *= gpConfig.Settings.MountedAdjustmentFactor;
                        lightReturn_G *= gpConfig.Settings.MountedAdjustmentFactor;

                        scintillation_EX *= gpConfig.Settings.MountedAdjustmentFactor;
                        scintillation_VG *= gpConfig.Settings.MountedAdjustmentFactor;
                        scintillation_G *= gpConfig.Settings.MountedAdjustmentFactor;
                    }
                    else if ((weight >= 4) && (weight < 6))
                    {
                        // Example: a weight of 5.0 falls in [4,6), so a light-return EX threshold
                        // of 100 becomes 82, and a TotalNumSpots of 85 then grades EXCELLENT. A
                        // weight of exactly 4 lands here and not in the [2,4) band.
                        opticalSymmetry_EX *= 0.82;
                        opticalSymmetry_VG *= 0.82;
                        opticalSymmetry_G *= 0.82;

                        lightReturn_EX *= 0.82;
                        lightReturn_VG *= 0.82;
                        lightReturn_G *= 0.82;

                        scintillation_EX *= 0.82;
                        scintillation_VG *= 0.82;
                        scintillation_G *= 0.82;
                    }
                    else if ((weight >= 6) && (weight < 8))
                    {
                        // A weight from 6 up to but not including 8 scales every threshold by
                        // 0.74. For example, a base threshold of 50 becomes 37.
                        opticalSymmetry_EX *= 0.74;
                        opticalSymmetry_VG *= 0.74;
                        opticalSymmetry_G *= 0.74;

                        lightReturn_EX *= 0.74;
                        lightReturn_VG *= 0.74;
                        lightReturn_G *= 0.74;

                        scintillation_EX *= 0.74;
                        scintillation_VG *= 0.74;
                        scintillation_G *= 0.74;
                    }
                    else if ((weight >= 8) && (weight < 10))
                    {
                        // A weight from 8 up to but not including 10 scales by 0.66, so a base
                        // threshold of 100 becomes 66.
                        opticalSymmetry_EX *= 0.66;
                        opticalSymmetry_VG *= 0.66;
                        opticalSymmetry_G *= 0.66;

                        lightReturn_EX *= 0.66;
                        lightReturn_VG *= 0.66;
                        lightReturn_G *= 0.66;

                        scintillation_EX *= 0.66;
                        scintillation_VG *= 0.66;
                        scintillation_G *= 0.66;
                    }
                    else if ((weight >= 10) && (weight < 15))
                    {
                        // This band spans 10 up to but not including 15, wider than the two-unit
                        // bands before it, and scales by 0.58.
                        opticalSymmetry_EX *= 0.58;
                        opticalSymmetry_VG *= 0.58;
                        opticalSymmetry_G *= 0.58;

                        lightReturn_EX *= 0.58;
                        lightReturn_VG *= 0.58;
                        lightReturn_G *= 0.58;

                        scintillation_EX *= 0.58;
                        scintillation_VG *= 0.58;
                        scintillation_G *= 0.58;

                    }
                    else if (weight >= 15)
                    {
                        // This is the open-ended top band: any weight of 15 or more, however
                        // large, grades against half the base thresholds.
                        opticalSymmetry_EX *= 0.50;
                        opticalSymmetry_VG *= 0.50;
                        opticalSymmetry_G *= 0.50;

                        lightReturn_EX *= 0.50;
                        lightReturn_VG *= 0.50;
                        lightReturn_G *= 0.50;

                        scintillation_EX *= 0.50;
                        scintillation_VG *= 0.50;
                        scintillation_G *= 0.50;

                    }

                    //Check RotationalSymScore (Optical symmetry)
                    if (RotationalSymScore >= opticalSymmetry_EX)
                        OSresult = "EXCELLENT";
                    else if (RotationalSymScore >= opticalSymmetry_VG)
                        OSresult = "VERY GOOD";
                    else if (RotationalSymScore >= opticalSymmetry_G)
                        OSresult = "GOOD";
                    else
                        OSresult = "FAIR";

                    //Check TotalNumSpots (Light return)
                    if (TotalNumSpots >= lightReturn_EX)
                        LRresult = "EXCELLENT";
                    else if (TotalNumSpots >= lightReturn_VG)
                        LRresult = "VERY GOOD";
                    else if (TotalNumSpots >= lightReturn_G)
                        LRresult = "GOOD";
                    else
                        LRresult = "FAIR";

                    //Check TotalBrightness (Scintillation)
                    if (TotalBrightness >= scintillation_EX)
                        Scresult = "EXCELLENT";
                    else if (TotalBrightness >= scintillation_VG)
                        Scresult = "VERY GOOD";
                    else if (TotalBrightness >= scintillation_G)
                        Scresult = "GOOD";
                    else
                        Scresult = "FAIR";

                    // Each grade above is the first threshold the score meets or exceeds, checked
                    // EX, then VG, then G. The cascade therefore relies on EX >= VG >= G after
                    // scaling, and a score equal to a threshold takes the higher grade. Integer
                    // scores are widened to double for the comparison. The output order is light
                    // return, optical symmetry, scintillation, which differs from the order in
                    // which the grades are computed.
                    lpScales = LRresult + "," + OSresult + "," + Scresult;
                }
                else
                {
                    // Three empty fields give the string the same number of commas as a graded
                    // result.
                    lpScales = ",,";
                    // This branch is reached for an unknown DiamondCode, for one without any
                    // LightPerformance row, and for one whose Fendevos row is missing because of
                    // the inner join.
                    Logging.LogMessage("Debuge: LP not found: " + DiamondCode);
                }
                LP_reader.Close();

            }
            catch (Exception ex)
            {
                // Any failure, whether a parse error on a NULL column or a connection or query
                // error, produces the same empty fields as the not-found case. The return value
                // alone cannot tell the two apart; only the log can.
                lpScales = ",,";
               gpConfig.Logging.LogException(ex);
            }
            // This runs after the catch, so the connection is also closed on the exception path,
            // where the reader's Close may not have run.
            LP_conn.Close();

            // The leading comma puts an empty field before the grades, giving ",,," when nothing
            // was graded or, for example, ",FAIR,GOOD,EXCELLENT" when a row was graded.
            return "," + lpScales;
        }

        /// <summary>
        /// Uses the same query, shape thresholds, weight bands and grading as get_LP_dataForReport,
        /// but returns only the light-return grade behind a leading comma, for example ",VERY
        /// GOOD". It returns just "," when no row is found or an error occurs. A change to
        /// thresholds or bands must be made in both methods for their light-return grades to agree.
        /// </summary>
        public static String get_LP_dataForReportforGN(String DiamondCode)
        {
            string lightReturnScale = "";
            System.Data.IDbConnection LP_conn = MyDB.GetSqlConnection();
            System.Data.IDbCommand LP_cmd = MyDB.GetSqlCommand();
            try
            {
                LP_cmd.Connection = LP_conn;
                LP_cmd.CommandType = System.Data.CommandType.Text;
                // The SQL is identical to the first method's: the newest row by RecordID,
                // inner-joined to Fendevos. The same missing-row cases therefore lead to the
                // not-found branch.
                LP_cmd.CommandText = @"SELECT l.[ShapeName]
                                                      ,l.[TotalNumSpots]
                                                      ,l.[TotalBrightness]
                                                      ,l.[RotationalSymScore]
                                                      ,l.[StoneNumber]
                                                      ,g.[Weight]
                                                      ,g.[NbBlocks8]
                                                FROM [LightPerformance] as l
                                                Inner join [Fendevos] as g on g.[DiamondCode] = l.[DiamondCode]               
                                                WHERE g.[DiamondCode] = @DiamondCode order by l.RecordID desc";
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));

                LP_conn.Open();
                // As above, CloseConnection makes LP_reader.Close also close LP_conn.
                IDataReader LP_reader = LP_cmd.ExecuteReader(CommandBehavior.CloseConnection);
                string StoneNo = "";
                if (LP_reader.Read())
                {
                    string shape = LP_reader["ShapeName"].ToString();
                    StoneNo = LP_reader["StoneNumber"].ToString();
                    // Brightness, symmetry score and weight are still parsed here. A malformed or
                    // NULL value in any of these columns therefore fails the whole call, even
                    // though only the light-return grade is returned.
                    int TotalNumSpots = Int32.Parse(LP_reader["TotalNumSpots"].ToString());
                    int TotalBrightness = Int32.Parse(LP_reader["TotalBrightness"].ToString());
                    double RotationalSymScore = Double.Parse(LP_reader["RotationalSymScore"].ToString());
                    double weight = Double.Parse(LP_reader["Weight"].ToString());
                    System.Double opticalSymmetry_EX = 0;
                    System.Double opticalSymmetry_VG = 0;
                    System.Double opticalSymmetry_G = 0;

                    System.Double lightReturn_EX = 0;
                    System.Double lightReturn_VG = 0;
                    System.Double lightReturn_G = 0;

                    System.Double scintillation_EX = 0;
                    System.Double scintillation_VG = 0;
                    System.Double scintillation_G = 0;

                    string OSresult = "";
                    string LRresult = "";
                    string Scresult = "";
                    //Check shape and set limits
                    if (shape.ToUpper() == "ROUND")
                    {
                        // Shape selection follows the first method branch for branch: ROUND, then
                        // PRINCESS with Fancy, CUSHION with Fancy2, and everything else with
                        // Fancy3.
                        opticalSymmetry_EX = gpConfig.Settings.LP_Optical_Symmetry_Round_EX;
                        opticalSymmetry_VG = gpConfig.Settings.LP_Optical_Symmetry_Round_VG;
                        opticalSymmetry_G = gpConfig.Settings.LP_Optical_Symmetry_Round_G;

                        lightReturn_EX = gpConfig.Settings.LP_Light_Return_Round_EX;
                        lightReturn_VG = gpConfig.Settings.LP_Light_Return_Round_VG;
                        lightReturn_G = gpConfig.Settings.LP_Light_Return_Round_G;

                        scintillation_EX = gpConfig.Settings.LP_Scintillation_Round_EX;
                        scintillation_VG = gpConfig.Settings.LP_Scintillation_Round_VG;
                        scintillation_G = gpConfig.Settings.LP_Scintillation_Round_G;
                    }
                    else if (shape.ToUpper() == "PRINCESS")
                    {
                        opticalSymmetry_EX = gpConfig.Settings.LP_Optical_Symmetry_Fancy_EX;
                        opticalSymmetry_VG = gpConfig.Settings.LP_Optical_Symmetry_Fancy_VG;
                        opticalSymmetry_G = gpConfig.Settings.LP_Optical_Symmetry_Fancy_G;

                        lightReturn_EX = gpConfig.Settings.LP_Light_Return_Fancy_EX;
                        lightReturn_VG = gpConfig.Settings.LP_Light_Return_Fancy_VG;
                        lightReturn_G = gpConfig.Settings.LP_Light_Return_Fancy_G;

                        scintillation_EX = gpConfig.Settings.LP_Scintillation_Fancy_EX;
                        scintillation_VG = gpConfig.Settings.LP_Scintillation_Fancy_VG;
                        scintillation_G = gpConfig.Settings.LP_Scintillation_Fancy_G;
                    }
                    else if (shape.ToUpper() == "CUSHION")
                    {
                        opticalSymmetry_EX = gpConfig.Settings.LP_Optical_Symmetry_Fancy2_EX;
                        opticalSymmetry_VG = gpConfig.Settings.LP_Optical_Symmetry_Fancy2_VG;
                        opticalSymmetry_G = gpConfig.Settings.LP_Optical_Symmetry_Fancy2_G;

                        lightReturn_EX = gpConfig.Settings.LP_Light_Return_Fancy2_EX;
                        lightReturn_VG = gpConfig.Settings.LP_Light_Return_Fancy2_VG;
                        lightReturn_G = gpConfig.Settings.LP_Light_Return_Fancy2_G;

                        scintillation_EX = gpConfig.Settings.LP_Scintillation_Fancy2_EX;
                        scintillation_VG = gpConfig.Settings.LP_Scintillation_Fancy2_VG;
                        scintillation_G = gpConfig.Settings.LP_Scintillation_Fancy2_G;
                    }
                    else
                    {
                        opticalSymmetry_EX = gpConfig.Settings.LP_Optical_Symmetry_Fancy3_EX;
                        opticalSymmetry_VG = gpConfig.Settings.LP_Optical_Symmetry_Fancy3_VG;
                        opticalSymmetry_G = gpConfig.Settings.LP_Optical_Symmetry_Fancy3_G;

                        lightReturn_EX = gpConfig.Settings.LP_Light_Return_Fancy3_EX;
                        lightReturn_VG = gpConfig.Settings.LP_Light_Return_Fancy3_VG;
                        lightReturn_G = gpConfig.Settings.LP_Light_Return_Fancy3_G;

                        scintillation_EX = gpConfig.Settings.LP_Scintillation_Fancy3_EX;
                        scintillation_VG = gpConfig.Settings.LP_Scintillation_Fancy3_VG;
                        scintillation_G = gpConfig.Settings.LP_Scintillation_Fancy3_G;
                    }


                    //Check weight and adjust limits
                    if ((weight >= 2) && (weight < 4))
                    {
                        // The weight bands and factors match the first method. A weight under 2
                        // leaves the thresholds unscaled, and a weight of 15 or more halves them.
                        opticalSymmetry_EX *= gpConfig.Settings.MountedAdjustmentFactor;
                        opticalSymmetry_VG *= gpConfig.Settings.MountedAdjustmentFactor;
                        opticalSymmetry_G *= gpConfig.Settings.MountedAdjustmentFactor;

                        lightReturn_EX *= gpConfig.Settings.MountedAdjustmentFactor;
                        lightReturn_VG *= gpConfig.Settings.MountedAdjustmentFactor;
                        lightReturn_G *= gpConfig.Settings.MountedAdjustmentFactor;

                        scintillation_EX *= gpConfig.Settings.MountedAdjustmentFactor;
                        scintillation_VG *= gpConfig.Settings.MountedAdjustmentFactor;
                        scintillation_G *= gpConfig.Settings.MountedAdjustmentFactor;
                    }
                    else if ((weight >= 4) && (weight < 6))
                    {
                        opticalSymmetry_EX *= 0.82;
                        opticalSymmetry_VG *= 0.82;
                        opticalSymmetry_G *= 0.82;

                        lightReturn_EX *= 0.82;
                        lightReturn_VG *= 0.82;
                        lightReturn_G *= 0.82;

                        scintillation_EX *= 0.82;
                        scintillation_VG *= 0.82;
                        scintillation_G *= 0.82;
                    }
                    else if ((weight >= 6) && (weight < 8))
                    {
                        opticalSymmetry_EX *= 0.74;
                        opticalSymmetry_VG *= 0.74;
                        opticalSymmetry_G *= 0.74;

                        lightReturn_EX *= 0.74;
                        lightReturn_VG *= 0.74;
                        lightReturn_G *= 0.74;

                        scintillation_EX *= 0.74;
                        scintillation_VG *= 0.74;
                        scintillation_G *= 0.74;
                    }
                    else if ((weight >= 8) && (weight < 10))
                    {
                        opticalSymmetry_EX *= 0.66;
                        opticalSymmetry_VG *= 0.66;
                        opticalSymmetry_G *= 0.66;

                        lightReturn_EX *= 0.66;
                        lightReturn_VG *= 0.66;
                        lightReturn_G *= 0.66;

                        scintillation_EX *= 0.66;
                        scintillation_VG *= 0.66;
                        scintillation_G *= 0.66;
                    }
                    else if ((weight >= 10) && (weight < 15))
                    {
                        opticalSymmetry_EX *= 0.58;
                        opticalSymmetry_VG *= 0.58;
                        opticalSymmetry_G *= 0.58;

                        lightReturn_EX *= 0.58;
                        lightReturn_VG *= 0.58;
                        lightReturn_G *= 0.58;

                        scintillation_EX *= 0.58;
                        scintillation_VG *= 0.58;
                        scintillation_G *= 0.58;

                    }
                    else if (weight >= 15)
                    {
                        opticalSymmetry_EX *= 0.50;
                        opticalSymmetry_VG *= 0.50;
                        opticalSymmetry_G *= 0.50;

                        lightReturn_EX *= 0.50;
                        lightReturn_VG *= 0.50;
                        lightReturn_G *= 0.50;

                        scintillation_EX *= 0.50;
                        scintillation_VG *= 0.50;
                        scintillation_G *= 0.50;

                    }

                    //Check RotationalSymScore (Optical symmetry)
                    if (RotationalSymScore >= opticalSymmetry_EX)
                        OSresult = "EXCELLENT";
                    else if (RotationalSymScore >= opticalSymmetry_VG)
                        OSresult = "VERY GOOD";
                    else if (RotationalSymScore >= opticalSymmetry_G)
                        OSresult = "GOOD";
                    else
                        OSresult = "FAIR";

                    //Check TotalNumSpots (Light return)
                    if (TotalNumSpots >= lightReturn_EX)
                        LRresult = "EXCELLENT";
                    else if (TotalNumSpots >= lightReturn_VG)
                        LRresult = "VERY GOOD";
                    else if (TotalNumSpots >= lightReturn_G)
                        LRresult = "GOOD";
                    else
                        LRresult = "FAIR";

                    //Check TotalBrightness (Scintillation)
                    if (TotalBrightness >= scintillation_EX)
                        Scresult = "EXCELLENT";
                    else if (TotalBrightness >= scintillation_VG)
                        Scresult = "VERY GOOD";
                    else if (TotalBrightness >= scintillation_G)
                        Scresult = "GOOD";
                    else
                        Scresult = "FAIR";

                    // Only the light-return grade is kept, which comes from TotalNumSpots compared
                    // against the scaled lightReturn thresholds.
                    lightReturnScale = LRresult;
                }
                else
                {
                    // An empty grade here and in the catch makes the method return ",", keeping a
                    // single field after the leading comma.
                    lightReturnScale = "";
                    Logging.LogMessage("Debuge: LP not found: " + DiamondCode);
                }
                LP_reader.Close();

            }
            catch (Exception ex)
            {
                // Any exception, including a parse failure on a column this method does not
                // return, yields the same "," result as a missing row.
                lightReturnScale = "";
                gpConfig.Logging.LogException(ex);
            }
            // This closes the connection on the exception path too, where the reader's Close may
            // have been skipped.
            LP_conn.Close();

            // A graded result looks like ",GOOD", and an ungraded one is just ",".
            return "," + lightReturnScale;
        }

        /// <summary>
        /// Fetches a light-performance record for DiamondCode from the web service, decodes its
        /// nine images, scores the centre image through LPManager, and inserts one LightPerformance
        /// row with the scores and the raw image bytes. shapeName is stored as given, shapecat only
        /// steers the rotational-symmetry calculation, and Weight is stored alongside. The method
        /// does nothing when no record with a centre image is returned. Decode or insert errors
        /// propagate to the caller because there is no catch.
        /// </summary>
        public static void SinkLPData(String DiamondCode, String shapeName, String shapecat, String StoneNumber, decimal Weight)
        {
            // The connection stays closed during the web-service call and image decoding and is
            // opened only for the insert.
            IDbConnection LP_conn = MyDB.GetSqlConnection();
            IDbCommand LP_cmd = MyDB.GetSqlCommand();

            LP_cmd.Connection = LP_conn;
            LP_cmd.CommandType = CommandType.Text;
            // @CreatedOn fills the DateCreated column. There are 22 placeholders, and each
            // receives exactly one Add in the branch below.
            LP_cmd.CommandText = @"INSERT INTO [LightPerformance]
                    ([StoneNumber] ,[ShapeName] ,[DateCreated] ,[CreatedBy] ,[DeviceName] ,[LaserLevel] ,[TotalNumSpots] ,[TotalBrightness] ,[RotationalSymScore]
                    ,[ImgCENTER] ,[ImgTR] ,[ImgMR] ,[ImgBR] ,[ImgBC] ,[ImgBL] ,[ImgML] ,[ImgTL] ,[ImgTC] ,[Mounted] ,[Printed] ,[DiamondCode] ,[Weight])
                VALUES
                    (@StoneNumber ,@ShapeName ,@CreatedOn ,@CreatedBy ,@DeviceName ,@LaserLevel ,@TotalNumSpots ,@TotalBrightness ,@RotationalSymScore
                    ,@ImgCENTER ,@ImgTR ,@ImgMR ,@ImgBR ,@ImgBC ,@ImgBL ,@ImgML ,@ImgTL ,@ImgTC ,@Mounted ,@Printed ,@DiamondCode ,@Weight)";

            // lpInfo stays null when the location check skips the web-service call, and a null
            // lpInfo makes the method return without inserting.
            LightPerformanceInfo lpInfo = null;

            //Check if in central and I need to collect my LP data from WS
            if (Config.LocationCode != "FBI1")
            {
                // The record is requested only when Config.LocationCode is not "FBI1". At that
                // location, lpInfo stays null and nothing is inserted.
                lpInfo = WSManager.GetLPRecord(DiamondCode);
            }

            //If LP data was retrieved from WS
            if (lpInfo != null && lpInfo.ImgCenter != null)
            {
                #region Sink LP data to LightPerformance table
                // Parameters are added only inside this branch, so the command is never executed
                // without its full parameter set.
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", StoneNumber));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ShapeName", shapeName));
                // CreatedBy, DeviceName and LaserLevel come from the current login, the scanner's
                // serial number and the configured power level at the time of the call, not from
                // the fetched record.
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", Managers.ContextManager.CurrentUser.LoginName));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@DeviceName", gpIsiDevice.ScannerManager.ScannerSerialNumber));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@LaserLevel", gpConfig.Settings.PowerLevel));
                //Save Diamond Weight in the table
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@Weight", Weight));
                // DateTime.Now is local time, and it reaches the DateCreated column through the
                // @CreatedOn name.
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedOn", DateTime.Now));

                //Read LP images
                Bitmap[] bitmaps = new Bitmap[9];

                // Each image array begins with ConfigManager.BitmapExtraBytes.Length bytes that
                // are skipped, so the MemoryStream covers only the remainder, which the Bitmap
                // decodes. An array shorter than that prefix makes the count negative, and the
                // MemoryStream constructor throws. GDI+ needs a stream to remain usable while its
                // Bitmap is alive, so the streams are left open.
                MemoryStream ms = new MemoryStream(lpInfo.ImgCenter, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgCenter.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[0] = new Bitmap(ms);
                // The index order is fixed: 0 is the centre image, and 1 to 8 are TR, MR, BR, BC,
                // BL, ML, TL and TC. The scoring and symmetry calls below take index 0 as the
                // centre.
                ms = new MemoryStream(lpInfo.ImgTR, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgTR.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[1] = new Bitmap(ms);
                ms = new MemoryStream(lpInfo.ImgMR, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgMR.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[2] = new Bitmap(ms);
                ms = new MemoryStream(lpInfo.ImgBR, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgBR.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[3] = new Bitmap(ms);
                ms = new MemoryStream(lpInfo.ImgBC, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgBC.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[4] = new Bitmap(ms);
                ms = new MemoryStream(lpInfo.ImgBL, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgBL.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[5] = new Bitmap(ms);
                ms = new MemoryStream(lpInfo.ImgML, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgML.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[6] = new Bitmap(ms);
                ms = new MemoryStream(lpInfo.ImgTL, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgTL.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[7] = new Bitmap(ms);
                ms = new MemoryStream(lpInfo.ImgTC, ConfigManager.BitmapExtraBytes.Length, lpInfo.ImgTC.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmaps[8] = new Bitmap(ms);

                //Calculate Total Num Spots & total brightness
                int TotalNumSpots = 0;
                int TotalBrightness = 0;
                // The stored TotalNumSpots and TotalBrightness come from the centre image alone,
                // returned through the ref arguments. The report methods grade exactly these two
                // values against the light-return and scintillation thresholds.
                LPManager.CalculateScores_BLOB(bitmaps[0], ref TotalNumSpots, ref TotalBrightness);
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@TotalNumSpots", TotalNumSpots));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@TotalBrightness", TotalBrightness));

                int TotalNumSpots1 = 0;
                int TotalBrightness1 = 0;
                int TotalNumSpots2 = 0;
                int TotalBrightness2 = 0;
                for (int i = 0; i < 9; i++)
                {
                    LPManager.CalculateScores_BLOB(bitmaps[i], ref TotalNumSpots2, ref TotalBrightness2);
                    TotalNumSpots1 = TotalNumSpots1 + TotalNumSpots2;
                    TotalBrightness1 = TotalBrightness1 + TotalBrightness2;
                }

                //Calculate the Rotational simetria
                double RotationalSymmetry = LPManager.calculateRotationalSymetry(bitmaps[0], shapecat);
                // The bitmaps are disposed after the centre image has been scored for spots,
                // brightness and symmetry. The insert below uses the original byte arrays, not the
                // decoded images.
                foreach (Bitmap bitmap in bitmaps)
                    bitmap.Dispose();
                // This is the value the report methods compare against the optical-symmetry
                // thresholds.
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@RotationalSymScore", RotationalSymmetry));

                // Mounted and Printed are copied unchanged from the web-service record.
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@Mounted", lpInfo.Mounted));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@Printed", lpInfo.Printed));

                // The stored blobs are the complete arrays, with the leading bytes included, not
                // the trimmed spans that were decoded.
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgCENTER", lpInfo.ImgCenter));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgTR", lpInfo.ImgTR));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgMR", lpInfo.ImgMR));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgBR", lpInfo.ImgBR));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgBC", lpInfo.ImgBC));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgBL", lpInfo.ImgBL));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgML", lpInfo.ImgML));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgTL", lpInfo.ImgTL));
                LP_cmd.Parameters.Add(MyDB.GetSqlParameter("@ImgTC", lpInfo.ImgTC));

                // The connection is opened only now, after every parameter has been bound.
                LP_conn.Open();
                try
                {
                    // Nothing here checks for an existing row with this DiamondCode. The report
                    // methods read whichever row has the highest RecordID.
                    LP_cmd.ExecuteNonQuery();
                }
                finally
                {
                    // The finally block closes the connection even when the insert throws, and the
                    // exception still reaches the caller.
                    LP_conn.Close();
                }

                #endregion
            }
        }
    }
}
