/*
 * Saves one light performance scan, builds its grade labels and looks up stored stone, shape and
 * simulant data, all through connections and commands obtained from MyDB. saveLPData writes the
 * scan and its nine direction images to the local LightPerformance table, sends the same image
 * bytes to a web service for most location codes, and then, for two location codes, calls SynGPLP
 * to fill in grade and score columns on the rows it just wrote. Each stored image is a BMP file
 * preceded by ConfigManager.BitmapExtraBytes, and LP_data_convertion relies on that same layout
 * when it reads rows back, converts every image to 1bpp and writes it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.Logic.Managers.WS;


namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        #region Light Performance Data methods
        /// <summary>
        /// Inserts the scan locally first, so any failure there stops the web save and the grade
        /// update. The web save follows, and the grade update comes last. Errors raised inside the
        /// try are shown in a message box and then rethrown, except for one location code where
        /// they stop there.
        /// </summary>
        public static void saveLPData(LPData data)
        {
            try
            {
                // The stone number is read with getStoneInfoNum for this log line but with
                // getStoneInfoText for the insert parameter below.
                Logging.LogMessage("Start Saving LPData: " + data.getStoneInfoNum("StoneNumber"));

                // Looks up an earlier scan of the same diamond code, which can be null when this
                // stone has no stored scan yet.
                LPData dataBest = getLPData(data.getStoneInfoText("DiamondCode"));
                if (dataBest != null)
                {
                    //comparing spot numbers and total spot numbers
                    double totalSpotRatio = (double)data.getTotalNumSpots() / (double)dataBest.getTotalNumSpots();
                    double centerSpotRatio = (double)LPManager.getCenterImgSpots(data) / (double)LPManager.getCenterImgSpots(dataBest);
                    double rotationalSymRatio = (double)data.getTotalNumSpots() / (double)dataBest.getTotalNumSpots();
                    if ((totalSpotRatio < 1.0) || (centerSpotRatio < 1.0) || (rotationalSymRatio < 1.0))
                    {
                        if ((totalSpotRatio > 0.85) && (centerSpotRatio > 0.85) && (rotationalSymRatio > 0.85))
                        {
                        }
                        else
                        {
                        }
                    }
                    else
                    {
                    }
                }


                //Insert scan into local database
                IDbConnection dataconnection = MyDB.GetSqlConnection();
                // The connection is only created here and is opened after all parameters and
                // images are ready, so an image encoding error never leaves it open.
                IDbCommand dbcommand = MyDB.GetSqlCommand();
                dbcommand.Connection = dataconnection;
                dbcommand.CommandType = CommandType.Text;
                // The @CreatedOn parameter fills the DateCreated column; every other parameter has
                // the same name as its column.
                dbcommand.CommandText = @"INSERT INTO [LightPerformance]
                    ([StoneNumber]
                    ,[ShapeName]
                    ,[DateCreated]
                    ,[CreatedBy]
                    ,[DeviceName]
                    ,[LaserLevel]
                    ,[TotalNumSpots]
                    ,[TotalBrightness]
                    ,[RotationalSymScore]
                    ,[ImgCENTER]
                    ,[ImgTR]
                    ,[ImgMR]
                    ,[ImgBR]
                    ,[ImgBC]
                    ,[ImgBL]
                    ,[ImgML]
                    ,[ImgTL]
                    ,[ImgTC]
                    ,[Mounted]
                    ,[Printed]
                    ,[DiamondCode])
                VALUES
                    (@StoneNumber
                    ,@ShapeName
                    ,@CreatedOn
                    ,@CreatedBy
                    ,@DeviceName
                    ,@LaserLevel
                    ,@TotalNumSpots
                    ,@TotalBrightness
                    ,@RotationalSymScore
                    ,@ImgCENTER
                    ,@ImgTR
                    ,@ImgMR
                    ,@ImgBR
                    ,@ImgBC
                    ,@ImgBL
                    ,@ImgML
                    ,@ImgTL
                    ,@ImgTC
                    ,@Mounted
                    ,@Printed
                    ,@DiamondCode)";

                //add the data to the command
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", data.getStoneInfoText("DiamondCode")));
                // Stone number, shape name and diamond code come from the scan's text stone info,
                // so they are stored as text even if the stone number is numeric.
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", data.getStoneInfoText("StoneNumber")));
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ShapeName", data.getStoneInfoText("ShapeName")));
                // Needs a logged-in user; if ContextManager.CurrentUser is null the resulting
                // exception goes to the catch below and nothing is inserted.
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", ContextManager.CurrentUser.LoginName));
                // The scanner's serial number is stored in the DeviceName column, and the current
                // Settings.PowerLevel is stored as the laser level.
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@DeviceName", ScannerManager.ScannerSerialNumber));
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@LaserLevel", Settings.PowerLevel));
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@TotalNumSpots", data.getTotalNumSpots()));
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@TotalBrightness", data.getTotalBrightness()));
                // The symmetry score is converted to decimal before binding. LP_data_convertion
                // later reads it back as a decimal and matches on it exactly.
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@RotationalSymScore", Convert.ToDecimal(data.getRotationalSymScore())));
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@Mounted", data.getMounted()));
                // New scans are always stored as not printed.
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@Printed", false));
                // Uses local time, not UTC; the web record below takes its own DateTime.Now, so
                // the two timestamps can differ slightly.
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@CreatedOn", DateTime.Now));

                //Add the stored images for the 8 locations
                byte[] imgCENTER = null;
                // Each direction follows the same steps. The raw image is saved as a BMP into
                // memory, then copied into an array that starts with
                // ConfigManager.BitmapExtraBytes. For example, a 20-byte prefix and a 5000-byte
                // BMP give a 5020-byte array with the BMP starting at index 20.
                MemoryStream centerStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.CENTER).Save(centerStream, ImageFormat.Bmp);
                // The array size is the prefix length plus the stream length. The cast to int
                // limits one image to int.MaxValue bytes.
                imgCENTER = new byte[ConfigManager.BitmapExtraBytes.Length + (int)centerStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgCENTER, 0);
                // ToArray copies only the bytes written to the stream, so the array is filled
                // exactly, with no spare bytes at the end.
                centerStream.ToArray().CopyTo(imgCENTER, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgCENTER", imgCENTER));

                // Top-right image, with the same prefix and BMP layout as the center image.
                byte[] imgTR = null;
                MemoryStream trStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.TR).Save(trStream, ImageFormat.Bmp);
                imgTR = new byte[ConfigManager.BitmapExtraBytes.Length + (int)trStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgTR, 0);
                trStream.ToArray().CopyTo(imgTR, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgTR", imgTR));

                // Middle-right image, same layout.
                byte[] imgMR = null;
                MemoryStream mrStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.MR).Save(mrStream, ImageFormat.Bmp);
                imgMR = new byte[ConfigManager.BitmapExtraBytes.Length + (int)mrStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgMR, 0);
                mrStream.ToArray().CopyTo(imgMR, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgMR", imgMR));

                // Bottom-right image, same layout.
                byte[] imgBR = null;
                MemoryStream brStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.BR).Save(brStream, ImageFormat.Bmp);
                imgBR = new byte[ConfigManager.BitmapExtraBytes.Length + (int)brStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgBR, 0);
                brStream.ToArray().CopyTo(imgBR, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgBR", imgBR));

                // Bottom-center image, same layout.
                byte[] imgBC = null;
                MemoryStream bcStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.BC).Save(bcStream, ImageFormat.Bmp);
                imgBC = new byte[ConfigManager.BitmapExtraBytes.Length + (int)bcStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgBC, 0);
                bcStream.ToArray().CopyTo(imgBC, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgBC", imgBC));

                // Bottom-left image, same layout.
                byte[] imgBL = null;
                MemoryStream blStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.BL).Save(blStream, ImageFormat.Bmp);
                imgBL = new byte[ConfigManager.BitmapExtraBytes.Length + (int)blStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgBL, 0);
                blStream.ToArray().CopyTo(imgBL, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgBL", imgBL));

                // Middle-left image, same layout.
                byte[] imgML = null;
                MemoryStream mlStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.ML).Save(mlStream, ImageFormat.Bmp);
                imgML = new byte[ConfigManager.BitmapExtraBytes.Length + (int)mlStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgML, 0);
                mlStream.ToArray().CopyTo(imgML, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgML", imgML));

                // Top-left image, same layout.
                byte[] imgTL = null;
                MemoryStream tlStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.TL).Save(tlStream, ImageFormat.Bmp);
                imgTL = new byte[ConfigManager.BitmapExtraBytes.Length + (int)tlStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgTL, 0);
                tlStream.ToArray().CopyTo(imgTL, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgTL", imgTL));

                // Top-center image, same layout. With the center this makes nine images, one per
                // Direction value used here.
                byte[] imgTC = null;
                MemoryStream tcStream = new MemoryStream();
                data.getRawImage((Int32)ScannerManager.Direction.TC).Save(tcStream, ImageFormat.Bmp);
                imgTC = new byte[ConfigManager.BitmapExtraBytes.Length + (int)tcStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgTC, 0);
                tcStream.ToArray().CopyTo(imgTC, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgTC", imgTC));

                // The finally block closes the connection even when the insert throws. The
                // exception still reaches the outer catch, so the web save is skipped.
                dataconnection.Open();
                try
                {
                    // Runs the insert, which adds a new row each time it is called.
                    dbcommand.ExecuteNonQuery();
                }
                finally
                {
                    // Closes the connection whether or not the insert succeeded.
                    dataconnection.Close();
                }

                ////insert scan to web service
                Web.FendevoServer.LightPerformanceInfo lpInfoWS = new ALRELIA.GP.Web.FendevoServer.LightPerformanceInfo();
                // Builds the web service record from the same prefixed byte arrays that were
                // inserted locally, so both stores hold identical image bytes.
                lpInfoWS.DiamondCode = data.getStoneInfoText("DiamondCode");
                lpInfoWS.DateCreated = DateTime.Now;
                lpInfoWS.Mounted = data.getMounted();
                lpInfoWS.Printed = false;
                // Not printed is shown by Printed false together with DateTime.MinValue as the
                // print date.
                lpInfoWS.DatePrinted = DateTime.MinValue;
                lpInfoWS.ImgCenter = imgCENTER;
                lpInfoWS.ImgTR = imgTR;
                lpInfoWS.ImgMR = imgMR;
                lpInfoWS.ImgBR = imgBR;
                lpInfoWS.ImgBC = imgBC;
                lpInfoWS.ImgBL = imgBL;
                lpInfoWS.ImgML = imgML;
                lpInfoWS.ImgTL = imgTL;
                lpInfoWS.ImgTC = imgTC;

                // Only the two listed location codes skip the web save. The comparison is exact
                // and case-sensitive, so any other value, including null, sends the record.
                if (ALRELIA.GP.Common.Config.LocationCode != "VKJ1" && ALRELIA.GP.Common.Config.LocationCode != "FBI1")
                    WSManager.SaveLightPerformance(lpInfoWS);

                // --- Second Update Score Field in Light Peroformance TAble of local DB
                data.UpdateScales();
                string LP_TotalLightReturn = data.getTotalNumSpots().ToString();
                string LP_TotalScintillationScore = data.getTotalBrightness().ToString();
                // The symmetry score is formatted with five decimal places using the current
                // culture. For example, 0.9876543 becomes "0.98765".
                string LP_TotalSymScore = data.getRotationalSymScore().ToString("0.00000");

                // Only these two location codes write grades back to the row just inserted, and
                // both make the same call. All other locations leave the grade columns as they
                // are.
                if (ALRELIA.GP.Common.Config.LocationCode == "NY02")
                    SynGPLP(data.getStoneInfoText("StoneNumber"),
                        data.OpticalSymmetryScale, data.ScintillationScale,
                        data.LightReturnScale, LP_TotalLightReturn,
                        LP_TotalScintillationScore, LP_TotalSymScore);
                else if (ALRELIA.GP.Common.Config.LocationCode == "GCS1")
                    SynGPLP(data.getStoneInfoText("StoneNumber"),
                    data.OpticalSymmetryScale, data.ScintillationScale,
                    data.LightReturnScale, LP_TotalLightReturn,
                    LP_TotalScintillationScore, LP_TotalSymScore);

                // Reached only when the insert, the web save and any grade update all finished
                // without throwing.
                Logging.LogMessage("Jordan: LP Data updated to DB.");
            }
            catch (Exception error)
            {
                //dataManager behavior on local database connection failure
                MessageBox.Show("Not able to save LP DATA: " + error.Message + error.StackTrace);
                // The message box has already shown the error and its stack trace. For this one
                // location code the error stops here; for every other location it is rethrown to
                // the caller.
                if (ALRELIA.GP.Common.Config.LocationCode == "GIL1")
                {
                }
                else
                {
                    // Rethrows the caught exception to the caller.
                    throw error;
                }
            }
        }


        // Add data to light Iputs in new Database
        public static void SynGPLP(string barcode, string OpticalSymmetryScale, string ScintillationScale, string LightReturnScale, string LP_TotalLightReturn, string LP_TotalScintillationScore, string LP_TotalSymScore)
        {
            // Checks that the stone number and the three grade labels are all non-empty. The two
            // total scores are not checked. A null argument throws at the first .Length it reaches
            // instead of showing this warning.
            if (barcode.Length == 0 || OpticalSymmetryScale.Length == 0 || ScintillationScale.Length == 0 || LightReturnScale.Length == 0)
            {
                // Warns the user and returns without touching the database, so the grade columns
                // stay as they were.
                System.Windows.Forms.MessageBox.Show("Not able to Calculate Optical brilliance and Optical symmetry Grade. \n  Stone Number: " + barcode + " OpticalSymmetryScale: " + OpticalSymmetryScale.ToString() + " ScintillationScale: " + ScintillationScale + " LightReturnScale: " + LightReturnScale
                                                      + "\n please Contact Fendevo adminstration. ", "Warning !", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }



            // Turns upper-case grade labels into title case, for example "VERY GOOD" into "Very
            // Good". Matching is exact, so any other label, including one already in title case,
            // is stored as passed.
            if (OpticalSymmetryScale == "EXCELLENT")
                OpticalSymmetryScale = "Excellent";
            else if (OpticalSymmetryScale == "VERY GOOD")
                OpticalSymmetryScale = "Very Good";
            else if (OpticalSymmetryScale == "GOOD")
                OpticalSymmetryScale = "Good";
            else if (OpticalSymmetryScale == "FAIR")
                OpticalSymmetryScale = "Fair";
            else if (OpticalSymmetryScale == "POOR")
                OpticalSymmetryScale = "Poor";

            // Same title-case mapping for the scintillation label.
            if (ScintillationScale == "EXCELLENT")
                ScintillationScale = "Excellent";
            else if (ScintillationScale == "VERY GOOD")
                ScintillationScale = "Very Good";
            else if (ScintillationScale == "GOOD")
                ScintillationScale = "Good";
            else if (ScintillationScale == "FAIR")
                ScintillationScale = "Fair";
            else if (ScintillationScale == "POOR")
                ScintillationScale = "Poor";

            // Same title-case mapping for the light return label, which is stored in the
            // LP_BrillGrade column.
            if (LightReturnScale == "EXCELLENT")
                LightReturnScale = "Excellent";
            else if (LightReturnScale == "VERY GOOD")
                LightReturnScale = "Very Good";
            else if (LightReturnScale == "GOOD")
                LightReturnScale = "Good";
            else if (LightReturnScale == "FAIR")
                LightReturnScale = "Fair";
            else if (LightReturnScale == "POOR")
                LightReturnScale = "Poor";

            // The connection is opened before the try, so a failure to open goes to the caller
            // rather than to the message box below.
            IDbConnection dataconnection = MyDB.GetSqlConnection();
            dataconnection.Open();

            try
            {
                // The command is a fresh one, so the Clear call below starts it from an empty
                // parameter list.
                IDbCommand dbcommand = MyDB.GetSqlCommand();
                dbcommand.Connection = dataconnection;
                dbcommand.CommandType = CommandType.Text;
                // Updates every LightPerformance row with this stone number, not only the newest
                // one. Finding no matching row is not treated as an error.
                dbcommand.CommandText = @"UPDATE [LightPerformance] set
                                        [LP_BrillGrade] = @LP_BrillGradeText
                                        ,[LP_OptSymGrade] = @LP_OptSymGrade,
                                        [LP_ScintillationGrade] = @LP_Scintillation,
                                        LP_TotalLightReturn = @LP_TotalLightReturn,
                                        LP_TotalScintillationScore = @LP_TotalScintillationScore,LP_TotalSymScore = @LP_TotalSymScore
                                    WHERE [StoneNumber] = @barcode";
                // Removes any parameters the command already has before the seven values below are
                // added.
                dbcommand.Parameters.Clear();
                // These parameters are built as SqlParameter directly rather than through
                // MyDB.GetSqlParameter, so the command has to accept SQL Server parameters.
                dbcommand.Parameters.Add(new SqlParameter("@barcode", barcode));
                // The light return label fills the brilliance grade column.
                dbcommand.Parameters.Add(new SqlParameter("@LP_BrillGradeText", LightReturnScale));
                dbcommand.Parameters.Add(new SqlParameter("@LP_OptSymGrade", OpticalSymmetryScale));
                dbcommand.Parameters.Add(new SqlParameter("@LP_Scintillation", ScintillationScale));
                dbcommand.Parameters.Add(new SqlParameter("@LP_TotalLightReturn", LP_TotalLightReturn));
                dbcommand.Parameters.Add(new SqlParameter("@LP_TotalScintillationScore", LP_TotalScintillationScore));
                dbcommand.Parameters.Add(new SqlParameter("@LP_TotalSymScore", LP_TotalSymScore));
                // Executes the update and ignores the number of rows affected.
                dbcommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Update errors are shown but not rethrown, so saveLPData carries on to its final
                // log line.
                System.Windows.Forms.MessageBox.Show("Internal Error Occured. \n  Not able to update Scintillation, Optical brilliance and Optical symmetry Grade. \n  Stone Number: " +
                                    barcode + " OpticalSymmetryScale: " + OpticalSymmetryScale.ToString() +
                                    " ScintillationScale: " + ScintillationScale + " LightReturnScale: " + LightReturnScale
                                                    + "\n please Contact Fendevo adminstration. \n ErrorMessage is : " + e.Message + " \n Stake Trace :  " + e.StackTrace, "Error !", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // Closes the connection only if it is still open.
                if (dataconnection.State == ConnectionState.Open)
                {
                    dataconnection.Close();
                }
            }
        }

        //get registration info from regisration table according to stone number
        public static string get_reg_info(string StoneNumber)
        {
            // Stays null when no registration row matches.
            string dcode = null;

            IDbConnection dataconnection = MyDB.GetSqlConnection();
            IDbCommand dbcommand = MyDB.GetSqlCommand();
            dbcommand.Connection = dataconnection;
            dbcommand.CommandType = CommandType.Text;
            // The one input value is compared against three columns. When several rows match, the
            // most recent by DateAdded wins.
            dbcommand.CommandText =
            @"SELECT top 1 *
                                FROM [registrations]               
                                WHERE [RefNumber] = @RefNumber OR [DiamondCode] = @DiamondCode OR [CertNumber] = @CertNumber order by DateAdded desc";
            // A null input is sent as an empty string, so it only matches rows whose columns hold
            // empty strings.
            dbcommand.Parameters.Add(MyDB.GetSqlParameter("@RefNumber", StoneNumber ?? ""));
            dbcommand.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", StoneNumber ?? ""));
            dbcommand.Parameters.Add(MyDB.GetSqlParameter("@CertNumber", StoneNumber ?? ""));
            dataconnection.Open();

            // CloseConnection makes closing the reader also close the connection, so the
            // connection is not closed separately.
            IDataReader reader = dbcommand.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.Read())
            {
                // The cast throws if DiamondCode is DBNull in the matching row.
                dcode = (string)reader["DiamondCode"];
            }
            reader.Close();
            return dcode;
        }

        //get shape name by given shape mapping  
        public static ShapeObject getShapeFromMapping(string shapeAbbr)
        {
            // Stays null when no shape has this mapping or when the matching shape is inactive.
            ShapeObject shapeInfo = null;
            IDbConnection dataconnection = MyDB.GetSqlConnection();
            IDbCommand dbcommand = MyDB.GetSqlCommand();
            dbcommand.Connection = dataconnection;
            dbcommand.CommandType = CommandType.Text;
            dbcommand.CommandText = @"SELECT [ShapeName]
              ,[ShapeCategoryName]
              ,[IsActive]
            FROM [Shapes] 
            WHERE [ShapeMapping] = @ShapeMapping";
            // A null abbreviation is sent as an empty string.
            dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ShapeMapping", shapeAbbr ?? ""));
            dataconnection.Open();

            IDataReader reader = dbcommand.ExecuteReader(CommandBehavior.CloseConnection);
            // Only the first row is read, even if several shapes share the same mapping.
            if (reader.Read())
            {
                // The cast throws if IsActive is DBNull.
                if ((bool)reader["IsActive"] == true)
                {
                    shapeInfo = new ShapeObject((string)reader["ShapeName"], (string)reader["ShapeCategoryName"]);
                }
            }
            reader.Close();
            return shapeInfo;
        }




        /// <summary>
        /// Returns the newest simulant score for the stone, or 0.0 when it has none, so 0.0 cannot
        /// be told apart from a stored zero.
        /// </summary>
        private static double getSimScore(string StoneNumber)
        {
            double score = 0.0;
            IDbConnection dataconnection = MyDB.GetSqlConnection();
            IDbCommand dbcommand = MyDB.GetSqlCommand();
            dbcommand.Connection = dataconnection;
            dbcommand.CommandType = CommandType.Text;
            dbcommand.CommandText = "SELECT TOP 1 [SimScore] FROM [SimulantInfo] WHERE [StoneNumber] = @StoneNumber ORDER BY [DateAdded] desc";
            dbcommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", StoneNumber));
            dataconnection.Open();

            IDataReader reader = dbcommand.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.Read())
            {
                score = Convert.ToDouble(reader["SimScore"].ToString());
            }
            reader.Close();
            return score;
        }
        #endregion

        // Re-encode the stored light performance images as 1bpp bitmaps
        public static void LP_data_convertion()
        {
            // One LPData instance is reused for every row. Its nine raw images are replaced on
            // each pass before they are converted.
            LPData dataBest = new LPData();
            IDbConnection dataconnection1 = MyDB.GetSqlConnection();
            IDbCommand dbcommand1 = MyDB.GetSqlCommand();
            dbcommand1.Connection = dataconnection1;
            dbcommand1.CommandType = CommandType.Text;
            // Reads every row in the table and keeps this reader's connection open until the loop
            // ends. Each update therefore uses a second connection.
            dbcommand1.CommandText = "SELECT * FROM [LightPerformance]";
            dataconnection1.Open();
            //data record extraction

            IDataReader reader = dbcommand1.ExecuteReader(CommandBehavior.CloseConnection);
            // Each pass decodes one row's nine images, converts them, and writes them back before
            // reading the next row.
            while (reader.Read())
            {
                // These four values are read so the update below can find the same row again. The
                // casts throw if a column is DBNull or of another type.
                string stoneNumber = (string)reader["StoneNumber"];
                int totalSpotNum = (int)reader["TotalNumSpots"];
                int totalBrightness = (int)reader["TotalBrightness"];
                decimal rotationalSymScore = (decimal)reader["RotationalSymScore"];

                //LOOP ALL 9 images
                byte[] imgBytes = (byte[])reader["ImgCENTER"];
                // Skips the prefix when decoding: the offset is the prefix length and the count is
                // the total minus the prefix. For example, with a 20-byte prefix a 5020-byte blob
                // yields the 5000 BMP bytes.
                MemoryStream ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                // The Bitmap is built from the stream, which must still hold the BMP bytes.
                Bitmap image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.CENTER);

                // Top-right image, decoded the same way.
                imgBytes = (byte[])reader["ImgTR"];
                ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.TR);


                // Middle-right image, decoded the same way.
                imgBytes = (byte[])reader["ImgMR"];
                ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.MR);


                // Bottom-right image, decoded the same way.
                imgBytes = (byte[])reader["ImgBR"];
                ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.BR);


                // Bottom-center image, decoded the same way.
                imgBytes = (byte[])reader["ImgBC"];
                ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.BC);


                // Bottom-left image, decoded the same way.
                imgBytes = (byte[])reader["ImgBL"];
                ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.BL);


                // Middle-left image, decoded the same way.
                imgBytes = (byte[])reader["ImgML"];
                ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.ML);


                // Top-left image, decoded the same way.
                imgBytes = (byte[])reader["ImgTL"];
                ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.TL);


                // Top-center image, decoded the same way.
                imgBytes = (byte[])reader["ImgTC"];
                ms = new MemoryStream(imgBytes, ConfigManager.BitmapExtraBytes.Length, imgBytes.Length - ConfigManager.BitmapExtraBytes.Length);
                image = new Bitmap(ms);
                dataBest.setRawImage(image, (Int32)ScannerManager.Direction.TC);

                // A separate connection for the update, because the reader's connection stays busy
                // while the loop runs.
                IDbConnection dataconnection = MyDB.GetSqlConnection();
                IDbCommand dbcommand = MyDB.GetSqlCommand();
                dbcommand.Connection = dataconnection;
                dbcommand.CommandType = CommandType.Text;
                // Finds the row by stone number plus its three stored scores. Every row that
                // shares all four values gets these images.
                dbcommand.CommandText = @"UPDATE [LightPerformance]
                SET 
                    [ImgCENTER] = @ImgCENTER
                    ,[ImgTR] = @ImgTR
                    ,[ImgMR] = @ImgMR
                    ,[ImgBR] = @ImgBR
                    ,[ImgBC] = @ImgBC
                    ,[ImgBL] = @ImgBL
                    ,[ImgML] = @ImgML
                    ,[ImgTL] = @ImgTL
                    ,[ImgTC] = @ImgTC
                WHERE [StoneNumber] = @StoneNumber AND [TotalNumSpots] = @TotalNumSpots AND [TotalBrightness] = @TotalBrightness AND [RotationalSymScore] = @RotationalSymScore
                ";

                //add the data to the command
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
                // These parameters repeat the values just read, so the WHERE clause matches the
                // source row exactly, including the decimal symmetry score.
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@TotalNumSpots", totalSpotNum));
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@TotalBrightness", totalBrightness));
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@RotationalSymScore", rotationalSymScore));


                //Add the stored images for the 8 locations
                byte[] imgCENTER = null;
                MemoryStream centerStream = new MemoryStream();
                // Each image is converted by BitmapManager.Create1bppBMP, saved as a BMP, and
                // given the same prefix layout that saveLPData writes, so a converted row can
                // still be decoded at the read step.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.CENTER)).Save(centerStream, ImageFormat.Bmp);
                imgCENTER = new byte[ConfigManager.BitmapExtraBytes.Length + (int)centerStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgCENTER, 0);
                centerStream.ToArray().CopyTo(imgCENTER, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgCENTER", imgCENTER));

                byte[] imgTR = null;
                MemoryStream trStream = new MemoryStream();
                // Top-right image, converted and prefixed the same way.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.TR)).Save(trStream, ImageFormat.Bmp);
                imgTR = new byte[ConfigManager.BitmapExtraBytes.Length + (int)trStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgTR, 0);
                trStream.ToArray().CopyTo(imgTR, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgTR", imgTR));

                byte[] imgMR = null;
                MemoryStream mrStream = new MemoryStream();
                // Middle-right image, converted and prefixed the same way.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.MR)).Save(mrStream, ImageFormat.Bmp);
                imgMR = new byte[ConfigManager.BitmapExtraBytes.Length + (int)mrStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgMR, 0);
                mrStream.ToArray().CopyTo(imgMR, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgMR", imgMR));

                byte[] imgBR = null;
                MemoryStream brStream = new MemoryStream();
                // Bottom-right image, converted and prefixed the same way.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.BR)).Save(brStream, ImageFormat.Bmp);
                imgBR = new byte[ConfigManager.BitmapExtraBytes.Length + (int)brStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgBR, 0);
                brStream.ToArray().CopyTo(imgBR, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgBR", imgBR));

                byte[] imgBC = null;
                MemoryStream bcStream = new MemoryStream();
                // Bottom-center image, converted and prefixed the same way.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.BC)).Save(bcStream, ImageFormat.Bmp);
                imgBC = new byte[ConfigManager.BitmapExtraBytes.Length + (int)bcStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgBC, 0);
                bcStream.ToArray().CopyTo(imgBC, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgBC", imgBC));

                byte[] imgBL = null;
                MemoryStream blStream = new MemoryStream();
                // Bottom-left image, converted and prefixed the same way.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.BL)).Save(blStream, ImageFormat.Bmp);
                imgBL = new byte[ConfigManager.BitmapExtraBytes.Length + (int)blStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgBL, 0);
                blStream.ToArray().CopyTo(imgBL, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgBL", imgBL));

                byte[] imgML = null;
                MemoryStream mlStream = new MemoryStream();
                // Middle-left image, converted and prefixed the same way.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.ML)).Save(mlStream, ImageFormat.Bmp);
                imgML = new byte[ConfigManager.BitmapExtraBytes.Length + (int)mlStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgML, 0);
                mlStream.ToArray().CopyTo(imgML, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgML", imgML));

                byte[] imgTL = null;
                MemoryStream tlStream = new MemoryStream();
                // Top-left image, converted and prefixed the same way.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.TL)).Save(tlStream, ImageFormat.Bmp);
                imgTL = new byte[ConfigManager.BitmapExtraBytes.Length + (int)tlStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgTL, 0);
                tlStream.ToArray().CopyTo(imgTL, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgTL", imgTL));

                byte[] imgTC = null;
                MemoryStream tcStream = new MemoryStream();
                // Top-center image, converted and prefixed the same way.
                BitmapManager.Create1bppBMP(dataBest.getRawImage((Int32)ScannerManager.Direction.TC)).Save(tcStream, ImageFormat.Bmp);
                imgTC = new byte[ConfigManager.BitmapExtraBytes.Length + (int)tcStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imgTC, 0);
                tcStream.ToArray().CopyTo(imgTC, ConfigManager.BitmapExtraBytes.Length);
                dbcommand.Parameters.Add(MyDB.GetSqlParameter("@ImgTC", imgTC));

                // The update connection is opened and closed once for each row.
                dataconnection.Open();
                dbcommand.ExecuteNonQuery();
                dataconnection.Close();
            }
            // Because of CloseConnection, closing the reader also closes the first connection.
            reader.Close();
        }
    }
}
