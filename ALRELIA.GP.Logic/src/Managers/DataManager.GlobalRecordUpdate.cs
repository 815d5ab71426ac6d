/*
 * Reads measurement and grading data for one stone from three SQL tables, and reads one component
 * registration with its image from one of two named databases. It also runs a batch job that
 * rebuilds signature data for global inventory stones that have no corrected raw image yet.
 * retrieveLPDataMining fills a single LPDataMining from a connection supplied by MyDB and then
 * from two connections built from the GCALDBConnectionString app setting. updateGlobalRecords gets
 * up to 10000 rows through WSManager, loads each stone's GPRecord, derives counts and byte arrays
 * from its one or two images with GPMATCH.SourceItem, and sends the result through an IGPSender,
 * falling back to WSManager if sending fails. During the run it sets the shared Config.MinSpots to
 * 0, and afterward it blocks until numTransactionsLeft finds no XML files in the transactions
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ALRELIA.GP.Logic.Helpers;
using ALRELIA.GP.Logic.Entities;
using System.Data.SqlClient;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Common;
using ALRELIA.GP.Web.FendevoServer;
using System.Configuration;
using ALRELIA.GP.gpIsiDevice;

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        /// <summary>
        /// Builds one LPDataMining from the newest matching row in each of three tables, each
        /// ordered descending by its own date column. Each query opens its own connection, and the
        /// reader's CloseConnection behavior closes that connection when the reader is closed. If
        /// the first two queries find no row, their fields are left unset; the third query sets
        /// empty strings instead. stoneNumber must not be null, because it is trimmed before the
        /// first query, and a non-numeric value in a parsed column throws to the caller.
        /// </summary>
        public static LPDataMining retrieveLPDataMining(string stoneNumber)
        {
            LPDataMining lpDataMining = new LPDataMining();

            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();

            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            // TOP 1 with ORDER BY DateCreated desc picks the most recent light-performance row
            // when a stone has been measured more than once.
            cmd.CommandText = @"SELECT TOP 1
                                       [TotalNumSpots]
                                      ,[TotalBrightness]
                                  FROM [Fendevo].[dbo].[LightPerformance]
                                    WHERE [StoneNumber] = @StoneNumber order by [DateCreated] desc";
            IDbDataParameter stoneParam = cmd.CreateParameter();
            stoneParam.ParameterName = "@StoneNumber";
            // Only this lookup trims the stone number. The two later queries bind it exactly as
            // passed in.
            stoneParam.Value = stoneNumber.Trim();
            cmd.Parameters.Add(stoneParam);
            conn.Open();
            // CloseConnection ties the connection's lifetime to the reader, so reader.Close in the
            // finally block also closes conn.
            IDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            try
            {
                if (reader.Read())
                {
                    // These two columns go straight to int.Parse on their text. A NULL column
                    // gives DBNull, whose text is empty, and that throws FormatException, whereas
                    // the later columns are checked for empty text first.
                    lpDataMining.SpotsTotal = int.Parse(reader["TotalNumSpots"].ToString());
                    lpDataMining.BrightnessTotal = int.Parse(reader["TotalBrightness"].ToString());
                }
            }
            finally
            {
                reader.Close();
            }

            // The local conn and cmd variables are reused for the second database, named by
            // GCALDBConnectionString. The first connection has already been closed together with
            // its reader.
            conn = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            // SELECT * means every column read below must exist in g_SarinInfo under that exact
            // name, or the reader's indexer throws.
            cmd.CommandText = @"SELECT TOP 1 *
                                FROM [g_SarinInfo] WHERE [barcode] = @Barcode ORDER BY [DateModified] desc";
            IDbDataParameter barcodeParam = cmd.CreateParameter();
            barcodeParam.ParameterName = "@Barcode";
            barcodeParam.Value = stoneNumber;
            cmd.Parameters.Add(barcodeParam);
            conn.Open();
            reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            try
            {
                if (reader.Read())
                {
                    // Every field in this block follows one pattern: a NULL column, whose ToString
                    // is empty, becomes 0 for numbers or an empty string for text. Otherwise the
                    // text is parsed with decimal.Parse under the current culture. For example,
                    // "1.52" gives 1.52m and an empty cell gives 0.
                    lpDataMining.CalcWeight = string.IsNullOrEmpty(reader["CalcWeight"].ToString()) ? 0 : decimal.Parse(reader["CalcWeight"].ToString());
                    lpDataMining.Actualweight = string.IsNullOrEmpty(reader["Actualweight"].ToString()) ? 0 : decimal.Parse(reader["Actualweight"].ToString());
                    lpDataMining.Diameter = string.IsNullOrEmpty(reader["Diameter"].ToString()) ? 0 : decimal.Parse(reader["Diameter"].ToString());
                    lpDataMining.Length = string.IsNullOrEmpty(reader["Length"].ToString()) ? 0 : decimal.Parse(reader["Length"].ToString());
                    lpDataMining.Width = string.IsNullOrEmpty(reader["Width"].ToString()) ? 0 : decimal.Parse(reader["Width"].ToString());
                    // dmsign and the Desc columns below are kept as text, so an empty value
                    // becomes an empty string rather than 0.
                    lpDataMining.dmsign = string.IsNullOrEmpty(reader["dmsign"].ToString()) ? "" : reader["dmsign"].ToString();
                    lpDataMining.LWRatio = string.IsNullOrEmpty(reader["LWratio"].ToString()) ? 0 : decimal.Parse(reader["LWratio"].ToString());
                    lpDataMining.TotalDepth = string.IsNullOrEmpty(reader["TotalDepth"].ToString()) ? 0 : decimal.Parse(reader["TotalDepth"].ToString());
                    lpDataMining.TotalDepthPC = string.IsNullOrEmpty(reader["TotalDepthPC"].ToString()) ? 0 : decimal.Parse(reader["TotalDepthPC"].ToString());
                    lpDataMining.AvgDepthPC = string.IsNullOrEmpty(reader["AvgDepthPC"].ToString()) ? 0 : decimal.Parse(reader["AvgDepthPC"].ToString());
                    lpDataMining.PavilionDepth = string.IsNullOrEmpty(reader["PavilionDepth"].ToString()) ? 0 : decimal.Parse(reader["PavilionDepth"].ToString());
                    lpDataMining.PavilionDepthPC = string.IsNullOrEmpty(reader["PavilionDepthPC"].ToString()) ? 0 : decimal.Parse(reader["PavilionDepthPC"].ToString());
                    lpDataMining.PavilionAngle = string.IsNullOrEmpty(reader["PavilionAngle"].ToString()) ? 0 : decimal.Parse(reader["PavilionAngle"].ToString());
                    lpDataMining.PavilionAngleMin = string.IsNullOrEmpty(reader["PavilionAngleMin"].ToString()) ? 0 : decimal.Parse(reader["PavilionAngleMin"].ToString());
                    lpDataMining.PavilionAnglemax = string.IsNullOrEmpty(reader["PavilionAnglemax"].ToString()) ? 0 : decimal.Parse(reader["PavilionAnglemax"].ToString());
                    lpDataMining.CrownHeight = string.IsNullOrEmpty(reader["CrownHeight"].ToString()) ? 0 : decimal.Parse(reader["CrownHeight"].ToString());
                    lpDataMining.CrownHeightPC = string.IsNullOrEmpty(reader["CrownHeightPC"].ToString()) ? 0 : decimal.Parse(reader["CrownHeightPC"].ToString());
                    lpDataMining.CrownAngle = string.IsNullOrEmpty(reader["CrownAngle"].ToString()) ? 0 : decimal.Parse(reader["CrownAngle"].ToString());
                    lpDataMining.CrownAngleMin = string.IsNullOrEmpty(reader["CrownAngleMin"].ToString()) ? 0 : decimal.Parse(reader["CrownAngleMin"].ToString());
                    lpDataMining.CrownAngleMax = string.IsNullOrEmpty(reader["CrownAngleMax"].ToString()) ? 0 : decimal.Parse(reader["CrownAngleMax"].ToString());
                    lpDataMining.TableSize = string.IsNullOrEmpty(reader["TableSize"].ToString()) ? 0 : decimal.Parse(reader["TableSize"].ToString());
                    lpDataMining.TableSizePC = string.IsNullOrEmpty(reader["TableSizePC"].ToString()) ? 0 : decimal.Parse(reader["TableSizePC"].ToString());
                    lpDataMining.CuletPC = string.IsNullOrEmpty(reader["CuletPC"].ToString()) ? 0 : decimal.Parse(reader["CuletPC"].ToString());
                    lpDataMining.CuletDesc = string.IsNullOrEmpty(reader["CuletDesc"].ToString()) ? "" : reader["CuletDesc"].ToString();
                    lpDataMining.GirdleMinPC = string.IsNullOrEmpty(reader["GirdleMinPC"].ToString()) ? 0 : decimal.Parse(reader["GirdleMinPC"].ToString());
                    lpDataMining.GirdleMaxPC = string.IsNullOrEmpty(reader["GirdleMaxPC"].ToString()) ? 0 : decimal.Parse(reader["GirdleMaxPC"].ToString());
                    lpDataMining.GirdleMinDesc = string.IsNullOrEmpty(reader["GirdleMinDesc"].ToString()) ? "" : reader["GirdleMinDesc"].ToString();
                    lpDataMining.GirdleMaxDesc = string.IsNullOrEmpty(reader["GirdleMaxDesc"].ToString()) ? "" : reader["GirdleMaxDesc"].ToString();
                    lpDataMining.GirdleAvgPC = string.IsNullOrEmpty(reader["GirdleAvgPC"].ToString()) ? 0 : decimal.Parse(reader["GirdleAvgPC"].ToString());
                    lpDataMining.GirdleAvgDesc = string.IsNullOrEmpty(reader["GirdleAvgDesc"].ToString()) ? "" : reader["GirdleAvgDesc"].ToString();
                    lpDataMining.GirdleThickness = string.IsNullOrEmpty(reader["GirdleThickness"].ToString()) ? 0 : decimal.Parse(reader["GirdleThickness"].ToString());
                    lpDataMining.GirdleThicknessPC = string.IsNullOrEmpty(reader["GirdleThicknessPC"].ToString()) ? 0 : decimal.Parse(reader["GirdleThicknessPC"].ToString());
                    lpDataMining.CuletOffCenter = string.IsNullOrEmpty(reader["CuletOffCenter"].ToString()) ? 0 : decimal.Parse(reader["CuletOffCenter"].ToString());
                    lpDataMining.TableOffCenter = string.IsNullOrEmpty(reader["TableOffCenter"].ToString()) ? 0 : decimal.Parse(reader["TableOffCenter"].ToString());
                }
            }
            finally
            {
                reader.Close();
            }

            conn = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            // Grading texts and image file paths come from the newest g_diamond row for the same
            // barcode, ordered by date_modified.
            cmd.CommandText = @"SELECT top 1 [OptSymImage]
                                        ,[opt_symmetry_text]
                                        ,[Symmetry]  
                                        ,[Br_Grade_value]
                                        ,[Br_Grade_Text]
                                        ,[OptBriImage]
                                FROM [g_diamond] WHERE [barcode] = @Barcode ORDER BY [date_modified] desc";
            IDbDataParameter diamondBarcodeParam = cmd.CreateParameter();
            diamondBarcodeParam.ParameterName = "@Barcode";
            diamondBarcodeParam.Value = stoneNumber;
            cmd.Parameters.Add(diamondBarcodeParam);
            conn.Open();
            reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            // With a row, each field copies the column text and a NULL becomes an empty string.
            // Without a row, the else branch sets all six fields to empty strings, so these fields
            // hold strings rather than null in both cases.
            if (reader.Read())
            {
                lpDataMining.ALRELIAOpticalSymmetry = string.IsNullOrEmpty(reader["opt_symmetry_text"].ToString()) ? "" : reader["opt_symmetry_text"].ToString();
                lpDataMining.ALRELIASymmetry = string.IsNullOrEmpty(reader["Symmetry"].ToString()) ? "" : reader["Symmetry"].ToString();
                lpDataMining.ALRELIASymmetryImageFilepath = string.IsNullOrEmpty(reader["OptSymImage"].ToString()) ? "" : reader["OptSymImage"].ToString();
                lpDataMining.ALRELIABrillianceGrade = string.IsNullOrEmpty(reader["Br_Grade_value"].ToString()) ? "" : reader["Br_Grade_value"].ToString();
                lpDataMining.ALRELIABrillianceGradeText = string.IsNullOrEmpty(reader["Br_Grade_Text"].ToString()) ? "" : reader["Br_Grade_Text"].ToString();
                lpDataMining.ALRELIABrillianceImageFilepath = string.IsNullOrEmpty(reader["OptBriImage"].ToString()) ? "" : reader["OptBriImage"].ToString();
            }
            else
            {
                lpDataMining.ALRELIAOpticalSymmetry = "";
                lpDataMining.ALRELIASymmetry = "";
                lpDataMining.ALRELIASymmetryImageFilepath = "";
                lpDataMining.ALRELIABrillianceGrade = "";
                lpDataMining.ALRELIABrillianceGradeText = "";
                lpDataMining.ALRELIABrillianceImageFilepath = "";
            }
            // Closing the reader also closes the third connection, because the reader was opened
            // with CloseConnection.
            reader.Close();

            return lpDataMining;
        }

        /// <summary>
        /// Loads one component registration from the database named by DB and turns its stored
        /// image and measurements into a PolaroidData. DB is accepted only as PolaroidGRS or
        /// EuroGRS and is joined with "ConnectionString" to choose the app setting; for example,
        /// EuroGRS reads EuroGRSConnectionString. Returns null when DB is any other value or when
        /// no row matches the id. A column that fails to parse or cast throws to the caller.
        /// </summary>
        public static PolaroidData GetPolaroidInfo(string id, string DB)
        {
            // The allow-list check comes before the setting key is built, so no other DB value is
            // ever looked up in ConfigurationManager.
            if (DB != "PolaroidGRS" && DB != "EuroGRS") { return null; }

            PolaroidData data = null;
            ShapeObject so = null;

            IDbConnection conn;
            conn = new SqlConnection(ConfigurationManager.AppSettings[DB + "ConnectionString"]);
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"SELECT   [FendevoImage]
                                        ,[OutletCode]
                                        ,[Shape]
                                        ,[Weight]
                                        ,[Dimension1]
                                        ,[Dimension2]
                                        ,[Depth]
                                        ,[FendevoedOn]
                                        ,[IsiComponentNumber]
                                FROM [Components] WHERE [RegistrationId] = @RegistrationId";
            IDbDataParameter idParam = cmd.CreateParameter();
            idParam.ParameterName = "@RegistrationId";
            // A null id is bound as an empty string rather than as a null parameter value.
            idParam.Value = id ?? "";
            cmd.Parameters.Add(idParam);
            conn.Open();
            IDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            try
            {
                // Only the first returned row is used. With no ORDER BY, which row comes first is
                // up to the database when several rows share the RegistrationId.
                if (reader.Read())
                {
                    data = new PolaroidData();

                    // The cast expects a binary column value. A NULL image comes back as DBNull
                    // and the cast throws InvalidCastException.
                    byte[] imagebytes = (byte[])reader["FendevoImage"];
                    Bitmap bmp = BitmapHelper.convertToBitmap(imagebytes);
                    data.PolaroidGPImg = BitmapManager.Create1bppBMP(bmp);
                    data.OutletCode = reader["OutletCode"].ToString();
                    data.Shape = reader["Shape"].ToString();
                
                    //shape mapping stuff
                    so = GetShapeObject(data.Shape);
                    // GetShapeObject maps the raw shape text to a category. An unknown shape,
                    // signalled by null, is filed under "Other".
                    if(so==null){
                        data.ShapeCat = "Other";
                    }
                    else
                    {
                        data.ShapeCat = so.ShapeCatName;
                    }

                    // The id is stored exactly as passed, even when a null id was queried as an
                    // empty string.
                    data.RegistrationId = id;
                    data.Weight = decimal.Parse(reader["Weight"].ToString());
                    data.Dim1 = decimal.Parse(reader["Dimension1"].ToString());
                    data.Dim2 = decimal.Parse(reader["Dimension2"].ToString());
                    data.Depth = decimal.Parse(reader["Depth"].ToString());
                    // decimal.Parse and DateTime.Parse read the column text under the current
                    // culture, so the stored text must parse under that culture.
                    data.FendevoedOn = DateTime.Parse(reader["FendevoedOn"].ToString());
                    // IsiComponentNumber must fit in an int, or int.Parse throws
                    // OverflowException.
                    data.StoneID = int.Parse(reader["IsiComponentNumber"].ToString());
                }
            }
            finally
            {
                reader.Close();
            }
            return data;
        }

        /// <summary>
        /// Batch job that resubmits each global inventory record without a corrected raw image,
        /// recomputing its signature data from its images. A failure on one stone is logged and
        /// skipped. If the inventory fetch fails or returns nothing, the method throws "Terminate
        /// Loop!" to its caller. Any other outer error is logged, and the method still waits for
        /// pending transactions before it returns normally.
        /// </summary>
        public static void updateGlobalRecords(int loopNum)
        {
            // Set only when the inventory fetch fails or comes back empty. It decides at the end
            // whether to wait for transactions or to throw.
            bool terminateLoop = false;

            try
            {
                DateTime dtStart;
                dtStart = DateTime.Now;

                string strSQLStatement;
                List<GPGlobalInventorySearchResult> globalItems;
                int numTries;

                // Selects rows that still lack RawImageCorrected but have a DateCreated, at most
                // 10000 per call. The CASE expressions give every row values for FirstName,
                // LastName, Verified and Registered, based on whether ShapeCategoryName or
                // IsVerifiedWithLost is null.
                strSQLStatement = @"SELECT TOP 10000
	               g.[StockNumber]
                  ,g.[LocationCode]
                  ,g.[DiamondCode]
                  ,g.[ShapeName]
                  ,g.[ShapeCategoryName]
                  ,g.[Weight]
                  ,g.[Dimension1]
                  ,g.[Dimension2]
                  ,g.[Depth]
                  ,g.[DateCreated]
                  ,g.[IsLostOrStolen]
                  ,case when g.[ShapeCategoryName] is null then 'Alex' else 'Sam' end as [FirstName]
                  ,case when g.[ShapeCategoryName] is null then 'Doe' else 'Roe' end as [LastName]
	              ,case when g.[IsVerifiedWithLost] is null then 'NO' else 'YES' end as [Verified]
                  ,case when g.[ShapeCategoryName] is null then 'NO' else 'YES' end as [Registered]
                  FROM [GlobalFendevo] g
                  WHERE g.[RawImageCorrected] is NULL AND g.[DateCreated] is not NULL";


                globalItems = new List<GPGlobalInventorySearchResult>();

                // Up to 10 attempts with a 5 second pause after each null result. A web service
                // that keeps returning null therefore costs about 50 seconds before the exception
                // below.
                for (numTries = 0; numTries < 10; numTries++)
                {
                    globalItems = WSManager.GetGobalInventory(strSQLStatement);
                    if (globalItems != null)
                        break;

                    System.Threading.Thread.Sleep(5000);
                }
                // Null and empty results throw the same message. The outer catch matches that
                // message by its text to set terminateLoop, so changing the wording here breaks
                // the check.
                if (globalItems == null)
                    throw new Exception("WS Returned Empty");
                if (globalItems.Count == 0)
                    throw new Exception("WS Returned Empty");


                // Every record in the batch is looked up by DiamondCode with this one IDType
                // value.
                IDType idType = IDType.Ritwik;
                
                ALRELIA.GP.gpConfig.Logging.LogMessage("Global List of Stones for conversion retrieved... Total number of stones: " + globalItems.Count);

                int initMinSpots;

                initMinSpots = Config.MinSpots; //we need to disable this since, updated Global Info items shouldn't be returning ones which didn't pass the criteria
                // Config.MinSpots is shared static state, so any other code that reads it during
                // the run sees 0 until it is restored after the loop.
                Config.MinSpots = 0;

                // numTries is reused here as the item index, so in this loop it counts stones, not
                // retries.
                for (numTries = 0; numTries < globalItems.Count; numTries++)
                {
                    // A null record is skipped without logging, but the 500 ms pause at the bottom
                    // of the loop still applies.
                    GPRecord gpRecord = WSManager.GetGPRecord(globalItems[numTries].DiamondCode, idType);
                    if (gpRecord != null)
                    {
                        try
                        {
                            ShapeObject so;
                            // Shape resolution order: use the record's own name and category when
                            // both are set. Otherwise map the name through GetShapeObject. If that
                            // returns null, keep the name with category "Other", or use
                            // "Other"/"Other" when the name is empty. For example, a record with
                            // ShapeName "Round" and no category gets whatever GetShapeObject
                            // returns for "Round".
                            if (!string.IsNullOrEmpty(gpRecord.ShapeName) && !string.IsNullOrEmpty(gpRecord.ShapeCatName))
                                so = new ShapeObject(gpRecord.ShapeName, gpRecord.ShapeCatName);
                            else
                            {
                                so = GetShapeObject(gpRecord.ShapeName);
                                if (so == null)
                                {
                                    if (string.IsNullOrEmpty(gpRecord.ShapeName))
                                        so = new ShapeObject("Other", "Other");
                                    else
                                        so = new ShapeObject(gpRecord.ShapeName, "Other");
                                }
                            }

                            // A separate clone of the first image, taken before any SourceItem
                            // work, is what gets saved as RawImageCorrected for both outgoing
                            // records.
                            Bitmap rawImage = (Bitmap)gpRecord.GpImage.Clone();

                            // These are declared as object so they can stay null when there is no
                            // second image. They are cast back when copied into FendevoInfo.
                            object totalPix = null, nbNeurons = null, nbDistinct = null;
                            object totalPix2 = null, nbNeurons2 = null, nbDistinct2 = null;
                            object distinctRays = null, distinctShadows = null, nbBlocks8 = null;
                            object distinctRays2 = null, distinctShadows2 = null, nbBlocks8_2 = null;
                            byte[] distinctAngles = null;
                            byte[] distinctAngles2 = null;

                            #region Get FileSignature items
                            ALRELIA.GP.GPMATCH.GPMATCH.SourceItem sourceItem = new ALRELIA.GP.GPMATCH.GPMATCH.SourceItem((Bitmap)gpRecord.GpImage);

                            // The point count is read before CalculateRects and CreateAllShadows
                            // run.
                            int totalPixTmp = sourceItem.LGpointsCount;

                            // CalculateRects and then CreateAllShadows(0) run before blobMap,
                            // shadowsList, raysList and anglesList are read below. Moving the
                            // reads above these calls would read the lists as they were before the
                            // calls.
                            sourceItem.CalculateRects();
                            sourceItem.CreateAllShadows(0);

                            totalPix = totalPixTmp;
                            nbNeurons = sourceItem.blobMap.blobs.Length;
                            nbDistinct = sourceItem.shadowsList.Count;
                            nbBlocks8 = sourceItem.AvgNbBlocks8;
                            // The ray array is stored as object and later cast to byte[]. That
                            // cast succeeds only if raysList holds bytes.
                            distinctRays = sourceItem.raysList.ToArray();
                            distinctShadows = ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(sourceItem.shadowsList.ToArray());
                            // Packs each angle at a fixed 8-byte stride, using BitConverter's byte
                            // order on this machine. For example, three angles give a 24-byte
                            // array filled at offsets 0, 8 and 16.
                            distinctAngles = new byte[sourceItem.anglesList.Count * 8];
                            int offset = 0;
                            foreach (var ang in sourceItem.anglesList)
                            {
                                var bytes = BitConverter.GetBytes(ang);
                                bytes.CopyTo(distinctAngles, offset);
                                offset += 8;
                            }

                            // The second image repeats the same steps into the variables ending in
                            // 2. Those variables stay null without a second image and are read
                            // only in the two-record branch.
                            if (gpRecord.GpImage2 != null)
                            {
                                ALRELIA.GP.GPMATCH.GPMATCH.SourceItem sourceItem2 = new ALRELIA.GP.GPMATCH.GPMATCH.SourceItem((Bitmap)gpRecord.GpImage2);
                                int totalPixTmp2 = sourceItem2.LGpointsCount;
                                sourceItem2.CalculateRects();
                                sourceItem2.CreateAllShadows(0);
                                totalPix2 = totalPixTmp2;
                                nbNeurons2 = sourceItem2.blobMap.blobs.Length;
                                nbDistinct2 = sourceItem2.shadowsList.Count;
                                nbBlocks8_2 = sourceItem2.AvgNbBlocks8;
                                distinctRays2 = sourceItem2.raysList.ToArray();
                                distinctShadows2 = ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(sourceItem2.shadowsList.ToArray());
                                distinctAngles2 = new byte[sourceItem2.anglesList.Count * 8];
                                offset = 0;
                                foreach (var ang in sourceItem2.anglesList)
                                {
                                    var bytes = BitConverter.GetBytes(ang);
                                    bytes.CopyTo(distinctAngles2, offset);
                                    offset += 8;
                                }
                            }
                            #endregion

                            #region Get Extra Image for FileSignature
                            // Each stored GpImage is ConfigManager.BitmapExtraBytes followed by
                            // the BMP encoding. For example, a 10-byte prefix and a 5000-byte BMP
                            // give a 5010-byte array, with the BMP starting at index 10.
                            MemoryStream ms = new MemoryStream();
                            gpRecord.GpImage.Save(ms, ImageFormat.Bmp);

                            byte[] imageBytes = new byte[ConfigManager.BitmapExtraBytes.Length + ms.Length];
                            ConfigManager.BitmapExtraBytes.CopyTo(imageBytes, 0);
                            ms.ToArray().CopyTo(imageBytes, ConfigManager.BitmapExtraBytes.Length);

                            // Stays null for a single-image record and is used only by
                            // fendevoInfo2.
                            byte[] imageBytes2 = null;
                            if (gpRecord.GpImage2 != null)
                            {
                                MemoryStream ms2;
                                ms2 = new MemoryStream();
                                gpRecord.GpImage2.Save(ms2, ImageFormat.Bmp);
                                imageBytes2 = new byte[ConfigManager.BitmapExtraBytes.Length + ms2.Length];
                                ConfigManager.BitmapExtraBytes.CopyTo(imageBytes2, 0);
                                ms2.ToArray().CopyTo(imageBytes2, ConfigManager.BitmapExtraBytes.Length);
                            }
                            #endregion
                            
                            // The first record carries the first image's signature values.
                            // LocationCode and ScannerSerialNumber come from this machine's
                            // configuration, not from the source record.
                            FendevoInfo fendevoInfo = new FendevoInfo();
                            fendevoInfo.DiamondCode = gpRecord.DiamondCode;
                            fendevoInfo.StoneNumber = gpRecord.StoneNumber;
                            fendevoInfo.ShapeName = so.ShapeName;
                            fendevoInfo.ShapeCategoryName = so.ShapeCatName;
                            fendevoInfo.Weight = gpRecord.Weight;
                            fendevoInfo.ReportNumber = gpRecord.CertNo;
                            fendevoInfo.ReportLab = gpRecord.ReportLab;
                            fendevoInfo.Dimension1 = gpRecord.Dimension1;
                            fendevoInfo.Dimension2 = gpRecord.Dimension2;
                            fendevoInfo.Depth = gpRecord.Depth;
                            fendevoInfo.DateModified = gpRecord.DateModified;
                            fendevoInfo.ModifiedBy = "";
                            // The power level is appended to the source comments after a
                            // "[PowerLevel]-" marker. For example, comments "ok" with level 3 give
                            // "ok[PowerLevel]-3".
                            fendevoInfo.Comments = gpRecord.Comments + "[PowerLevel]-" + gpRecord.powerlevel.ToString();
                            fendevoInfo.GpImage = imageBytes;
                            fendevoInfo.LotNumber = gpRecord.LotNumber;
                            fendevoInfo.RoughId = gpRecord.RoughID;
                            fendevoInfo.RoughWeight = gpRecord.RoughWeight;
                            // Unboxing to int works only if each value was boxed as an int. Any
                            // other numeric type throws InvalidCastException, which the per-stone
                            // catch logs.
                            fendevoInfo.TotalPix = (int)totalPix;
                            fendevoInfo.NbNeurons = (int)nbNeurons;
                            fendevoInfo.NbDistinct = (int)nbDistinct;
                            fendevoInfo.DistinctRays = (byte[])distinctRays;
                            fendevoInfo.DistinctShadows = (byte[])distinctShadows;
                            fendevoInfo.NbBlocks8 = (int)nbBlocks8;
                            fendevoInfo.LocationCode = Config.LocationCode;
                            fendevoInfo.ScannerSerialNumber = ALRELIA.GP.gpConfig.Settings.ScannerSerialNumber;
                            fendevoInfo.DistinctAngles = distinctAngles;

                            MemoryStream rawImageStream;
                            rawImageStream = new MemoryStream();
                            // If rawImage were null, the empty stream would give an empty byte
                            // array.
                            if (rawImage != null) 
                                rawImage.Save(rawImageStream, ImageFormat.Bmp);
                            fendevoInfo.RawImageCorrected = rawImageStream.ToArray();

                            #region WCF TEST
                            IGPSender gp = null;

                            // A single-image record goes through F_UpdateFendevo. A record with a
                            // second image sends both FendevoInfo objects together through
                            // F_UpdateFendevo_New.
                            if (gpRecord.GpImage2 == null)
                            {
                                gp = new F_UpdateFendevo
                                {
                                    _gpInfo = fendevoInfo
                                };

                                if (gp != null)
                                {
                                    try
                                    {
                                        // If sending throws, the error is logged and the same data
                                        // goes through WSManager.UpdateFendevo instead. An
                                        // exception from that fallback reaches the per-stone catch
                                        // below.
                                        gp.SendToGPServer();
                                    }
                                    catch (Exception ex)
                                    {
                                        ALRELIA.GP.gpConfig.Logging.LogMessage("Couldn't Send: " + globalItems[numTries].DiamondCode + ". Trying WS Manager Way. Exception Message: " + ex.Message);
                                        //this section uses the old method
                                        WSManager.UpdateFendevo(fendevoInfo);
                                    }
                                }
                            }
                            else
                            {
                                // Mirrors fendevoInfo field by field but uses the second image's
                                // bytes and signature values. RawImageCorrected still comes from
                                // the clone of the first image.
                                FendevoInfo fendevoInfo2 = new FendevoInfo();
                                fendevoInfo2.DiamondCode = gpRecord.DiamondCode;
                                fendevoInfo2.StoneNumber = gpRecord.StoneNumber;
                                fendevoInfo2.ShapeName = so.ShapeName;
                                fendevoInfo2.ShapeCategoryName = so.ShapeCatName;
                                fendevoInfo2.Weight = gpRecord.Weight;
                                fendevoInfo2.ReportNumber = gpRecord.CertNo;
                                fendevoInfo2.ReportLab = gpRecord.ReportLab;
                                fendevoInfo2.Dimension1 = gpRecord.Dimension1;
                                fendevoInfo2.Dimension2 = gpRecord.Dimension2;
                                fendevoInfo2.Depth = gpRecord.Depth;
                                fendevoInfo2.DateModified = gpRecord.DateModified;
                                fendevoInfo2.ModifiedBy = "";
                                fendevoInfo2.Comments = gpRecord.Comments + "[PowerLevel]-" + gpRecord.powerlevel.ToString();
                                fendevoInfo2.GpImage = imageBytes2;
                                fendevoInfo2.LotNumber = gpRecord.LotNumber;
                                fendevoInfo2.RoughId = gpRecord.RoughID;
                                fendevoInfo2.RoughWeight = gpRecord.RoughWeight;
                                fendevoInfo2.TotalPix = (int)totalPix2;
                                fendevoInfo2.NbNeurons = (int)nbNeurons2;
                                fendevoInfo2.NbDistinct = (int)nbDistinct2;
                                fendevoInfo2.DistinctRays = (byte[])distinctRays2;
                                fendevoInfo2.DistinctShadows = (byte[])distinctShadows2;
                                fendevoInfo2.NbBlocks8 = (int)nbBlocks8_2;
                                fendevoInfo2.LocationCode = Config.LocationCode;
                                fendevoInfo2.ScannerSerialNumber = ALRELIA.GP.gpConfig.Settings.ScannerSerialNumber;
                                fendevoInfo2.DistinctAngles = distinctAngles2;

                                MemoryStream rawImageStream2;
                                rawImageStream2 = new MemoryStream();
                                if (rawImage != null)
                                    rawImage.Save(rawImageStream2, ImageFormat.Bmp);
                                fendevoInfo2.RawImageCorrected = rawImageStream2.ToArray();

                                gp = new F_UpdateFendevo_New
                                {
                                    _gpInfo = fendevoInfo,
                                    _gpInfo2 = fendevoInfo2
                                };
                                if (gp != null)
                                {
                                    try
                                    {
                                        // The fallback here mirrors the single-image branch, but
                                        // passes both records to WSManager.UpdateFendevo_New.
                                        gp.SendToGPServer();
                                    }
                                    catch (Exception ex)
                                    {
                                        ALRELIA.GP.gpConfig.Logging.LogMessage("Couldn't Send: " + globalItems[numTries].DiamondCode + ". Trying WS Manager Way. Exception Message: " + ex.Message);
                                        //this section uses the old method
                                        WSManager.UpdateFendevo_New(fendevoInfo, fendevoInfo2);
                                    }
                                }
                            }
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            // Any error for one stone is logged with its DiamondCode and the loop
                            // moves on, so one bad record does not stop the batch.
                            ALRELIA.GP.gpConfig.Logging.LogMessage("Couldn't Process: " + globalItems[numTries].DiamondCode);
                            ALRELIA.GP.gpConfig.Logging.LogException(ex);
                        }
                    }
                    // A 500 ms pause follows every item, skipped or not, so 10000 items add about
                    // 5000 seconds of waiting.
                    System.Threading.Thread.Sleep(500);
                }

                Config.MinSpots = initMinSpots; //reset

                string totalSecs;
                // Elapsed wall-clock seconds since dtStart, logged with the default ToString of
                // the double.
                totalSecs = (DateTime.Now.Subtract(dtStart).TotalSeconds).ToString();

                ALRELIA.GP.gpConfig.Logging.LogMessage("Global Update Done. Time taken: " + totalSecs + " seconds...");
            }
            catch (Exception ex)
            {
                ALRELIA.GP.gpConfig.Logging.LogException(ex);

                // Only the "WS Returned Empty" message stops the outer loop. Any other failure
                // still falls through to the transaction wait below.
                if (ex.Message.Contains("WS Returned Empty"))
                    terminateLoop = true;
            }

            if (!terminateLoop)
            {
                int numTransLeft;
                //wait till all the transactions are done, can't be updating global records when transactions are not complete
                while (true)
                {
                    // Polls every 10 seconds with no timeout, so control gets past this loop only
                    // once the transactions folder holds no XML files.
                    numTransLeft = numTransactionsLeft();
                    
                    if (numTransLeft == 0)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(10000);
                    }
                }
            }

            // Thrown after the catch so that the caller sees a distinct exception when there was
            // nothing to process.
            if(terminateLoop)
                throw new Exception("Terminate Loop!");
        }

        /// <summary>
        /// Counts pending transactions as the *.xml files directly inside the GPTransactionsFolder
        /// directory. The folder is created if missing, so a first run reports 0.
        /// </summary>
        private static int numTransactionsLeft()
        {
            string transactionDir = ConfigurationManager.AppSettings["GPTransactionsFolder"];
            if (!Directory.Exists(transactionDir))
                Directory.CreateDirectory(transactionDir);
            DirectoryInfo transactionFolder = new DirectoryInfo(transactionDir);
            FileInfo[] transactionFiles = transactionFolder.GetFiles("*.xml");
            return transactionFiles.Length;
        }
    }
}
