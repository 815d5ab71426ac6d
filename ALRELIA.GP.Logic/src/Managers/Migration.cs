/*
 * Copies stone records from one SQL Server database into a Fendevos table, computing matching
 * features from each stored image on the way. Migrate reads every Components row for one fixed
 * outlet into a dictionary keyed by RegistrationId and closes that source. It then decodes each
 * entry's image with BitmapHelper, analyses it with SourceItem, and inserts the row with its
 * features over a second connection. MigrateSingle does the same for one fixed RegistrationId into
 * the database named by another setting, then sends the record as read back through DataManager to
 * WSManager.SaveFendevo, reporting success as a bool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Data;

namespace ALRELIA.GP.Logic.Managers
{
    /// <summary>
    /// One row of the source Components table as both methods read it. StoneID holds
    /// IsiComponentNumber, DiamondCode holds RegistrationId, StoneNumber holds ComponentId and
    /// DateCreated holds FendevoedOn. fulldata holds the raw FendevoImage bytes, which keep the
    /// ConfigManager.BitmapExtraBytes prefix that BitmapHelper.convertToBitmap skips.
    /// </summary>
    public class old_customer_data_dumping
    {
        public string StoneID;
        public string LocationCode;
        public string DiamondCode;
        public string ShapeName;
        public string ScannerSerialNumber;
        /// <summary>
        /// Weight and the three dimensions are parsed from the column's string form with
        /// decimal.Parse in the current culture, so a value that does not parse as a decimal throws
        /// FormatException.
        /// </summary>
        public decimal Weight;
        public decimal Dimension1;
        public decimal Dimension2;
        public decimal Depth;
        public byte[] fulldata;
        public DateTime DateCreated;
        public string StoneNumber;

        
    }
    public class Migration
    {
        static string _connectionString = System.Configuration.ConfigurationManager.AppSettings["ConnectionString"];

        
        /// <summary>
        /// Runs in two phases so the source connection is closed before any image work starts: all
        /// rows are buffered in memory first, then each is analysed and inserted one by one. A row
        /// whose image cannot be decoded or analysed is skipped silently. An insert failure
        /// propagates and ends the run, and earlier inserts stay in place because no transaction
        /// wraps them.
        /// </summary>
        public static void Migrate()
        {
            string connectionString = System.Configuration.ConfigurationManager.AppSettings["EuroGRSConnectionString"];

            System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection(connectionString);

            System.Data.SqlClient.SqlCommand cm = new System.Data.SqlClient.SqlCommand();
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;

            // Filters on one fixed OutletCode literal and sorts by IsiComponentNumber descending;
            // that sort only sets the reading order, since the rows are then held in a Dictionary.
            cm.CommandText = @"SELECT         [OutletCode]
                                              ,[IsiComponentNumber]
                                              ,[Weight]
                                              ,[Dimension1]
                                              ,[Dimension2]
                                              ,[Depth]
                                              ,[Shape] 
                                              ,[FendevoedOn]
                                              ,[RegistrationId]
                                              ,[FendevoImage]
                                              ,[ScannerSerialNumber]
                                              ,[ComponentId]
                                              FROM [dbo].[Components] 
             where [OutletCode] = 'BNY1'
             order by [IsiComponentNumber] desc";

            cn.Open();
            // CloseConnection makes rd.Close() close cn as well, so the later cn.Close() finds the
            // connection already closed, which is allowed.
            System.Data.SqlClient.SqlDataReader rd = cm.ExecuteReader(CommandBehavior.CloseConnection);

            Dictionary<string, old_customer_data_dumping> dic = new Dictionary<string, old_customer_data_dumping>();
            old_customer_data_dumping custom;
            while (rd.Read())
            {
                custom = new old_customer_data_dumping();
                // The direct cast needs a non-NULL string value; a NULL arrives as DBNull, the
                // cast throws InvalidCastException and the whole read aborts before anything is
                // inserted.
                custom.DiamondCode = (string)rd["RegistrationId"];
                // Same rule for FendevoImage: it must hold non-NULL binary data.
                custom.fulldata = (byte[])rd["FendevoImage"];
                custom.StoneID = rd["IsiComponentNumber"].ToString();
                custom.LocationCode = rd["OutletCode"].ToString();
                custom.Weight = decimal.Parse(rd["Weight"].ToString());
                custom.Dimension1 = decimal.Parse(rd["Dimension1"].ToString());
                custom.Dimension2 = decimal.Parse(rd["Dimension2"].ToString());
                custom.Depth = decimal.Parse(rd["Depth"].ToString());
                custom.ShapeName = rd["Shape"].ToString();
                custom.ScannerSerialNumber = rd["ScannerSerialNumber"].ToString();
                // Converts through the value's string form, using the current culture for both
                // ToString and Parse.
                custom.DateCreated = DateTime.Parse(rd["FendevoedOn"].ToString());
                custom.StoneNumber = rd["ComponentId"].ToString();

                // Dictionary.Add throws ArgumentException on a second row with the same
                // RegistrationId, which ends the migration before any insert.
                dic.Add(custom.DiamondCode, custom);
            }
            rd.Close();

            // These boxed locals are shared by all loop iterations, but each iteration that
            // reaches the insert overwrites every one of them first, so a skipped row leaves
            // nothing behind.
            object totpixels = null, nN = null, nD = null, nB = null, rays = null, shadows = null, ang = null;
            byte[] bAngles = null;


            cn.Close();

            // The target database comes from a separate setting; one connection and one command
            // serve every insert.
            connectionString = System.Configuration.ConfigurationManager.AppSettings["DataDumpingConnectionString"];

            System.Data.SqlClient.SqlConnection cn1 = new System.Data.SqlClient.SqlConnection(connectionString);

            System.Data.SqlClient.SqlCommand cm1 = new System.Data.SqlClient.SqlCommand();
            cm1.Connection = cn1;
            cm1.CommandType = CommandType.Text;
            cn1.Open();

            foreach (string dKey in dic.Keys)
            {

                byte[] imageDate = dic[dKey].fulldata;

                ALRELIA.GP.GPMATCH.GPMATCH.SourceItem sitem = null;
                try
                {
                    // convertToBitmap drops the prefix bytes before decoding; CalculateRects and
                    // CreateAllShadows are then called in this order. Any exception from these
                    // steps skips the stone through continue.
                    Bitmap bm = BitmapHelper.convertToBitmap(imageDate);
                    sitem = new ALRELIA.GP.GPMATCH.GPMATCH.SourceItem(bm); // the input image
                    sitem.CalculateRects();
                    sitem.CreateAllShadows(0);
                }
                catch (Exception)
                {

                    continue;
                }
                // Feature values for the insert: the point count goes to TotalPix, the blob count
                // to NbNeurons, the shadow count to NbDistinct, AvgNbBlocks8 to NbBlocks8, the ray
                // array to DistinctRays and the Helper.GetBytes form of the shadows to
                // DistinctShadows.
                totpixels = sitem.LGpointsCount;
                nN = sitem.blobMap.blobs.Length;
                nD = sitem.shadowsList.Count;
                nB = sitem.AvgNbBlocks8;
                rays = sitem.raysList.ToArray();
                shadows = ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(sitem.shadowsList.ToArray());
                // Packs each angle as 8 bytes in BitConverter's machine byte order, back to back.
                // Three angles give a 24-byte array with the values at offsets 0, 8 and 16, and an
                // empty list gives an empty array, not null.
                bAngles = new byte[sitem.anglesList.Count * 8];
                var idx = 0;
                foreach (double ang_ in sitem.anglesList)
                {
                    ang = ang_;
                    var _tmp = BitConverter.GetBytes((double)ang);
                    _tmp.CopyTo(bAngles, idx);
                    idx += 8;
                }

                // The command is shared by all iterations, so the previous row's parameters are
                // removed before the new set is added.
                cm1.Parameters.Clear();

                // Columns not taken from the source row get fixed values: GemType 'Diamond',
                // IsActive 1, MachineName 'Fendevo', FrimwareVersion '4.0', CreatedBy and
                // ModifiedBy 'manager', empty Clarity, Color, Comments, DeletedBy and LotNumber,
                // zero flags and RoughWeight, and DateModified from the server's getdate(). The
                // StoneNumber column is filled from @StockNumber, which carries ComponentId.
                cm1.CommandText = @"INSERT INTO [Fendevos]
               ([StoneID]
           ,[LocationCode]
           ,[DiamondCode]
           ,[StoneNumber]			
		   ,[GemType]
		   ,[IsActive]
		   ,[ShapeName]
		   ,[ShapeCategoryName]
		   ,[Weight]
		   ,[Dimension1]
		   ,[Dimension2]
		   ,[Depth]
		   ,[Clarity]
		   ,[Color]
		   ,[DateCreated]
		   ,[CreatedBy]
		   ,[MachineName]
		   ,[ScannerSerialNumber]
		   ,[DateModified]
		   ,[ModifiedBy]
		   ,[Registered]
		   ,[Transferred]		
		   ,[Comments]
		   ,[Image]
		   ,[FrimwareVersion]
		   ,[LostOrStolen]
		   ,[Deleted]
		   ,[DeletedBy]
		   ,[DeletionSent]		
		   ,[TotalPix]
		   ,[NbNeurons]
		   ,[NbDistinct]
		   ,[DistinctRays]
		   ,[NbBlocks8]
		   ,[DistinctAngles]
		   ,[DistinctShadows]
		   ,[LotNumber]
		   ,[RoughWeight])

             VALUES
            (@StoneID
            ,@LocationCode    
            ,@DiamondCode
            ,@StockNumber
            ,'Diamond'
            ,1
            ,@ShapeName
            ,@ShapeCategoryName
            ,@Weight
            ,@Dimension1
            ,@Dimension2
            ,@Depth
            ,''
            ,''
            ,@DateCreated
            ,'manager'
            ,'Fendevo'
            ,@ScannerSerialNumber  
            ,getdate()
            ,'manager'
            ,0
            ,0
            ,''
            ,@GPImage  
            ,'4.0'
            ,0
            ,0
            ,''
            ,0
            ,@TotalPix
            ,@NbNeurons
            ,@NbDistinct
            ,@DistinctRays
            ,@NbBlocks8
            ,@DistinctAngles
            ,@DistinctShadows
            ,''
            ,0 )";

                cm1.Parameters.AddWithValue("@StoneID", dic[dKey].StoneID);
                cm1.Parameters.AddWithValue("@LocationCode", dic[dKey].LocationCode);
                cm1.Parameters.AddWithValue("@DiamondCode", dic[dKey].DiamondCode);
                cm1.Parameters.AddWithValue("@StockNumber", dic[dKey].StoneNumber);
                cm1.Parameters.AddWithValue("@ShapeName", dic[dKey].ShapeName);
                // A shape name for which DataManager returns null falls back to the category
                // 'Other'. Otherwise the shape is looked up a second time for its ShapeCatName,
                // and Trim is applied in both cases.
                ShapeObject shape = DataManager.GetShapeObject(dic[dKey].ShapeName);
                string shapecat = "Other";
                if (shape != null) { shapecat = DataManager.GetShapeObject(dic[dKey].ShapeName).ShapeCatName; }
                cm1.Parameters.AddWithValue("@ShapeCategoryName", shapecat.Trim());
                cm1.Parameters.AddWithValue("@Weight", dic[dKey].Weight);
                cm1.Parameters.AddWithValue("@Dimension1", dic[dKey].Dimension1);
                cm1.Parameters.AddWithValue("@Dimension2", dic[dKey].Dimension2);
                cm1.Parameters.AddWithValue("@Depth", dic[dKey].Depth);
                cm1.Parameters.AddWithValue("@DateCreated", dic[dKey].DateCreated);
                cm1.Parameters.AddWithValue("@ScannerSerialNumber", dic[dKey].ScannerSerialNumber);
                // The feature values go in boxed; AddWithValue infers each parameter's SQL type
                // from the runtime type of the value, so a byte array such as bAngles becomes a
                // binary parameter.
                cm1.Parameters.AddWithValue("@TotalPix", totpixels);
                cm1.Parameters.AddWithValue("@NbNeurons", nN);
                cm1.Parameters.AddWithValue("@NbDistinct", nD);
                cm1.Parameters.AddWithValue("@NbBlocks8", nB);
                cm1.Parameters.AddWithValue("@DistinctRays", rays);
                cm1.Parameters.AddWithValue("@DistinctShadows", shadows);
                cm1.Parameters.AddWithValue("@DistinctAngles", bAngles);
                cm1.Parameters.AddWithValue("@GPImage", dic[dKey].fulldata);
                try
                {
                    cm1.ExecuteNonQuery();

                }
                catch (Exception)
                {
                    throw;
                }


            }


            cn1.Close();
        }

        /// <summary>
        /// Returns false when reading the source row, inserting it or sending it to the web service
        /// fails. Each of these stages has its own try, so a failed insert still lets the
        /// web-service step run. When no row matches, nothing further happens and the result stays
        /// true. The image analysis between the stages has no try, so its exceptions escape the
        /// method instead of giving false.
        /// </summary>
        public static bool MigrateSingle()
        {
            bool result = true;

            string connectionString = System.Configuration.ConfigurationManager.AppSettings["EuroGRSConnectionString"];

            System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection(connectionString);

            cn.Open();

            old_customer_data_dumping custom = null;

            try
            {
                System.Data.SqlClient.SqlCommand cm = new System.Data.SqlClient.SqlCommand();
                cm.Connection = cn;
                cm.CommandType = CommandType.Text;
                // Selects one fixed RegistrationId; only the first row returned is used.
                cm.CommandText = @"SELECT     [OutletCode]
                                              ,[IsiComponentNumber]
                                              ,[Weight]
                                              ,[Dimension1]
                                              ,[Dimension2]
                                              ,[Depth]
                                              ,[Shape] 
                                              ,[FendevoedOn]
                                              ,[RegistrationId]
                                              ,[FendevoImage]
                                              ,[ScannerSerialNumber]
                                              ,[ComponentId]
                                              FROM [dbo].[Components] 
                                               where [RegistrationId] = 'CSA1-52'";

                System.Data.SqlClient.SqlDataReader rd = cm.ExecuteReader();
                if (rd.Read())
                {
                    custom = new old_customer_data_dumping();
                    custom.DiamondCode = (string)rd["RegistrationId"];
                    custom.fulldata = (byte[])rd["FendevoImage"];
                    custom.StoneID = rd["IsiComponentNumber"].ToString();
                    custom.LocationCode = rd["OutletCode"].ToString();
                    custom.Weight = decimal.Parse(rd["Weight"].ToString());
                    custom.Dimension1 = decimal.Parse(rd["Dimension1"].ToString());
                    custom.Dimension2 = decimal.Parse(rd["Dimension2"].ToString());
                    custom.Depth = decimal.Parse(rd["Depth"].ToString());
                    custom.ShapeName = rd["Shape"].ToString();
                    custom.ScannerSerialNumber = rd["ScannerSerialNumber"].ToString();
                    custom.DateCreated = DateTime.Parse(rd["FendevoedOn"].ToString());
                    custom.StoneNumber = rd["ComponentId"].ToString();
                }

            }
            catch (Exception ex)
            {
                // Any read or parse failure discards a partly filled row, so every later stage is
                // skipped.
                custom = null;
                result = false;
            }
            finally
            {
                cn.Close();
            }


            if (custom != null)
            {
                object totpixels = null, nN = null, nD = null, nB = null, rays = null, shadows = null, ang = null;
                byte[] bAngles = null;

                byte[] imageDate = custom.fulldata;

                ALRELIA.GP.GPMATCH.GPMATCH.SourceItem sitem = null;

                // Same decoding, analysis and angle packing as in Migrate, in the same order.
                Bitmap bm = BitmapHelper.convertToBitmap(imageDate);
                sitem = new ALRELIA.GP.GPMATCH.GPMATCH.SourceItem(bm); // the input image
                sitem.CalculateRects();
                sitem.CreateAllShadows(0);

                totpixels = sitem.LGpointsCount;
                nN = sitem.blobMap.blobs.Length;
                nD = sitem.shadowsList.Count;
                nB = sitem.AvgNbBlocks8;
                rays = sitem.raysList.ToArray();
                shadows = ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(sitem.shadowsList.ToArray());
                bAngles = new byte[sitem.anglesList.Count * 8];
                var idx = 0;
                foreach (double ang_ in sitem.anglesList)
                {
                    ang = ang_;
                    var _tmp = BitConverter.GetBytes((double)ang);
                    _tmp.CopyTo(bAngles, idx);
                    idx += 8;
                }

                // Writes to the database named by the LabFendevoConnectionString setting, not the
                // one Migrate uses. A fresh command is built here, so no parameter clearing is
                // needed.
                connectionString = System.Configuration.ConfigurationManager.AppSettings["LabFendevoConnectionString"];

                System.Data.SqlClient.SqlConnection cn1 = new System.Data.SqlClient.SqlConnection(connectionString);
                cn1.Open();


                try
                {
                    System.Data.SqlClient.SqlCommand cm1 = new System.Data.SqlClient.SqlCommand();
                    cm1.Connection = cn1;
                    cm1.CommandType = CommandType.Text;

                    cm1.CommandText = @"INSERT INTO [Fendevos]
                                               ([StoneID]
                                           ,[LocationCode]
                                           ,[DiamondCode]
                                           ,[StoneNumber]			
		                                   ,[GemType]
		                                   ,[IsActive]
		                                   ,[ShapeName]
		                                   ,[ShapeCategoryName]
		                                   ,[Weight]
		                                   ,[Dimension1]
		                                   ,[Dimension2]
		                                   ,[Depth]
		                                   ,[Clarity]
		                                   ,[Color]
		                                   ,[DateCreated]
		                                   ,[CreatedBy]
		                                   ,[MachineName]
		                                   ,[ScannerSerialNumber]
		                                   ,[DateModified]
		                                   ,[ModifiedBy]
		                                   ,[Registered]
		                                   ,[Transferred]		
		                                   ,[Comments]
		                                   ,[Image]
		                                   ,[FrimwareVersion]
		                                   ,[LostOrStolen]
		                                   ,[Deleted]
		                                   ,[DeletedBy]
		                                   ,[DeletionSent]		
		                                   ,[TotalPix]
		                                   ,[NbNeurons]
		                                   ,[NbDistinct]
		                                   ,[DistinctRays]
		                                   ,[NbBlocks8]
		                                   ,[DistinctAngles]
		                                   ,[DistinctShadows]
		                                   ,[LotNumber]
		                                   ,[RoughWeight])

                                             VALUES
                                            (@StoneID
                                            ,@LocationCode    
                                            ,@DiamondCode
                                            ,@StockNumber
                                            ,'Diamond'
                                            ,1
                                            ,@ShapeName
                                            ,@ShapeCategoryName
                                            ,@Weight
                                            ,@Dimension1
                                            ,@Dimension2
                                            ,@Depth
                                            ,''
                                            ,''
                                            ,@DateCreated
                                            ,'manager'
                                            ,'Fendevo'
                                            ,@ScannerSerialNumber  
                                            ,getdate()
                                            ,'manager'
                                            ,0
                                            ,0
                                            ,''
                                            ,@GPImage  
                                            ,'4.0'
                                            ,0
                                            ,0
                                            ,''
                                            ,0
                                            ,@TotalPix
                                            ,@NbNeurons
                                            ,@NbDistinct
                                            ,@DistinctRays
                                            ,@NbBlocks8
                                            ,@DistinctAngles
                                            ,@DistinctShadows
                                            ,''
                                            ,0 )";

                    cm1.Parameters.AddWithValue("@StoneID", custom.StoneID);
                    cm1.Parameters.AddWithValue("@LocationCode", custom.LocationCode);
                    cm1.Parameters.AddWithValue("@DiamondCode", custom.DiamondCode);
                    cm1.Parameters.AddWithValue("@StockNumber", custom.StoneNumber);
                    cm1.Parameters.AddWithValue("@ShapeName", custom.ShapeName);
                    // As in Migrate, a shape with no ShapeObject gets the category 'Other'.
                    ShapeObject shape = DataManager.GetShapeObject(custom.ShapeName);
                    string shapecat = "Other";
                    if (shape != null) { shapecat = DataManager.GetShapeObject(custom.ShapeName).ShapeCatName; }
                    cm1.Parameters.AddWithValue("@ShapeCategoryName", shapecat.Trim());
                    cm1.Parameters.AddWithValue("@Weight", custom.Weight);
                    cm1.Parameters.AddWithValue("@Dimension1", custom.Dimension1);
                    cm1.Parameters.AddWithValue("@Dimension2", custom.Dimension2);
                    cm1.Parameters.AddWithValue("@Depth", custom.Depth);
                    cm1.Parameters.AddWithValue("@DateCreated", custom.DateCreated);
                    cm1.Parameters.AddWithValue("@ScannerSerialNumber", custom.ScannerSerialNumber);
                    cm1.Parameters.AddWithValue("@TotalPix", totpixels);
                    cm1.Parameters.AddWithValue("@NbNeurons", nN);
                    cm1.Parameters.AddWithValue("@NbDistinct", nD);
                    cm1.Parameters.AddWithValue("@NbBlocks8", nB);
                    cm1.Parameters.AddWithValue("@DistinctRays", rays);
                    cm1.Parameters.AddWithValue("@DistinctShadows", shadows);
                    cm1.Parameters.AddWithValue("@DistinctAngles", bAngles);
                    cm1.Parameters.AddWithValue("@GPImage", custom.fulldata);

                    cm1.ExecuteNonQuery();


                }
                catch (Exception ex)
                {
                    // An insert failure only marks the result; the web-service step below still
                    // runs.
                    result = false;
                }
                finally
                {
                    cn1.Close();
                }

                //web server ws call


                try
                {

                    // The record is read back through DataManager by DiamondCode rather than built
                    // from the source row; any exception anywhere in this block gives false.
                    ALRELIA.GP.Logic.Entities.GPRecord record = DataManager.GetGPRecord_by_diamondID(custom.DiamondCode);
                    // The clone feeds RawImageCorrected, which is saved without the prefix, while
                    // GpImage below is built with it.
                    Bitmap tmp_img = (Bitmap)record.GpImage.Clone();
                    MemoryStream ms = new MemoryStream();
                    record.GpImage.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    // Builds the layout that BitmapHelper.convertToBitmap reads:
                    // ConfigManager.BitmapExtraBytes first, then the BMP. For a 1,000-byte BMP and
                    // the 54-byte prefix the array is 1,054 bytes, with the BMP starting at index
                    // 54.
                    var imageBytes = new byte[ConfigManager.BitmapExtraBytes.Length + (int)ms.Length];
                    ConfigManager.BitmapExtraBytes.CopyTo(imageBytes, 0);
                    ms.ToArray().CopyTo(imageBytes, ConfigManager.BitmapExtraBytes.Length);

                    var gp = new ALRELIA.GP.Web.FendevoServer.FendevoInfo();

                    gp.DiamondCode = record.DiamondCode;
                    gp.StoneNumber = record.StoneNumber;
                    gp.ShapeName = record.ShapeName;
                    gp.ShapeCategoryName = record.ShapeCatName;
                    gp.Weight = record.Weight;
                    gp.ReportNumber = record.CertNo;
                    gp.ReportLab = record.ReportLab;
                    gp.Dimension1 = record.Dimension1;
                    gp.Dimension2 = record.Dimension2;
                    gp.Depth = record.Depth;
                    gp.DateModified = record.DateModified;
                    gp.ModifiedBy = "";
                    // The record's own comments get the marker [PowerLevel]-5 appended; a null
                    // Comments yields just the marker, because string concatenation treats null as
                    // empty.
                    gp.Comments = record.Comments + "[PowerLevel]-5";

                    gp.GpImage = imageBytes;

                    gp.LotNumber = record.LotNumber;
                    gp.RoughId = record.RoughID;
                    gp.RoughWeight = record.RoughWeight;
                    // These casts unbox the values computed from the source image, not values from
                    // the record. An unboxing cast succeeds only when the boxed value's type is
                    // exactly the target type.
                    gp.TotalPix = (int)totpixels;
                    gp.NbNeurons = (int)nN;
                    gp.NbDistinct = (int)nD;
                    gp.DistinctRays = (byte[])rays;
                    gp.DistinctShadows = (byte[])shadows;
                    gp.NbBlocks8 = (int)nB;
                    // Neither value comes from the record: the location is a fixed literal and the
                    // serial number is read from gpConfig.Settings.
                    gp.LocationCode = "NY02";
                    gp.ScannerSerialNumber = ALRELIA.GP.gpConfig.Settings.ScannerSerialNumber;
                    gp.DistinctAngles = bAngles;

                    MemoryStream ms1 = new MemoryStream();
                    // When there is no clone, RawImageCorrected becomes an empty array rather than
                    // null.
                    if (tmp_img != null)
                        tmp_img.Save(ms1, System.Drawing.Imaging.ImageFormat.Bmp);
                    gp.RawImageCorrected = ms1.ToArray();

                    WS.WSManager.SaveFendevo(gp);

                }
                catch (Exception ex)
                {
                    // The insert above is not undone when this step fails.
                    result = false;
                }
            }

            return result;

        }

    }
}
