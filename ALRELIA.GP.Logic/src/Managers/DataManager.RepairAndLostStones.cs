/*
 * Saves a repair scan as a new Fendevos row and a linked Repairs row in one transaction, then
 * forwards the same data to a web service. It also lists a user's recent records and copies
 * lost-stone flags from a global list into local rows. SaveRepairRecord computes image features
 * through SourceItem before opening the connection. It then takes the next StoneID under locks and
 * inserts both rows in one command. Only after the commit does it save the capture mode and send
 * FendevoInfo records. SynGlobalLostStones pairs CheckStolten with MarkLocalLostStolen, and each
 * opens its own short-lived connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Text;
using ALRELIA.GP.Logic.Entities;
using System.Drawing.Imaging;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Web.FendevoServer;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpFile;


namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        /// <summary>
        /// Output DiamondCode is set to locationCode, a dash and the new StoneID, so location "AB1"
        /// with ID 1042 gives "AB1-1042". With gpImg180 null, only the single-image columns are
        /// written and a single record is sent. Otherwise the 180 columns are filled and two
        /// records are sent. Exceptions are rethrown. A failure before the commit rolls back both
        /// inserts. A failure after it leaves the committed rows in place.
        /// </summary>
        public static void SaveRepairRecord(User owner, string stoneNumber, Image gpImage,Image gpImg180, ShapeObject shapeObject, Bitmap RawImageCorrected, string LotNumber, decimal RoughWeight, string RoughID, decimal weight, decimal dim1, decimal dim2, decimal depth, string locationCode, string scannerSerialNumber, string firmwareVersion, string machineName, string comments, bool registerOnSave, ref string DiamondCode, int CaptureLaserLevel, int CaptureLaserPower)
        {
            // Declared outside the try so the catch can reach them. A null tran means there is
            // nothing to roll back, either because the transaction was never started or because it
            // was already committed.
            IDbTransaction tran = null;
            IDbConnection conn = null;

            try
            {
                // For location code "NY02", the caller's owner.LoginName is overwritten with the
                // trimmed first line of a local text file when that file exists and has any lines.
                // The changed name then feeds CreatedBy, ModifiedBy and both web records.
                if (Config.LocationCode == "NY02")
                {
                    if (File.Exists("C:\\Temp\\LVLogIn.txt"))
                    {
                        string[] vals = File.ReadAllLines("C:\\temp\\LVLogIn.txt");
                        if (vals.Length > 0)
                            owner.LoginName = vals[0].Trim();
                    }
                }
                // Empty strings rather than null when no shape object is given, so the shape
                // parameters and web fields never receive null.
                string shapename = "";
                string shapecatname = "";
                if (shapeObject != null)
                {
                    shapename = shapeObject.ShapeName;
                    shapecatname = shapeObject.ShapeCatName;

                }
                // Typed as object so they can go straight into GetSqlParameter. The second set
                // stays null when there is no second image. They are unboxed later with (int) and
                // (byte[]) casts when the web records are filled.
                object gempTotalPixCount = null;
                object gempNbNeuronsCount = null;
                object gempNbDistinctCount = null;
                object gempNbBlocks8Count = null;
                object gempDistinctRaysArray = null;
                object gempDistinctShadowsArray = null;
                byte[] gempDistinctAnglesArray = null;

                object gempTotalPixCount2 = null;
                object gempNbNeuronsCount2 = null;
                object gempNbDistinctCount2 = null;
                object gempNbBlocks8Count2 = null;
                object gempDistinctRaysArray2 = null;
                object gempDistinctShadowsArray2 = null;
                byte[] gempDistinctAnglesArray2 = null;
                // LGpointsCount is read right after construction. The blob, shadow, ray and angle
                // values are read only after CalculateRects and CreateAllShadows(0) have run.
                SourceItem siGp = new SourceItem((Bitmap)gpImage);
                int LGpointsCount = siGp.LGpointsCount;
                siGp.CalculateRects();
                siGp.CreateAllShadows(0);
                gempTotalPixCount = LGpointsCount;
                gempNbNeuronsCount = siGp.blobMap.blobs.Length;
                gempNbDistinctCount = siGp.shadowsList.Count;
                gempNbBlocks8Count = siGp.AvgNbBlocks8;
                // The later (byte[]) cast of this value for the web record succeeds only if
                // ToArray yields a byte array.
                gempDistinctRaysArray = siGp.raysList.ToArray();
                gempDistinctShadowsArray = Helper.GetBytes(siGp.shadowsList.ToArray());
                // Angles are packed as consecutive 8-byte doubles in BitConverter's machine byte
                // order. Three angles give a 24-byte array with values at offsets 0, 8 and 16. An
                // empty angle list gives an empty array, not null.
                gempDistinctAnglesArray = new byte[siGp.anglesList.Count * sizeof(Double)];

                int pos = 0;
                foreach (Double theAngle in siGp.anglesList)
                {
                    byte[] aa = BitConverter.GetBytes(theAngle);
                    aa.CopyTo(gempDistinctAnglesArray, pos);
                    pos += sizeof(Double);
                }
                
                // The second image goes through exactly the same feature steps into the "2"
                // variables, which stay null when it is absent.
                if (gpImg180 != null)
                {
                    SourceItem siGp2 = new SourceItem((Bitmap)gpImg180);
                    int LGpointsCount2 = siGp2.LGpointsCount;
                    siGp2.CalculateRects();
                    siGp2.CreateAllShadows(0);
                    gempTotalPixCount2 = LGpointsCount2;
                    gempNbNeuronsCount2 = siGp2.blobMap.blobs.Length;
                    gempNbDistinctCount2 = siGp2.shadowsList.Count;
                    gempNbBlocks8Count2 = siGp2.AvgNbBlocks8;
                    gempDistinctRaysArray2 = siGp2.raysList.ToArray();
                    gempDistinctShadowsArray2 = Helper.GetBytes(siGp2.shadowsList.ToArray());
                    gempDistinctAnglesArray2 = new byte[siGp2.anglesList.Count * sizeof(Double)];

                    int pos2 = 0;
                    foreach (Double theAngle in siGp2.anglesList)
                    {
                        byte[] aa = BitConverter.GetBytes(theAngle);
                        aa.CopyTo(gempDistinctAnglesArray2, pos2);
                        pos2 += sizeof(Double);
                    }
                }

                // The connection is opened only after all image processing, so that work does not
                // run while the transaction holds locks.
                conn = MyDB.GetSqlConnection();
                conn.Open();
                IDbCommand cmd = MyDB.GetSqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;

                //transaction
                tran = conn.BeginTransaction(IsolationLevel.RepeatableRead);
                // RepeatableRead, together with the UPDLOCK/HOLDLOCK hints in the ID query, keeps
                // the location's Fendevos rows locked until commit. Two concurrent saves for the
                // same location therefore cannot both read the same maximum StoneID.
                cmd.Transaction = tran;

                // Next ID is the highest StoneID for the location plus one, or 1000 when the
                // location has no rows yet. A maximum of 1041 gives 1042, and an empty location
                // gives 1000.
                cmd.CommandText = "if exists (Select StoneID from Fendevos WITH (UPDLOCK, HOLDLOCK) where locationcode =@LocationCode)\r\n\t                    Select  max(StoneID)+1 from Fendevos WITH (UPDLOCK, HOLDLOCK) where locationcode =@LocationCode\r\n                    else\r\n\t                    Select 1000";
                cmd.Parameters.Add(MyDB.GetSqlParameter("@locationCode", locationCode));

                // The direct (int) cast requires the scalar to come back as a boxed int.
                int stoneID = (int)cmd.ExecuteScalar();
                DiamondCode = locationCode + "-" + stoneID;
                // Cleared so the insert command can bind its own @LocationCode and the rest of its
                // parameters from scratch.
                cmd.Parameters.Clear();


                // Both SQL texts run two inserts in one command, so they share the transaction.
                // The Repairs row stores StoneNumber as JobID, the new DiamondCode as GPID and the
                // comments as Notes. RegisteredOn is written into the text as getdate() or NULL
                // rather than passed as a parameter.
                if (gpImg180 != null)
                {
                    cmd.CommandText = @"insert into [Fendevos](
			          [StoneID]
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
			          ,[DateCreated]
			          ,[CreatedBy]
			          ,[MachineName]
			          ,[ScannerSerialNumber]
			          ,[DateModified]
			          ,[ModifiedBy]
			          ,[Comments]
			          ,[Image]
			          ,[FrimwareVersion]
                      ,[Registered]
                      ,[RegisteredOn]
                      ,[TotalPix]
                      ,[NbNeurons]
                      ,[NbDistinct]
                      ,[DistinctRays]
                      ,[DistinctShadows]
                      ,[NbBlocks8]
                      ,[DistinctAngles]
                      ,[LotNumber]  
                      ,[RoughId]
                      ,[RoughWeight]
                      ,[LaserLevel]
                      ,[LaserPower]
			          ,[Image2]
                      ,[TotalPix2]
                      ,[NbNeurons2]
                      ,[NbDistinct2]
                      ,[DistinctRays2]
                      ,[NbBlocks82]
                      ,[DistinctAngles2]
                      ,[DistinctShadows2]

		        ) values ( @NewStoneID
			          ,@LocationCode
			          ,@DiamondCode
			          ,@StoneNumber
			          ,'Diamond'
			          ,1
			          ,@ShapeName
			          ,@ShapeCategoryName
			          ,@Weight
			          ,@Dimension1
			          ,@Dimension2
			          ,@Depth
			          ,@CreatedOn
			          ,@CreatedBy
			          ,@MachineName
			          ,@ScannerSerialNumber
			          ,@ModifiedOn
			          ,@ModifiedBy
			          ,@Comments
			          ,@Image
			          ,@FrimwareVersion     
                      ,@Registered
                      , " + (registerOnSave ? "getdate()" : "NULL") + @"
                    ,@TotalPix
                    ,@NbNeurons
                    ,@NbDistinct
                    ,@DistinctRays
                    ,@DistinctShadows
                    ,@NbBlocks8  
                    ,@DistinctAngles
                    ,@LotNumber
                    ,@RoughId
                    ,@RoughWeight
                    ,@CaptureLaserLevel
                    ,@CaptureLaserPower
			        ,@Image2
                    ,@TotalPix2
                    ,@NbNeurons2
                    ,@NbDistinct2
                    ,@DistinctRays2
                    ,@NbBlocks82
                    ,@DistinctAngles2
                    ,@DistinctShadows2
		        ) 

                INSERT INTO [Repairs]
                           ([JobID]
                           ,[GPID]
                           ,[Notes])
                            VALUES ( @StoneNumber, @DiamondCode, @Comments)
                ";
                }
                else
                {
                    // The same batch as above minus the Image2 and "2" feature columns, so none of
                    // the second-image parameters are needed.
                    cmd.CommandText = @"insert into [Fendevos](
			          [StoneID]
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
			          ,[DateCreated]
			          ,[CreatedBy]
			          ,[MachineName]
			          ,[ScannerSerialNumber]
			          ,[DateModified]
			          ,[ModifiedBy]
			          ,[Comments]
			          ,[Image]
			          ,[FrimwareVersion]
                      ,[Registered]
                      ,[RegisteredOn]
                      ,[TotalPix]
                      ,[NbNeurons]
                      ,[NbDistinct]
                      ,[DistinctRays]
                      ,[DistinctShadows]
                      ,[NbBlocks8]
                      ,[DistinctAngles]
                      ,[LotNumber]  
                      ,[RoughId]
                      ,[RoughWeight]
                      ,[LaserLevel]
                      ,[LaserPower]

		        ) values ( @NewStoneID
			          ,@LocationCode
			          ,@DiamondCode
			          ,@StoneNumber
			          ,'Diamond'
			          ,1
			          ,@ShapeName
			          ,@ShapeCategoryName
			          ,@Weight
			          ,@Dimension1
			          ,@Dimension2
			          ,@Depth
			          ,@CreatedOn
			          ,@CreatedBy
			          ,@MachineName
			          ,@ScannerSerialNumber
			          ,@ModifiedOn
			          ,@ModifiedBy
			          ,@Comments
			          ,@Image
			          ,@FrimwareVersion     
                      ,@Registered
                      , " + (registerOnSave ? "getdate()" : "NULL") + @"
                    ,@TotalPix
                    ,@NbNeurons
                    ,@NbDistinct
                    ,@DistinctRays
                    ,@DistinctShadows
                    ,@NbBlocks8  
                    ,@DistinctAngles
                    ,@LotNumber
                    ,@RoughId
                    ,@RoughWeight
                    ,@CaptureLaserLevel
                    ,@CaptureLaserPower
		        ) 

                INSERT INTO [Repairs]
                           ([JobID]
                           ,[GPID]
                           ,[Notes])
                            VALUES ( @StoneNumber, @DiamondCode, @Comments)
                ";
                }

                // These parameters are bound by name and serve both SQL variants. The second-image
                // parameters are added further down only when gpImg180 is present.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@NewStoneID", stoneID));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ShapeName", shapename));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ShapeCategoryName", shapecatname));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Weight", weight));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Dimension1", dim1));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Dimension2", dim2));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Depth", depth));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", owner.LoginName));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ModifiedBy", owner.LoginName));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@MachineName", machineName));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ScannerSerialNumber", scannerSerialNumber));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Comments", comments));
                // Created and modified times come from the client clock, each from its own
                // DateTime.Now call.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedOn", DateTime.Now));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ModifiedOn", DateTime.Now));

                // The stored image is the ConfigManager.BitmapExtraBytes prefix followed by the
                // BMP encoding. A prefix of N bytes and a BMP of M bytes give an N+M array with
                // the BMP starting at offset N.
                MemoryStream ms = new MemoryStream();
                gpImage.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                byte[] gpImageBytes = new byte[ConfigManager.BitmapExtraBytes.Length + ms.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(gpImageBytes, 0);
                ms.ToArray().CopyTo(gpImageBytes, ConfigManager.BitmapExtraBytes.Length);

                byte[] gpImage180Bytes = null;
                if (gpImg180 != null)
                {
                    // The second image uses the same prefix-plus-BMP layout, and gpImage180Bytes
                    // stays null without it.
                    MemoryStream ms2 = new MemoryStream();
                    gpImg180.Save(ms2, System.Drawing.Imaging.ImageFormat.Bmp);
                    gpImage180Bytes = new byte[ConfigManager.BitmapExtraBytes.Length + ms2.Length];
                    ConfigManager.BitmapExtraBytes.CopyTo(gpImage180Bytes, 0);
                    ms2.ToArray().CopyTo(gpImage180Bytes, ConfigManager.BitmapExtraBytes.Length);
                }
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Image", gpImageBytes));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@FrimwareVersion", firmwareVersion));
                // Registered is stored as 1 or 0. The matching RegisteredOn value is already set
                // in the SQL text.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Registered", registerOnSave ? 1 : 0));

                cmd.Parameters.Add(MyDB.GetSqlParameter("@TotalPix", gempTotalPixCount));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons", gempNbNeuronsCount));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct", gempNbDistinctCount));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks8", gempNbBlocks8Count));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays", gempDistinctRaysArray));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows", gempDistinctShadowsArray));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles", gempDistinctAnglesArray));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@LotNumber", LotNumber));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@RoughId", RoughID));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@RoughWeight", RoughWeight));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserLevel", CaptureLaserLevel));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserPower", CaptureLaserPower));
                // Added only in the branch whose SQL references @Image2 and the other "2"
                // parameters.
                if (gpImg180 != null)
                {
                    //GPCORRECTED 2
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Image2", gpImage180Bytes));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@TotalPix2", gempTotalPixCount2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons2", gempNbNeuronsCount2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct2", gempNbDistinctCount2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks82", gempNbBlocks8Count2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays2", gempDistinctRaysArray2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows2", gempDistinctShadowsArray2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles2", gempDistinctAnglesArray2));
                }

                // A single execution runs both the Fendevos and the Repairs insert.
                cmd.ExecuteNonQuery();

                //commit transaction
                tran.Commit();
                // Nulled right after the commit, so an exception in the capture-mode or
                // web-service steps below skips the rollback in the catch.
                tran = null;

                // Settings.Original_auto_mode maps Special to "Auto", Manual to "Manual" and
                // Center to "Center". Any other value maps to "Offset".
                string captureMode = "";
                if (Settings.Original_auto_mode == AutoAlignMode.Special)
                {
                    captureMode = "Auto";
                }
                else if (Settings.Original_auto_mode == AutoAlignMode.Manual)
                {
                    captureMode = "Manual";
                }
                else if (Settings.Original_auto_mode == AutoAlignMode.Center)
                {
                    captureMode = "Center";
                }
                else
                {
                    captureMode = "Offset";
                }
                // Keyed by stoneNumber and run after the commit, outside the transaction.
                SaveCaptureMode(stoneNumber, captureMode);
                
                // Web record for the first image. It differs from the database row in a few ways.
                // Comments get "[PowerLevel]-" and the laser level appended, so "chip" with level
                // 3 becomes "chip[PowerLevel]-3". Registered is false and RegisteredOn is now
                // whatever registerOnSave was. The dates come from fresh DateTime.Now calls.
                ALRELIA.GP.Web.FendevoServer.FendevoInfo gemp = new FendevoInfo();
                gemp.StoneID = stoneID;
                gemp.DiamondCode = locationCode + "-" + stoneID;
                gemp.LocationCode = locationCode;
                gemp.StoneNumber = stoneNumber;
                gemp.GemType = "Diamond";
                gemp.IsActive = true;
                gemp.ShapeName = shapename;
                gemp.ShapeCategoryName = shapecatname;
                gemp.Weight = weight;
                gemp.Dimension1 = dim1;
                gemp.Dimension2 = dim2;
                gemp.Depth = depth;
                gemp.DateCreated = DateTime.Now;
                gemp.CreatedBy = owner.LoginName;
                gemp.MachineName = machineName;
                gemp.ScannerSerialNumber = scannerSerialNumber;
                gemp.DateModified = DateTime.Now;
                gemp.ModifiedBy = owner.LoginName;
                gemp.Comments = comments + "[PowerLevel]-" + CaptureLaserLevel.ToString();
                gemp.GpImage = gpImageBytes;
                gemp.FrimwareVersion = firmwareVersion;
                gemp.Registered = false;
                gemp.RegisteredOn = System.DateTime.Now;
                gemp.LotNumber = LotNumber;
                gemp.RoughId = RoughID;
                gemp.RoughWeight = RoughWeight;
                // These casts unbox the object variables set from the first image, which are
                // always assigned above.
                gemp.TotalPix = (int)gempTotalPixCount;
                gemp.NbNeurons = (int)gempNbNeuronsCount;
                gemp.NbDistinct = (int)gempNbDistinctCount;
                gemp.DistinctRays = (byte[])gempDistinctRaysArray;
                gemp.DistinctShadows = (byte[])gempDistinctShadowsArray;
                gemp.NbBlocks8 = (int)gempNbBlocks8Count;
                gemp.DistinctAngles = gempDistinctAnglesArray;
                
                // The raw corrected image is sent as a plain BMP without the BitmapExtraBytes
                // prefix. RawImageCorrected is dereferenced here, so it must not be null.
                MemoryStream rawImageStream = new MemoryStream();
                RawImageCorrected.Save(rawImageStream, System.Drawing.Imaging.ImageFormat.Bmp);
                gemp.RawImageCorrected = rawImageStream.ToArray();
                // Without a second image, only gemp is sent through SaveFendevo. For location code
                // "FBI1" nothing is sent in either branch.
                if (gpImg180 == null)
                {
                    if (Config.LocationCode != "FBI1")
                        WSManager.SaveFendevo(gemp);
                }
                else
                {
                    // Mirrors gemp using the second image's bytes and features. Its comments have
                    // no power-level suffix, and the same raw corrected image is encoded again.
                    FendevoInfo gemp2 = new FendevoInfo();
                    gemp2.StoneID = stoneID;
                    gemp2.DiamondCode = locationCode + "-" + stoneID;
                    gemp2.LocationCode = locationCode;
                    gemp2.StoneNumber = stoneNumber;
                    gemp2.GemType = "Diamond";
                    gemp2.IsActive = true;
                    gemp2.ShapeName = shapename;
                    gemp2.ShapeCategoryName = shapecatname;
                    gemp2.Weight = weight;
                    gemp2.Dimension1 = dim1;
                    gemp2.Dimension2 = dim2;
                    gemp2.Depth = depth;
                    gemp2.DateCreated = DateTime.Now;
                    gemp2.CreatedBy = owner.LoginName;
                    gemp2.MachineName = machineName;
                    gemp2.ScannerSerialNumber = scannerSerialNumber;
                    gemp2.DateModified = DateTime.Now;
                    gemp2.ModifiedBy = owner.LoginName;
                    gemp2.Comments = comments;
                    gemp2.GpImage = gpImage180Bytes;
                    gemp2.FrimwareVersion = firmwareVersion;
                    gemp2.Registered = false;
                    gemp2.RegisteredOn = System.DateTime.Now;
                    gemp2.LotNumber = LotNumber;
                    gemp2.RoughId = RoughID;
                    gemp2.RoughWeight = RoughWeight;
                    gemp2.TotalPix = (int)gempTotalPixCount2;
                    gemp2.NbNeurons = (int)gempNbNeuronsCount2;
                    gemp2.NbDistinct = (int)gempNbDistinctCount2;
                    gemp2.DistinctRays = (byte[])gempDistinctRaysArray2;
                    gemp2.DistinctShadows = (byte[])gempDistinctShadowsArray2;
                    gemp2.NbBlocks8 = (int)gempNbBlocks8Count2;
                    gemp2.DistinctAngles = gempDistinctAnglesArray2;


                    MemoryStream rawImageStream2 = new MemoryStream();
                    RawImageCorrected.Save(rawImageStream2, System.Drawing.Imaging.ImageFormat.Bmp);
                    gemp2.RawImageCorrected = rawImageStream2.ToArray();
                    // Both records go out together in one SaveFendevo_New call.
                    if (Config.LocationCode != "FBI1")
                        WSManager.SaveFendevo_New(gemp, gemp2);
                }

            }
            catch (Exception e)
            {
                // Roll back this transaction if error
                if (tran != null) tran.Rollback();
                // Rethrown after the rollback so the caller still sees the failure.
                throw e;
            }
            finally
            {
                // Runs on every path, including after the commit, so the connection is always
                // closed.
                if (conn != null) conn.Close();
            }
        }
        /// <summary>
        /// Returns up to nbRecords rows last modified by userName, newest DateModified first.
        /// nbRecords is written straight into the TOP clause. Any exception, including an invalid
        /// cast from a DBNull column, is swallowed. The list is returned holding only the rows read
        /// before the failure, and may be empty.
        /// </summary>
        public static List<RecentRecord> GetRecentRecords(int nbRecords, string userName)
        {
            List<RecentRecord> list = new List<RecentRecord>();
            try
            {
                IDbConnection conn = MyDB.GetSqlConnection();
                IDbCommand cmd = MyDB.GetSqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;

                cmd.CommandText = @" SELECT TOP " + nbRecords + @" [StoneNumber], ShapeName ,[ShapeCategoryName], [Weight], [DateModified]
            FROM [Fendevos] where [ModifiedBy] = @userName
            order by [DateModified] desc
            ";
                cmd.Parameters.Add(MyDB.GetSqlParameter("@userName", userName));
                conn.Open();
                // CloseConnection means closing this reader also closes the connection.
                IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

                while (reader.Read())
                {
                    RecentRecord rr = new RecentRecord();
                    rr.StoneNumber = (string)reader["StoneNumber"];
                    rr.DateModified = (DateTime)reader["DateModified"];
                    rr.ShapeCatName = (string)reader["ShapeCategoryName"];
                    rr.ShapeName = (string)reader["ShapeName"];
                    rr.Weight = (decimal)reader["Weight"];
                    list.Add(rr);
                }

                reader.Close();
            }
            catch
            {
            }
            return list;
        }
        /// <summary>
        /// Fetches the global list of lost diamond codes from the web service, and does nothing
        /// when the list is null. A code is flagged locally only when CheckStolten finds a matching
        /// local row that is not yet flagged. Codes with no local row, or with rows already
        /// flagged, are skipped. Each check and each update opens its own connection, with no
        /// transaction across the loop.
        /// </summary>
        public static void SynGlobalLostStones()
        {
            List<string> listdiamondcodes = WSManager.GetGlobalLostStonesDiamondCodes();
            if (listdiamondcodes != null)
            {
                foreach (string dcode in listdiamondcodes)
                {
                    if (CheckStolten(dcode))
                    {
                        MarkLocalLostStolen(dcode);
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when at least one Fendevos row has this DiamondCode and LostOrStolen = 0.
        /// True therefore means the code is present locally and not yet marked, which is the case
        /// the sync loop uses to trigger marking.
        /// </summary>
        public static bool CheckStolten(string DiamondCode)
        {
            bool blnstoldiamond = false;

            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"SELECT [DiamondCode]
                                FROM [Fendevos] 
                                WHERE [DiamondCode] = @DiamondCode AND [LostOrStolen] = 0";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
            conn.Open();
            IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (reader.Read())
            {
                blnstoldiamond = true;
            }

            // Closes the connection directly. The reader itself is not closed here.
            conn.Close();

            return blnstoldiamond;
        }

        /// <summary>
        /// Sets LostOrStolen to 1 on every row with this DiamondCode, without a transaction.
        /// Exceptions propagate to the caller, which stops the sync loop partway through.
        /// </summary>
        public static void MarkLocalLostStolen(string DiamondCode)
        {
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"UPDATE [Fendevos]
                                SET [LostOrStolen] = 1
                                WHERE [DiamondCode] = @DiamondCode";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }
    }
}
