/*
 * Reads and updates stone records in several SQL Server databases: queue tables are polled and
 * flagged, single fields are looked up by stone number, barcode or certificate number,
 * light-performance image sets are rebuilt into LPData, and label color and clarity come from
 * per-source import views. Every method is static and opens its own connection, either from a
 * configuration string or from the MyDB factory, so calls share no state. GetBlueSCqueue lists the
 * unprocessed rows that SetBlueSCProcessDone flags, and SetGPDownloadDone flags rows of a separate
 * download table. Most lookups return an empty string when no row matches. Error handling differs
 * by method: some discard exceptions, some log them, some show a message box, and some let them
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Configuration;
using System.Drawing.Imaging;
using System.Windows.Forms;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Helpers;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Web.FendevoServer;

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        // Marks a certificate in the blue SC generation queue as processed
        public static void SetBlueSCProcessDone(string CertNumber)
        {
            // Any exception is caught and discarded, so the method returns normally whether or not
            // a row was flagged. A cert number with no queue row updates nothing.
            try
            {
                // The connection string comes from the appSettings key GCALDBConnectionString. If
                // the key is missing, opening fails and the catch below absorbs the failure.
                SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
                con.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = con;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"UPDATE [dbo].[EightXBlueSCGenerationQueue]
                                       SET [Processed] = 1
                                     WHERE [CertNumber] = @CertNumber";

                cmd.Parameters.Clear();
                // The cert number is sent as a parameter rather than spliced into the SQL, so its
                // value never alters the statement text.
                cmd.Parameters.Add(new SqlParameter("@CertNumber",CertNumber));
                cmd.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
            }
        }

        // Gets the list of cert numbers in the blue queue
        public static List<String> GetBlueSCqueue()
        {
            // The list starts empty, so an empty queue yields a zero-length list, which callers
            // can tell apart from the null returned on failure.
            List<String> CertNumbers = new List<string>();
            try
            {
                // Only rows with Processed = 0 are selected, so a cert drops out of this list once
                // SetBlueSCProcessDone has flagged it.
                SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
                con.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = con;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"SELECT [CertNumber]
                                      FROM [dbo].[EightXBlueSCGenerationQueue] where [Processed] = 0";

                cmd.Parameters.Clear();
                // CloseConnection ties the connection to the reader, so closing the reader below
                // also closes the connection opened above.
                SqlDataReader sqlReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                while (sqlReader.Read())
                {
                    // Each row adds one entry in server order, since no ORDER BY is given.
                    // Duplicate cert numbers in the table appear as duplicates here.
                    CertNumbers.Add(sqlReader["CertNumber"].ToString());
                }
                sqlReader.Close();
               
            }
            catch (Exception ex)
            {
                // Null, not an empty list, signals that the query failed, so callers must check
                // for it before iterating.
                CertNumbers = null;
            }
            return CertNumbers;
        }

        // Downloads the global records for a diamond code and saves them locally under the barcode
        public static int SynGlobalDataALRELIAIndiaByQueue(string diamondCode, string barcode)
        {
            // Counts only the stones whose local save finished without throwing. This count is
            // what the caller receives.
            int result = 0;
            try
            {
                // Every global stone returned for the diamond code is processed. If this call or
                // the loop throws, the outer catch logs the message and the count reached so far
                // is returned.
                SortableBindingList<InventoryDisplayItem> gobalstones = InventoryManager.GetGobalInventoryALRELIAIndia(diamondCode);
                foreach (InventoryDisplayItem stone in gobalstones)
                {
                    // Each stone's full record is fetched by its own diamond code. A null result
                    // is logged as not found and skipped without counting.
                    GPRecord gpr = WSManager.GetGPRecord(stone.DiamondCode, IDType.DiamondCode);


                    if (gpr != null)
                    {
                        try
                        {
                            // Each record is re-keyed to the caller's barcode, so when several
                            // stones come back they are all saved under that one barcode.
                            gpr.StoneNumber = barcode;
                            // The cut id is the second dash-separated field of the diamond code,
                            // e.g. "ABC-7-X" gives 7. A code with no dash, or a non-numeric field,
                            // throws here; the inner catch logs it as a skip and the stone is not
                            // counted.
                            int cutid = int.Parse(gpr.DiamondCode.Split('-')[1]);
                            // Null lot number and rough ID are replaced with empty strings before
                            // they go to SaveLocalRecord.
                            if (gpr.LotNumber == null) gpr.LotNumber = "";
                            if (gpr.RoughID == null) gpr.RoughID = "";
                            // GpImage is passed in two argument positions. The literals "SYS1",
                            // the four empty strings and the two -1 values are passed exactly as
                            // written.
                            SaveLocalRecord(ContextManager.CurrentUser, gpr.StoneNumber, gpr.GpImage, gpr.GpImage2, GetShapeObject(gpr.ShapeName), gpr.GpImage, gpr.LotNumber, gpr.RoughWeight, gpr.RoughID, gpr.Weight, gpr.Dimension1, gpr.Dimension2, gpr.Depth, "SYS1", "", "", "", "", gpr.Registered, gpr.CertNo, gpr.ReportLab, -1, -1, gpr.DiamondCode,cutid);
                            Logging.LogMessage("Download Stone:" + gpr.StoneNumber);
                            // Reached only after SaveLocalRecord returns without throwing.
                            result++;

                        }
                        catch (Exception ex)
                        {
                            Logging.LogMessage("Internal Error occured." + ex.Message);
                            Logging.LogMessage("Skip: " + barcode);
                        }
                    }
                    else
                        Logging.LogMessage("Not Found:" + barcode);
                }
                // Logged whenever the loop ends normally, even if every stone was skipped.
                Logging.LogMessage("Downloaded Process Done: ");
            }
            catch (Exception ex)
            {
                Logging.LogMessage("Error happend: " + ex.Message);
            }
            return result;
        }

         // Sets Downloaded as true for the successfully downloaded global gem print
         public static void SetGPDownloadDone(string DimaondCode)
        {
            // Sets Downloaded on every DownloadFendevo row matching the code. Any exception is
            // caught and discarded, so the method returns normally either way.
            try
            {
                SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
                con.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = con;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"UPDATE [dbo].[DownloadFendevo]
                                       SET [Downloaded] = 1
                                     WHERE [DimaondCode] = @DimaondCode";

                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("@DimaondCode", DimaondCode));
                cmd.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception exp)
            {
            }
        }

        // Gets the image number of 8x from cert number
        public static string GetRecordByCertNumber(string certnumber)
        {
            // Returns an empty string in three cases: no row matches, the stored path has fewer
            // than four backslash-separated parts, or any database error occurs.
            string result = "";
            try
            {
                SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
                con.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = con;
                cmd.CommandType = CommandType.Text;
                // The len(...) > 0 condition excludes rows with an empty image path. Only the
                // first matching row is read below.
                cmd.CommandText = @"SELECT [FendevoImage]
                                FROM [g_diamond] where [certnumber] = @certnumber and len([FendevoImage]) > 0";

                // Unlike the methods above, this parameter is built through MyDB.GetSqlParameter,
                // although the connection comes from the GCAL string.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@certnumber", certnumber));
                SqlDataReader sqlReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                if (sqlReader.Read())
                {
                    // The path is split on backslashes and the fourth part, the file name, is kept
                    // with ".bmp" removed. Names like those in the sample paths below are far
                    // longer than ten characters, so the trim that follows does not touch them.
                    string imagename = sqlReader["FendevoImage"].ToString();
                    // E:\GemFileStore\G477\Fendevo_201303040959143002_000000023795480001.bmp
                    //E:\GemFileStore\G185\Fendevo_201303041128262608_000000023833830024.bmp
                    //E:\GemFileStore\G477\Fendevo_201303040951128014_000000023794360091.bmp
                    result = imagename.Split('\\')[3].Replace(".bmp", "");
                    // Only a ten-character result loses a trailing "0": "1234567890" becomes
                    // "123456789", while "1234567891" or a result of any other length is returned
                    // unchanged.
                    if (result.Length == 10)
                    {
                        if (result.Substring(9) == "0")
                        {
                            result = result.Substring(0, result.Length - 1);
                        }
                    }

                }
                sqlReader.Close();
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }

        public static string GetSerialNumber(string stoneNumber)
        {
            // There is no try block, so connection and query errors propagate to the caller,
            // unlike GetCaptureMode.
            string result = "";
            IDbConnection _connection = MyDB.GetSqlConnection();
            IDbCommand dbCommand = MyDB.GetSqlCommand();
            dbCommand.Connection = _connection;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"Select [ScannerSerialNumber]
                                From [Fendevos] where [StoneNumber] = @StoneNumber";
            dbCommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
            _connection.Open();
            // Closing the reader also closes the connection, through CloseConnection.
            IDataReader reader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.Read())
            {
                // A DBNull column turns into an empty string through ToString, so a NULL value and
                // a missing row both come back as "".
                result = String.IsNullOrEmpty(reader["ScannerSerialNumber"].ToString()) ? "" : reader["ScannerSerialNumber"].ToString();
            }
            reader.Close();

            return result;
        }

        public static string GetCaptureMode(string stoneNumber)
        {
            // Returns "" when no Fendevos row matches, when CaptureMode is NULL, or when any
            // exception is caught.
            string result = "";
            try
            {
                IDbConnection _connection = MyDB.GetSqlConnection();
                IDbCommand dbCommand = MyDB.GetSqlCommand();
                dbCommand.Connection = _connection;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"Select [CaptureMode]
                                From [Fendevos] where [StoneNumber] = @StoneNumber";
                dbCommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
                _connection.Open();
                IDataReader reader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (reader.Read())
                {
                    result = String.IsNullOrEmpty(reader["CaptureMode"].ToString()) ? "" : reader["CaptureMode"].ToString();
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }

        // Diamond service by barcode
        public static string GetServicebyBarcode(string stoneNumber)
        {
            string result = "";
            try
            {


                // Unlike the Fendevos lookups, this reads g_diamond through the GCAL connection
                // string and matches the stone number against the barcode column.
                SqlConnection fendevoConnection = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
                IDbCommand dbCommand = new SqlCommand();
                dbCommand.Connection = fendevoConnection;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"SELECT Service
                                FROM g_diamond WHERE barcode = @barcode";
                dbCommand.Parameters.Add(new SqlParameter("@barcode", stoneNumber));
                fendevoConnection.Open();
                IDataReader reader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection);
                // Only the first matching row is read. A NULL Service becomes "" through ToString,
                // the same result as no match or an error.
                if (reader.Read()) result = reader["Service"].ToString();
                reader.Close();
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }

        public static string GetCaptureUser(string stoneNumber)
        {
            // Returns the CreatedBy value from the stone's Fendevos row, or "" for no row, a NULL
            // value, or any error.
            string result = "";
            try
            {
                IDbConnection _connection = MyDB.GetSqlConnection();
                IDbCommand dbCommand = MyDB.GetSqlCommand();
                dbCommand.Connection = _connection;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"Select [CreatedBy]
                                From [Fendevos] where [StoneNumber] = @StoneNumber";
                dbCommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
                _connection.Open();
                IDataReader reader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (reader.Read())
                {
                    result = String.IsNullOrEmpty(reader["CreatedBy"].ToString()) ? "" : reader["CreatedBy"].ToString();
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }

        public static void SaveCaptureMode(string stoneNumber, string mode)
        {
            // Updates every Fendevos row with this stone number. If no row matches, nothing
            // changes, and any exception is discarded without logging.
            try
            {
                IDbConnection _connection = MyDB.GetSqlConnection();
                IDbCommand dbCommand = MyDB.GetSqlCommand();
                dbCommand.Connection = _connection;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"UPDATE [Fendevos]
                                SET [CaptureMode] = @CaptureMode
                                where [StoneNumber] = @StoneNumber";
                dbCommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
                dbCommand.Parameters.Add(MyDB.GetSqlParameter("@CaptureMode", mode));
                _connection.Open();
                dbCommand.ExecuteNonQuery();
                _connection.Close();
            }
            catch (Exception ex)
            {
            }
        }

        public static bool CheckLabGrownFlag(string stoneNumber)
        {
            // Returns false both when no row matches and when LabGrown is NULL. Query errors
            // propagate because there is no try block.
            bool result = false;
            IDbConnection _connection = MyDB.GetSqlConnection();
            IDbCommand dbCommand = MyDB.GetSqlCommand();
            dbCommand.Connection = _connection;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"SELECT [LabGrown]
                                FROM [Fendevos]
                                WHERE [StoneNumber] = @StoneNumber";
            _connection.Open();
            // The parameter is attached after Open; it only has to be in place before
            // ExecuteReader runs.
            dbCommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
            IDataReader reader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.Read())
            {
                // The short-circuit test keeps bool.Parse away from DBNull. A bit column reads as
                // "True" or "False", and any other text makes Parse throw to the caller.
                result = (!reader["LabGrown"].Equals(DBNull.Value) && bool.Parse(reader["LabGrown"].ToString()));
            }
            reader.Close();
            return result;
        }


        // Customer of a barcode for 8x
        public static string GetCustomerbyBarcode(string stoneNumber)

        {
            // There is no try block, so connection and query errors reach the caller.
            string result = "";

            SqlConnection fendevoConnection = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            fendevoConnection.Open();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = fendevoConnection;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"SELECT [cid]
                                From [g_diamond]
                                where [barcode] = @barcode";
            cmd.Parameters.Add(new SqlParameter("@barcode", stoneNumber));
            // The reader is opened without CloseConnection, so the connection is closed explicitly
            // after the reader below.
            SqlDataReader sqlReader = cmd.ExecuteReader();
            if (sqlReader.Read())
            {
                // Trim strips surrounding whitespace from the customer id, such as the padding a
                // fixed-width char column carries.
                result = sqlReader["cid"].ToString().Trim();
            }
           
            sqlReader.Close();
            fendevoConnection.Close();
            return result;
        }


        public static string GetG9ShapeName(string stoneNumber)
        {
            // Returns the ShapeName from the first matching row, or "" on no match or any error.
            string result = "";
            try
            {
                // Reads from the grading database named by GradingDiamondsConnectionString and
                // matches the stone number against ControlNumber.
                SqlConnection fendevoConnection = new SqlConnection(ConfigurationManager.AppSettings["GradingDiamondsConnectionString"]);
                IDbCommand dbCommand = new SqlCommand();
                dbCommand.Connection = fendevoConnection;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"select ShapeName from DiamondOrderLineItemDetail where ControlNumber = @ControlNumber";
                dbCommand.Parameters.Add(new SqlParameter("@ControlNumber", stoneNumber));
                fendevoConnection.Open();
                IDataReader reader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (reader.Read()) result = reader["ShapeName"].ToString();
                reader.Close();
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }
                
        public static LPData CalCulateLPDataFromGlobla(LightPerformanceInfo data, string shapeCat)
        {
            // Builds the same nine-direction image set as getLPData_Local, but from byte arrays
            // already held in the LightPerformanceInfo instead of a database row. Nothing is
            // caught, so a null or malformed image throws to the caller.
            LPData lpdata = new LPData();
            
            lpdata.setShapeCatName(shapeCat);
            byte[] imgData = data.ImgCenter;
            // Each stored image starts with a prefix as long as ConfigManager.BitmapExtraBytes,
            // which is skipped before decoding. With a 4-byte prefix and a 1000-byte array, the
            // stream covers 996 bytes starting at offset 4. An array shorter than the prefix makes
            // the MemoryStream constructor throw.
            MemoryStream ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            // The stream is left open, which GDI+ requires for as long as a Bitmap created from a
            // stream is in use.
            Bitmap bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.CENTER);

            imgData = data.ImgTR;
            ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.TR);
                
            imgData = data.ImgMR;
            ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.MR);

            imgData = data.ImgBR;
            ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.BR);

            imgData = data.ImgBC;
            ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.BC);
                
            imgData = data.ImgBL;
            ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.BL);

            imgData = data.ImgML;
            ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.ML);

            imgData = data.ImgTL;
            ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.TL);
                
            imgData = data.ImgTC;
            ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
            bitmap = new Bitmap(ms);
            lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.TC);
                
            // Runs once, after all nine directions have been set.
            lpdata.UpdateScales();




            return lpdata;
        }

        public static LPData getLPData_Local(string DiamondCode, string shapeCat)
        {
            // Returns null when no light-performance row exists for the diamond code. The LPData
            // created below is discarded in that case.
            LPData lpdata = null;
            // The connection uses GlobalFendevoConnectionString rather than MyDB's connection,
            // while the command still comes from MyDB.
            IDbConnection _connection = new SqlConnection(ConfigurationManager.AppSettings["GlobalFendevoConnectionString"]);
            IDbCommand dbCommand = MyDB.GetSqlCommand();
            dbCommand.Connection = _connection;
            dbCommand.CommandType = CommandType.Text;
            lpdata = new LPData();
            lpdata.setShapeCatName(shapeCat);
            
            // When several rows exist for the diamond code, only the newest by DateCreated is
            // used.
            dbCommand.CommandText = @"SELECT top 1 * FROM [GlobalLightPerformance] WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";
            dbCommand.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
            _connection.Open();

            IDataReader reader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection);

            
            if (reader.Read())
            {
                // Each column is cast straight to byte[], so a NULL image column throws
                // InvalidCastException to the caller. The prefix is skipped exactly as in
                // CalCulateLPDataFromGlobla.
                byte[] imgData = (byte[])reader["ImgCENTER"];
                MemoryStream ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                Bitmap bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.CENTER);

                imgData = (byte[])reader["ImgTR"];
                ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.TR);

                imgData = (byte[])reader["ImgMR"];
                ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.MR);

                imgData = (byte[])reader["ImgBR"];
                ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.BR);

                imgData = (byte[])reader["ImgBC"];
                ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.BC);

                imgData = (byte[])reader["ImgBL"];
                ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.BL);

                imgData = (byte[])reader["ImgML"];
                ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.ML);

                imgData = (byte[])reader["ImgTL"];
                ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.TL);

                imgData = (byte[])reader["ImgTC"];
                ms = new MemoryStream(imgData, ConfigManager.BitmapExtraBytes.Length, imgData.Length - ConfigManager.BitmapExtraBytes.Length);
                bitmap = new Bitmap(ms);
                lpdata.setRawImage(bitmap, (int)ScannerManager.Direction.TC);

                // Runs once, after all nine images from the row are set.
                lpdata.UpdateScales();
            }
            else
            {
                lpdata = null;
            }

            // Closing the reader also closes the connection, through CloseConnection. An exception
            // raised earlier propagates without reaching this line.
            reader.Close();

            return lpdata;
        }

        public static string GetFSDLabelShapeMapping(string Shape)
        {
            // Returns the LabelShapeMapping of the first Shapes row with this name, or "" when no
            // row matches, the column is NULL, or an error has been logged.
            string result = "";
            IDbConnection dbConnection = MyDB.GetSqlConnection();
            IDbCommand dbCommand = MyDB.GetSqlCommand();
            try
            {
                
                    dbCommand.Connection = dbConnection;
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.CommandText = @"select * from Shapes where ShapeName= @Shape";
                    dbConnection.Open();
                    dbCommand.Parameters.Add(MyDB.GetSqlParameter("@Shape", Shape));
                    IDataReader reader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection);

                    if (reader.Read())
                        result = reader["LabelShapeMapping"].Equals(DBNull.Value) ? "" : reader["LabelShapeMapping"].ToString();
                
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
            finally
            {
                // The finally block closes the connection on both the normal and the exception
                // path. The reader is not closed separately; closing the connection ends it.
                if (dbConnection.State == ConnectionState.Open)
                    dbConnection.Close();
            }
            return result;
        }

        public static string GetFJD1ColorClarity(string PackageNo)
        {
            // Returns "color;clarity" from the vgem_print view, e.g. "F;VS1", or "" when no row
            // matches.
            string CC = "";
            SqlConnection app_SQLconnection = new SqlConnection(Config.ImportConnectionString);
            try
            {
                SqlCommand app_SQLcommand = new SqlCommand();
                app_SQLcommand.Connection = app_SQLconnection;
                app_SQLcommand.CommandType = CommandType.Text;
                app_SQLcommand.CommandText = @"Select [stocknumber]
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
                // AddWithValue infers the parameter type from the .NET string, so it is sent as
                // nvarchar.
                app_SQLcommand.Parameters.AddWithValue("@StoneNumber", PackageNo);
                app_SQLconnection.Open();
                SqlDataReader app_sqlReader = app_SQLcommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (app_sqlReader.Read())
                {
                    // Comparing with DBNull.Value turns a NULL column into an empty part, so color
                    // "G" with a NULL clarity yields "G;".
                    string color = app_sqlReader["color"] == DBNull.Value ? "" : app_sqlReader["color"].ToString();
                    string clarity = app_sqlReader["clarity"] == DBNull.Value ? "" : app_sqlReader["clarity"].ToString();
                    CC = color + ";" + clarity;
                }
                app_sqlReader.Close();
               
            }
            catch (Exception exp)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(exp);
                // On failure the exception is logged and shown in a modal message box, which
                // blocks the calling thread until dismissed. The empty default is still returned.
                MessageBox.Show("Error featching color or clarity for printign label: \n " + exp.Message + exp.StackTrace);
            }
            finally
            {
                // Closes the connection even when the query failed.
                app_SQLconnection.Close();
            }
            return CC;
        }
        
        public static string GetEXD1ColorClarity(string LotNumber)
        {
            // Works like GetFJD1ColorClarity but queries vwErp_FendeVo_FD001 by LotNo. Returns ""
            // when no lot matches.
            string CC = "";
            SqlConnection app_SQLconnection = new SqlConnection(Config.ImportConnectionString);
            SqlCommand app_SQLcommand = new SqlCommand();
            try
            {
               
                app_SQLcommand.Connection = app_SQLconnection;
                app_SQLcommand.CommandType = CommandType.Text;
                app_SQLcommand.CommandText = @"Select [LotNo] ,[CertiNo] ,[Lab] ,[Shape] ,[Qty] ,[Length] ,[Width] ,[Height]  ,[Color] ,[Clarity] 
                                from [vwErp_FendeVo_FD001] where [LotNo] = @LotNo";
                app_SQLcommand.Parameters.AddWithValue("@LotNo", LotNumber);
                app_SQLconnection.Open();
                SqlDataReader app_sqlReader = app_SQLcommand.ExecuteReader(CommandBehavior.CloseConnection);
                // If the view holds several rows for the lot, only the first is read.
                if (app_sqlReader.Read())
                {
                    string color = app_sqlReader["Color"] == DBNull.Value ? "" : app_sqlReader["Color"].ToString();
                    string clarity = app_sqlReader["Clarity"] == DBNull.Value ? "" : app_sqlReader["Clarity"].ToString();
                  
                    CC = color + ";" + clarity;
                }
                app_sqlReader.Close();
               
            }
            catch (Exception exp)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(exp);
                MessageBox.Show("Error featching color or clarity for printign label: \n " + exp.Message + exp.StackTrace);
            }
            finally
            {
                app_SQLconnection.Close();
            }
            return CC;
        }

        public static string GetBEL1ColorClarity(string LotNumber)
        {
           
            string ImportConnStr=ALRELIA.GP.Common.Config.ImportConnectionString;
           
            SqlConnection app_SQLconnection = new SqlConnection(ImportConnStr);
            
            // Unlike the sibling methods, the default here is ";", so a missing row returns ";"
            // rather than "". A caller splitting on ';' still gets two empty parts.
            string CC = ";";
            try
            {
                SqlCommand app_SQLcommand = new SqlCommand();
                app_SQLcommand.Connection = app_SQLconnection;
                app_SQLcommand.CommandType = CommandType.Text;
                app_SQLcommand.CommandText = @"Select [Color] ,[Clarity] 
                                from [FENDEVOSVIEW] where  [Stock Number] = @LotNo";
                app_SQLcommand.Parameters.AddWithValue("@LotNo", LotNumber);
                app_SQLconnection.Open();
                SqlDataReader app_sqlReader = app_SQLcommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (app_sqlReader.Read())
                {
                    string color = app_sqlReader["Color"] == DBNull.Value ? "" : app_sqlReader["Color"].ToString();
                    string clarity = app_sqlReader["Clarity"] == DBNull.Value ? "" : app_sqlReader["Clarity"].ToString();
                    CC = color + ";" + clarity;
                }
                app_sqlReader.Close();
               
            }
            catch (Exception exp)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(exp);
                MessageBox.Show("Error featching color or clarity for printign label: \n " + exp.Message + exp.StackTrace);
            }
            finally
            {
                app_SQLconnection.Close();
            }
            return CC;
        }

        public static string GetVKJ1ColorClarity(string LotNumber)
        {
            // Reads vFendevo by StockNumber through Config.ImportConnectionString. Returns "" when
            // no row matches, and "color;clarity" otherwise.
            string CC = "";
            SqlConnection app_SQLconnection = new SqlConnection(Config.ImportConnectionString);
            SqlCommand app_SQLcommand = new SqlCommand();
            try
            {
                
                app_SQLcommand.Connection = app_SQLconnection;
                app_SQLcommand.CommandType = CommandType.Text;
                app_SQLcommand.CommandText = @"Select * from [vFendevo] where [StockNumber] = @StockNumber";
                app_SQLcommand.Parameters.AddWithValue("@StockNumber", LotNumber);
                app_SQLconnection.Open();
                SqlDataReader app_sqlReader = app_SQLcommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (app_sqlReader.Read())
                {
                    string color = app_sqlReader["Color"] == DBNull.Value ? "" : app_sqlReader["Color"].ToString();
                    string clarity = app_sqlReader["Clarity"] == DBNull.Value ? "" : app_sqlReader["Clarity"].ToString();
                    CC = color + ";" + clarity;
                }
                app_sqlReader.Close();
               
            }
            catch (Exception exp)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(exp);
                MessageBox.Show("Error featching color or clarity for printign label: \n " + exp.Message + exp.StackTrace);
            }
            finally
            {
                app_SQLconnection.Close();
            }
            return CC;
        }
        public static string GetFDG1ColorClarity(string LotNumber)
        {
            // Queries the same vFendevo view as GetVKJ1ColorClarity, but reads the connection
            // string straight from AppSettings["ImportConnectionString"] instead of
            // Config.ImportConnectionString.
            string CC = "";
            try
            {
                string ImportConnStr = ConfigurationManager.AppSettings["ImportConnectionString"];
                SqlConnection app_SQLconnection = new SqlConnection(ImportConnStr);
                SqlCommand app_SQLcommand = new SqlCommand();
                app_SQLcommand.Connection = app_SQLconnection;
                app_SQLcommand.CommandType = CommandType.Text;
                app_SQLcommand.CommandText = @"Select * from [vFendevo] where [StockNumber] = @StockNumber";
                app_SQLcommand.Parameters.AddWithValue("@StockNumber", LotNumber);
                app_SQLconnection.Open();
                // There is no finally block, so the connection closes only through CloseConnection
                // when this reader is closed below.
                SqlDataReader app_sqlReader = app_SQLcommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (app_sqlReader.Read())
                {
                    string color = app_sqlReader["Color"] == DBNull.Value ? "" : app_sqlReader["Color"].ToString();
                    string clarity = app_sqlReader["Clarity"] == DBNull.Value ? "" : app_sqlReader["Clarity"].ToString();
                    CC = color + ";" + clarity;
                }
                app_sqlReader.Close();
               
            }
            catch (Exception exp)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(exp);
                MessageBox.Show("Error featching color or clarity for printign label: \n " + exp.Message + exp.StackTrace);
            }
           return CC;
        }
        public static string GetFDJ2ColorClarity(string LotNumber)
        {
            
            // Uses the same query, connection source and result format as GetFDG1ColorClarity, but
            // closes the connection in a finally block.
            string CC = "";
            string ImportConnStr = ConfigurationManager.AppSettings["ImportConnectionString"];
            SqlConnection app_SQLconnection = new SqlConnection(ImportConnStr);
            try
            {
                SqlCommand app_SQLcommand = new SqlCommand();
                app_SQLcommand.Connection = app_SQLconnection;
                app_SQLcommand.CommandType = CommandType.Text;
                app_SQLcommand.CommandText = @"Select *
                                from [vFendevo] where [StockNumber] = @StockNumber";
                app_SQLcommand.Parameters.AddWithValue("@StockNumber", LotNumber);
                app_SQLconnection.Open();
                SqlDataReader app_sqlReader = app_SQLcommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (app_sqlReader.Read())
                {
                    string color = app_sqlReader["Color"] == DBNull.Value ? "" : app_sqlReader["Color"].ToString();
                    string clarity = app_sqlReader["Clarity"] == DBNull.Value ? "" : app_sqlReader["Clarity"].ToString();
                    CC = color + ";" + clarity;
                }
                app_sqlReader.Close();
               
            }
            catch (Exception exp)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(exp);
                MessageBox.Show("Error featching color or clarity for printign label: \n " + exp.Message + exp.StackTrace);
            }
            finally
            {
                app_SQLconnection.Close();
            }
            return CC;
        }

        public static string GetNMB1ColorClarity(string LotNumber)
        {
            // Uses the same query, connection source and "color;clarity" result as
            // GetFDJ2ColorClarity.
            string CC = "";
            string ImportConnStr = ConfigurationManager.AppSettings["ImportConnectionString"];
            SqlConnection app_SQLconnection = new SqlConnection(ImportConnStr);
            try
            {
                SqlCommand app_SQLcommand = new SqlCommand();
                app_SQLcommand.Connection = app_SQLconnection;
                app_SQLcommand.CommandType = CommandType.Text;
                app_SQLcommand.CommandText = @"Select *
                                from [vFendevo] where [StockNumber] = @StockNumber";
                app_SQLcommand.Parameters.AddWithValue("@StockNumber", LotNumber);
                app_SQLconnection.Open();
                SqlDataReader app_sqlReader = app_SQLcommand.ExecuteReader(CommandBehavior.CloseConnection);
                if (app_sqlReader.Read())
                {
                    string color = app_sqlReader["Color"] == DBNull.Value ? "" : app_sqlReader["Color"].ToString();
                    string clarity = app_sqlReader["Clarity"] == DBNull.Value ? "" : app_sqlReader["Clarity"].ToString();
                    CC = color + ";" + clarity;
                }
                app_sqlReader.Close();
                
            }
            catch (Exception exp)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(exp);
                MessageBox.Show("Error featching color or clarity for printign label: \n " + exp.Message + exp.StackTrace);
            }
            finally
            {
                app_SQLconnection.Close();
            }
            return CC;
        }
    }    
}
