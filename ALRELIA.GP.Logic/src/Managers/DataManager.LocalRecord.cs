/*
 * Stores one scanned stone as a single row in the local [Fendevos] table. SaveLocalRecord first
 * turns the main image, and the optional second image, into counts and byte arrays through
 * SourceItem. It then checks by DiamondCode that no row exists yet, and only after that inserts a
 * row whose column set depends on whether the second image was given. The one connection from MyDB
 * is opened and closed twice: once for the check and once for the insert. Failures in the database
 * steps are logged, and insert failures are also passed to SendWarningEmail; neither is rethrown.
 */
#region

using System;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Mail;
using System.ServiceModel;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Helpers;
using ALRELIA.GP.gpConfig;

#endregion

#region

using Image = System.Drawing.Image;

#endregion

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
       

        /// <summary>
        /// Writes nothing when a row with the same DiamondCode already exists or when the existence
        /// check fails. gpImage is cast to Bitmap, analysed and saved whatever the outcome of the
        /// check, so it has to be a Bitmap. gpImage180 may be null, which selects the shorter
        /// insert without the second-image columns.
        /// </summary>
        public static void SaveLocalRecord(User owner, string stoneNumber, Image gpImage, Image gpImage180,
                                          ShapeObject shapeObject, System.Drawing.Bitmap RawImageCorrected, string LotNumber, decimal RoughWeight, string RoughID,
            decimal weight, decimal dim1, decimal dim2, decimal depth,
                                          string locationCode, string scannerSerialNumber, string firmwareVersion,
          string machineName, string comments, bool registerOnSave, string ReportNumber, string Reportlab, int CaptureLaserLevel, int CaptureLaserPower,string DiamondCode, int NewStoneID)
        {
            #region calculations

            // With no shapeObject both names stay empty strings, so the shape columns receive ""
            // rather than NULL.
            string shapeName = "";
            string shapeCat = "";
            if (shapeObject != null)
            {
                shapeName = shapeObject.ShapeName;
                shapeCat = shapeObject.ShapeCatName;
            }

         
            // These are typed as object so that they, like their second-image counterparts below,
            // can hold either a boxed count or null; for the main image they are always assigned.
            object TotalPix = null; 
            object NbNeurons = null; 
            object NbDistinct = null;



            // LGpointsCount is read before CalculateRects and CreateAllShadows(0) are called,
            // while the blob, shadow, ray and angle values are read only after both calls.
            var gpSourceItem = new SourceItem((System.Drawing.Bitmap)gpImage);
            int LGpointsCount = gpSourceItem.LGpointsCount;
            gpSourceItem.CalculateRects();
            gpSourceItem.CreateAllShadows(0);
            TotalPix = LGpointsCount;
            NbNeurons = gpSourceItem.blobMap.blobs.Length;
            NbDistinct = gpSourceItem.shadowsList.Count;

            object NbBlocks8 = gpSourceItem.AvgNbBlocks8;
            var DistinctRays = gpSourceItem.raysList.ToArray();
            // The shadow list is flattened to a byte array by Helper.GetBytes so it can be bound
            // as a single column value.
            var DistinctShadows =
                ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(gpSourceItem.shadowsList.ToArray());
            // Each angle is a double packed as its 8 BitConverter bytes, back to back in list
            // order. For example, three angles give a 24-byte array with the angles starting at
            // offsets 0, 8 and 16.
            var DistinctAngles = new byte[gpSourceItem.anglesList.Count * 8];
            int offset = 0;
            foreach (double angle in gpSourceItem.anglesList)
            {
                var angleBytes = BitConverter.GetBytes(angle);
                angleBytes.CopyTo(DistinctAngles, offset);
                offset += 8;
            }
            // All second-image values stay null when gpImage180 is null; in that case they are
            // neither bound nor named in the insert.
            object NbBlocks82 = null;
            object TotalPix2 = null;
            object NbNeurons2 = null;
            object NbDistinct2 = null;
            object DistinctRays2 = null;
            byte[] DistinctAngles2 = null;
            byte[] DistinctShadows2 = null ;
            if (gpImage180 != null)
            {
                // Runs the same analysis steps, in the same order, on the second image.
                var gpSourceItem2 = new SourceItem((System.Drawing.Bitmap) gpImage180);
                int LGpointsCount2 = gpSourceItem2.LGpointsCount;
                gpSourceItem2.CalculateRects();
                gpSourceItem2.CreateAllShadows(0);
                TotalPix2 = LGpointsCount2;
                NbNeurons2 = gpSourceItem2.blobMap.blobs.Length;
                NbDistinct2 = gpSourceItem2.shadowsList.Count;

                NbBlocks82 = gpSourceItem2.AvgNbBlocks8;
                DistinctRays2 = gpSourceItem2.raysList.ToArray();
                DistinctShadows2 =
                    ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(gpSourceItem2.shadowsList.ToArray());
                DistinctAngles2 = new byte[gpSourceItem2.anglesList.Count * 8];
                // The offset must be reset because the first loop left it at 8 times the number of
                // angles in the main image.
                offset = 0;
                foreach (double angle in gpSourceItem2.anglesList)
                {
                    var angleBytes = BitConverter.GetBytes(angle);
                    angleBytes.CopyTo(DistinctAngles2, offset);
                    offset += 8;
                }
            }
            
            

            // The same connection object serves both the existence check and the insert that
            // follows.
            var conn = MyDB.GetSqlConnection();

            try
            {
                var countCommand = MyDB.GetSqlCommand();
                countCommand.Connection = conn;
                conn.Open();
                countCommand.CommandType = CommandType.Text;
                // Acts as the duplicate guard: any existing row with this DiamondCode stops the
                // save.
                countCommand.CommandText = "SELECT COUNT(*) FROM [Fendevos] WHERE [DiamondCode] = @DiamondCode";
                countCommand.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
                int existingCount = Convert.ToInt32(countCommand.ExecuteScalar());
                if (existingCount > 0)
                {
                    // Returning from inside the try still runs the finally block, so the
                    // connection is closed before the method leaves.
                    return;
                }

            }
            catch (Exception exc)
            {
                Logging.LogException(exc);
                // A failed check also skips the insert, so the only trace of the failure is the
                // log entry; no warning email is sent on this path.
                return;
                
            }
            finally
            {
                // The connection is closed here so that the insert section below starts by opening
                // it again.
                conn.Close();


            }


            #endregion

            #region Save Local (SqlServerCe Database) Record

            try
            {
                conn.Open();
                IDbCommand cmd = MyDB.GetSqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                // The command is new, so clearing its parameters just makes sure only the
                // parameters added below are bound.
                cmd.Parameters.Clear();

                if (gpImage180 != null)
                {


                    // The column list and the values list must stay in the same order and have the
                    // same length. GemType is fixed to 'Diamond' and IsActive to 1. RegisteredOn
                    // is the one value pasted into the text: getdate() when registerOnSave is
                    // true, otherwise NULL. This variant adds the eight Image2 and second-image
                    // analysis columns.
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
                    // Same insert as above, without the eight second-image columns, used when
                    // gpImage180 is null.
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
                    ,@CaptureLaserPower ) ";
                }

                // Each parameter name must match a placeholder in the command text, including the
                // differently cased @Reportlab, which fills the ReportLab column.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@NewStoneID", NewStoneID));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ShapeName", shapeName));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ShapeCategoryName", shapeCat));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Weight", weight));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Dimension1", dim1));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Dimension2", dim2));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Depth", depth));
                // With no owner, both CreatedBy and ModifiedBy get the same fixed login name
                // string.
                if (owner != null)
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", owner.LoginName));
                else
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", "ALRELIAIndia"));
                if (owner != null)
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@ModifiedBy", owner.LoginName));
                else
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@ModifiedBy", "ALRELIAIndia"));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@MachineName", machineName));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ScannerSerialNumber", scannerSerialNumber));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Comments", comments));
                // Both timestamps are local time from DateTime.Now, taken in two separate calls.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedOn", DateTime.Now));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ModifiedOn", DateTime.Now));
                // The stored image bytes are ConfigManager.BitmapExtraBytes followed by the BMP
                // encoding of gpImage. For example, 10 extra bytes and a 5,000-byte BMP give a
                // 5,010-byte array in which the BMP data starts at index 10.
                var tmpMs = new MemoryStream();
                gpImage.Save(tmpMs, ImageFormat.Bmp); // ************** BMP is the only choice 
                var imageByte = new byte[ConfigManager.BitmapExtraBytes.Length + tmpMs.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(imageByte, 0);
                tmpMs.ToArray().CopyTo(imageByte, ConfigManager.BitmapExtraBytes.Length);


                // Stays null without a second image; it is built the same way as imageByte, with
                // the same leading extra bytes.
                byte[] imageByte2 = null;
                if (gpImage180 != null)
                {
                    var tmpMs2 = new MemoryStream();
                    gpImage180.Save(tmpMs2, ImageFormat.Bmp); // ************** BMP is the only choice 
                    imageByte2 = new byte[ConfigManager.BitmapExtraBytes.Length + tmpMs2.Length];
                    ConfigManager.BitmapExtraBytes.CopyTo(imageByte2, 0);
                    tmpMs2.ToArray().CopyTo(imageByte2, ConfigManager.BitmapExtraBytes.Length);

                }

                cmd.Parameters.Add(MyDB.GetSqlParameter("@Image", imageByte));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@FrimwareVersion", firmwareVersion));
                // Registered is bound as 1 or 0 and agrees with the getdate() or NULL written into
                // RegisteredOn in the command text.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Registered", (registerOnSave ? 1 : 0)));

                // For the main image these values are always non-null, because the analysis above
                // always runs.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@TotalPix", TotalPix));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons", NbNeurons));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct", NbDistinct));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks8", NbBlocks8));

                cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays", DistinctRays));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows", DistinctShadows));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles", DistinctAngles));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@LotNumber", LotNumber));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@RoughId", RoughID));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@RoughWeight", RoughWeight));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ReportNumber", ReportNumber));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Reportlab", Reportlab));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserLevel", CaptureLaserLevel));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserPower", CaptureLaserPower));
                // The second-image parameters are bound only in the same case that selected the
                // longer command text, so every placeholder has a matching parameter.
                if (gpImage180 != null)
                {
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Image2", imageByte2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@TotalPix2", TotalPix2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons2", NbNeurons2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct2", NbDistinct2));

                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks82", NbBlocks82));

                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays2", DistinctRays2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows2", DistinctShadows2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles2", DistinctAngles2));
                }
                // The row is inserted before the file write below, so a failing file write still
                // leaves the row in the table.
                cmd.ExecuteNonQuery();
                // Writes the main image as a BMP file named after stoneNumber into a fixed folder.
                // An exception here is caught below just like an insert failure.
                gpImage.Save("I:\\Data_Image\\FendeVo\\"+stoneNumber+ ".bmp", ImageFormat.Bmp);  // ************** BMP is the only choice 
            }


            catch (Exception exc)
            {
                Logging.LogException(exc);
                string messageBody;
                // The email body carries the exception message and its stack trace, each on its
                // own line, so the failing step can be traced from the warning alone.
                var subject = "Error: Download Fendevos GCS1";
                messageBody = "Error Occured while Download Fendevos GCS1.";
                messageBody += System.Environment.NewLine + " Error Message is: " + exc.Message;
                messageBody += System.Environment.NewLine + " Full Exception: " + exc.StackTrace;
                SendWarningEmail(subject, messageBody);
             }
            finally
            {
                // Closes the connection whether the insert succeeded or failed, matching the close
                // after the existence check.
                conn.Close();
            }

            #endregion
        }

   
    }
}
