/*
 * VerifyManager reads and writes stone verification rows in the Verifications table through
 * connections and commands obtained from MyDB, and returns them as entities, lists or a DataTable.
 * SaveVerification inserts a row with the scanned images and forwards a VerificationInfo to the
 * web service. Depending on the configured location code, it also updates an inventory record
 * before saving and copies a shape name from a second SQL Server afterwards. The read methods open
 * a connection, run one parameterised query and close the connection when the reader is closed, so
 * no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Configuration;
using System.IO;

using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Web.FendevoServer;
using ALRELIA.GP.Logic.Managers.WS;

namespace ALRELIA.GP.Logic.Managers
{
    public class VerifyManager
    {
        #region Verify

        /// <summary>
        /// Returns true as soon as one Verifications row matches both the stone number and the
        /// location code; the row's contents are never read.
        /// </summary>
        public static bool RecordExists(string stoneNumber, string locationCode)
        {
            bool ret = false;
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = conn;
            command.CommandType = CommandType.Text;
            command.CommandText = @"select [StoneNumber] from [Verifications] where [LocationCode] = @locationCode and 
                [StoneNumber] = @stoneNumber ";
            command.Parameters.Add(MyDB.GetSqlParameter("@locationCode", locationCode));
            command.Parameters.Add(MyDB.GetSqlParameter("@stoneNumber", stoneNumber));

            conn.Open();
            // CommandBehavior.CloseConnection makes reader.Close() close conn as well, so no
            // separate conn.Close() is needed here or in the other reader-based methods.
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.Read()) ret = true;
            reader.Close();
            return ret;
        }

        /// <summary>
        /// Steps run in order: an optional inventory update, the local insert plus the web service
        /// call in one try block, then an optional shape name update in a second try block. A
        /// failure in the first try is shown and logged but does not stop the shape name step.
        /// </summary>
        public static void SaveVerification(string stoneNumber, string diamondCode, string locationCode
            , string verifiedBy, int verifyPerc, int powerLevel, string verifyResult, string machineName, string comments, Bitmap bitmap, Bitmap bitmap180)
        {
            // This call is outside any try block, so an exception here ends the method before
            // anything is inserted.
            if (ALRELIA.GP.Common.Config.LocationCode == "EXD1")
            {
                DataManager.UpdateEXDInventryDB(stoneNumber, true, DateTime.Now.ToString());
            }

            IDbConnection conn = MyDB.GetSqlConnection();
            conn.Open();

            // The same command object is reused later by the shape name step, which replaces its
            // text and parameters.
            IDbCommand command = MyDB.GetSqlCommand();

            #region local gp
            try
            {
                command.Connection = conn;
                command.CommandType = CommandType.Text;

                command.CommandText = @"insert into [Verifications] (
	                  [StoneNumber]
                      ,[LocationCode]
                      ,[VerifiedOn]
                      ,[VerifiedBy]
                      ,[VerifyPerc]
                      ,[VerifyResult]
                      ,[MachineName]
                      ,[VerifyImage]
                      ,[VerifyImage180]
                      ,[Comments]
                    ) values (
                        @StoneNumber
                        ,@LocationCode
                        ,@VerifyOn
                        ,@VerifiedBy
                        ,@VerifyPerc
                        ,@VerifyResult
                        ,@MachineName
                        ,@VerifyImage
                        ,@VerifyImage180
                        ,@Comments
                    )
                    ";

                command.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));
                command.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
                // The row's timestamp is taken here; vi.VerifiedOn below reads the clock again, so
                // the two values can differ slightly.
                command.Parameters.Add(MyDB.GetSqlParameter("@VerifyOn", DateTime.Now));
                command.Parameters.Add(MyDB.GetSqlParameter("@VerifiedBy", verifiedBy));
                command.Parameters.Add(MyDB.GetSqlParameter("@VerifyPerc", verifyPerc));
                command.Parameters.Add(MyDB.GetSqlParameter("@VerifyResult", verifyResult));
                command.Parameters.Add(MyDB.GetSqlParameter("@MachineName", machineName));
                if (bitmap == null)
                    return;
                MemoryStream imgStream = new MemoryStream();
                bitmap.Save(imgStream, System.Drawing.Imaging.ImageFormat.Bmp);
                // The stored blob is the configured BitmapExtraBytes block followed by the BMP
                // bytes. For example, a 10-byte block and a 5,000-byte BMP give a 5,010-byte array
                // with the image starting at index 10.
                Byte[] data = new Byte[ConfigManager.BitmapExtraBytes.Length + imgStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(data, 0);
                imgStream.ToArray().CopyTo(data, ConfigManager.BitmapExtraBytes.Length);

                // The stream is disposed only after ToArray has copied its contents into data.
                imgStream.Dispose();
                command.Parameters.Add(MyDB.GetSqlParameter("@VerifyImage", data));
                // A missing second image is stored as DBNull so that the @VerifyImage180 parameter
                // still exists for the insert.
                if (bitmap180 != null)
                {
                    MemoryStream imgStream180 = new MemoryStream();
                    bitmap180.Save(imgStream180, System.Drawing.Imaging.ImageFormat.Bmp);
                    Byte[] data180 = new Byte[ConfigManager.BitmapExtraBytes.Length + imgStream180.Length];
                    ConfigManager.BitmapExtraBytes.CopyTo(data180, 0);
                    imgStream180.ToArray().CopyTo(data180, ConfigManager.BitmapExtraBytes.Length);
                    imgStream180.Dispose();
                    command.Parameters.Add(MyDB.GetSqlParameter("@VerifyImage180", data180));
                }
                else
                    command.Parameters.Add(MyDB.GetSqlParameter("@VerifyImage180", DBNull.Value));
                command.Parameters.Add(MyDB.GetSqlParameter("@Comments", comments));
                // The web service call below runs only after the insert succeeds; if it throws,
                // the inserted row stays and the catch block reports the error.
                command.ExecuteNonQuery();
                // add to webservice
                VerificationInfo vi = new VerificationInfo();
                vi.DiamondCode = diamondCode;
                vi.VerifyPerc = verifyPerc;
                vi.VerifyResult = verifyResult;
                vi.VerifiedOn = DateTime.Now;
                vi.PowerLevel = powerLevel;
                vi.VerifiedBy = verifiedBy;
                vi.MachineName = machineName;
                vi.GPSerialNumber = gpConfig.Settings.ScannerSerialNumber;
                // The web service receives the same prefixed byte array that was stored locally,
                // but not the second image.
                vi.VerifyImage = data;
                vi.Comments = comments;
                // For location code FBI1 the verification is saved locally only.
                if (ALRELIA.GP.Common.Config.LocationCode != "FBI1")
                	ALRELIA.GP.Logic.Managers.WS.WSManager.SaveVerification(vi);
            }
            catch (Exception ex)
            {
                // The error is shown to the user in a message box and also logged; it is not
                // rethrown, so callers cannot tell that the save failed.
                MessageBox.Show("Error while saving verification. \n" + ex.Message + ex.StackTrace);
                Logging.LogException(ex);
            }
            finally
            {
                // The finally block closes conn on every path out of the try, including the early
                // return, so the shape name step must open it again.
                conn.Close();

            }
            #endregion local gp
            #region for shape name only 
            try
            {
                // Only location NY02 runs this step. It reads the shape from another database and
                // writes it to the Fendevos row with the same diamond code.
                if (ALRELIA.GP.Common.Config.LocationCode == "NY02")
                {
                    string shapeName="";
                    // get shape name from NY SQL Server
                    IDbConnection connLive = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
                    IDbCommand commandLive = new SqlCommand();
                    // TOP 1 with no ORDER BY takes whichever row the server returns first when
                    // several rows share the barcode.
                    commandLive.CommandText = @"SELECT TOP 1 [shapecut]
                                    FROM [GCALDB].[dbo].[g_diamond]
                                    where [barcode] = @barcode";
                     commandLive.Parameters.Add(MyDB.GetSqlParameter("@barcode", stoneNumber));

                    commandLive.Connection = connLive;
                    connLive.Open();
                    IDataReader reader = commandLive.ExecuteReader(CommandBehavior.CloseConnection);
                    if (reader.Read())
                    {
                        // Trimmed here; an empty or all-space value leaves shapeName empty, and
                        // the update is then skipped.
                        shapeName = reader["shapecut"].ToString().Trim();
                    }
                    reader.Close();
                    if (shapeName.Length > 0)
                    {
                        // The command still targets the local connection, but the statement names
                        // the Fendevo database explicitly.
                        command.CommandText = @"UPDATE [Fendevo].[dbo].[Fendevos]
                               SET [ShapeName] = @ShapeName WHERE [DiamondCode] = @DiamondCode";
                        // Clearing is required because the insert parameters are still attached to
                        // the reused command.
                        command.Parameters.Clear();
                        command.Parameters.Add(MyDB.GetSqlParameter("@ShapeName", shapeName.Trim()));
                        command.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", diamondCode.Trim()));
                        // conn was closed by the earlier finally block and is opened again just
                        // for this update.
                        conn.Open();
                        command.ExecuteNonQuery();
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in this step are only logged, with no message to the user.
                Logging.LogException(ex);
            }

            #endregion for shape name only 
        }

        #endregion

        #region Recent

        /// <summary>
        /// Returns up to nbRecords verifications by userName, newest first, joined to Fendevos on
        /// both stone number and location code. nbRecords is written directly into the TOP clause
        /// as an integer.
        /// </summary>
        public static List<RecentRecord> GetRecentRecords(int nbRecords, string userName)
        {
            List<RecentRecord> records = new List<RecentRecord>();
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = conn;
            command.CommandType = CommandType.Text;
            command.CommandText =
                    "SELECT top " + nbRecords + @" v.[StoneNumber]
	                ,g.[ShapeCategoryName], ShapeName
	                ,g.[Weight]
                    ,v.[VerifiedOn]
                FROM [Verifications] v, [Fendevos] g
                where v.[StoneNumber] = g.[StoneNumber] and v.[LocationCode] = g.[LocationCode]
                and [VerifiedBy] = @userName
                order by v.[VerifiedOn] desc
            ";
            command.Parameters.Add(MyDB.GetSqlParameter("@userName", userName));
            conn.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                RecentRecord record = new RecentRecord();
                // These are direct casts, so a NULL in any of these columns throws
                // InvalidCastException and the whole call fails.
                record.StoneNumber = (string)reader["StoneNumber"];
                record.DateModified = (DateTime)reader["VerifiedOn"];
                record.ShapeCatName = (string)reader["ShapeCategoryName"];
                record.Weight = (decimal)reader["Weight"];
                record.ShapeName = (string)reader["ShapeName"];
                records.Add(record);
            }
            reader.Close();
            return records;
        }
        /// <summary>
        /// Same pattern as GetRecentRecords but over LightPerformance, matched to Fendevos on stone
        /// number only, so a stone listed under several locations can appear more than once.
        /// </summary>
        public static List<RecentRecord> GetRecentLPRecords(int nbRecords, string userName)
        {
            List<RecentRecord> records = new List<RecentRecord>();
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = conn;
            command.CommandType = CommandType.Text;
            command.CommandText =
                    "SELECT top " + nbRecords + @" l.[StoneNumber]
	                ,g.[ShapeName]
                    ,l.[DateCreated]
                FROM [LightPerformance] l, [Fendevos] g
                where l.[StoneNumber] = g.[StoneNumber]
                and l.[CreatedBy] = @userName
                order by l.[DateCreated] desc
            ";
            command.Parameters.Add(MyDB.GetSqlParameter("@userName", userName));
            conn.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                RecentRecord record = new RecentRecord();
                record.StoneNumber = (string)reader["StoneNumber"];
                record.DateModified = (DateTime)reader["DateCreated"];
                // The shape name is stored in ShapeCatName; Weight and ShapeName stay at their
                // defaults on these records.
                record.ShapeCatName = (string)reader["ShapeName"];
                records.Add(record);
            }
            reader.Close();
            return records;
        }
        #endregion

        #region misc
        /// <summary>
        /// Returns StoneNumber, VerifyPerc and VerifiedOn for every verification of the stone,
        /// newest first, as a DataTable filled by SqlDataAdapter, which opens and closes its own
        /// connection.
        /// </summary>
        public static DataTable GetVerifyHistory(string stoneNumber, string locationCode)
        {
            string connectString = ConfigurationManager.AppSettings["ConnectionString"];
            string query = "select [StoneNumber], [VerifyPerc], [VerifiedOn]" + 
                    "from [Verifications] where [LocationCode] = @locationCode" + 
                    " and [StoneNumber] = @stoneNumber order by [VerifiedOn] desc";
           // At location BEL1 the history covers all locations; the @locationCode parameter is
           // still added but the query does not use it.
           if (ALRELIA.GP.Common.Config.LocationCode == "BEL1")
            {
                query = "select [StoneNumber], [VerifyPerc], [VerifiedOn]" +
                    "from [Verifications] where [StoneNumber] = @stoneNumber order by [VerifiedOn] desc";
            }
            SqlDataAdapter da = new SqlDataAdapter(query, connectString);
            // Null arguments are replaced by empty strings, so the query simply matches no rows
            // instead of failing when the parameter is bound.
            da.SelectCommand.Parameters.AddWithValue("@locationCode", locationCode ?? "");
            da.SelectCommand.Parameters.AddWithValue("@stoneNumber", stoneNumber ?? "");
 
            SqlCommandBuilder cb = new SqlCommandBuilder(da);
            DataTable dt = new DataTable();
            da.Fill(dt);
            return dt;
        }
        /// <summary>
        /// Finds the verification whose VerifiedOn lies within one second of target_date, inclusive
        /// on both ends. For example, a target of 10:15:30 searches from 10:15:29 to 10:15:31. This
        /// tolerance allows a timestamp shown as text, with fractions of a second lost, to be
        /// matched again.
        /// </summary>
        public static VerifyRecord GetVerifyRecord(string stoneNumber, string locationCode, string target_date)
        {
             // DateTime.Parse uses the current culture and throws FormatException if the text
             // cannot be parsed.
             DateTime target = DateTime.Parse(target_date);
             DateTime date_from = target.AddSeconds(-1);
             DateTime date_to = target.AddSeconds(1);
            
            VerifyRecord record=null;

            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = conn;
            command.CommandType = CommandType.Text;
            // TOP 1 has no ORDER BY, so when two rows fall inside the window, either of them may
            // be returned.
            command.CommandText = @"select top 1 [StoneNumber] 
              ,[LocationCode]
              ,[VerifiedOn]
              ,[VerifiedBy]
              ,[VerifyPerc]
              ,[VerifyResult]
              ,[VerifyImage]
              ,[VerifyImage180]
              ,[Comments]
            from [Verifications] where [LocationCode] = @locationCode and [StoneNumber] = @stoneNumber and [VerifiedOn] >= @date_from and  [VerifiedOn] <= @date_to";
            command.Parameters.Add(MyDB.GetSqlParameter("@locationCode", locationCode));
            command.Parameters.Add(MyDB.GetSqlParameter("@stoneNumber", stoneNumber));
            command.Parameters.Add(MyDB.GetSqlParameter("@date_from", date_from));
            command.Parameters.Add(MyDB.GetSqlParameter("@date_to", date_to));

            conn.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);

            if (reader.Read())
            {
                record = new VerifyRecord();
                record.StoneNumber = (string)reader["StoneNumber"];
                record.LocationCode = (string)reader["LocationCode"];
                // Nullable columns become sentinels: an empty string for text, DateTime.MinValue
                // for the date and -1 for VerifyPerc. VerifyResult and the key columns are cast
                // directly and throw if NULL.
                record.VerifiedBy = reader["VerifiedBy"].Equals(DBNull.Value) ? "" : (string)reader["VerifiedBy"];
                record.VerifiedOn = reader["VerifiedOn"].Equals(DBNull.Value) ? DateTime.MinValue : (DateTime)reader["VerifiedOn"];
                record.VerifyPerc = reader["VerifyPerc"].Equals(DBNull.Value) ? -1 : (int)reader["VerifyPerc"];
                record.VerifyResult = (string)reader["VerifyResult"];
                record.Comments = reader["Comments"].Equals(DBNull.Value) ? "" : (string)reader["Comments"];
                Byte[] barr=reader["VerifyImage"].Equals(DBNull.Value) ? null : (Byte[])reader["VerifyImage"];
                // convertToBitmap receives the stored blob, which still includes the
                // BitmapExtraBytes prefix written by SaveVerification.
                record.VerifyImage = barr==null? null : BitmapHelper.convertToBitmap(barr);
                Byte[] barr180 = reader["VerifyImage180"].Equals(DBNull.Value) ? null : (Byte[])reader["VerifyImage180"];
                record.VerifyImage180 = barr180 == null ? null : BitmapHelper.convertToBitmap(barr180);
                barr = null;
                barr180 = null;
            }
            reader.Close();

            return record;
        }
        
        /// <summary>
        /// Returns the latest verification for the stone at this location, or null if there is
        /// none. Unlike the overload with a date, it does not load VerifyImage180, so that property
        /// keeps its default on the returned record.
        /// </summary>
        public static VerifyRecord GetVerifyRecord(string stoneNumber, string locationCode)
        {
            VerifyRecord record = null;

            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = conn;
            command.CommandType = CommandType.Text;
            command.CommandText = @"select top 1 [StoneNumber] 
              ,[LocationCode]
              ,[VerifiedOn]
              ,[VerifiedBy]
              ,[VerifyPerc]
              ,[VerifyResult]
              ,[VerifyImage]
              ,[Comments]
            from [Verifications] where [LocationCode] = @locationCode and [StoneNumber] = @stoneNumber 
            order by [VerifiedOn] desc";
            command.Parameters.Add(MyDB.GetSqlParameter("@locationCode", locationCode));
            command.Parameters.Add(MyDB.GetSqlParameter("@stoneNumber", stoneNumber));
            conn.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);

            if (reader.Read())
            {
                record = new VerifyRecord();
                record.StoneNumber = (string)reader["StoneNumber"];
                record.LocationCode = (string)reader["LocationCode"];
                record.VerifiedBy = reader["VerifiedBy"].Equals(DBNull.Value) ? "" : (string)reader["VerifiedBy"];
                record.VerifiedOn = reader["VerifiedOn"].Equals(DBNull.Value) ? DateTime.MinValue : (DateTime)reader["VerifiedOn"];
                record.VerifyPerc = reader["VerifyPerc"].Equals(DBNull.Value) ? -1 : (int)reader["VerifyPerc"];
                record.VerifyResult = (string)reader["VerifyResult"];
                record.Comments = reader["Comments"].Equals(DBNull.Value) ? "" : (string)reader["Comments"];
                Byte[] barr = reader["VerifyImage"].Equals(DBNull.Value) ? null : (Byte[])reader["VerifyImage"];
                record.VerifyImage = barr == null ? null : BitmapHelper.convertToBitmap(barr);
            }
            reader.Close();

            return record;
        }

        /// <summary>
        /// Returns the VerifiedOn value of the newest matching row. new DateTime() equals
        /// DateTime.MinValue, so "no row" and "NULL VerifiedOn" both give DateTime.MinValue.
        /// </summary>
        public static DateTime GetLastVerifyRecordDate(string stoneNumber, string locationCode)
        {
            DateTime lastVerifiedOn;
            lastVerifiedOn = new DateTime();
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = conn;
            command.CommandType = CommandType.Text;
            command.CommandText = @"select top 1 
               [VerifiedOn]           
            from [Verifications] where [LocationCode] = @locationCode and [StoneNumber] = @stoneNumber 
            order by [VerifiedOn] desc";
            command.Parameters.Add(MyDB.GetSqlParameter("@locationCode", locationCode));
            command.Parameters.Add(MyDB.GetSqlParameter("@stoneNumber", stoneNumber));
            conn.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);

            if (reader.Read())
            {
                lastVerifiedOn = reader["VerifiedOn"].Equals(DBNull.Value) ? DateTime.MinValue : (DateTime)reader["VerifiedOn"];
            }
            reader.Close();

            return lastVerifiedOn;
        }

        #endregion 
    }
}
