/*
 * Static DataManager helpers that read and write diamond grading data through connections and
 * commands obtained from MyDB. Each call opens and closes its own connection, and no state is
 * shared between calls. update_Thresholds and get_BarcodeGroupCode each run a single query. The
 * three LPData loaders share one pattern: they read stone details from the newest Fendevos row,
 * then reuse the same command and parameter to read a LightPerformance row holding nine prefixed
 * bitmap blobs. UpdateScalesParita turns raw spot, brightness and symmetry values into grade
 * words, using Settings thresholds scaled by weight. get_Color_Clarity returns color and clarity
 * as one semicolon-joined string.
 */
using System;
using System.Data;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.gpConfig;
using System.Drawing;
using System.IO;

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        /// <summary>
        /// Writes the four thresholds into every Thresholds row whose ShapeCategoryName equals
        /// shapecategory. If no row matches, nothing changes and no error is raised. Exceptions
        /// from opening the connection or running the update are not caught and reach the caller.
        /// The parameters named inclusive... feed the Inconclusive... columns.
        /// </summary>
        public static void update_Thresholds(string shapecategory, int matchOnetoOne, int matchOnetoMany, int inclusiveOnetoOne, int inclusiveOnetoMany)
        {
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            // Values are passed as parameters rather than joined into the SQL text, so a category
            // name containing quotes cannot change the statement.
            cmd.CommandText = "update [Thresholds] set"
                            + " [MatchThresholdOne2One] = @matchOnetoOne"
                            + " ,[MatchThresholdOne2Many] = @matchOnetoMany"
                            + " ,[InconclusiveThresholdOne2One] = @inclusiveOnetoOne"
                            + " ,[InconclusiveThresholdOne2Many] = @inclusiveOnetoMany"
                            + " where ShapeCategoryName = @shapecategory"
                ;
            cmd.Parameters.Add(MyDB.GetSqlParameter("@matchOnetoOne", matchOnetoOne));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@matchOnetoMany", matchOnetoMany));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@inclusiveOnetoOne", inclusiveOnetoOne));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@inclusiveOnetoMany", inclusiveOnetoMany));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@shapecategory", shapecategory));
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }
        /// <summary>
        /// Returns the GroupCode for a barcode, or an empty string when no row matches or anything
        /// throws. A null barcodeNum also yields "", because Trim throws inside the try. A NULL
        /// GroupCode makes the string cast throw, and the method then returns whatever groupCode
        /// held at that point.
        /// </summary>
        public static string get_BarcodeGroupCode(string barcodeNum)
        {
            string groupCode = "";
            try
            {
                IDbConnection conn = MyDB.GetSqlConnection();
                IDbCommand cmd = MyDB.GetSqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"SELECT [GroupCode]
                                FROM [def_BarcodeLookup]
                                WHERE BarcodeNum = @barcodeNum
                                ";


                // Trim removes surrounding whitespace from the input, so padded values still match
                // a stored barcode.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@barcodeNum", barcodeNum.Trim()));
                conn.Open();
                // CloseConnection makes dr.Close also close conn, so no separate conn.Close is
                // needed on the success path.
                IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                // Every matching row overwrites groupCode, so with duplicate barcodes the last row
                // read is returned.
                while (dr.Read())
                {
                    groupCode = (string)dr["GroupCode"];
                }
                dr.Close();
                return groupCode;

            }
            catch
            {
                return groupCode;
            }

        }
        /// <summary>
        /// Builds an LPData for one diamond from two queries on the same connection and command.
        /// First, the newest Fendevos row supplies the stone details and the optional image.
        /// Second, the newest LightPerformance row supplies the totals, the mounted flag and nine
        /// raw images, after which UpdateScales runs. If no LightPerformance row exists, the result
        /// is null even when stone details were found. Database and cast errors propagate to the
        /// caller.
        /// </summary>
        public static LPData getLPData(string DiamondCode)
        {
            LPData lpdata = null;

            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT top 1 "
                            + "[image]"
                            + ", [StoneNumber]"
                            + ", [ReportLab]"
                            + ", [ReportNumber]"
                            + ", [ShapeName]"
                            + ", [ShapeCategoryName]"
                            + ", [Weight]"
                            + ", [Dimension1]"
                            + ", [Dimension2]"
                            + ", [Depth] "
                + " FROM [Fendevos]"
                + " WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";
            // A null code becomes "" so the parameter always has a value. The second query reuses
            // this same parameter object. setStoneInfo still receives the original DiamondCode,
            // which may be null.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? ""));

            conn.Open();
            IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            
            // Stone info is filled only when a Fendevos row exists; otherwise lpdata stays null
            // until the second query.
            if (dr.Read())
            {
                lpdata = new LPData();
                // A NULL column comes back as DBNull, whose ToString is "", so this test skips the
                // image for NULL. A stored byte array never stringifies to "".
                if (dr["image"] != null && dr["image"].ToString() != "")
                {
                    byte[] imgByte = (byte[])dr["Image"];
                    lpdata.setGPImage(BitmapHelper.convertToBitmap(imgByte));
                }

                // These direct casts require non-NULL text columns. A NULL value throws
                // InvalidCastException, which is not caught here.
                string stoneNumber = (string)dr["StoneNumber"];
                string shapeName = (string)dr["ShapeName"];
                string shapecategory = (string)dr["ShapeCategoryName"];

                // DBNull.ToString() is "", so a NULL column becomes "" and other values become
                // their text form; for example, a numeric weight of 1.25 becomes "1.25".
                string reportlab = string.IsNullOrEmpty(dr["ReportLab"].ToString()) ? "" : dr["ReportLab"].ToString();
                string reportnum = string.IsNullOrEmpty(dr["ReportNumber"].ToString()) ? "" : dr["ReportNumber"].ToString();
                string weight = string.IsNullOrEmpty(dr["Weight"].ToString()) ? "" : dr["Weight"].ToString();

                string dimension1 = string.IsNullOrEmpty(dr["Dimension1"].ToString()) ? "" : dr["Dimension1"].ToString();
                string dimension2 = string.IsNullOrEmpty(dr["Dimension2"].ToString()) ? "" : dr["Dimension2"].ToString();
                string depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? "" : dr["Depth"].ToString();

                lpdata.setStoneInfo(stoneNumber, DiamondCode, shapeName, shapecategory, reportnum, reportlab, weight, dimension1, dimension2, depth);

            }
            dr.Close();

            // The command keeps its @DiamondCode parameter, so only the text changes. ORDER BY
            // DateCreated desc with TOP 1 picks the newest record.
            cmd.CommandText = "SELECT top 1 * FROM [LightPerformance] WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";

            // The reader's CloseConnection behaviour shut conn when dr.Close ran, so it has to be
            // reopened here.
            conn.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            if (dr.Read())
            {
                // The casts require exact column types: int for RecordID, TotalNumSpots and
                // TotalBrightness, and decimal for RotationalSymScore. A NULL in any of them
                // throws.
                int recordId = (int)dr["RecordID"];
                int newTotalNumSpots = (int)dr["TotalNumSpots"];
                int newTotalBrightness = (int)dr["TotalBrightness"];
                decimal newRotationalSymScore = (decimal)dr["RotationalSymScore"];
                // A NULL Mounted counts as false. Otherwise the value's text, such as "True" or
                // "False" from a bit column, is parsed. Any other text makes bool.Parse throw.
                bool mounted = dr["Mounted"] != System.DBNull.Value && bool.Parse(dr["Mounted"].ToString());                                
                // A LightPerformance row with no Fendevos row still produces an LPData, just
                // without stone info.
                if (lpdata == null) lpdata = new LPData();

                lpdata.setRecordId(recordId);
                lpdata.setTotalNumSpots(newTotalNumSpots);
                lpdata.setTotalBrightness(newTotalBrightness);
                lpdata.setRotationalSymScore((double)newRotationalSymScore);
                lpdata.setMounted(mounted);       

                // Each stored blob begins with a prefix as long as ConfigManager.BitmapExtraBytes,
                // and the stream starts after it. For a 4-byte prefix and a 1000-byte blob, the
                // stream covers offsets 4 to 999, which is 996 bytes. A blob shorter than the
                // prefix gives a negative count, and the MemoryStream constructor throws.
                byte[] imgByte = (byte[])dr["ImgCENTER"];
                MemoryStream stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                // The stream is not disposed because a GDI+ Bitmap built from a stream keeps
                // reading from it while the Bitmap is in use.
                Bitmap img = new Bitmap(stream);
                // Images are stored by the int value of ScannerManager.Direction. The next eight
                // blocks repeat the same prefix skip for each remaining column under its own
                // Direction index.
                lpdata.setRawImage(img, (int)ScannerManager.Direction.CENTER);

                imgByte = (byte[])dr["ImgTR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TR);

                imgByte = (byte[])dr["ImgMR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.MR);

                imgByte = (byte[])dr["ImgBR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BR);

                imgByte = (byte[])dr["ImgBC"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BC);

                imgByte = (byte[])dr["ImgBL"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BL);

                imgByte = (byte[])dr["ImgML"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.ML);

                imgByte = (byte[])dr["ImgTL"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TL);

                imgByte = (byte[])dr["ImgTC"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TC);

                // A failure while computing scales is logged and swallowed, so the loaded images
                // and totals are still returned.
                try
                {
                    lpdata.UpdateScales();
                }
                catch(Exception ex)
                {
                    Logging.LogException(ex);
                }
            }
            else
            {
                // No LightPerformance row means null is returned, which discards any stone info
                // read by the first query.
                lpdata = null;
            }

            // Closing the reader also closes the connection opened for the second query.
            dr.Close();

            return lpdata;
        }

        /// <summary>
        /// Loads the same data as getLPData and by the same steps, except that the LightPerformance
        /// query has no ORDER BY. When several rows exist for the code, which one TOP 1 returns is
        /// not fixed by the query.
        /// </summary>
        public static LPData getLPDataParita1(string DiamondCode)
        {
            LPData lpdata = null;
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT top 1 "
                            + "[image]"
                            + ", [StoneNumber]"
                            + ", [ReportLab]"
                            + ", [ReportNumber]"
                            + ", [ShapeName]"
                            + ", [ShapeCategoryName]"
                            + ", [Weight]"
                            + ", [Dimension1]"
                            + ", [Dimension2]"
                            + ", [Depth] "
                + " FROM [Fendevos]"
                + " WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";
            // Null becomes "" here too, and the same parameter serves both queries.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? ""));

            conn.Open();
            // The first reader closes the connection on Close, so a second Open follows before the
            // LightPerformance query.
            IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                lpdata = new LPData();
                if (dr["image"] != null && dr["image"].ToString() != "")
                {
                    byte[] imgByte = (byte[])dr["Image"];
                    lpdata.setGPImage(BitmapHelper.convertToBitmap(imgByte));
                }

                string stoneNumber = (string)dr["StoneNumber"];
                string shapeName = (string)dr["ShapeName"];
                string shapecategory = (string)dr["ShapeCategoryName"];

                string reportlab = string.IsNullOrEmpty(dr["ReportLab"].ToString()) ? "" : dr["ReportLab"].ToString();
                string reportnum = string.IsNullOrEmpty(dr["ReportNumber"].ToString()) ? "" : dr["ReportNumber"].ToString();
                string weight = string.IsNullOrEmpty(dr["Weight"].ToString()) ? "" : dr["Weight"].ToString();

                string dimension1 = string.IsNullOrEmpty(dr["Dimension1"].ToString()) ? "" : dr["Dimension1"].ToString();
                string dimension2 = string.IsNullOrEmpty(dr["Dimension2"].ToString()) ? "" : dr["Dimension2"].ToString();
                string depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? "" : dr["Depth"].ToString();

                lpdata.setStoneInfo(stoneNumber, DiamondCode, shapeName, shapecategory, reportnum, reportlab, weight, dimension1, dimension2, depth);

            }
            dr.Close();

            // Without an ORDER BY, the row chosen among duplicates is up to the database.
            cmd.CommandText = "SELECT top 1 * FROM [LightPerformance] WHERE [DiamondCode] = @DiamondCode";

            conn.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            if (dr.Read())
            {
                int recordId = (int)dr["RecordID"];
                int newTotalNumSpots = (int)dr["TotalNumSpots"];
                int newTotalBrightness = (int)dr["TotalBrightness"];
                decimal newRotationalSymScore = (decimal)dr["RotationalSymScore"];
                // NULL Mounted reads as false, and any other value must parse as a boolean.
                bool mounted = dr["Mounted"] != System.DBNull.Value && bool.Parse(dr["Mounted"].ToString());
                // Light data alone still produces an LPData when the Fendevos row is absent.
                if (lpdata == null) lpdata = new LPData();

                lpdata.setRecordId(recordId);
                lpdata.setTotalNumSpots(newTotalNumSpots);
                lpdata.setTotalBrightness(newTotalBrightness);
                lpdata.setRotationalSymScore((double)newRotationalSymScore);
                lpdata.setMounted(mounted);

                byte[] imgByte = (byte[])dr["ImgCENTER"];
                // The same prefix of ConfigManager.BitmapExtraBytes.Length bytes is skipped before
                // decoding, for each of the nine image columns.
                MemoryStream stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                Bitmap img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.CENTER);

                imgByte = (byte[])dr["ImgTR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TR);

                imgByte = (byte[])dr["ImgMR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.MR);

                imgByte = (byte[])dr["ImgBR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BR);

                imgByte = (byte[])dr["ImgBC"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BC);

                imgByte = (byte[])dr["ImgBL"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BL);

                imgByte = (byte[])dr["ImgML"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.ML);

                imgByte = (byte[])dr["ImgTL"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TL);

                imgByte = (byte[])dr["ImgTC"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TC);

                // Errors from UpdateScales are logged rather than thrown, so the caller still gets
                // the loaded record.
                try
                {
                    lpdata.UpdateScales();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex);
                }
            }
            else
            {
                // A missing LightPerformance row yields null regardless of the stone info already
                // read.
                lpdata = null;
            }

            dr.Close();

            return lpdata;
        }

        /// <summary>
        /// Stone details are read as in getLPData. From the LightPerformance row chosen by
        /// ascending RecordID, this method sets only the record id, the mounted flag and the nine
        /// images, and it never calls UpdateScales. Grades for this path come from
        /// UpdateScalesParita, which takes the raw totals as arguments. Null is returned when no
        /// LightPerformance row matches.
        /// </summary>
        public static LPData getLPDataParita(string DiamondCode)
        {
            LPData lpdata = null;

            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT top 1 "
                            + "[image]"
                            + ", [StoneNumber]"
                            + ", [ReportLab]"
                            + ", [ReportNumber]"
                            + ", [ShapeName]"
                            + ", [ShapeCategoryName]"
                            + ", [Weight]"
                            + ", [Dimension1]"
                            + ", [Dimension2]"
                            + ", [Depth] "
                + " FROM [Fendevos]"
                + " WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";
            // Null codes become "" so the shared parameter is always set.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? ""));

            conn.Open();
            IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                lpdata = new LPData();
                if (dr["image"] != null && dr["image"].ToString() != "")
                {
                    byte[] imgByte = (byte[])dr["Image"];
                    lpdata.setGPImage(BitmapHelper.convertToBitmap(imgByte));
                }

                string stoneNumber = (string)dr["StoneNumber"];
                string shapeName = (string)dr["ShapeName"];
                string shapecategory = (string)dr["ShapeCategoryName"];

                string reportlab = string.IsNullOrEmpty(dr["ReportLab"].ToString()) ? "" : dr["ReportLab"].ToString();
                string reportnum = string.IsNullOrEmpty(dr["ReportNumber"].ToString()) ? "" : dr["ReportNumber"].ToString();
                string weight = string.IsNullOrEmpty(dr["Weight"].ToString()) ? "" : dr["Weight"].ToString();

                string dimension1 = string.IsNullOrEmpty(dr["Dimension1"].ToString()) ? "" : dr["Dimension1"].ToString();
                string dimension2 = string.IsNullOrEmpty(dr["Dimension2"].ToString()) ? "" : dr["Dimension2"].ToString();
                string depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? "" : dr["Depth"].ToString();

                lpdata.setStoneInfo(stoneNumber, DiamondCode, shapeName, shapecategory, reportnum, reportlab, weight, dimension1, dimension2, depth);

            }
            dr.Close();

            // ORDER BY RecordID is ascending by default, so TOP 1 gives the lowest-numbered record
            // for the diamond, not the newest.
            cmd.CommandText = "SELECT top 1 * FROM [LightPerformance] WHERE [DiamondCode] = @DiamondCode ORDER BY [RecordID]";

            // Reopening is required because the first reader closed the connection.
            conn.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            if (dr.Read())
            {
                // These casts still run and throw on NULL or mismatched column types.
                int recordId = (int)dr["RecordID"];
                int newTotalNumSpots = (int)dr["TotalNumSpots"];
                int newTotalBrightness = (int)dr["TotalBrightness"];
                decimal newRotationalSymScore = (decimal)dr["RotationalSymScore"];
                // A NULL Mounted gives false; otherwise the text must parse as a boolean.
                bool mounted = dr["Mounted"] != System.DBNull.Value && bool.Parse(dr["Mounted"].ToString());
                if (lpdata == null) lpdata = new LPData();

                lpdata.setRecordId(recordId);
                lpdata.setMounted(mounted);

                byte[] imgByte = (byte[])dr["ImgCENTER"];
                // The blob prefix is skipped exactly as in the other loaders before each image is
                // decoded.
                MemoryStream stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                Bitmap img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.CENTER);

                imgByte = (byte[])dr["ImgTR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TR);

                imgByte = (byte[])dr["ImgMR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.MR);

                imgByte = (byte[])dr["ImgBR"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BR);

                imgByte = (byte[])dr["ImgBC"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BC);

                imgByte = (byte[])dr["ImgBL"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.BL);

                imgByte = (byte[])dr["ImgML"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.ML);

                imgByte = (byte[])dr["ImgTL"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TL);

                imgByte = (byte[])dr["ImgTC"];
                stream = new MemoryStream(imgByte, ConfigManager.BitmapExtraBytes.Length, imgByte.Length - ConfigManager.BitmapExtraBytes.Length);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, (int)ScannerManager.Direction.TC);
                
            }
            else
            {
                // No LightPerformance row means null, even if the Fendevos row was found.
                lpdata = null;
            }

            dr.Close();

            return lpdata;
        }

        /// <summary>
        /// Grades three measurements without touching the database. RotationalSymScore gives
        /// optical symmetry, TotalNumSpots gives light return and TotalBrightness gives
        /// scintillation. Each measurement is compared with three thresholds chosen by shape
        /// category and scaled by weight. The result is "EXCELLENT", "VERY GOOD", "GOOD" or "FAIR"
        /// for each, joined by '^' in that order. A null ShapeCatName throws from ToUpper.
        /// </summary>
        public static string UpdateScalesParita(int TotalNumSpots, int TotalBrightness, double RotationalSymScore, string ShapeCatName, double Weight)
        {
            // mounted is always false here, so the first scaling branch is reached only through
            // the weight test.
            bool mounted = false;

            // Empty defaults, overwritten by the grading cascade below before they are returned.
            string opticalSymmetryScale = "";
            string lightReturnScale = "";
            string scintillationScale = "";

            double opticalSymmetry_EX = 0.0;
            double opticalSymmetry_VG = 0.0;
            double opticalSymmetry_G = 0.0;

            double lightReturn_EX = 0.0;
            double lightReturn_VG = 0.0;
            double lightReturn_G = 0.0;

            double scintillation_EX = 0.0;
            double scintillation_VG = 0.0;
            double scintillation_G = 0.0;


            // The comparison is case-insensitive. ROUND uses the Round settings, PRINCESS uses
            // Fancy, CUSHION uses Fancy2, and any other category, including an empty one, uses
            // Fancy3.
            if (ShapeCatName.ToUpper() == "ROUND")
            {
                opticalSymmetry_EX = Settings.LP_Optical_Symmetry_Round_EX;
                opticalSymmetry_VG = Settings.LP_Optical_Symmetry_Round_VG;
                opticalSymmetry_G = Settings.LP_Optical_Symmetry_Round_G;

                lightReturn_EX = Settings.LP_Light_Return_Round_EX;
                lightReturn_VG = Settings.LP_Light_Return_Round_VG;
                lightReturn_G = Settings.LP_Light_Return_Round_G;

                scintillation_EX = Settings.LP_Scintillation_Round_EX;
                scintillation_VG = Settings.LP_Scintillation_Round_VG;
                scintillation_G = Settings.LP_Scintillation_Round_G;
            }
            else if (ShapeCatName.ToUpper() == "PRINCESS")
            {
                opticalSymmetry_EX = Settings.LP_Optical_Symmetry_Fancy_EX;
                opticalSymmetry_VG = Settings.LP_Optical_Symmetry_Fancy_VG;
                opticalSymmetry_G = Settings.LP_Optical_Symmetry_Fancy_G;

                lightReturn_EX = Settings.LP_Light_Return_Fancy_EX;
                lightReturn_VG = Settings.LP_Light_Return_Fancy_VG;
                lightReturn_G = Settings.LP_Light_Return_Fancy_G;

                scintillation_EX = Settings.LP_Scintillation_Fancy_EX;
                scintillation_VG = Settings.LP_Scintillation_Fancy_VG;
                scintillation_G = Settings.LP_Scintillation_Fancy_G;
            } 
            else if (ShapeCatName.ToUpper() == "CUSHION")
            {
                opticalSymmetry_EX = Settings.LP_Optical_Symmetry_Fancy2_EX;
                opticalSymmetry_VG = Settings.LP_Optical_Symmetry_Fancy2_VG;
                opticalSymmetry_G = Settings.LP_Optical_Symmetry_Fancy2_G;

                lightReturn_EX = Settings.LP_Light_Return_Fancy2_EX;
                lightReturn_VG = Settings.LP_Light_Return_Fancy2_VG;
                lightReturn_G = Settings.LP_Light_Return_Fancy2_G;

                scintillation_EX = Settings.LP_Scintillation_Fancy2_EX;
                scintillation_VG = Settings.LP_Scintillation_Fancy2_VG;
                scintillation_G = Settings.LP_Scintillation_Fancy2_G;
            } 
            else
            {
                opticalSymmetry_EX = Settings.LP_Optical_Symmetry_Fancy3_EX;
                opticalSymmetry_VG = Settings.LP_Optical_Symmetry_Fancy3_VG;
                opticalSymmetry_G = Settings.LP_Optical_Symmetry_Fancy3_G;

                lightReturn_EX = Settings.LP_Light_Return_Fancy3_EX;
                lightReturn_VG = Settings.LP_Light_Return_Fancy3_VG;
                lightReturn_G = Settings.LP_Light_Return_Fancy3_G;

                scintillation_EX = Settings.LP_Scintillation_Fancy3_EX;
                scintillation_VG = Settings.LP_Scintillation_Fancy3_VG;
                scintillation_G = Settings.LP_Scintillation_Fancy3_G;
            }

            

            // Heavier stones get all nine thresholds multiplied by one factor per weight band. A
            // weight in [2, 4) uses Settings.MountedAdjustmentFactor, [4, 6) uses 0.82, [6, 8)
            // uses 0.74, [8, 10) uses 0.66, [10, 15) uses 0.58, and 15 or more uses 0.50. Weights
            // below 2, and NaN, leave the thresholds unchanged. For example, at weight 5.0 a
            // light-return EX threshold of 100 becomes 82, so 85 spots grade EXCELLENT, while at
            // weight 1.5 the same 85 would not.
            if (mounted ||(Weight >= 2.00 && Weight < 4))
            {
                opticalSymmetry_EX *= Settings.MountedAdjustmentFactor;
                opticalSymmetry_VG *= Settings.MountedAdjustmentFactor;
                opticalSymmetry_G *= Settings.MountedAdjustmentFactor;
                
                lightReturn_EX *= Settings.MountedAdjustmentFactor;
                lightReturn_VG *= Settings.MountedAdjustmentFactor;
                lightReturn_G *= Settings.MountedAdjustmentFactor;

                scintillation_EX *= Settings.MountedAdjustmentFactor;
                scintillation_VG *= Settings.MountedAdjustmentFactor;
                scintillation_G *= Settings.MountedAdjustmentFactor;
            }
            else if (Weight >= 4 && Weight < 6)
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
            else if (Weight >= 6 && Weight < 8)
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
            else if (Weight >= 8 && Weight < 10)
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
            else if (Weight >= 10 && Weight < 15)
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
            else if (Weight >= 15)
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

            // Tests run from the highest threshold down and the first match wins, so the grades
            // only order sensibly if EX >= VG >= G. For example, with thresholds of 0.9, 0.8 and
            // 0.7, a score of 0.85 gives "VERY GOOD" and 0.65 gives "FAIR".
            if (RotationalSymScore >= opticalSymmetry_EX)opticalSymmetryScale = "EXCELLENT"; else if (RotationalSymScore >= opticalSymmetry_VG)  opticalSymmetryScale = "VERY GOOD"; else if (RotationalSymScore >= opticalSymmetry_G) opticalSymmetryScale = "GOOD"; else opticalSymmetryScale = "FAIR";
            // The integer totals are compared with the scaled double thresholds, so a fractional
            // threshold such as 81.2 needs at least 82 spots.
            if (TotalNumSpots >= lightReturn_EX) lightReturnScale = "EXCELLENT"; else if (TotalNumSpots >= lightReturn_VG) lightReturnScale = "VERY GOOD"; else if (TotalNumSpots >= lightReturn_G) lightReturnScale = "GOOD"; else lightReturnScale = "FAIR";
            if (TotalBrightness >= scintillation_EX) scintillationScale = "EXCELLENT"; else if (TotalBrightness >= scintillation_VG) scintillationScale = "VERY GOOD"; else if (TotalBrightness >= scintillation_G) scintillationScale = "GOOD"; else scintillationScale = "FAIR" ;

            // For example, "EXCELLENT^VERY GOOD^FAIR". The caret separates the three grades, and
            // none of the grade words contains one.
            return opticalSymmetryScale + "^" + lightReturnScale + "^" + scintillationScale;
        }

        /// <summary>
        /// Returns "color;clarity" for the first Fendevos row the query yields, with each part
        /// trimmed and NULL turned into "". For example, Color " G " with NULL Clarity gives "G;".
        /// No matching row gives "", and any exception gives ";", which matches a row where both
        /// columns are NULL.
        /// </summary>
        public static string get_Color_Clarity(string DiamondCode)
        {
            string Color_Clarity = "";
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            // The try covers opening the connection too, so connection failures also yield ";".
            try
            {
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"SELECT [Color]
                                          ,[Clarity]
                                    FROM [Fendevos]           
                                    WHERE [DiamondCode] = @DiamondCode";
                // A null code is sent as "", which only matches rows stored with an empty code.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? ""));


                conn.Open();
                IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                // Without ORDER BY, duplicates resolve to whichever row the database returns
                // first. Only that row is read.
                if (dr.Read())
                {
                    string color = dr["Color"] == System.DBNull.Value ? "" : dr["Color"].ToString().Trim();
                    string clarity = dr["Clarity"] == System.DBNull.Value ?  "":dr["Clarity"].ToString().Trim();
                    Color_Clarity=color+";"+clarity;
                    
                }
                // dr.Close also closes the connection because of CloseConnection. If an exception
                // skips this line, the catch does not close it.
                dr.Close();
            }
            catch(Exception)
            {
                Color_Clarity = ";";
            }
            return Color_Clarity;
        }
    }

}
