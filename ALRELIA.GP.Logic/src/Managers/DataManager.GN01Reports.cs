/*
 * Builds CSV light-return reports for measured stones and grades light return against Settings
 * thresholds scaled by shape and weight; it also provides shape lists and a database label. The
 * three report methods share one flow. Each reads stock numbers and GP IDs, skips IDs already held
 * in GemDict, and routes each stone to one of two reports. Stock numbers starting with a letter,
 * "280-" or "190-" go to the loose report. Other numbered stones such as "12345-1" and "12345-2"
 * go to the studs report, with one grade for the pair from get_average_LR. GetGN01ReportByYear
 * grades loose stones itself: it counts spots in each stored image and passes the count to
 * GetGNLightReturnScore.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpFile;

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {

        /// <summary>
        /// Reports stones measured in the last 14 days and takes each loose stone's light return
        /// scale from getLPData. A row that throws is logged and skipped. A failure outside the row
        /// loop is logged and shown in a message box.
        /// </summary>
        public static void GetGN01Report()
        {
            try
            {
                // Keys are the GP IDs already placed in a report. Both stones of a stud pair are
                // added, so the second stone's own row is skipped later.
                Dictionary<string, int> GemDict = new Dictionary<string, int>();
                string looseReport = "";
                string studsReport = "";


                IDbConnection cn = MyDB.GetSqlConnection();
                IDbCommand command = MyDB.GetSqlCommand();
                command.Connection = cn;
                command.CommandType = CommandType.Text;
                command.CommandText = @"SELECT distinct LP.[DiamondCode], G.StoneNumber
                                    FROM [LightPerformance]  as LP
                                    left join Fendevos as G on G.DiamondCode = LP.DiamondCode
                                    where LP.[DateCreated] >= @StartDate and LP.[DateCreated] <= @endDate
                                    Order by LP.[DiamondCode]";
                cn.Open();
                // The window runs from 14 days before now up to now, inclusive, with the time of
                // day kept. A run at 15:00 therefore leaves out rows created before 15:00 on the
                // first day.
                command.Parameters.Add(new SqlParameter("@StartDate", DateTime.Now.AddDays(-14)));
                command.Parameters.Add(new SqlParameter("@endDate", DateTime.Now));
                // CloseConnection ties the connection to the reader, so closing the reader after
                // the loop also closes the connection.
                IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                string strSN = "";
                string strGPID = "";


                looseReport = "stock#,GP ID,LightRetScale,optSymScale,ScinllationScale" + Environment.NewLine;
                // Header of the loose report only; the studs report gets no header line.
                looseReport = "stock#,GP ID,LightReturnScale" + Environment.NewLine;
                while (reader.Read())
                {
                    try
                    {
                        // StoneNumber comes from a left join, so a stone with no Fendevos row
                        // reads as an empty string. It then matches no loose rule, Split yields
                        // one part, indexing the suffix throws, and the row catch logs it.
                        strSN = reader["StoneNumber"].ToString();
                        strGPID = reader["DiamondCode"].ToString();
                        // The query already returns distinct code and stock pairs; this also skips
                        // stones recorded earlier as the partner of a stud.
                        if (GemDict.ContainsKey(strGPID))
                            continue;
                        GemDict.Add(strGPID, 0);
                        // Only the loose branch uses this data; stud pairs are graded by
                        // get_average_LR instead.
                        ALRELIA.GP.gpIsiDevice.LPData data = getLPData(strGPID);
                        string strDataLine = "," + data.LightReturnScale;
                        // Non-empty when the stock number starts with a letter in either case,
                        // since it is upper-cased first; "a123" gives "A".
                        string StoneAlphabet = System.Text.RegularExpressions.Regex.Match(strSN.ToUpper(), @"^[A-Z]").Value;
                        int prefixIndex = -1;
                        int lIndex = -1;
                        // prefixIndex ends as 0 only when the stock number starts with "280-", or
                        // contains no "280-" and starts with "190-". For example, "12-280-1" gives
                        // 3 and is not treated as loose by this test.
                        prefixIndex = strSN.IndexOf("280-");
                        lIndex = strSN.IndexOf("L");
                        if (prefixIndex == -1)
                            prefixIndex = strSN.IndexOf("190-");
                        // A stock number starting with a capital "L" also has a letter first, so
                        // it always lands in the loose branch with ",," in place of the scale:
                        // "L55" with ID X becomes "L55,X,,".
                        if (lIndex == 0)
                            strDataLine = ",,";
                        // Loose line layout: stock#,GP ID,scale.
                        if (StoneAlphabet.Length > 0 || prefixIndex == 0)
                        {
                            looseReport += strSN + "," + strGPID
                                + strDataLine + Environment.NewLine;
                        }
                        else
                        {
                            // Remaining stock numbers are read as base and suffix: "12345-1" gives
                            // base "12345" and suffix 1. The studs line records only the base.
                            string[] splittedStock = strSN.Split('-');
                            strSN = splittedStock[0].Trim();
                            string alternativeGPID = "";
                            int Suffix = 0;
                            // TryParse leaves 0 for a non-numeric suffix, so "12345-A" and
                            // "12345-0" are both skipped without a line.
                            int.TryParse(splittedStock[1], out Suffix);
                            if (Suffix == 0)
                            {
                                continue;
                            }
                            // Suffix 1 looks up the partner "base-2", and any higher suffix looks
                            // up "base-1", so "12345-3" pairs with "12345-1".
                            if (Suffix > 1)
                                alternativeGPID = GetGPID(strSN + "-1");
                            else
                                alternativeGPID = GetGPID(strSN + "-2");
                            // If the partner is already reported, this stone gets no line. For
                            // example, after "12345-2" is written with "12345-1", a later
                            // "12345-3" finds "12345-1" taken and is dropped. Adding the partner
                            // here stops its own row from writing the pair a second time.
                            if (GemDict.ContainsKey(alternativeGPID))
                                continue;
                            GemDict.Add(alternativeGPID, 0);
                            // The same pair grade fills both grade columns of the studs line:
                            // base,ID1,grade,ID2,grade.
                            string avgDataScale = get_average_LR(strGPID, alternativeGPID);
                            if (lIndex == 0)
                                avgDataScale = ",,";

                            studsReport +=
                                   strSN + "," + strGPID + "," + avgDataScale + "," + alternativeGPID + "," + avgDataScale
                                    + Environment.NewLine;

                        }
                        data.Dispose();
                        GC.Collect();
                    }
                    catch (Exception ex)
                    {
                        // A failing row is logged, and the loop moves on to the next row, so one
                        // bad stone does not stop the report.
                        Logging.LogException(ex);
                    }
                }
                reader.Close();
                // ToShortDateString follows the current culture; its slashes are replaced so the
                // date cannot add folder levels to the path. A second run on the same day replaces
                // that day's files.
                string looseReportPath = @"C:\\Temp\\FendevoIDLoose" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".csv";
                string studsReportPath = @"C:\\Temp\\FendevoIDStuds" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".csv";
                if (File.Exists(looseReportPath))
                    File.Delete(looseReportPath);
                if (File.Exists(studsReportPath))
                    File.Delete(studsReportPath);
                // Both files are written even when no rows qualify. The loose file then holds only
                // its header and the studs file is empty.
                File.WriteAllText(looseReportPath, looseReport);
                File.WriteAllText(studsReportPath, studsReport);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                MessageBox.Show("Error Occured while generatin Report. \n Error Messafge is: " + ex.Message + "\n Trace: " + ex.StackTrace);
            }
        }


        /// <summary>
        /// Same flow as GetGN01Report for one calendar year, but each loose stone is graded from
        /// its stored center image rather than from getLPData. Only the values "2023" and "2024"
        /// bind the date range parameters.
        /// </summary>
        public static void GetGN01ReportByYear(string year)
        {
            try
            {
                Dictionary<string, int> GemDict = new Dictionary<string, int>();
                string looseReport = "";
                string studsReport = "";


                IDbConnection cn = MyDB.GetSqlConnection();
                IDbCommand command = MyDB.GetSqlCommand();
                command.Connection = cn;
                command.CommandType = CommandType.Text;
                // There is no DISTINCT here, so a stone measured several times returns several
                // rows. GemDict keeps the first of them, and SQL sets no order among rows that
                // share a DiamondCode.
                command.CommandText = @"SELECT LP.[DiamondCode], G.StoneNumber, LP.Weight, LP.TotalNumSpots, LP.ImgCENTER, G.ShapeCategoryName, LP.Mounted
                                    FROM [LightPerformance]  as LP
                                    left join Fendevos as G on G.DiamondCode = LP.DiamondCode
                                    where LP.[DateCreated] >= @StartDate and LP.[DateCreated] <= @endDate
                                    Order by LP.[DiamondCode]";
                cn.Open();
                if (year == "2023")
                {
                    command.Parameters.Add(new SqlParameter("@StartDate", "2023-01-01"));
                    command.Parameters.Add(new SqlParameter("@endDate", "2023-12-31"));
                } else if (year == "2024")
                {
                    command.Parameters.Add(new SqlParameter("@StartDate", "2024-01-01"));
                    command.Parameters.Add(new SqlParameter("@endDate", "2024-12-31"));
                }
                IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                string strSN = "";
                string strGPID = "";


                looseReport = "stock#,GP ID,LightReturnScale" + Environment.NewLine;
                while (reader.Read())
                {
                    try
                    {
                        strSN = reader["StoneNumber"].ToString();
                        strGPID = reader["DiamondCode"].ToString();
                        if (GemDict.ContainsKey(strGPID))
                            continue;
                        GemDict.Add(strGPID, 0);
                        // A missing category becomes "", which GetGNLightReturnScore grades with
                        // its last fallback thresholds. A missing weight becomes 0 and a missing
                        // mounted flag becomes false, so neither causes any threshold scaling.
                        string ShapeCatName = reader["ShapeCategoryName"] == DBNull.Value? "": reader["ShapeCategoryName"].ToString();
                        decimal Weight = reader["Weight"] == DBNull.Value ? 0 : decimal.Parse(reader["Weight"].ToString());
                        bool Mounted = reader["Mounted"] == DBNull.Value ? false: bool.Parse(reader["Mounted"].ToString());
                        // A null image throws on this cast; the row catch logs the ID and skips
                        // the stone.
                        byte[] imageBytes = (byte[])reader["ImgCENTER"];
                        // The stored bytes begin with a prefix as long as
                        // ConfigManager.BitmapExtraBytes, and the stream covers only what follows
                        // it. For example, 1,000 stored bytes and a 16-byte prefix give a 984-byte
                        // image.
                        MemoryStream ms = new MemoryStream(imageBytes, ConfigManager.BitmapExtraBytes.Length, imageBytes.Length- ConfigManager.BitmapExtraBytes.Length);
                        Bitmap bitmap = new Bitmap(ms);            
                        int totalNumSpots = 0;
                        int totalBrightness = 0;
                        // Fills both counters by reference; only the spot count feeds the grade.
                        ALRELIA.GP.gpIsiDevice.LPManager.CalculateScores_BLOB(bitmap, ref totalNumSpots, ref totalBrightness);

                        // This grade is used only if the stone lands in the loose branch; stud
                        // pairs still get their grade from get_average_LR.
                        string strDataLine = "," + GetGNLightReturnScore(totalNumSpots, ShapeCatName, Mounted, Weight);
                        string StoneAlphabet = System.Text.RegularExpressions.Regex.Match(strSN.ToUpper(), @"^[A-Z]").Value;
                        int prefixIndex = -1;
                        int lIndex = -1;
                        prefixIndex = strSN.IndexOf("280-");
                        lIndex = strSN.IndexOf("L");
                        if (prefixIndex == -1)
                            prefixIndex = strSN.IndexOf("190-");
                        if (lIndex == 0)
                            strDataLine = ",,";
                        if (StoneAlphabet.Length > 0 || prefixIndex == 0)
                        {
                            looseReport += strSN + "," + strGPID
                                + strDataLine + Environment.NewLine;
                        }
                        else
                        {
                            string[] splittedStock = strSN.Split('-');
                            strSN = splittedStock[0].Trim();
                            string alternativeGPID = "";
                            int Suffix = 0;
                            int.TryParse(splittedStock[1], out Suffix);
                            if (Suffix == 0)
                            {
                                continue;
                            }
                            if (Suffix > 1)
                                alternativeGPID = GetGPID(strSN + "-1");
                            else
                                alternativeGPID = GetGPID(strSN + "-2");
                            if (GemDict.ContainsKey(alternativeGPID))
                                continue;
                            GemDict.Add(alternativeGPID, 0);
                            string avgDataScale = get_average_LR(strGPID, alternativeGPID);
                            if (lIndex == 0)
                                avgDataScale = ",,";

                            studsReport +=
                                   strSN + "," + strGPID + "," + avgDataScale + "," + alternativeGPID + "," + avgDataScale
                                    + Environment.NewLine;

                        }
                            // The bitmap and its stream are released together after the line is
                            // built, because a Bitmap needs its source stream open while it is in
                            // use.
                            GC.Collect();
                            ms.Dispose();
                            bitmap.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // Logs which stone was skipped, followed by the exception details.
                        ALRELIA.GP.gpConfig.Logging.LogMessage("Skiping Records in Report: " + strGPID);
                        Logging.LogException(ex);
                    }
                }
                reader.Close();
                // File names carry the year argument, so reports for different years sit side by
                // side and a rerun of one year replaces only its own files.
                string looseReportPath = @"C:\\Temp\\FendevoIDLoose_Year" + year + ".csv";
                string studsReportPath = @"C:\\Temp\\FendevoIDStuds_Year" + year + ".csv";
                if (File.Exists(looseReportPath))
                    File.Delete(looseReportPath);
                if (File.Exists(studsReportPath))
                    File.Delete(studsReportPath);
                File.WriteAllText(looseReportPath, looseReport);
                File.WriteAllText(studsReportPath, studsReport);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                MessageBox.Show("Error Occured while generatin Report. \n Error Messafge is: " + ex.Message + "\n Trace: " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Lists stones whose DiamondCode contains "GN" and that were created in the last five
        /// years. Each loose stone's data line comes from get_LP_dataForReport. There is no per-row
        /// catch, so an exception other than a bad suffix ends the whole report with only a log
        /// entry.
        /// </summary>
        public static void GetGN01FullReport()
        {
            try
            {
                Dictionary<string, int> GemDict = new Dictionary<string, int>();
                string looseReport = "";
                string studsReport = "";


                IDbConnection cn = MyDB.GetSqlConnection();
                IDbCommand command = MyDB.GetSqlCommand();
                command.Connection = cn;
                command.CommandType = CommandType.Text;
                command.CommandText = @"SELECT [StoneNumber]
                                      ,[DiamondCode]
                                FROM [Fendevos] where DiamondCode like '%GN%'
                                and [DateCreated] > @StartDate
                                Order by [DiamondCode]";
                cn.Open();
                // The start is exclusive here (>), and the cut-off keeps the current time of day.
                command.Parameters.Add(new SqlParameter("@StartDate", DateTime.Now.AddYears(-5)));
                IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                string strSN = "";
                string strGPID = "";
                while (reader.Read())
                {
                    strSN = reader["StoneNumber"].ToString();
                    strGPID = reader["DiamondCode"].ToString();
                    if (GemDict.ContainsKey(strGPID))
                        continue;
                    GemDict.Add(strGPID, 0);
                    // Fetched before the branch, so stud stones also make this lookup even though
                    // only loose lines use its result.
                    string strDataLine = get_LP_dataForReport(strGPID);
                    string StoneAlphabet = System.Text.RegularExpressions.Regex.Match(strSN.ToUpper(), @"^[A-Z]").Value;
                    // Same loose rule as the other reports, but without the "L" check, so stock
                    // numbers starting with L keep their data line.
                    int prefixIndex = strSN.IndexOf("280-");
                    if (prefixIndex == -1)
                    {
                        prefixIndex = strSN.IndexOf("190-");
                    }
                    if (StoneAlphabet.Length > 0 || prefixIndex == 0)
                    {
                        looseReport += strSN + "," + strGPID
                            + strDataLine + Environment.NewLine;
                    }
                    else
                    {
                        string[] splittedStock = strSN.Split('-');
                        strSN = splittedStock[0].Trim();
                        string alternativeGPID = "";
                        int Suffix = 0;
                        // A non-numeric suffix, or a stock number with no hyphen at all, throws
                        // here and the stone is skipped. "12345-0" parses as 0, is not skipped,
                        // and pairs with "12345-2".
                        try
                        {
                            Suffix = int.Parse(splittedStock[1]);
                        }
                        catch (Exception ex)
                        {
                            Suffix = 0;
                            continue;
                        }
                        if (Suffix > 1)
                        {
                            alternativeGPID = GetGPID(strSN + "-1");
                        }
                        else
                        {
                            alternativeGPID = GetGPID(strSN + "-2");
                        }
                        if (GemDict.ContainsKey(alternativeGPID))
                            continue;
                        GemDict.Add(alternativeGPID, 0);
                        string avgDataScale = get_average_LR(strGPID, alternativeGPID);
                        studsReport +=
                               strSN + "," + strGPID + "," + avgDataScale + "," + alternativeGPID + "," + avgDataScale
                                + Environment.NewLine;

                    }
                }
                reader.Close();
                // Same file names as GetGN01Report, so whichever of the two runs last on a given
                // day leaves its files in place.
                string looseReportPath = @"C:\\Temp\\FendevoIDLoose" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".csv";
                string studsReportPath = @"C:\\Temp\\FendevoIDStuds" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".csv";
                if (File.Exists(looseReportPath))
                {
                    File.Delete(looseReportPath);
                }
                if (File.Exists(studsReportPath))
                {
                    File.Delete(studsReportPath);
                }
                File.WriteAllText(looseReportPath, looseReport);
                File.WriteAllText(studsReportPath, studsReport);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }

        }

        /// <summary>
        /// Maps a spot count to EXCELLENT, VERY GOOD, GOOD or FAIR by comparing it with the EX, VG
        /// and G thresholds for the shape category. Each threshold is scaled by one weight or
        /// mounting factor first. Returns "" if anything throws, for example on a null category.
        /// </summary>
        public static string GetGNLightReturnScore(int TotalNumSpots, string ShapeCatName, bool Mounted, decimal Weight)
        {
            string LightReturnScore = "";
            try
            {

                double LR_GNEx = 0;
                double LR_GNVg = 0;
                double LR_GNG = 0;
                // Matching ignores case. PRINCESS uses the Fancy set, CUSHION uses Fancy2, and
                // every other value, "" included, uses Fancy3.
                if (ShapeCatName.ToUpper() == "ROUND")
                {
                    LR_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Round_EX;
                    LR_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Round_VG;
                    LR_GNG = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Round_G;
                }

                else if (ShapeCatName.ToUpper() == "PRINCESS")
                {
                    LR_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy_EX;
                    LR_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy_VG;
                    LR_GNG = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy_G;
                }
                else if (ShapeCatName.ToUpper() == "CUSHION")
                {
                    LR_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy2_EX;
                    LR_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy2_VG;
                    LR_GNG = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy2_G;
                }
                else
                {
                    LR_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy3_EX;
                    LR_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy3_VG;
                    LR_GNG = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy3_G;
                }


                // Mounted stones take MountedAdjustmentFactor whatever their weight, so a mounted
                // stone of weight 12 does not get 0.58. Unmounted stones under 2, including a
                // weight of 0 from missing data, keep the unscaled thresholds.
                if (Mounted || (Weight >= 2 && Weight < 4))
                {
                    LR_GNEx *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    LR_GNVg *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    LR_GNG *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                }
                else if (Weight >= 4 && Weight < 6)
                {
                    // Each band lowers all three thresholds by the same factor; weight 5 turns an
                    // EX threshold of 200 into 164.
                    LR_GNEx *= 0.82;
                    LR_GNVg *= 0.82;
                    LR_GNG *= 0.82;
                }
                else if (Weight >= 6 && Weight < 8)
                {
                    LR_GNEx *= 0.74;
                    LR_GNVg *= 0.74;
                    LR_GNG *= 0.74;
                }
                else if (Weight >= 8 && Weight < 10)
                {
                    LR_GNEx *= 0.66;
                    LR_GNVg *= 0.66;
                    LR_GNG *= 0.66;
                }
                else if (Weight >= 10 && Weight < 15)
                {
                    LR_GNEx *= 0.58;
                    LR_GNVg *= 0.58;
                    LR_GNG *= 0.58;
                }
                else if (Weight >= 15)
                {
                    LR_GNEx *= 0.50;
                    LR_GNVg *= 0.50;
                    LR_GNG *= 0.50;
                }

                // Checked from the highest grade down with >=, so a count exactly on a threshold
                // earns that grade. With scaled thresholds 164, 120 and 80, a count of 130 gives
                // VERY GOOD.
                if (TotalNumSpots >= LR_GNEx)
                    LightReturnScore = "EXCELLENT";
                else if (TotalNumSpots >= LR_GNVg)
                    LightReturnScore = "VERY GOOD";
                else if (TotalNumSpots >= LR_GNG)
                    LightReturnScore = "GOOD";
                else
                    LightReturnScore = "FAIR";
            }
            catch (Exception ex)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(ex);
            }
            return LightReturnScore;
        }

        /// <summary>
        /// Grades a stud pair. It reads shape, NbNeurons and Weight for the first code, then
        /// NbNeurons and Weight for the second with the same command, and averages the two stones.
        /// The average neuron count is graded as in GetGNLightReturnScore, but with no mounted
        /// input. Returns "" on any exception.
        /// </summary>
        public static string get_average_LR(string DiamondCode, string DiamondCode2)
        {
            string Result = "";
            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            try
            {
                command.Connection = cn;
                command.CommandType = CommandType.Text;
                // The inner join returns nothing for a code with no Fendevos row, and only the
                // first row read for each code is used.
                command.CommandText = @"SELECT l.[ShapeName]
                                                      ,g.[NbNeurons]
                                                      ,l.[TotalBrightness]
                                                      ,l.[RotationalSymScore]
                                                      ,l.[StoneNumber]
                                                      ,g.[Weight]
                                                FROM [LightPerformance] as l
                                                Inner join [Fendevos] as g on g.[DiamondCode] = l.[DiamondCode]               
                                                WHERE g.[DiamondCode] = @DiamondCode";
                // A single parameter object is reused for both codes; only its Value changes
                // between the two reads. Null codes are sent as empty strings.
                IDbDataParameter codeParameter = command.CreateParameter();
                codeParameter.ParameterName = "@DiamondCode";
                codeParameter.Value = DiamondCode ?? "";
                command.Parameters.Add(codeParameter);
                string shapename = "";
                int nb_neurons = 0;
                double weight = 0;


                int nb_neurons2 = 0;
                double weight2 = 0;
                cn.Open();

                IDataReader reader = command.ExecuteReader();
                double weight_avg = 0;
                int NbNeurons_avg = 0;
                // When a code returns no row, its values stay 0. For the first code shapename also
                // stays "", so the Fancy3 thresholds apply.
                if (reader.Read())
                {
                    shapename = reader["ShapeName"].ToString();
                    // A null NbNeurons or Weight reads as "" and fails to parse, so the whole
                    // method returns "".
                    nb_neurons = int.Parse(reader["NbNeurons"].ToString());
                    weight = double.Parse(reader["Weight"].ToString());
                }
                reader.Close();
                // The first reader must be closed before the command runs again, because it was
                // opened without CloseConnection on a connection that stays open for the second
                // read.
                codeParameter.Value = DiamondCode2 ?? "";
                IDataReader reader2 = command.ExecuteReader();
                if (reader2.Read())
                {
                    nb_neurons2 = int.Parse(reader2["NbNeurons"].ToString());
                    weight2 = double.Parse(reader2["Weight"].ToString());
                }
                reader2.Close();

                // The halves are added together; with a missing partner, a weight of 3 becomes
                // 1.5, below every scaling band.
                weight_avg = (weight / 2) + (weight2 / 2);
                // Integer halves drop remainders: 7 and 9 give 3 + 4 = 7, and 101 and 99 give 50 +
                // 49 = 99.
                NbNeurons_avg = (nb_neurons / 2) + (nb_neurons2 / 2);
                double LR_GNEx = 0;
                double LR_GNVg = 0;
                double LR_GNG = 0;
                double OS_GNEx = 0;
                double OS_GNVg = 0;
                double OS_GNG = 0;
                double S_GNEx = 0;
                double S_GNVg = 0;
                double S_GNG = 0;
                string LightReturnScore = "";
                // Same shape selection as GetGNLightReturnScore, but on ShapeName rather than
                // ShapeCategoryName, and only the first code's shape counts.
                if (shapename.ToUpper() == "ROUND")
                {
                    OS_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Round_EX;
                    OS_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Round_VG;
                    OS_GNG = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Round_G;
                    LR_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Round_EX;
                    LR_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Round_VG;
                    LR_GNG = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Round_G;
                    S_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Round_EX;
                    S_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Round_VG;
                    S_GNG = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Round_G;
                }

                else if (shapename.ToUpper() == "PRINCESS")
                {
                    OS_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy_EX;
                    OS_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy_VG;
                    OS_GNG = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy_G;
                    LR_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy_EX;
                    LR_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy_VG;
                    LR_GNG = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy_G;
                    S_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy_EX;
                    S_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy_VG;
                    S_GNG = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy_G;
                }
                else if (shapename.ToUpper() == "CUSHION")
                {
                    OS_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy2_EX;
                    OS_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy2_VG;
                    OS_GNG = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy2_G;
                    LR_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy2_EX;
                    LR_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy2_VG;
                    LR_GNG = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy2_G;
                    S_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy2_EX;
                    S_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy2_VG;
                    S_GNG = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy2_G;
                }
                else
                {
                    OS_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy3_EX;
                    OS_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy3_VG;
                    OS_GNG = ALRELIA.GP.gpConfig.Settings.LP_Optical_Symmetry_Fancy3_G;
                    LR_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy3_EX;
                    LR_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy3_VG;
                    LR_GNG = ALRELIA.GP.gpConfig.Settings.LP_Light_Return_Fancy3_G;
                    S_GNEx = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy3_EX;
                    S_GNVg = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy3_VG;
                    S_GNG = ALRELIA.GP.gpConfig.Settings.LP_Scintillation_Fancy3_G;
                }



                // The 2-to-4 band takes MountedAdjustmentFactor by weight alone; weights 4.2 and
                // 3.6 average 3.9 and use that factor. Averages under 2 keep the unscaled
                // thresholds.
                if (weight_avg >= 2 && weight_avg < 4)
                {
                    OS_GNEx *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    OS_GNVg *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    OS_GNG *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    LR_GNEx *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    LR_GNVg *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    LR_GNG *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    S_GNEx *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    S_GNVg *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                    S_GNG *= ALRELIA.GP.gpConfig.Settings.MountedAdjustmentFactor;
                }
                else if (weight_avg >= 4 && weight_avg < 6)
                {
                    OS_GNEx *= 0.82;
                    OS_GNVg *= 0.82;
                    OS_GNG *= 0.82;
                    LR_GNEx *= 0.82;
                    LR_GNVg *= 0.82;
                    LR_GNG *= 0.82;
                    S_GNEx *= 0.82;
                    S_GNVg *= 0.82;
                    S_GNG *= 0.82;
                }
                else if (weight_avg >= 6 && weight_avg < 8)
                {
                    OS_GNEx *= 0.74;
                    OS_GNVg *= 0.74;
                    OS_GNG *= 0.74;
                    LR_GNEx *= 0.74;
                    LR_GNVg *= 0.74;
                    LR_GNG *= 0.74;
                    S_GNEx *= 0.74;
                    S_GNVg *= 0.74;
                    S_GNG *= 0.74;
                }
                else if (weight_avg >= 8 && weight_avg < 10)
                {
                    OS_GNEx *= 0.66;
                    OS_GNVg *= 0.66;
                    OS_GNG *= 0.66;
                    LR_GNEx *= 0.66;
                    LR_GNVg *= 0.66;
                    LR_GNG *= 0.66;
                    S_GNEx *= 0.66;
                    S_GNVg *= 0.66;
                    S_GNG *= 0.66;
                }
                else if (weight_avg >= 10 && weight_avg < 15)
                {
                    OS_GNEx *= 0.58;
                    OS_GNVg *= 0.58;
                    OS_GNG *= 0.58;
                    LR_GNEx *= 0.58;
                    LR_GNVg *= 0.58;
                    LR_GNG *= 0.58;
                    S_GNEx *= 0.58;
                    S_GNVg *= 0.58;
                    S_GNG *= 0.58;
                }
                else if (weight_avg >= 15)
                {
                    OS_GNEx *= 0.50;
                    OS_GNVg *= 0.50;
                    OS_GNG *= 0.50;
                    LR_GNEx *= 0.50;
                    LR_GNVg *= 0.50;
                    LR_GNG *= 0.50;
                    S_GNEx *= 0.50;
                    S_GNVg *= 0.50;
                    S_GNG *= 0.50;
                }

                // Same top-down comparison as GetGNLightReturnScore, applied to the integer neuron
                // average.
                if (NbNeurons_avg >= LR_GNEx)
                    LightReturnScore = "EXCELLENT";
                else if (NbNeurons_avg >= LR_GNVg)
                    LightReturnScore = "VERY GOOD";
                else if (NbNeurons_avg >= LR_GNG)
                    LightReturnScore = "GOOD";
                else
                    LightReturnScore = "FAIR";
                Result = LightReturnScore;
            }
            catch (Exception ex)
            {
                Result = "";
            }
            // Runs after success or after a caught exception, closing the connection the two
            // readers left open.
            cn.Close();
            return Result;
        }
        /// <summary>
        /// Label for the active database. The Standard edition gets fixed text. Other editions show
        /// the server from a new connection's DataSource, which is read without opening it. The
        /// cast throws if that connection is not a SqlConnection.
        /// </summary>
        public static string GetProviderTitle()
        {
            if (ALRELIA.GP.Common.Config.Edition == "Standard")
                return "DB: Fendevo";
            return "DB: " + (((SqlConnection)MyDB.GetSqlConnection()).DataSource);
           
        }

        public static List<string> ReadActiveShapesName()
        {
            List<string> shapes = new List<string>();
            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = cn;
            command.CommandType = CommandType.Text;
            // DISTINCT applies to name and flag together, so a shape with both active and inactive
            // rows comes back twice and only the active row is kept. A shape with only inactive
            // rows is left out, and names come back sorted.
            command.CommandText = @"SELECT distinct(ShapeName),[IsActive]
                                FROM [Fendevos]
                                Order by ShapeName ";
            cn.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            while (reader.Read())
            {
                // Direct casts throw on a null IsActive or ShapeName; with no catch here, the
                // exception reaches the caller.
                if ((bool)reader["IsActive"])
                {
                    shapes.Add((string)reader["ShapeName"]);
                }
            }
            // Closing the reader also closes the connection, because it was opened with
            // CloseConnection.
            reader.Close();
            return shapes;
        }

        public static List<string> ReadActiveShapesCatergory()
        {
            List<string> shapes = new List<string>();
            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = cn;
            command.CommandType = CommandType.Text;
            // Same active-only rule as ReadActiveShapesName, applied to ShapeCategoryName.
            command.CommandText = @"SELECT distinct(ShapeCategoryName),[IsActive]
                                FROM [Fendevos]
                                Order by ShapeCategoryName ";
            cn.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            while (reader.Read())
            {
                if ((bool)reader["IsActive"])
                {
                    shapes.Add((string)reader["ShapeCategoryName"]);
                }
            }
            reader.Close();
            return shapes;
        }

        public static List<string> ReadAllShapesCatergory()
        {
            List<string> shapes = new List<string>();
            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = cn;
            command.CommandType = CommandType.Text;
            // Reads categories from Thresholds with no active filter, so every category present
            // there is returned, sorted. A null name throws on the string cast.
            command.CommandText = @"SELECT distinct(ShapeCategoryName)
                                FROM [Thresholds]
                                Order by ShapeCategoryName ";
            cn.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            while (reader.Read())
            {
                shapes.Add((string)reader["ShapeCategoryName"]);
            }
            reader.Close();
            return shapes;
        }
    }
}
