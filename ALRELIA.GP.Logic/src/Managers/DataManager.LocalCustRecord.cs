/*
 * Turns one or two stone images into matching features and stores them, with the stone's details,
 * as a new [Fendevos] row. It also offers small lookups and an insert against the g_diamond
 * database, plus a warning mail sender. SaveLocalCustRecord runs each image through a GPMATCH
 * SourceItem and packs the counts, rays, shadows and angles into parameter values. It then picks
 * one of two INSERT statements depending on whether the second image is present. The g_diamond
 * helpers each open their own SqlConnection from the GCALDBConnectionString app setting for a
 * single query, so they share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using ALRELIA.GP.Common;
using ALRELIA.GP.Logic;
using ALRELIA.GP.Logic.Entities;

using System.Drawing.Imaging;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Logic.Managers;
using System.Windows.Forms;
using System.IO.Ports;
namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        /// <summary>
        /// Static, so one list is shared by every DataManager caller across the partial class
        /// files; it starts as null.
        /// </summary>
        private static List<ShapeObject> _shapeObjects = null;
        /// <summary>
        /// Same as the shape list: one static instance, null until something assigns it.
        /// </summary>
        private static List<StateObject> _stateObjects = null;
              
        /// <summary>
        /// Builds feature data for gpImage, and for gpImage180 when it is not null, then inserts
        /// one [Fendevos] row with NewStoneID as its StoneID, GemType 'Diamond' and IsActive 1. All
        /// image processing happens before the connection is created. gpImage is cast to Bitmap, so
        /// it must be one.
        /// </summary>
        public static void SaveLocalCustRecord(User owner, string stoneNumber, Image gpImage, Image gpImage180, ShapeObject shapeObject, Bitmap RawImageCorrected, string LotNumber, decimal RoughWeight, string RoughID, decimal weight,
             decimal dim1, decimal dim2, decimal depth,
             string locationCode, string scannerSerialNumber, string firmwareVersion, string machineName, string comments,
             bool registerOnSave, string ReportNumber, string Reportlab, int CaptureLaserLevel, int CaptureLaserPower, string DiamondCode, int NewStoneID)
        {
            // Empty strings are used when no shape is given, so the ShapeName and
            // ShapeCategoryName parameters are never null.
            string shapeName = ""; string shapeCatName = "";
            if (shapeObject != null) { shapeName = shapeObject.ShapeName; shapeCatName = shapeObject.ShapeCatName; }
            // Boxed as object so they can be handed straight to GetSqlParameter; the set ending in
            // 2 stays null unless gpImage180 is supplied, and is only bound in that case.
            object oTotalPix =null, oNbNeurons = null, oNbDistinct = null, oNbBlocks8 = null, oDistinctRays = null, oDistinctShadows = null, oDistinctAngles = null,
                oTotalPix2 = null, oNbNeurons2 = null, oNbDistinct2 = null, oNbBlocks82 = null, oDistinctRays2 = null, oDistinctShadows2 = null, oDistinctAngles2 = null;

            //1
            GPMATCH.GPMATCH.SourceItem si =
                new ALRELIA.GP.GPMATCH.GPMATCH.SourceItem(
                    (Bitmap)gpImage
                    );
            // The point count is taken before CalculateRects and CreateAllShadows; the blob,
            // shadow, ray, block and angle values below are read only after those two calls have
            // run on the same SourceItem.
            int TotalPix = si.LGpointsCount;
            si.CalculateRects();
            si.CreateAllShadows(0);
            oTotalPix = TotalPix;
            oNbNeurons = si.blobMap.blobs.Length;
            oNbDistinct = si.shadowsList.Count;
            oNbBlocks8 = si.AvgNbBlocks8;
            oDistinctRays = si.raysList.ToArray();
            // The shadow list is flattened to one byte array by Helper.GetBytes so it can be
            // stored as a single binary value.
            oDistinctShadows =
                GPMATCH.GPMATCH.Helper.GetBytes(si.shadowsList.ToArray());
                
            
            //.................................
            byte[] oDistinctAnglesArray = new byte[si.anglesList.Count * 8];
            // Angles are packed end to end with 8 bytes reserved for each, in the byte order
            // BitConverter uses on this machine; counter is the write offset, so with three angles
            // the buffer is 24 bytes and the third starts at offset 16. An empty angle list gives
            // a zero-length array.
            int counter = 0;
            foreach (var angle in si.anglesList)
            {
                     byte[] AngleBytes = BitConverter.GetBytes(angle);
                    AngleBytes.CopyTo(oDistinctAnglesArray, counter);
                    counter += 8;
            }

            //2
            if (gpImage180 != null)
            {
                // The second image goes through the same SourceItem steps in the same order,
                // filling the values ending in 2.
                SourceItem si2 =
                    new SourceItem(
                    (Bitmap)gpImage180
                    );
                int TotalPix2 = si2.LGpointsCount;
                si2.CalculateRects();
                si2.CreateAllShadows(0);
                oTotalPix2 = TotalPix2 ;
                oNbNeurons2 = si2.blobMap.blobs.Length;
                oNbDistinct2 = si2.shadowsList.Count;
                oNbBlocks82 = si2.AvgNbBlocks8;
                oDistinctRays2 = si2.raysList.ToArray();
                oDistinctShadows2 =
                    GPMATCH.GPMATCH.Helper.GetBytes(si2.shadowsList.ToArray());

                byte[] oDistinctAngles2Array = new byte[si2.anglesList.Count * 8];
                int anglescount2 = 0;
                foreach (var angle in si2.anglesList)
                {
                    
                    byte[] AngleBytes = BitConverter.GetBytes(angle);
                    AngleBytes.CopyTo(oDistinctAngles2Array, anglescount2);
                    anglescount2 += 8;
                }
                // This angle array is kept in the boxed oDistinctAngles2 for binding, whereas the
                // first image's array is bound directly.
                oDistinctAngles2 = oDistinctAngles2Array;
            }

            // The connection comes from MyDB and is opened inside the try, so the finally block
            // closes it whether opening, building or executing fails.
            IDbConnection conn = MyDB.GetSqlConnection();
                try
                {
                    conn.Open();
                    

                    IDbCommand cmd = MyDB.GetSqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Clear();

                    // The statement must match the parameters added below: with gpImage180 it
                    // lists Image2 and the columns ending in 2, and those parameters are added
                    // only under the same condition.
                    if (gpImage180 != null)
                    {
                        // RegisteredOn is not a parameter: the text getdate() or NULL is spliced
                        // in from registerOnSave, so it takes the server's clock when registering
                        // and stays empty otherwise. DateCreated and DateModified also come from
                        // getdate().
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
			          ,getdate()
			          ,@CreatedBy
			          ,@MachineName
			          ,@ScannerSerialNumber
			          ,getdate()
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
                        // Same columns and values as the two-image statement, minus Image2 and the
                        // feature columns ending in 2.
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
			          ,getdate()
			          ,@CreatedBy
			          ,@MachineName
			          ,@ScannerSerialNumber
			          ,getdate()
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

                    // StoneID is the caller's NewStoneID as given; this method neither generates
                    // nor checks it.
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NewStoneID", NewStoneID));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));

                    cmd.Parameters.Add(MyDB.GetSqlParameter("@ShapeName", shapeName));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@ShapeCategoryName", shapeCatName));

                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Weight", weight));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Dimension1", dim1));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Dimension2", dim2));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Depth", depth));

                    // Both creator and modifier are the saving user's LoginName, so owner must not
                    // be null.
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", owner.LoginName));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@ModifiedBy", owner.LoginName));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@MachineName", machineName));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@ScannerSerialNumber", scannerSerialNumber));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Comments", comments));


                    // The image is re-encoded as BMP in memory for the Image column.
                    MemoryStream ms = new MemoryStream();
                    gpImage.Save(ms, ImageFormat.Bmp);

                    // The stored value is ConfigManager.BitmapExtraBytes followed by the BMP
                    // bytes. For a 4-byte prefix and a 1,000-byte BMP the array holds 1,004 bytes,
                    // with the BMP starting at index 4, so recovering the BMP means skipping the
                    // prefix length.
                    byte[] gpImageBytes = new byte[ConfigManager.BitmapExtraBytes.Length + ms.Length];
                    ConfigManager.BitmapExtraBytes.CopyTo(gpImageBytes, 0);
                    ms.ToArray().CopyTo(gpImageBytes, ConfigManager.BitmapExtraBytes.Length);

                    //2
                    byte[] gpImage180Bytes = null;
                    // The second image, when present, is stored with the same prefix-then-BMP
                    // layout.
                    if (gpImage180 != null)
                    {
                        MemoryStream ms180 = new MemoryStream();
                        gpImage180.Save(ms180, ImageFormat.Bmp);
                        gpImage180Bytes = new byte[ConfigManager.BitmapExtraBytes.Length + ms180.Length];
                        ConfigManager.BitmapExtraBytes.CopyTo(gpImage180Bytes, 0);
                        ms180.ToArray().CopyTo(gpImage180Bytes, ConfigManager.BitmapExtraBytes.Length);
                    }

                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Image", gpImageBytes));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@FrimwareVersion", firmwareVersion));
                    // Registered is 1 or 0 from the same flag that chose getdate() or NULL for
                    // RegisteredOn, so the two columns agree.
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Registered", registerOnSave ? 1 : 0));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@TotalPix",oTotalPix));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons", oNbNeurons));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct", oNbDistinct));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks8", oNbBlocks8));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays", oDistinctRays));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows", oDistinctShadows));
                    // Binds the packed angle bytes built above for the first image.
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles", oDistinctAnglesArray));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@LotNumber", LotNumber));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@RoughId", RoughID));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@RoughWeight", RoughWeight));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@ReportNumber", ReportNumber));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@Reportlab", Reportlab));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserLevel", CaptureLaserLevel));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserPower", CaptureLaserPower));

                    //2
                    if (gpImage180 != null)
                    {
                        // Added only when the two-image statement was chosen, since the
                        // single-image SQL has no placeholders for these.
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@Image2", gpImage180Bytes));
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@TotalPix2", oTotalPix2));
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons2", oNbNeurons2));
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct2", oNbDistinct2));
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks82", oNbBlocks82));
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays2", oDistinctRays2));
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows2", oDistinctShadows2));
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles2", oDistinctAngles2));
                    }


                    // Inserts the row; the affected-row count is not checked.
                    cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    // The bare throw passes the error on with its original stack trace.
                    throw;
                }
                finally
                {
                    // Closes the connection on success and on failure alike.
                    conn.Close();
                }
        }



        /// <summary>
        /// Sends subject and message by SMTP on port 25 to the host named in the MailServer app
        /// setting, without SSL, from a fixed sender to a fixed recipient plus two CC addresses.
        /// Any failure is shown in a MessageBox and not rethrown, so callers cannot tell whether
        /// the mail went out.
        /// </summary>
        private static void SendWarningEmail(string subject, string message)
        {
            try
            {
                System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient();
                smtpClient.Port = 25;
                smtpClient.Host = System.Configuration.ConfigurationManager.AppSettings["MailServer"];
                smtpClient.EnableSsl = false;
              // Timeout is in milliseconds, so a send waits at most 10 seconds.
              smtpClient.Timeout = 10000;

                smtpClient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                smtpClient.UseDefaultCredentials = false;
                // UseDefaultCredentials is off and the credential object has no user name or
                // password set.
                smtpClient.Credentials = new System.Net.NetworkCredential();

                //send me mail
                System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage("tech@company.example", "alerts@company.example");
                mailMessage.CC.Add("support@company.example");
                mailMessage.CC.Add("lab@partner.example");
                mailMessage.Subject = subject;
                mailMessage.Body = message;
                smtpClient.Send(mailMessage);
            }
            catch (Exception ex)
            {
                // The text includes the exception's stack trace, and the method then returns
                // normally.
                MessageBox.Show("Error Sending email to fendevo warnings: " + ex.Message + ex.StackTrace);
            }
        }

                 
        #region fendevo?? stone number queries
        /// <summary>
        /// Returns another barcode that shares a certnumber with currentBarcode, choosing the one
        /// that sorts highest as text, or an empty string when there is none. For B1, B2 and B3 on
        /// one certificate, asking with B3 gives B2 but asking with B1 gives B3, because the order
        /// is by text and not relative to the current barcode.
        /// </summary>
        public static string GetPreviousStoneNumber(string currentBarcode)
        {
            string previousStone = "";
            SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            conn.Open();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"select top 1 [barcode] from [g_diamond] where [certnumber] in (select [certnumber] from [g_diamond] where [barcode] = @barcode)
                                and [barcode] <> @barcode order by [barcode] desc";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@barcode", currentBarcode));

            // CloseConnection makes reader.Close also close the connection opened above.
            IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.Read())
            {
                previousStone = reader["barcode"].ToString(); ;
            }
            reader.Close();
            return previousStone;
        }


        /// <summary>
        /// Queues a certificate number by inserting a row with the server's current date and
        /// Processed set to 0; database errors reach the caller.
        /// </summary>
        private static void InsertBlueSCgenerationQueue(string CertNumber)
        {
            try
            {
                SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["GCALDBConnectionString"]);
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;

                cmd.CommandText = @"INSERT INTO [dbo].[EightXBlueSCGenerationQueue]
                                                       ([CertNumber]
                                                       ,[CreationDate]
                                                       ,[Processed])
                                                 VALUES
                                                       (@CertNumber
                                                       ,getdate()
                                                       ,0)";
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("@CertNumber", CertNumber));
                // The inner finally closes the connection whether or not the insert succeeds; the
                // outer catch only rethrows.
                try
                {
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the trimmed [service] column of the g_diamond row whose barcode matches; an empty
        /// string means no row was found, and if several rows match only the first one read is
        /// used.
        /// </summary>
        private static string GetCertNoByBarcode(string barcode)
        {
            string service = "";
            SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            conn.Open();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"SELECT [service]
                                From [g_diamond]
                                where [barcode] = @barcode";
            cmd.Parameters.Add(new SqlParameter("@barcode", barcode));
            // This reader has no CloseConnection behaviour, so closing it leaves the connection
            // open, hence the separate conn.Close after it.
            SqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                service = reader["service"].ToString().Trim();
            }
            reader.Close();
            conn.Close();
            return service;
        }

        /// <summary>
        /// Same pattern as the service lookup but for the [cid] column, trimmed; returns an empty
        /// string when no row matches.
        /// </summary>
        private static string GetCustomerNoByBarcode(string barcode)
        {
            string CustomerNo = "";
            SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            conn.Open();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"SELECT [cid]
                                From [g_diamond]
                                where [barcode] = @barcode";
            cmd.Parameters.Add(new SqlParameter("@barcode", barcode));
            SqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                CustomerNo = reader["cid"].ToString().Trim();
            }
            reader.Close();
            conn.Close();
            return CustomerNo;
        }

        /// <summary>
        /// Returns the untrimmed [certnumber] of the row with this barcode. A query error and a
        /// missing row both give an empty string, so the two cannot be told apart. A failure to
        /// open the connection happens before the try and is thrown.
        /// </summary>
        private static string GetCertNo(string barcode)
        {
            string certNo = "";
            SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            conn.Open();

            try
            {
                SqlCommand command = new SqlCommand();
                command.Connection = conn;
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = @"SELECT [certnumber]
                                    FROM [g_diamond]
                                    Where [barcode] = @barcode";
                command.Parameters.Add(new SqlParameter("@barcode", barcode));

                SqlDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    certNo = reader["certnumber"].ToString();
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                certNo = "";
            }
            finally
            {
                conn.Close();
            }
            return certNo;
        }


        #endregion

    }
}
