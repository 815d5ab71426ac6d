/*
 * Saves and submits scanned stones by turning stone images into a set of numeric image features
 * and sending them on. The image is wrapped in a SourceItem, CalculateRects and
 * CreateAllShadows(0) are called, and the feature values are read afterwards. Two methods pack
 * these features with stone details into a SearchInfo and pass it to WSManager for a live search
 * or a search request. SaveRecord inserts a new row in the Fendevos table inside a transaction,
 * then records the capture mode and sends the same data to the web service. It handles one image,
 * or two when an optional second image is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ALRELIA.GP.Web.FendevoServer;
using ALRELIA.GP.GPMATCH.GPMATCH;
using System.Data;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Common;

using System.IO;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Logic.Entities;


namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {

        /// <summary>
        /// Unlike WSSearchRequest, this takes features already extracted elsewhere (rays, shadows,
        /// block and neuron counts) and copies them into SearchInfo unchanged. It returns whatever
        /// array of result lists WSManager.LiveSearch2 produces.
        /// </summary>
        public static List<Result>[] WSLiveSearch(string LocationCode, string ScannerSerialNumber, string ShapeCatName, decimal Weight, 
            decimal Dimension1, decimal Dimension2, decimal Depth, 
            byte[] DistinctRays, byte[] DistinctShadows, int NbBlocks8, int NbNeurons, int NbDistinct, WSserver wss)
        {
            SearchInfo searchInfo = new SearchInfo
            {
                LocationCode = LocationCode,
                Depth = Depth,
                Dimension1 = Dimension1,
                Dimension2 = Dimension2,
                ShapeCatName = ShapeCatName,
                Weight = Weight,
                ScannerSerialNumber = ScannerSerialNumber,
                DistinctRays = DistinctRays,
                DistinctShadows = DistinctShadows,
                NbBlocks8 = NbBlocks8,
                NbNeurons = NbNeurons,
                NbDistinct = NbDistinct

            };

            // A new search id is fetched for every call, so two live searches never share one
            // through this method.
            int SearchID = getNextSearchID();
            return Managers.WS.WSManager.LiveSearch2(searchInfo, wss, SearchID);
        }

        /// <summary>
        /// Returns true only if every step, including the WSManager.SearchRequest call, finishes
        /// without throwing. Any exception, such as gpImage not being a Bitmap or a failure in
        /// feature extraction, is swallowed and turned into false, so the caller learns of failure
        /// but not its cause.
        /// </summary>
        public static bool WSSearchRequest(string LocationCode, string ShapeCatName, decimal Weight, bool IsWeightApproximate,
            decimal Dimension1, decimal Dimension2, decimal Depth, bool IsMeasurementsApproximate,
            System.Drawing.Image gpImage, System.Drawing.Bitmap RawImageCorrected, string ScannerSerialNumber,
            string Comments, string LabName, string LabReportNumber, string Color, string Clarity, string Polish,
            string Symmetry, string StorePurchased, string ClientName)
        {
            // Starts as true and is only cleared in the catch block.
            bool ret = true;

            try
            {

                // The request carries the descriptive fields typed by the user; the feature fields
                // are filled in further down from the image.
                SearchInfo searchInfo = new SearchInfo
                {
                    LocationCode = LocationCode,

                    Clarity = Clarity,
                    ClientName = ClientName,
                    Color = Color,
                    Depth = Depth,
                    Dimension1 = Dimension1,
                    Dimension2 = Dimension2,
                    IsMeasurementsApproximate = IsMeasurementsApproximate,
                    IsWeightApproximate = IsWeightApproximate,
                    LabName = LabName,
                    LabReportNumber = LabReportNumber,
                    Polish = Polish,
                    ShapeCatName = ShapeCatName,
                    StorePurchased = StorePurchased,
                    Symmetry = Symmetry,
                    Weight = Weight,
                    ScannerSerialNumber = ScannerSerialNumber,
                    Comments = Comments
                };

                // The stored image is ConfigManager.BitmapExtraBytes followed by the BMP encoding
                // of gpImage. If the prefix is N bytes and the BMP is 1000 bytes, the array is
                // N+1000 long and the BMP starts at offset N. SaveRecord builds its image bytes
                // the same way.
                System.IO.MemoryStream gpImageStream = new System.IO.MemoryStream();
                gpImage.Save(gpImageStream, System.Drawing.Imaging.ImageFormat.Bmp);
                byte[] gpImageBytes = new byte[ConfigManager.BitmapExtraBytes.Length + gpImageStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(gpImageBytes, 0);
                gpImageStream.ToArray().CopyTo(gpImageBytes, ConfigManager.BitmapExtraBytes.Length);
                searchInfo.GpImage = gpImageBytes;

                System.IO.MemoryStream rawImageStream = new System.IO.MemoryStream();
                // The raw image is optional here: when null, nothing is written and
                // RawImageCorrected becomes an empty array, not null.
                if (RawImageCorrected != null) RawImageCorrected.Save(rawImageStream, System.Drawing.Imaging.ImageFormat.Bmp);
                searchInfo.RawImageCorrected = rawImageStream.ToArray();
                
                // The cast throws if gpImage is not a Bitmap, which the catch below turns into a
                // false return. CalculateRects and CreateAllShadows(0) are called before any
                // feature is read, matching the order used in SaveRecord, so both paths produce
                // comparable values.
                SourceItem sourceItem = new SourceItem((System.Drawing.Bitmap)gpImage);
                sourceItem.CalculateRects();
                sourceItem.CreateAllShadows(0);
                searchInfo.NbBlocks8  =  sourceItem.AvgNbBlocks8;
                // The neuron count is the number of blobs in the blob map after shadow creation.
                searchInfo.NbNeurons   = sourceItem.blobMap.blobs.Length;
                searchInfo.DistinctRays = sourceItem.raysList.ToArray();
                searchInfo.NbDistinct = sourceItem.shadowsList.Count;
                // Shadows are flattened to bytes with Helper.GetBytes, while rays are already a
                // byte list and only copied to an array.
                searchInfo.DistinctShadows = Helper.GetBytes(sourceItem.shadowsList.ToArray());

                

                // No return value is checked; success means only that this call did not throw.
                WSManager.SearchRequest(searchInfo);
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Order matters here. Location-specific adjustments come first, then features are
        /// extracted from one or two images before any database work. The row is inserted with a
        /// freshly allocated StoneID in a single transaction and committed. Capture mode saving and
        /// the web-service upload happen after the commit, so a failure in them still throws but
        /// leaves the row in place. When gpImage180 is null, only the first image's columns and
        /// features are written and one record is sent. Otherwise a second set of columns is filled
        /// and both records go out together.
        /// </summary>
        public static void SaveRecord(User owner, string stoneNumber, System.Drawing.Image gpImage,  System.Drawing.Image gpImage180, ShapeObject shapeObject,
            System.Drawing.Bitmap RawImageCorrected, string LotNumber, decimal RoughWeight, string RoughID,
            decimal weight, decimal dim1, decimal dim2, decimal depth,
            string locationCode, string scannerSerialNumber, string firmwareVersion, string machineName, string comments, bool registerOnSave, string ReportNumber, string Reportlab, int CaptureLaserLevel, int CaptureLaserPower)
        {
            //GRC-88 add ScanNumber/ReportNumber only for BBY.  Add at top so that the Upper/Lower ReportNumbers
            //get modified for saves!
            if (Config.LocationCode == "BBY1")
                ReportNumber = stoneNumber;

            //For EXD only ..as per user story no-72, need to keep tracking of stonenumber
            
            if (Config.LocationCode == "EXD1")
            {
                // This runs before the transaction starts, so it has already taken effect even if
                // the insert below later fails and is rolled back.
                UpdateEXDInventryDB(stoneNumber, true,"");
            }
            #region  NY02 User Name
            // For this location the saving user's LoginName is replaced by the trimmed first line
            // of a local text file, if the file exists. That name then goes into CreatedBy and
            // ModifiedBy for both the row and the uploaded records.
            if (Config.LocationCode == "NY02")
            {
                if (File.Exists("C:\\Temp\\LVLogIn.txt"))
                {
                    string[] li = File.ReadAllLines("C:\\temp\\LVLogIn.txt");
                    // An empty file leaves the login name as passed in.
                    if(li.Length > 0)
                        owner.LoginName =  li[0].Trim();
                }
                        
            }
           #endregion

            // Declared outside the try so the catch can roll back and the finally can close the
            // connection.
            IDbTransaction transaction = null;
            IDbConnection connection = null;

            try
            {
                // With no shape object, both shape columns are written as empty strings rather
                // than NULL.
                string sname = "";
                string sCatName = "";
                if (shapeObject != null)
                {
                    sname = shapeObject.ShapeName;
                    sCatName = shapeObject.ShapeCatName;
                }

                // Held as object so the values can be passed straight to GetSqlParameter. The
                // second set stays null unless a second image is given, and is only used in that
                // case.
                object totalpix = null;
                object nbneurons = null;
                object nbdistinct = null;
                object nbblocks8 = null;
                object distinctrays = null;
                object distinctshadows = null;
                byte[] angles = null;

                object totalpix2 = null;
                object nbneurons2 = null;
                object nbdistinct2 = null;
                object nbblocks82 = null;
                object distinctrays2 = null;
                object distinctshadows2 = null;
                byte[] angles2 = null;

                // LGpointsCount is read before CalculateRects. The other features are read only
                // after CreateAllShadows(0), whose results fill blobMap, shadowsList, raysList and
                // anglesList.
                SourceItem sourceItem = new SourceItem((System.Drawing.Bitmap)gpImage);
                totalpix = sourceItem.LGpointsCount;
                sourceItem.CalculateRects();
                sourceItem.CreateAllShadows(0);
                nbneurons = sourceItem.blobMap.blobs.Length;
                nbdistinct = sourceItem.shadowsList.Count;
                nbblocks8 = sourceItem.AvgNbBlocks8;
                distinctrays = sourceItem.raysList.ToArray();
                distinctshadows = Helper.GetBytes(sourceItem.shadowsList.ToArray());

                int index = 0;
                // Each angle takes 8 bytes from BitConverter.GetBytes, in the machine's byte
                // order. Three angles give a 24-byte array with the second angle at offset 8.
                angles = new byte[sourceItem.anglesList.Count * 8];
                foreach (double a in sourceItem.anglesList)
                {
                    byte[] abyte = BitConverter.GetBytes(a);
                    abyte.CopyTo(angles, index);
                    index += 8;
                }

                // The second image goes through the exact same extraction and angle packing,
                // giving its own set of values.
                if (gpImage180 != null)
                {
                    SourceItem sourceItem180 = new SourceItem((System.Drawing.Bitmap)gpImage180);
                    totalpix2 = sourceItem180.LGpointsCount;
                    sourceItem180.CalculateRects();
                    sourceItem180.CreateAllShadows(0);
                    nbneurons2 = sourceItem180.blobMap.blobs.Length;
                    nbdistinct2 = sourceItem180.shadowsList.Count;
                    nbblocks82 = sourceItem180.AvgNbBlocks8;
                    distinctrays2 = sourceItem180.raysList.ToArray();
                    distinctshadows2 = Helper.GetBytes(sourceItem180.shadowsList.ToArray());

                    int index2 = 0;
                    angles2 = new byte[sourceItem180.anglesList.Count * 8];
                    foreach (double a in sourceItem180.anglesList)
                    {
                        byte[] abyte = BitConverter.GetBytes(a);
                        abyte.CopyTo(angles2, index2);
                        index2 += 8;
                    }
                }

                // The connection is opened only after the image processing, so that work does not
                // keep a connection or database locks held.
                connection = MyDB.GetSqlConnection();

                connection.Open();

                IDbCommand command = MyDB.GetSqlCommand();
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                // The transaction spans both the id lookup and the insert, so the locks taken by
                // the lookup last until commit.
                transaction = connection.BeginTransaction(IsolationLevel.RepeatableRead);
                command.Transaction = transaction;

                // UPDLOCK with HOLDLOCK locks the rows and key range for this location until
                // commit, so two concurrent saves cannot read the same maximum. If the highest
                // StoneID for the location is 1041, the new id is 1042. A location with no rows
                // starts at 1000.
                command.CommandText = "if exists (Select StoneID from Fendevos WITH (UPDLOCK, HOLDLOCK) where locationcode =@LocationCode)\r\n\t                    Select  max(StoneID)+1 from Fendevos WITH (UPDLOCK, HOLDLOCK) where locationcode =@LocationCode\r\n                    else\r\n\t                    Select 1000";
                command.Parameters.Add(MyDB.GetSqlParameter("@locationCode", locationCode));
                // The scalar is unboxed straight to int, so the StoneID column type must match int
                // for this cast to succeed.
                int newStoneID = (int)command.ExecuteScalar();
                // The same command object is reused for the insert, so the lookup's parameter is
                // removed first.
                command.Parameters.Clear();


                // The two insert texts differ only in the second-image columns at the end. A
                // column added to one will usually need adding to the other and to the parameter
                // list below.
                if (gpImage180 != null)
                {
                    // RegisteredOn is the only value spliced into the SQL text, as getdate() or
                    // NULL depending on registerOnSave. Every other value is a parameter, and
                    // GemType and IsActive are fixed literals.
                    command.CommandText = @"insert into [Fendevos](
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
                      ,ReportNumber
                      ,ReportLab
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
                    ,@ReportNumber
                    ,@Reportlab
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
                ";
                }
                else
                {
                    // Single-image insert: Image2 and the second feature columns are left out, so
                    // the database supplies its defaults for them.
                    command.CommandText = @"insert into [Fendevos](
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
                      ,ReportNumber
                      ,ReportLab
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
                    ,@ReportNumber
                    ,@Reportlab
                    ,@CaptureLaserLevel
                    ,@CaptureLaserPower
		        ) 
                ";
                
                }
                // The new id is bound here, so the insert uses the same value the locked lookup
                // returned.
                command.Parameters.Add(MyDB.GetSqlParameter("@NewStoneID", newStoneID));
                command.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));
                // DiamondCode joins the location code and the new id with a hyphen. Location ABC
                // with id 1042 gives ABC-1042, and the uploaded records below build the identical
                // string.
                command.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", locationCode + "-" + newStoneID.ToString()));
                command.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
                command.Parameters.Add(MyDB.GetSqlParameter("@ShapeName", sname));
                command.Parameters.Add(MyDB.GetSqlParameter("@ShapeCategoryName", sCatName));
                command.Parameters.Add(MyDB.GetSqlParameter("@Weight", weight));
                command.Parameters.Add(MyDB.GetSqlParameter("@Dimension1", dim1));
                command.Parameters.Add(MyDB.GetSqlParameter("@Dimension2", dim2));
                command.Parameters.Add(MyDB.GetSqlParameter("@Depth", depth));
                command.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", owner.LoginName));
                command.Parameters.Add(MyDB.GetSqlParameter("@ModifiedBy", owner.LoginName));
                command.Parameters.Add(MyDB.GetSqlParameter("@MachineName", machineName));
                command.Parameters.Add(MyDB.GetSqlParameter("@ScannerSerialNumber", scannerSerialNumber));
                command.Parameters.Add(MyDB.GetSqlParameter("@Comments", comments));
                command.Parameters.Add(MyDB.GetSqlParameter("@CreatedOn", DateTime.Now));
                command.Parameters.Add(MyDB.GetSqlParameter("@ModifiedOn", DateTime.Now));
                

                //converted instead of packed... because java can not understand php packing
                System.IO.MemoryStream gpImageStream = new System.IO.MemoryStream();
                // Same prefix-plus-BMP layout as in WSSearchRequest: the BitmapExtraBytes come
                // first, then the BMP data.
                gpImage.Save(gpImageStream, System.Drawing.Imaging.ImageFormat.Bmp);
                byte[] gpImageBytes = new byte[ConfigManager.BitmapExtraBytes.Length + gpImageStream.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(gpImageBytes, 0);
                gpImageStream.ToArray().CopyTo(gpImageBytes, ConfigManager.BitmapExtraBytes.Length);

                // Stays null without a second image. The @Image2 parameter is only added in that
                // case, matching the insert text that references it.
                byte[] gpImage180Bytes = null;
                if(gpImage180 != null)
                {
                    System.IO.MemoryStream gpImage180Stream = new System.IO.MemoryStream();
                    gpImage180.Save(gpImage180Stream, System.Drawing.Imaging.ImageFormat.Bmp);
                    gpImage180Bytes = new byte[ConfigManager.BitmapExtraBytes.Length + gpImage180Stream.Length];
                    ConfigManager.BitmapExtraBytes.CopyTo(gpImage180Bytes, 0);
                    gpImage180Stream.ToArray().CopyTo(gpImage180Bytes, ConfigManager.BitmapExtraBytes.Length);
                }

                command.Parameters.Add(MyDB.GetSqlParameter("@Image", gpImageBytes));
                command.Parameters.Add(MyDB.GetSqlParameter("@FrimwareVersion", firmwareVersion));
                // Registered is stored as 1 or 0, alongside the RegisteredOn expression chosen in
                // the SQL text.
                command.Parameters.Add(MyDB.GetSqlParameter("@Registered", (registerOnSave ? 1 : 0)));

                // These are the feature values from the first image, always computed above, so
                // none of them is null here.
                command.Parameters.Add(MyDB.GetSqlParameter("@TotalPix", totalpix));
                command.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons", nbneurons));
                command.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct", nbdistinct));
                command.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks8", nbblocks8));
                command.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays", distinctrays));
                command.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows", distinctshadows));
                // The angles go in as the packed 8-bytes-per-double array built earlier.
                command.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles", angles));

                command.Parameters.Add(MyDB.GetSqlParameter("@LotNumber",LotNumber));
                command.Parameters.Add(MyDB.GetSqlParameter("@RoughId", RoughID));
                command.Parameters.Add(MyDB.GetSqlParameter("@RoughWeight", RoughWeight));
                command.Parameters.Add(MyDB.GetSqlParameter("@ReportNumber", ReportNumber));
                command.Parameters.Add(MyDB.GetSqlParameter("@Reportlab", Reportlab));
                command.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserLevel", CaptureLaserLevel));
                command.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserPower", CaptureLaserPower));

                // These parameters exist only for the two-image insert text. Adding them in the
                // single-image case would bind names the SQL does not use.
                if (gpImage180 != null)
                {
                    command.Parameters.Add(MyDB.GetSqlParameter("@Image2",gpImage180Bytes));
                    command.Parameters.Add(MyDB.GetSqlParameter("@TotalPix2", totalpix2));
                    command.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons2", nbneurons2));
                    command.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct2", nbdistinct2));
                    command.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks82", nbblocks82));
                    command.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays2", distinctrays2));
                    command.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows2", distinctshadows2));
                    command.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles2", angles2));
                }

                // ExecuteNonQuery has to complete before Commit. Any database error jumps to the
                // catch while the transaction is still set and gets rolled back.
                command.ExecuteNonQuery();

                transaction.Commit();
                // Clearing the reference keeps the catch from calling Rollback on a committed
                // transaction when a later step, such as the upload, throws.
                transaction = null;

                //Save Capture Mode
                string captureMode ="";
                // Maps the alignment mode to a stored label: Severity gives "Auto", Manual gives
                // "Manual", Center gives "Center", and any other mode falls through to "Offset".
                if(gpConfig.Settings.Original_auto_mode == AutoAlignMode.Severity)
                {
                    captureMode = "Auto";
                }
                else if (gpConfig.Settings.Original_auto_mode == AutoAlignMode.Manual)
                {
                    captureMode = "Manual";
                }
                else if (gpConfig.Settings.Original_auto_mode == AutoAlignMode.Center)
                {
                    captureMode = "Center";
                }
                else
                {
                    captureMode = "Offset";
                }

                // The capture mode is keyed by the stone number, not the new StoneID, and is saved
                // outside the committed transaction.
                SaveCaptureMode(stoneNumber, captureMode);
                

                // The upload record repeats the values just inserted, with the same StoneID and
                // DiamondCode, so the remote copy matches the local row.
                FendevoInfo gimInfo = new FendevoInfo();
                gimInfo.StoneID = newStoneID;
                gimInfo.DiamondCode = locationCode + "-" + newStoneID.ToString();
                gimInfo.LocationCode = locationCode;
                gimInfo.StoneNumber = stoneNumber;
                gimInfo.GemType = "Diamond";
                gimInfo.IsActive = true;
                gimInfo.ReportNumber = ReportNumber;
                gimInfo.ReportLab = Reportlab;

                gimInfo.ShapeName = sname;
                gimInfo.ShapeCategoryName = sCatName;
                gimInfo.Weight = weight;
                gimInfo.Dimension1 = dim1;
                gimInfo.Dimension2 = dim2;
                gimInfo.Depth = depth;
                gimInfo.DateCreated = DateTime.Now;
                gimInfo.CreatedBy = owner.LoginName;
                gimInfo.MachineName = machineName;
                gimInfo.ScannerSerialNumber = scannerSerialNumber;
                gimInfo.DateModified = DateTime.Now;
                gimInfo.ModifiedBy = owner.LoginName;
                // Only this record gets the laser level appended to its comments. Comments "chip"
                // with level 3 become "chip[PowerLevel]-3", while the second record below keeps
                // the plain comments.
                gimInfo.Comments = comments + "[PowerLevel]-" + CaptureLaserLevel;
                gimInfo.GpImage = gpImageBytes;
                gimInfo.FrimwareVersion = firmwareVersion;
                // The uploaded record sets Registered to false and RegisteredOn to the current
                // time, independent of the registerOnSave value used for the row.
                gimInfo.Registered = false;
                gimInfo.RegisteredOn = DateTime.Now;

                gimInfo.LotNumber = LotNumber;
                gimInfo.RoughId = RoughID;
                gimInfo.RoughWeight = RoughWeight;
                // These unboxing casts rely on the first-image features always having been set as
                // int and byte[] values above.
                gimInfo.TotalPix = (int)totalpix;
                gimInfo.NbNeurons = (int)nbneurons;
                gimInfo.NbDistinct = (int)nbdistinct;
                gimInfo.DistinctRays = (byte[])distinctrays;
                gimInfo.DistinctShadows = (byte[])distinctshadows;
                gimInfo.NbBlocks8 = (int)nbblocks8;

                // LocationCode is assigned again here from Config.LocationCode, so the uploaded
                // value is the configured one rather than the locationCode argument set earlier.
                gimInfo.LocationCode = Config.LocationCode;
                gimInfo.DistinctAngles = angles;

                // RawImageCorrected is dereferenced here without a null check, so this path needs
                // a raw image. Because this runs after commit, an exception here leaves the row
                // saved but skips the upload.
                MemoryStream rawImageStream = new MemoryStream();
                RawImageCorrected.Save(rawImageStream, System.Drawing.Imaging.ImageFormat.Bmp);
                gimInfo.RawImageCorrected = rawImageStream.ToArray();

                // Without a second image one record is sent through SaveFendevo. For location FBI1
                // nothing is uploaded in either branch.
                if(gpImage180 == null)
                {
                    if (Config.LocationCode != "FBI1")
                        Managers.WS.WSManager.SaveFendevo(gimInfo);
                }
                else
                {
                    // Built field by field like the first record, but with the second image's
                    // bytes and features and without the power-level suffix on the comments.
                    FendevoInfo gimInfo2 = new FendevoInfo();
                    gimInfo2.StoneID = newStoneID;
                    gimInfo2.DiamondCode = locationCode + "-" + newStoneID.ToString();
                    gimInfo2.LocationCode = locationCode;
                    gimInfo2.StoneNumber = stoneNumber;
                    gimInfo2.GemType = "Diamond";
                    gimInfo2.IsActive = true;
                    gimInfo2.ReportNumber = ReportNumber;
                    gimInfo2.ReportLab = Reportlab;

                    gimInfo2.ShapeName = sname;
                    gimInfo2.ShapeCategoryName = sCatName;
                    gimInfo2.Weight = weight;
                    gimInfo2.Dimension1 = dim1;
                    gimInfo2.Dimension2 = dim2;
                    gimInfo2.Depth = depth;
                    gimInfo2.DateCreated = DateTime.Now;
                    gimInfo2.CreatedBy = owner.LoginName;
                    gimInfo2.MachineName = machineName;
                    gimInfo2.ScannerSerialNumber = scannerSerialNumber;
                    gimInfo2.DateModified = DateTime.Now;
                    gimInfo2.ModifiedBy = owner.LoginName;
                    gimInfo2.Comments = comments;
                    gimInfo2.GpImage = gpImage180Bytes;
                    gimInfo2.FrimwareVersion = firmwareVersion;
                    gimInfo2.Registered = false;
                    gimInfo2.RegisteredOn = DateTime.Now;
                    gimInfo2.LotNumber = LotNumber;
                    gimInfo2.RoughId = RoughID;
                    gimInfo2.RoughWeight = RoughWeight;
                    // These casts are only reached when gpImage180 was non-null, which is exactly
                    // when the second feature set was filled.
                    gimInfo2.TotalPix = (int)totalpix2;
                    gimInfo2.NbNeurons = (int)nbneurons2;
                    gimInfo2.NbDistinct = (int)nbdistinct2;
                    gimInfo2.DistinctRays = (byte[])distinctrays2;
                    gimInfo2.DistinctShadows = (byte[])distinctshadows2;
                    gimInfo2.NbBlocks8 = (int)nbblocks82;
                    gimInfo2.LocationCode = Config.LocationCode;
                    gimInfo2.DistinctAngles = angles2;

                    // The same raw image is encoded again, giving the second record its own byte
                    // array.
                    MemoryStream rawImageStream2 = new MemoryStream();
                    RawImageCorrected.Save(rawImageStream2, System.Drawing.Imaging.ImageFormat.Bmp);
                    gimInfo2.RawImageCorrected = rawImageStream2.ToArray();

                    // Both records go out in one SaveFendevo_New call instead of two separate
                    // uploads.
                    if (Config.LocationCode != "FBI1")
                        Managers.WS.WSManager.SaveFendevo_New(gimInfo, gimInfo2);
                }

                #region DataEntry For Simulant
                SimulantInfo simInfo = new SimulantInfo();
                simInfo.DiamondCode = locationCode + "-" + newStoneID.ToString();
                simInfo.SimScore = getSimScore(stoneNumber);

                #endregion
            }
            catch (Exception ex)
            {
                // The transaction is non-null only before commit, so rollback happens only for
                // failures in the id lookup or insert.
                if (transaction != null) transaction.Rollback();
                // The exception is rethrown after the rollback, so callers still see every
                // failure, including ones that happen after the row was committed.
                throw ex;
            }
            finally
            {
                // Runs on every path, success or failure, so the connection opened above is always
                // closed.
                if (connection != null) connection.Close();
            }
        }
    }

    


}
