/*
 * Reads and writes stone rows in a local SQL database and copies missing rows in from a remote web
 * service. Most methods open a connection from MyDB, run one command and then close it, either
 * directly or through CommandBehavior.CloseConnection when the reader closes. Photo saves put
 * ConfigManager.BitmapExtraBytes in front of the BMP bytes, and the matching getters skip that
 * many bytes before decoding, so the writers and readers must agree on that prefix. The sync
 * methods first collect the DiamondCode values already stored locally. They then ask
 * InventoryManager for remote inventory, fetch each missing GPRecord through WSManager and store
 * it with SaveLocalRecord or SaveLocalCustRecord. Lab-grown flag changes update the local row
 * first, then push the change through WSManager unless Config.LocationCode is FBI1.
 */
using System;
using System.Data;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Web.FendevoServer;
using System.IO;
using System.Data.SqlClient;
using System.Drawing;
using ALRELIA.GP.Logic.Helpers;
using ALRELIA.GP.gpIsiDevice;
using System.Collections.Generic;
using ALRELIA.GP.Common;
using System.Configuration;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.gpConfig;
using System.Data.SqlTypes;

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        /// <summary>
        /// Returns one more than the largest SearchID in SearchResult, or 1 when the table has no
        /// rows; for example, a top SearchID of 41 yields 42. The number is only read here and is
        /// not written anywhere.
        /// </summary>
        public static int getNextSearchID()
        {
            int ret = 0;
            IDbConnection Conn = MyDB.GetSqlConnection();
            IDbCommand Comm = MyDB.GetSqlCommand();
            Comm.Connection = Conn;
            Comm.CommandType = CommandType.Text;

            Comm.CommandText = "SELECT top 1 [SearchID] FROM [SearchResult] Order by [SearchID] desc";
            Conn.Open();

            // CloseConnection ties the connection to the reader, so rd.Close below also closes
            // Conn.
            IDataReader rd = Comm.ExecuteReader(CommandBehavior.CloseConnection);
            if (rd.Read())
            {
                // Going through ToString and int.Parse accepts any integer column type whose text
                // is a plain number.
                ret = int.Parse(rd["SearchID"].ToString());
            }
            rd.Close();
            // The increment runs whether or not a row was read, which is what turns an empty table
            // into 1.
            ret++;
            return ret;
        }

        /// <summary>
        /// Returns at most 20 rows for one search, ordered by score from highest to lowest, each
        /// mapped into a Result; a search with no rows gives an empty list.
        /// </summary>
        public static List<GPMATCH.GPMATCH.Result> getHighest20SearchResult(int searchID)
        {

            List<GPMATCH.GPMATCH.Result> list = new List<ALRELIA.GP.GPMATCH.GPMATCH.Result>();
            IDbConnection Conn = MyDB.GetSqlConnection();
            IDbCommand Comm = MyDB.GetSqlCommand();
            Comm.Connection = Conn;
            Comm.CommandType = CommandType.Text;

            // When several rows share the score at the 20th place, the server decides which of
            // them are included.
            Comm.CommandText = @"
            SELECT top 20 [StoneNumber]
                   ,[LocationCode]
                   ,[DateCreated]
                   ,[ShapeCat]
                   ,[Weight]
                   ,[Dim1]
                   ,[Dim2]
                   ,[Depth]
                   ,[LostOrstolen]
                   ,[score]
                   ,[SearchID]
               FROM [SearchResult]
               WHERE [SearchID] = " + searchID + " Order by [score] desc";

            Conn.Open();

            IDataReader rd = Comm.ExecuteReader(CommandBehavior.CloseConnection);
            while (rd.Read())
            {
                ALRELIA.GP.GPMATCH.GPMATCH.Result result = new ALRELIA.GP.GPMATCH.GPMATCH.Result();
                // These direct casts need non-null values of the matching types; a DBNull in any
                // of these columns throws InvalidCastException and stops the whole read.
                result.stoneNumber = (string)rd["StoneNumber"];
                result.DateCreated = (DateTime)rd["DateCreated"];
                result.ShapeCat = (string)rd["ShapeCat"];
                result.LocationCode = (string)rd["LocationCode"];
                result.Weight = (decimal)rd["Weight"];
                result.Dim1 = (decimal)rd["Dim1"];
                result.Dim2 = (decimal)rd["Dim2"];
                result.Depth = (decimal)rd["Depth"];
                result.LostOrStolen = (bool)rd["LostOrstolen"];
                // The score goes through its text form, so the stored value must print as a whole
                // number for int.Parse to succeed.
                result.score = int.Parse(rd["score"].ToString());
                list.Add(result);
            }
            // Closing the reader also closes the connection because of CloseConnection above.
            rd.Close();
            return list;
        }

        /// <summary>
        /// Writes the image as a BMP file whose location depends on Config.LocationCode, writes an
        /// extra copy for MGL1, and then stores the prefixed BMP bytes in the SecPhoto column of
        /// the rows with this DiamondCode.
        /// </summary>
        public static void SaveSecPhoto(string DiamondCode, Image photo)
        {
            // Save to network shared folder
            if (ALRELIA.GP.Common.Config.LocationCode == "AGA3")
            {
                // The local and network file copies are named after the record's StoneNumber,
                // found through the diamond code, while the MGL1 copy below is named after
                // DiamondCode with a top suffix.
                GPRecord record = GetGPRecord_by_diamondID(DiamondCode);
                photo.Save(@"\\nas.example\StoneImage\Fendevo\" + record.StoneNumber + ".bmp", System.Drawing.Imaging.ImageFormat.Bmp);
            }
            else
            {
                GPRecord record = GetGPRecord_by_diamondID(DiamondCode);
                photo.Save(@"C:\Fendevo\" + record.StoneNumber + ".bmp", System.Drawing.Imaging.ImageFormat.Bmp);
            }
            // This is a separate if, not an else-if, so an MGL1 location first writes through the
            // else branch above and then also writes this second copy.
            if (ALRELIA.GP.Common.Config.LocationCode == "MGL1")
            {
                photo.Save(@"\\files.example\mgl\Fendevo\Photo gems\" + DiamondCode + "top.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
            }

            MemoryStream stream = new MemoryStream();
            photo.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
            // The buffer holds the prefix followed by the BMP; for example, a 10-byte prefix and a
            // 30,054-byte BMP give a 30,064-byte array.
            byte[] bytes = new byte[ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.Length + stream.Length];
            ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.CopyTo(bytes, 0);
            // The BMP bytes start right after the prefix, which is the exact offset GetSecPhoto
            // skips when reading.
            stream.ToArray().CopyTo(bytes, ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.Length);

            //get connection
            IDbConnection Conn = MyDB.GetSqlConnection();
            IDbCommand Comm = MyDB.GetSqlCommand();
            Comm.Connection = Conn;
            Comm.CommandType = CommandType.Text;
            // Every row with this DiamondCode is updated; when no row matches, nothing is stored
            // and no error is raised.
            Comm.CommandText = @"UPDATE [Fendevos]
                SET [SecPhoto] = @SecPhoto
                WHERE [DiamondCode] = @DiamondCode";

            Comm.Parameters.Add(MyDB.GetSqlParameter("@SecPhoto", bytes));
            Comm.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));

            Conn.Open();
            Comm.ExecuteNonQuery();
            Conn.Close();
        }

        /// <summary>
        /// Sets Color and Clarity together on every row with the given DiamondCode; a code with no
        /// row changes nothing and raises no error.
        /// </summary>
        public static void SaveColorClarity(string DiamondCode, string Color, string Clarity)
        {
            IDbConnection Conn = MyDB.GetSqlConnection();
            IDbCommand Comm = MyDB.GetSqlCommand();
            Comm.Connection = Conn;
            Comm.CommandType = CommandType.Text;
            Comm.CommandText = @"UPDATE [Fendevos]
                SET [Color] = @Color
                   ,[Clarity] = @Clarity
                WHERE [DiamondCode] = @DiamondCode";

            Comm.Parameters.Add(MyDB.GetSqlParameter("@Color", Color));
            Comm.Parameters.Add(MyDB.GetSqlParameter("@Clarity", Clarity));
            Comm.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));

            Conn.Open();
            Comm.ExecuteNonQuery();
            Conn.Close();
        }

        /// <summary>
        /// Returns the SecPhoto image of the first row for this DiamondCode, or null when there is
        /// no such row or the column is null.
        /// </summary>
        public static Image GetSecPhoto(string DiamondCode)
        {
            Image ret = null;
            IDbConnection Conn = MyDB.GetSqlConnection();
            IDbCommand Comm = MyDB.GetSqlCommand();
            Comm.Connection = Conn;
            Comm.CommandType = CommandType.Text;
            Comm.CommandText = @"SELECT [SecPhoto]
                                FROM [Fendevos] WHERE [DiamondCode] = @DiamondCode";
            // A null DiamondCode is sent as an empty string, so the parameter always has a value
            // and the query simply finds no row unless one has an empty code.
            Comm.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? string.Empty));

            Conn.Open();
            IDataReader rd = Comm.ExecuteReader(CommandBehavior.CloseConnection);
            if (rd.Read())
            {
                if (rd["SecPhoto"] != System.DBNull.Value)
                {
                    byte[] photoBytes = (byte[])rd["SecPhoto"];
                    // The stream covers only the bytes after the prefix; for example, 30,064
                    // stored bytes with a 10-byte prefix give offset 10 and length 30,054. A
                    // stored value shorter than the prefix makes the length negative, and the
                    // constructor throws.
                    MemoryStream stream = new MemoryStream(photoBytes, ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.Length, photoBytes.Length - ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.Length);
                    // A Bitmap built from a stream needs that stream for as long as the image is
                    // used, and this stream is left open for the returned image.
                    ret = new Bitmap(stream);
                }
            }
            rd.Close();
            return ret;
        }




        /// <summary>
        /// Uses the same prefixing as SaveSecPhoto but only updates the BrillianceImage column,
        /// with no file copies; rows are matched on DiamondCode.
        /// </summary>
        public static void SaveBrPhoto(string DiamondCode, Image photo)
        {
            MemoryStream stream = new MemoryStream();
            photo.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
            byte[] bytes = new byte[ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.Length + stream.Length];
            ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.CopyTo(bytes, 0);
            stream.ToArray().CopyTo(bytes, ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.Length);

            //get connection
            IDbConnection Conn = MyDB.GetSqlConnection();
            IDbCommand Comm = MyDB.GetSqlCommand();
            Comm.Connection = Conn;
            Comm.CommandType = CommandType.Text;
            Comm.CommandText = @"UPDATE [Fendevos]
                SET [BrillianceImage] = @BrillianceImage
                WHERE [DiamondCode] = @DiamondCode";

            Comm.Parameters.Add(MyDB.GetSqlParameter("@BrillianceImage", bytes));
            Comm.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));

            Conn.Open();
            Comm.ExecuteNonQuery();
            Conn.Close();
        }

        /// <summary>
        /// Mirrors GetSecPhoto for BrillianceImage: null for no row or a null column, otherwise the
        /// bytes after the prefix decoded as a Bitmap.
        /// </summary>
        public static Image GetBrPhoto(string DiamondCode)
        {
            Image ret = null;
            IDbConnection Conn = MyDB.GetSqlConnection();
            IDbCommand Comm = MyDB.GetSqlCommand();
            Comm.Connection = Conn;
            Comm.CommandType = CommandType.Text;
            Comm.CommandText = @"SELECT [BrillianceImage]
                                FROM [Fendevos] WHERE [DiamondCode] = @DiamondCode";
            Comm.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? string.Empty));

            Conn.Open();
            IDataReader rd = Comm.ExecuteReader(CommandBehavior.CloseConnection);
            if (rd.Read())
            {
                if (rd["BrillianceImage"] != System.DBNull.Value)
                {
                    byte[] photoBytes = (byte[])rd["BrillianceImage"];
                    // The prefix is skipped exactly as in GetSecPhoto; SaveBrPhoto writes the
                    // image bytes at that same offset.
                    MemoryStream stream = new MemoryStream(photoBytes, ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.Length, photoBytes.Length - ALRELIA.GP.Logic.Managers.ConfigManager.BitmapExtraBytes.Length);
                    ret = new Bitmap(stream);
                }
            }
            rd.Close();
            return ret;
        }

        /// <summary>
        /// Turns the image into one bit per pixel and writes it as hex text, one line per pixel
        /// row, to a text file named after GPID on a shared folder; any exception is logged and not
        /// passed to the caller.
        /// </summary>
        private static void GenerateHexFileForThelmaPrinter(Bitmap image, string GPID)
        {
            try
            {
                // The steps run from the inside out: resize to 144 by 144, enhance, mirror, then
                // rotate by 270 degrees with white fill, and the result replaces the parameter for
                // the rest of the method.
                image = BitmapManager.rotateImage(BitmapManager.MirrorImage(BitmapManager.enhanceGPThumbnail(BitmapManager.resizeImage(image, 144, 144), 1)), 270f, Color.White);
                ImageData data = new ImageData();
                // ImageData exposes the red, green and blue values as arrays indexed by x and then
                // y, which the loops below read.
                data.FromBitmap(image);
                int red, green, blue;
                string hexFile = "";
                string PixelRow = "";
                string binaryString = "";
                for (int ys = 0; ys < image.Height; ys++)
                {
                    // Each row line starts with B, the row index, 0, H and an opening quote; for
                    // example, row 5 starts as B,5,0,H," followed by its hex bytes.
                    PixelRow = "B," + ys + ",0,H,\"";
                    for (int xs = 0; xs < image.Width; xs++)
                    {
                        red = data.R[xs, ys];
                        green = data.G[xs, ys];
                        blue = data.B[xs, ys];
                        // A pixel counts as dark (bit 1) when any single channel is 150 or below;
                        // for example, (200, 200, 120) gives 1, and only pixels with all three
                        // channels above 150 give 0.
                        if (red <= 150 || green <= 150 || blue <= 150)
                        {
                            binaryString += "1";
                        }
                        else
                        {
                            binaryString += "0";
                        }
                        // Every eighth pixel completes one byte, with the leftmost pixel as the
                        // most significant bit; for example, 10100000 is 160 and is written as A0.
                        if ((xs + 1) % 8 == 0)
                        {
                            // Values under 16 get a leading zero so each byte is always two hex
                            // digits; for example, 00001010 is 10 and becomes 0A rather than A.
                            if (Convert.ToInt32(binaryString, 2) < 16)
                            {
                                PixelRow += "0" + Convert.ToInt32(binaryString, 2).ToString("X");
                            }
                            else
                            {
                                PixelRow += Convert.ToInt32(binaryString, 2).ToString("X");
                            }
                            binaryString = "";
                        }
                    }
                    // The closing quote and a pipe end each row's data before the line break is
                    // added.
                    PixelRow += "\"|"; //pixelRow
                    hexFile += PixelRow + Environment.NewLine;
                }
                // WriteAllText replaces any existing file with the same GPID name.
                File.WriteAllText(@"\\print.example\GNDImages\certs\" + GPID + ".txt", hexFile);
            }
            catch (Exception ex)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(ex);
            }
        }

        /// <summary>
        /// Finds the DiamondCode for the stone, sets LabGrown to 1 on every row with that
        /// StoneNumber, and then sends the change through WSManager unless the location is FBI1;
        /// when no code is found, only the connection is closed.
        /// </summary>
        public static void updateLabGrownFlag(string stoneNumber)
        {
            //Save data
            IDbConnection dataConnection = MyDB.GetSqlConnection();
            IDbCommand dataCommand = MyDB.GetSqlCommand();
            dataCommand.Connection = dataConnection;
            dataCommand.CommandType = CommandType.Text;
            // The single parameter is added once and used by both the SELECT and the later UPDATE,
            // because the same command object runs both.
            dataCommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
            dataConnection.Open();
            dataCommand.CommandText = @"Select [DiamondCode]
                                From Fendevos
                                WHERE [StoneNumber] =  @StoneNumber";
            string diamondCode = "";
            // This reader is opened without CloseConnection so the connection stays open for the
            // UPDATE after the reader closes.
            IDataReader reader = dataCommand.ExecuteReader();
            if (reader.Read())
            {
                diamondCode = reader["DiamondCode"].ToString();
            }
            // The reader is closed before the same connection runs the UPDATE below.
            reader.Close();

            // An empty code, whether from no matching row or a null column whose ToString gives an
            // empty string, skips both the UPDATE and the web-service call.
            if (diamondCode.Length > 0)
            {

                dataCommand.CommandText = @"UPDATE [Fendevos]
                                SET [LabGrown] = 1
                                 WHERE [StoneNumber] =  @StoneNumber";

                dataCommand.ExecuteNonQuery();
                // The local connection is closed before the remote call, so it is not held open
                // while the web service runs.
                dataConnection.Close();

                if (Config.LocationCode != "FBI1")
                    WSManager.UpdateLabGrownFlag(diamondCode);
            } //end   if (diamondCode != "")
            else
                dataConnection.Close();
        }

        

        /// <summary>
        /// Looks up the LabUserId for a Windows logon name in the grading database named by the
        /// ALRELIAGradingConnectionString app setting; it returns 0 when no row matches or the id
        /// is null.
        /// </summary>
        private static int GetLabUserID(string LoginName)
        {
            int ret = 0;
            SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["ALRELIAGradingConnectionString"]);
            con.Open();
            SqlCommand Comm = new SqlCommand();
            Comm.Connection = con;
            Comm.CommandType = CommandType.Text;
            Comm.CommandText = @"SELECT   [LabUserId]
                                    FROM [lv_sec_LabUser]
                                   WHERE [WindowsLogonName] = @WindowsLogonName";
            Comm.Parameters.Add(new SqlParameter("@WindowsLogonName", LoginName));
            // CloseConnection makes rd.Close below also close con.
            IDataReader rd = Comm.ExecuteReader(CommandBehavior.CloseConnection);
            if (rd.Read())
            {
                ret = (rd["LabUserId"] == System.DBNull.Value) ? 0 : int.Parse(rd["LabUserId"].ToString());
            }
            rd.Close();
            return ret;
        }


        /// <summary>
        /// Add Comment
        /// </summary>
        public static void AddG9LVcomment(string stonenumber, string comment) {
            // Nothing happens unless this file exists and has at least one line; the first line,
            // trimmed, is taken as the logon name. The existence check and the read differ only in
            // letter case, which names the same file on a case-insensitive Windows file system.
            if (System.IO.File.Exists(@"C:\Temp\LVLogIn.txt")) {

                String[] strLines = System.IO.File.ReadAllLines(@"C:\temp\LVLogIn.txt");
                if (strLines.Length > 0) {
                    string LoginName = strLines[0].Trim();
                    SqlConnection con = new SqlConnection(ConfigurationManager.AppSettings["ALRELIAGradingConnectionString"]);
                    // The connection is opened before the try, so a failed open reaches the
                    // caller, while errors inside the try are only logged and the connection is
                    // still closed in finally.
                    con.Open();
                    try {
                        SqlCommand Comm = new SqlCommand();
                        Comm.Connection = con;
                        Comm.CommandType = CommandType.StoredProcedure;
                        Comm.CommandText = "g8_lv_om_AddItemComments";
                        // GetLabUserID opens its own second connection, and an unknown logon name
                        // sends 0 as the user id.
                        Comm.Parameters.AddWithValue("@LabUserId", GetLabUserID(LoginName));
                        Comm.Parameters.AddWithValue("@ControlNumber", stonenumber);
                        Comm.Parameters.AddWithValue("@Comment", comment);
                        // The stored procedure's scalar result is discarded; the call is made only
                        // for its effect.
                        Comm.ExecuteScalar();
                    } catch (Exception ex) {
                        ALRELIA.GP.gpConfig.Logging.LogException(ex);
                    } finally {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors updateLabGrownFlag but sets LabGrown to 0, followed by the same WSManager call,
        /// which receives only the diamond code.
        /// </summary>
        public static void RemoveLabGrownFlag(string stoneNumber)
        {
            //Save data
            IDbConnection dataConnection = MyDB.GetSqlConnection();
            IDbCommand dataCommand = MyDB.GetSqlCommand();
            dataCommand.Connection = dataConnection;
            dataCommand.CommandType = CommandType.Text;
            // As in updateLabGrownFlag, one parameter serves both commands because they share this
            // command object.
            dataCommand.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
            dataConnection.Open();
            dataCommand.CommandText = @"Select [DiamondCode]
                                From Fendevos
                                WHERE [StoneNumber] =  @StoneNumber";
            string diamondCode = "";
            IDataReader reader = dataCommand.ExecuteReader();
            if (reader.Read())
            {
                diamondCode = reader["DiamondCode"].ToString();
            }
            reader.Close();

            // An empty code from no row or a null column skips both the local update and the
            // remote call.
            if (diamondCode.Length > 0)
            {

                dataCommand.CommandText = @"UPDATE [Fendevos]
                                SET [LabGrown] = 0
                                 WHERE [StoneNumber] =  @StoneNumber";

                dataCommand.ExecuteNonQuery();
                dataConnection.Close();

                if (Config.LocationCode != "FBI1")
                    WSManager.UpdateLabGrownFlag(diamondCode);
            }
            else
                dataConnection.Close();
        }

        /// <summary>
        /// Downloads every record for the location that the remote inventory lists from the start
        /// of 2013 until now, with weights from 0 to 9999, but only those whose DiamondCode is not
        /// already stored locally. It returns how many were saved; any exception ends the whole run
        /// and returns the count reached so far.
        /// </summary>
        public static int SynGlobalDate(string locationCode)
        {
            int count = 0;
            try
            {
                Dictionary<string, int> localList = new Dictionary<string, int>();
                List<string> donwload_List = new List<string>();
                //get distinct Fendevo List
                SqlConnection localConn = new SqlConnection(ConfigurationManager.AppSettings["ConnectionString"]);
                SqlCommand localComm = new SqlCommand();
                localComm.Connection = localConn;
                localComm.CommandType = CommandType.Text;
                localConn.Open();
                // The LIKE pattern matches codes that contain the location code anywhere, and a
                // null location becomes an empty string, which matches every row.
                localComm.CommandText = @"SELECT distinct [DiamondCode]
                                    FROM [Fendevos]               
                                    WHERE [DiamondCode] like '%' + @LocationCode + '%'";
                localComm.Parameters.Add(new SqlParameter("@LocationCode", locationCode ?? string.Empty));
            
                SqlDataReader rd = localComm.ExecuteReader();
                while (rd.Read())
                {
                    // Keys are stored in upper case; Dictionary.Add throws if two codes differ
                    // only in case, and the outer catch then ends the run with count 0.
                    localList.Add(rd["DiamondCode"].ToString().ToUpper(), 0);
                }
                rd.Close();
                localConn.Close();

                DateTime fromDate = DateTime.Parse("2013-01-01");
                DateTime toDate = DateTime.Now;
                
                float weightFrom = 0;
                float weightTo = 9999;
                List<string> locList = new List<string>();
                locList.Add(locationCode);
                // All remote items come from a single inventory call filtered to just this one
                // location.
                SortableBindingList<InventoryDisplayItem> invList = InventoryManager.GetGobalInventory(fromDate, toDate, weightFrom, weightTo, locList, null, null, "", "", -1,"","");
                foreach (InventoryDisplayItem item in invList)
                {
                    // ContainsKey uses the dictionary's default case-sensitive comparison against
                    // the upper-cased keys, so a remote code with lower-case letters is never
                    // found and is queued for download.
                    if (!localList.ContainsKey(item.DiamondCode))
                    {
                        donwload_List.Add(item.DiamondCode);
                    }
                }


                foreach (string DiamondCode in donwload_List)
                {
                    // Each missing code is fetched on its own; a null result is skipped and not
                    // counted.
                    GPRecord record = WSManager.GetGPRecord(DiamondCode, IDType.DiamondCode);
                    if (record != null)
                    {
                        // The lot sequence is the second hyphen-separated part of DiamondCode; for
                        // example, ABC-17 gives 17. A code without a hyphen or with a non-numeric
                        // part throws, and the outer catch stops the whole loop.
                        int lotSeqNum = int.Parse(record.DiamondCode.Split('-')[1]);
                        // A null LotNumber or RoughID is replaced with an empty string before the
                        // record is saved.
                        if (record.LotNumber == null)
                            record.LotNumber = "";
                        if (record.RoughID == null)
                            record.RoughID = "";

                        // Each downloaded record is saved under the requested locationCode for
                        // ContextManager.CurrentUser.
                        SaveLocalRecord(
                                ContextManager.CurrentUser
                                , record.StoneNumber
                                , record.GpImage
                                , record.GpImage2
                                , GetShapeObject(record.ShapeName)
                                , record.GpImage
                                , record.LotNumber
                                , record.RoughWeight
                                , record.RoughID
                                , record.Weight
                                , record.Dimension1
                                , record.Dimension2
                                , record.Depth
                                , locationCode
                                , string.Empty
                                , string.Empty
                                , string.Empty
                                , string.Empty
                                , record.Registered
                                , record.CertNo
                                , record.ReportLab
                                , -1, -1, record.DiamondCode, lotSeqNum);

                        // The count rises only after SaveLocalRecord returns without throwing.
                        count++;
                    }
                }
            }
            catch (Exception ex)
            { 

            }
            // Because the catch above is empty, the caller only sees the number saved before any
            // failure.
            return count;

        }

        /// <summary>
        /// Saves every item the remote inventory returns for this INMNumber under location GCS1,
        /// with no check for rows already stored locally. It uses a local barcode as the stone
        /// number when one exists; failures on one stone are logged and skipped, and an error
        /// outside the loop is logged and ends the run.
        /// </summary>
        public static int SynGlobalDataALRELIAIndia(string INMNumber)
        {
            int count = 0;
            try
            {
                SortableBindingList<InventoryDisplayItem> invList = InventoryManager.GetGobalInventoryALRELIAIndia(INMNumber);
                foreach (InventoryDisplayItem item in invList)
                {
                    GPRecord record = WSManager.GetGPRecord(item.DiamondCode, IDType.DiamondCode);
                    if (record != null)
                    {

                        try
                        {
                            // The record's StoneNumber is passed as the INMNumber lookup key; an
                            // empty result keeps the original stone number.
                            string barcode = GetBarcodeByINMNumber(record.StoneNumber);
                            if (barcode.Length > 0)
                                record.StoneNumber = barcode;
                            // A DiamondCode without a numeric second hyphen-separated part throws
                            // here, and the inner catch logs it and skips the stone.
                            int lotSeqNum = int.Parse(record.DiamondCode.Split('-')[1]);
                            if (record.LotNumber == null)
                                record.LotNumber = "";
                            if (record.RoughID == null)
                                record.RoughID = "";

                            SaveLocalRecord(
                                    ContextManager.CurrentUser
                                    , record.StoneNumber
                                    , record.GpImage
                                    , record.GpImage2
                                    , GetShapeObject(record.ShapeName)
                                    , record.GpImage
                                    , record.LotNumber
                                    , record.RoughWeight
                                    , record.RoughID
                                    , record.Weight
                                    , record.Dimension1
                                    , record.Dimension2
                                    , record.Depth
                                    , "GCS1"
                                    , string.Empty
                                    , string.Empty
                                    , string.Empty
                                    , string.Empty
                                    , record.Registered
                                    , record.CertNo
                                    , record.ReportLab
                                    , -1, -1, record.DiamondCode, lotSeqNum);
                            ALRELIA.GP.gpConfig.Logging.LogMessage("Download Stone:" + record.StoneNumber);
                            count++;
                        }
                        catch (Exception exc)
                        {
                            // The skip and not-found messages log the INMNumber argument, so every
                            // item in one run reports the same value.
                            ALRELIA.GP.gpConfig.Logging.LogMessage("Internal Error occured."+exc.Message);
                            ALRELIA.GP.gpConfig.Logging.LogMessage("Skip: " +INMNumber);
                            
                        }
                    }
                    else
                        ALRELIA.GP.gpConfig.Logging.LogMessage("Not Found:" + INMNumber);
                }
                // This line is logged only when the loop finishes without an uncaught exception.
                ALRELIA.GP.gpConfig.Logging.LogMessage("Downloaded Process Done: ");
            }
            catch (Exception ex)
            {
                ALRELIA.GP.gpConfig.Logging.LogMessage("Error happend: " + ex.Message);
            }
            return count;

        }

        /// <summary>
        /// Runs the sp_GetBarcodeByINMNumber stored procedure and returns the barcode of the first
        /// row, or an empty string when there is no row or the value is null.
        /// </summary>
        public static string GetBarcodeByINMNumber(string INMNumber)
        {
            string barcode = "";
            IDbConnection Conn = MyDB.GetSqlConnection();
            IDbCommand Comm = MyDB.GetSqlCommand();
            Comm.Connection = Conn;
            Comm.CommandType = CommandType.StoredProcedure;

            Comm.CommandText = "sp_GetBarcodeByINMNumber";
            Comm.Parameters.Add(MyDB.GetSqlParameter("@INMNumber", INMNumber));

            Conn.Open();
            IDataReader rd = Comm.ExecuteReader(CommandBehavior.CloseConnection);
            if (rd.Read())
                barcode =  rd["barcode"].ToString();
            rd.Close();
            return barcode;
        }

        /// <summary>
        /// Works like SynGlobalDate but only looks back 20 days, saves through SaveLocalCustRecord,
        /// logs its progress, and catches failures for each stone so one bad record does not stop
        /// the others.
        /// </summary>
        public static int SynGlobalDateBEL(string locationCode)
        {
            int count = 0;
            try
            {
                Dictionary<string, int> localList = new Dictionary<string, int>();
                List<string> donwload_List = new List<string>();
                //get distinct Fendevo List
                SqlConnection localConn = new SqlConnection(ConfigurationManager.AppSettings["ConnectionString"]);
                SqlCommand localComm = new SqlCommand();
                localComm.Connection = localConn;
                localComm.CommandType = CommandType.Text;
                localConn.Open();
                localComm.CommandText = @"SELECT distinct [DiamondCode]
                                    FROM [Fendevos]               
                                    WHERE [DiamondCode] like '%' + @LocationCode + '%'";
                localComm.Parameters.Add(new SqlParameter("@LocationCode", locationCode ?? string.Empty));

                SqlDataReader rd = localComm.ExecuteReader();
                while (rd.Read())
                {
                    // As in SynGlobalDate, codes are upper-cased, and two codes differing only in
                    // case make Add throw, which the outer catch logs before returning 0.
                    localList.Add(rd["DiamondCode"].ToString().ToUpper(), 0);
                }
                rd.Close();
                localConn.Close();
                // The window is relative to the current time; a run at noon covers from noon 20
                // days earlier up to now.
                DateTime fromDate = DateTime.Now.AddDays(-20);
                DateTime toDate = DateTime.Now;

                float weightFrom = 0;
                float weightTo = 9999;
                List<string> locList = new List<string>();
                locList.Add(locationCode);
                SortableBindingList<InventoryDisplayItem> invList = InventoryManager.GetGobalInventory(fromDate, toDate, weightFrom, weightTo, locList, null, null, "", "", -1, "", "");
                foreach (InventoryDisplayItem item in invList)
                {
                    // This lookup compares remote codes with the upper-cased local keys, so a
                    // remote code with lower-case letters is always queued.
                    if (!localList.ContainsKey(item.DiamondCode))
                    {
                        donwload_List.Add(item.DiamondCode);
                    }
                }

                // The window and both list sizes are logged before any download, so the log shows
                // how many codes were queued even if later stones fail.
                ALRELIA.GP.gpConfig.Logging.LogMessage("Download From:" + fromDate);
                ALRELIA.GP.gpConfig.Logging.LogMessage("Download To:" + toDate);
                ALRELIA.GP.gpConfig.Logging.LogMessage("invList: " + invList.Count);
                ALRELIA.GP.gpConfig.Logging.LogMessage("donwload_List: " + donwload_List.Count);


                foreach (string DiamondCode in donwload_List)
                {
                    GPRecord record = WSManager.GetGPRecord(DiamondCode, IDType.DiamondCode);
                    if (record != null)
                    {
                        try
                        {
                            // A DiamondCode without a numeric second hyphen-separated part throws
                            // here, and the catch below skips only that stone.
                            int lotSeqNum = int.Parse(record.DiamondCode.Split('-')[1]);
                            if (record.LotNumber == null)
                                record.LotNumber = "";
                            if (record.RoughID == null)
                                record.RoughID = "";

                            // Unlike the other sync methods, records here are stored through
                            // SaveLocalCustRecord, with the same argument order.
                            SaveLocalCustRecord(
                                    ContextManager.CurrentUser
                                    , record.StoneNumber
                                    , record.GpImage
                                    , record.GpImage2
                                    , GetShapeObject(record.ShapeName)
                                    , record.GpImage
                                    , record.LotNumber
                                    , record.RoughWeight
                                    , record.RoughID
                                    , record.Weight
                                    , record.Dimension1
                                    , record.Dimension2
                                    , record.Depth
                                    , locationCode
                                    , string.Empty
                                    , string.Empty
                                    , string.Empty
                                    , string.Empty
                                    , record.Registered
                                    , record.CertNo
                                    , record.ReportLab
                                    , -1, -1, record.DiamondCode, lotSeqNum);
                            ALRELIA.GP.gpConfig.Logging.LogMessage("Download Stone:" + record.StoneNumber);
                            count++;
                        }
                        catch (Exception exc)
                        {
                            // A failed stone is logged by DiamondCode and not counted, and the
                            // loop goes on with the next code.
                            ALRELIA.GP.gpConfig.Logging.LogMessage("Internal Error occured."+exc.Message);
                            ALRELIA.GP.gpConfig.Logging.LogMessage("Skip: " +DiamondCode);

                        }
                    }
                    else
                        ALRELIA.GP.gpConfig.Logging.LogMessage("Not Found:" + DiamondCode);
                }
                ALRELIA.GP.gpConfig.Logging.LogMessage("Downloaded Process Done: ");
            }
            catch (Exception ex)
            {
                ALRELIA.GP.gpConfig.Logging.LogMessage("Error happend: " + ex.Message);
            }
            // The count covers only stones saved without error, so it can be lower than the number
            // of codes queued.
            return count;

        }
    }
}
