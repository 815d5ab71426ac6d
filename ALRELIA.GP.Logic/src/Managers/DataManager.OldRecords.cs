/*
 * Recomputes matching features from stored or captured bitmaps and writes them to the web service
 * or to database tables, plus a few database updates and lookups. Every feature path builds a
 * SourceItem from a Bitmap and reads LGpointsCount first. It then calls CalculateRects and
 * CreateAllShadows before reading blobMap, shadowsList, raysList, anglesList and AvgNbBlocks8.
 * Images sent as GpImage, and the image stored in the Fendevos table, are BMP bytes prefixed with
 * ConfigManager.BitmapExtraBytes. Remote sends go through WS senders or WSManager, and the
 * location code and scanner serial come from local configuration.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ALRELIA.GP.Logic.Entities;
using System.Data;
using System.Data.SqlClient;
using ALRELIA.GP.GPMATCH.GPMATCH;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Common;
using FendevoServer = ALRELIA.GP.Web.FendevoServer;


namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        
        /// <summary>
        /// For each code in order, loads the record and recomputes features for GpImage and, when
        /// present, GpImage2. It builds one or two FendevoInfo objects and sends them. If the
        /// chosen sender throws, it retries through WSManager. An empty list does nothing; a
        /// failure for one code is logged and the loop moves on to the next.
        /// </summary>
        public static void fixNY02GPData(List<string> diamondCodes)
        {
            // The index i is kept, not a foreach, so both catch blocks can name the failing code
            // in the log.
            for(int i=0;i<diamondCodes.Count;i++)
            {
            // The try sits inside the loop, so an exception for one code only skips that code.
            try
            {
                // If no record comes back, the gr.GpImage access below throws
                // NullReferenceException, which the outer catch logs for this code.
                GPRecord gr = GetGPRecord_by_diamondID(diamondCodes[i]);
                 // These holders are boxed objects that are later unboxed with (int) or (byte[])
                 // casts, so each must hold exactly that type or the cast throws
                 // InvalidCastException.
                 object TotalPix = null ;

                object NbNeurons = null;

                 object NbDistinct = null;

                 object NbBlocks8 = null;

                 object DistinctRays = null;

                 object DistinctShadows = null;

                 byte[] DistinctAngles = null;

                  // The second set mirrors the first for GpImage2; it stays null when there is no
                  // second image and is only read inside branches that check GpImage2 != null.
                  object TotalPix2 = null;

                 object NbNeurons2 = null;

                 object NbDistinct2 = null;

                 object NbBlocks82 = null;

                 object DistinctRays2 = null;

                 object DistinctShadows2 = null;

                 byte[] DistinctAngles2 = null;

                 // The (Bitmap) cast throws if GpImage is some other Image type.
                 SourceItem si = new SourceItem((Bitmap)gr.GpImage);
                // The point count is taken before CalculateRects and CreateAllShadows run, the
                // same order used by SaveOldFendevoRecord.
                int NbPix = si.LGpointsCount;
                
                
                // These two calls fill the shadow, ray and angle lists read below. Tolerance 0 is
                // used here and in SaveOldFendevoRecord, while SendCalibration and
                // PolaroidConvertIntoGP pass Config.getTolerance for the shape category.
                si.CalculateRects();
                si.CreateAllShadows(0);
                TotalPix = NbPix;

                NbNeurons = si.blobMap.blobs.Length;

                NbDistinct = si.shadowsList.Count;

                NbBlocks8 = si.AvgNbBlocks8;

                DistinctRays = si.raysList.ToArray();

                // Shadows are flattened to one byte array through Helper.GetBytes so they fit a
                // byte[] field.
                DistinctShadows = ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(si.shadowsList.ToArray());

                // Each double takes 8 bytes in platform byte order; with 3 angles the array is 24
                // bytes and angle k starts at offset 8*k, so a reader must split it in 8-byte
                // steps.
                DistinctAngles = new byte[si.anglesList.Count * 8];   
                int ptr = 0;
                foreach (double ra in si.anglesList)
                {
                    byte[] angleBytes = BitConverter.GetBytes(ra);
                    angleBytes.CopyTo(DistinctAngles, ptr);
                    ptr += 8;
                }


                //second Record
                if (gr.GpImage2 != null)
                {
                    // Same pipeline as the first image, run only when a second image exists.
                    SourceItem si2 = new SourceItem((Bitmap)gr.GpImage2);
                    int NbPix2 = si2.LGpointsCount;
  
                    
                    si2.CalculateRects();
                    si2.CreateAllShadows(0);
                    TotalPix2 = NbPix2;

                    NbNeurons2 = si2.blobMap.blobs.Length;

                    NbDistinct2 = si2.shadowsList.Count;

                    NbBlocks82 = si2.AvgNbBlocks8;

                    DistinctRays2 = si2.raysList.ToArray();

                    DistinctShadows2 = ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(si2.shadowsList.ToArray());

                    DistinctAngles2 = new byte[si2.anglesList.Count * 8];

                    int ptr2 = 0;
                    foreach (double ra2 in si2.anglesList)
                    {
                        byte[] angleBytes2 = BitConverter.GetBytes(ra2);
                        angleBytes2.CopyTo(DistinctAngles2, ptr2);
                        ptr2 += 8;
                    }

                }


                
         
                // This clone of the first image serves as RawImageCorrected for both the first and
                // the second FendevoInfo.
                Bitmap RawImageCorrected = (Bitmap)gr.GpImage.Clone();
                
                

                    #region new

                    #region Add to WS

                    // Layout is prefix then BMP: with a prefix of P bytes and a BMP of N bytes,
                    // buffer is P+N long and the BMP starts at offset P.
                    byte[] buffer;
                    MemoryStream MemStr = new MemoryStream();
                    gr.GpImage.Save(MemStr, ImageFormat.Bmp);
                    buffer = new byte[ConfigManager.BitmapExtraBytes.Length + MemStr.Length];
                    ConfigManager.BitmapExtraBytes.CopyTo(buffer, 0);
                    MemStr.ToArray().CopyTo(buffer, ConfigManager.BitmapExtraBytes.Length);

                    // Stays null when there is no second image; only the second FendevoInfo uses
                    // it.
                    byte[] buffer2=null;
                    if (gr.GpImage2 != null)
                    {
                        
                        MemoryStream MemStr2 = new MemoryStream();
                        gr.GpImage2.Save(MemStr2, ImageFormat.Bmp);
                        buffer2= new byte[ConfigManager.BitmapExtraBytes.Length + MemStr2.Length];
                        ConfigManager.BitmapExtraBytes.CopyTo(buffer2, 0);
                        MemStr2.ToArray().CopyTo(buffer2, ConfigManager.BitmapExtraBytes.Length);
                    }

                    

                    // Metadata comes from the stored record, while the features come from the
                    // recomputation above.
                    FendevoServer.FendevoInfo fendevoInfo = new ALRELIA.GP.Web.FendevoServer.FendevoInfo();
                    fendevoInfo.DiamondCode = gr.DiamondCode;
                    fendevoInfo.StoneNumber = gr.StoneNumber;
                    fendevoInfo.ShapeName = gr.ShapeName;
                    fendevoInfo.ShapeCategoryName = gr.ShapeCatName;
                    fendevoInfo.Weight = gr.Weight;
                    fendevoInfo.ReportNumber = gr.CertNo;
                    fendevoInfo.ReportLab = gr.ReportLab;
                    fendevoInfo.Dimension1 = gr.Dimension1;
                    fendevoInfo.Dimension2 = gr.Dimension2;
                    fendevoInfo.Depth = gr.Depth;
                    fendevoInfo.DateModified = gr.DateModified;
                    fendevoInfo.ModifiedBy = "";
                    // The power level is appended as a tag, so comments "abc" with powerlevel 5
                    // become "abc[PowerLevel]-5".
                    fendevoInfo.Comments = gr.Comments + "[PowerLevel]-" +gr.powerlevel.ToString();

                    fendevoInfo.GpImage = buffer;
                    fendevoInfo.LotNumber = gr.LotNumber;
                    fendevoInfo.RoughId = gr.RoughID;
                    fendevoInfo.RoughWeight = gr.RoughWeight;
                    fendevoInfo.TotalPix = (int)TotalPix;
                    fendevoInfo.NbNeurons = (int)NbNeurons;
                    fendevoInfo.NbDistinct = (int)NbDistinct;
                    fendevoInfo.DistinctRays = (byte[])DistinctRays;
                    fendevoInfo.DistinctShadows = (byte[])DistinctShadows;
                    fendevoInfo.NbBlocks8 = (int)NbBlocks8;
                    // Location code and scanner serial come from this machine's configuration, not
                    // from the loaded record.
                    fendevoInfo.LocationCode = Config.LocationCode;
                    fendevoInfo.ScannerSerialNumber = gpConfig.Settings.ScannerSerialNumber;
                    fendevoInfo.DistinctAngles = DistinctAngles;
                    
                    

                    // The raw image is sent as plain BMP bytes without the BitmapExtraBytes
                    // prefix.
                    MemoryStream rawImageStream = new MemoryStream();
                if (RawImageCorrected!=null) RawImageCorrected.Save(rawImageStream, ImageFormat.Bmp);
                    fendevoInfo.RawImageCorrected = rawImageStream.ToArray();


 
                    // The sender type follows the image count: F_UpdateFendevo carries one info;
                    // F_UpdateFendevo_New carries the first and second infos together.
                    WS.IGPSender sender=null;

                    if (gr.GpImage2 == null)
                    {
                        sender = new WS.F_UpdateFendevo(){_gpInfo=fendevoInfo};
                        
                    }else
                    {
                        // Same metadata as the first info, but with the second image's buffer and
                        // features; RawImageCorrected still comes from the first image's clone.
                        FendevoServer.FendevoInfo fendevoInfo2 = new ALRELIA.GP.Web.FendevoServer.FendevoInfo();
                        fendevoInfo2.DiamondCode = gr.DiamondCode;
                        fendevoInfo2.StoneNumber = gr.StoneNumber;
                        fendevoInfo2.ShapeName = gr.ShapeName;
                        fendevoInfo2.ShapeCategoryName = gr.ShapeCatName;
                        fendevoInfo2.Weight = gr.Weight;
                        fendevoInfo2.ReportNumber = gr.CertNo;
                        fendevoInfo2.ReportLab = gr.ReportLab;
                        fendevoInfo2.Dimension1 = gr.Dimension1;
                        fendevoInfo2.Dimension2 = gr.Dimension2;
                        fendevoInfo2.Depth = gr.Depth;
                        fendevoInfo2.DateModified = gr.DateModified;
                        fendevoInfo2.ModifiedBy = "";
                        fendevoInfo2.Comments = gr.Comments + "[PowerLevel]-" + gr.powerlevel.ToString();

                        fendevoInfo2.GpImage = buffer2;
                        fendevoInfo2.LotNumber = gr.LotNumber;
                        fendevoInfo2.RoughId = gr.RoughID;
                        fendevoInfo2.RoughWeight = gr.RoughWeight;
                        fendevoInfo2.TotalPix = (int)TotalPix2;
                        fendevoInfo2.NbNeurons = (int)NbNeurons2;
                        fendevoInfo2.NbDistinct = (int)NbDistinct2;
                        fendevoInfo2.DistinctRays = (byte[])DistinctRays2;
                        fendevoInfo2.DistinctShadows = (byte[])DistinctShadows2;
                        fendevoInfo2.NbBlocks8 = (int)NbBlocks82;
                        fendevoInfo2.LocationCode = Config.LocationCode;
                        fendevoInfo2.ScannerSerialNumber = gpConfig.Settings.ScannerSerialNumber;
                        fendevoInfo2.DistinctAngles = DistinctAngles2;
                        
                       
                        MemoryStream rawImageStream2 = new MemoryStream();
                        if (RawImageCorrected != null) RawImageCorrected.Save(rawImageStream2, ImageFormat.Bmp);
                        fendevoInfo2.RawImageCorrected = rawImageStream2.ToArray();

                        sender = new WS.F_UpdateFendevo_New() { _gpInfo = fendevoInfo,_gpInfo2=fendevoInfo2 };
                    }
                    #endregion

                    if (sender != null) 
                    {
                        // A failed send is logged and retried through WSManager with the same
                        // data. An exception thrown by that retry reaches the outer catch.
                        try
                        {
                            sender.SendToGPServer();
                        }
                        catch (Exception ex)
                        {
                            // The logged text carries only the exception message, not its stack.
                            Logging.LogMessage("Couldn't Send: " + diamondCodes[i] + ". Trying WS Manager Way. Exception Message: " + ex.Message);
                            if (gr.GpImage2 == null)
                            {
                                WS.WSManager.UpdateFendevo(fendevoInfo);
                            }
                            else
                            {
                                // The second info built in the else branch above is scoped to that
                                // block, so the fallback has to build it again with the same
                                // fields.
                                FendevoServer.FendevoInfo fendevoInfo2 = new ALRELIA.GP.Web.FendevoServer.FendevoInfo();
                                fendevoInfo2.DiamondCode = gr.DiamondCode;
                                fendevoInfo2.StoneNumber = gr.StoneNumber;
                                fendevoInfo2.ShapeName = gr.ShapeName;
                                fendevoInfo2.ShapeCategoryName = gr.ShapeCatName;
                                fendevoInfo2.Weight = gr.Weight;
                                fendevoInfo2.ReportNumber = gr.CertNo;
                                fendevoInfo2.ReportLab = gr.ReportLab;
                                fendevoInfo2.Dimension1 = gr.Dimension1;
                                fendevoInfo2.Dimension2 = gr.Dimension2;
                                fendevoInfo2.Depth = gr.Depth;
                                fendevoInfo2.DateModified = gr.DateModified;
                                fendevoInfo2.ModifiedBy = "";
                                fendevoInfo2.Comments = gr.Comments + "[PowerLevel]-" + gr.powerlevel.ToString();

                                fendevoInfo2.GpImage = buffer2;
                                fendevoInfo2.LotNumber = gr.LotNumber;
                                fendevoInfo2.RoughId = gr.RoughID;
                                fendevoInfo2.RoughWeight = gr.RoughWeight;
                                fendevoInfo2.TotalPix = (int)TotalPix2;
                                fendevoInfo2.NbNeurons = (int)NbNeurons2;
                                fendevoInfo2.NbDistinct = (int)NbDistinct2;
                                fendevoInfo2.DistinctRays = (byte[])DistinctRays2;
                                fendevoInfo2.DistinctShadows = (byte[])DistinctShadows2;
                                fendevoInfo2.NbBlocks8 = (int)NbBlocks82;
                                fendevoInfo2.LocationCode = Config.LocationCode;
                                fendevoInfo2.ScannerSerialNumber = gpConfig.Settings.ScannerSerialNumber;
                                fendevoInfo2.DistinctAngles = DistinctAngles2;


                                MemoryStream rawImageStream2 = new MemoryStream();
                                if (RawImageCorrected != null) RawImageCorrected.Save(rawImageStream2, ImageFormat.Bmp);
                                fendevoInfo2.RawImageCorrected = rawImageStream2.ToArray();
                                WS.WSManager.UpdateFendevo_New(fendevoInfo, fendevoInfo2);
                            }
                        }
                    }
                    #endregion
                    




            }
            catch (Exception ex)
            {
                // Logging both the code and the exception lets failed codes be picked out and
                // rerun.
                ALRELIA.GP.gpConfig.Logging.LogMessage("Error at: " + diamondCodes[i]);
                ALRELIA.GP.gpConfig.Logging.LogException(ex);
            }


            // The 2-second pause runs after every code, including failed ones and the last one.
            System.Threading.Thread.Sleep(2000);
            }
        }


        /// <summary>
        /// Runs only when today's calibration bitmap exists in the temp folder. It finds a stored
        /// reference record, processes the captured bitmap at the configured power level, and
        /// scores it against the reference. It then sends the score as a verification record. When
        /// no file exists, the method only sleeps twice.
        /// </summary>
        public static void SendCalibration()
        {
            System.Threading.Thread.Sleep(500);
            // The date part comes from the current culture's short date format with '/' replaced
            // by '-', so the expected file name changes with the machine's regional settings.
            if (File.Exists("C:\\Fendevo\\temp\\Calibration" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".bmp") == true)
            {
                // Reference lookup falls through in order: "Calib" plus scanner serial, then
                // "CalibRecord" plus location code, then a name picked by location code, then
                // "CalibrationRecord". Each step runs only while gp is still null.
                GPRecord gp = null;
                string calirecord = "Calib" + gpConfig.Settings.ScannerSerialNumber;
                Logging.LogMessage("Finding Calin record for : " + calirecord);
                if (gp == null) gp = GetGPRecord(calirecord);

                calirecord = "CalibRecord" + Config.LocationCode;
                if (gp == null) gp = GetGPRecord(calirecord);
                if (gp == null)
                {
                    if (ALRELIA.GP.Common.Config.LocationCode == "FJD1")
                        gp = GetGPRecord("CaliRecord_FJD1");
                    else if (ALRELIA.GP.Common.Config.LocationCode == "VKJ1")
                        gp = GetGPRecord("Calibration_VKJ1");
                    else if (ALRELIA.GP.Common.Config.LocationCode == "EXD1")
                        gp = GetGPRecord("CalibrationRecord_EXD1");
                    else
                        gp = GetGPRecord("CalibrationRecord");
                }
                // With no reference record, a message box is shown and nothing is sent.
                if (gp == null)
                {
                    System.Windows.Forms.MessageBox.Show("GP reocrd Not Found");
                    return;
                }
                // The reference SourceItem is built from the stored feature data, not recomputed
                // from its image.
                SourceItem si = new SourceItem((Bitmap)gp.GpImage, gp.NbNeurons, gp.DistinctRays, gp.DistinctShadows, gp.NbBlocks8, gp.DistinctAngles);
                Bitmap bm = (Bitmap)System.Drawing.Image.FromFile("C:\\Fendevo\\temp\\Calibration" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".bmp");
                // The captured file is processed at the raw power level derived from
                // Settings.PowerLevel. Features are then computed with the tolerance for the
                // reference record's shape category.
                Bitmap img2 = ALRELIA.GP.gpIsiDevice.BitmapManager._ISiProcessImage(bm, ALRELIA.GP.gpIsiDevice.LaserManager.RawPowerLevel(ALRELIA.GP.gpConfig.Settings.PowerLevel), 0);
                SourceItem si2 = new SourceItem(img2);
                si2.CalculateRects();
                si2.CreateAllShadows(ALRELIA.GP.Common.Config.getTolerance(gp.ShapeCatName));


                MemoryStream MemStr = new MemoryStream();
                img2.Save(MemStr, ImageFormat.Bmp);

                // Same prefix-then-BMP layout used for GpImage elsewhere in this class.
                byte[] buffer = new byte[ConfigManager.BitmapExtraBytes.Length + MemStr.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(buffer, 0);
                MemStr.ToArray().CopyTo(buffer, ConfigManager.BitmapExtraBytes.Length);

                // The captured item is passed first and the reference second. The resulting
                // integer is logged and sent as VerifyPerc.
                int YuScoreInt = ALRELIA.GP.gpIsiDevice.AutoAlignManager.GetOneToOneScore_Yu(si2, si);
                Logging.LogMessage("Calib Score: " + YuScoreInt.ToString());
                WS.WSManager.SendCalibrationVerityRecord(new FendevoServer.VerificationInfo()
                {
                    DiamondCode = gp.DiamondCode,
                    VerifyPerc = YuScoreInt,
                    VerifyResult = "",
                    VerifiedOn = DateTime.Now,
                    PowerLevel = gpConfig.Settings.PowerLevel,
                    VerifiedBy = "",
                    MachineName = "",
                    GPSerialNumber = gpConfig.Settings.ScannerSerialNumber,
                    VerifyImage = buffer,
                    Comments = si2.AvgNbBlocks8 + "," + si.AvgNbBlocks8
                });
            }
            System.Threading.Thread.Sleep(500);
        }
        #region SynLP

        /// <summary>
        /// Copies three light-performance values for one code from the LightPerformance table on
        /// the MyDB connection into GlobalLightPerformance. That target table is reached through
        /// the connection string in app setting "GlobalFendevoConnectionString". If no source row
        /// exists, it returns without updating.
        /// </summary>
        public static void SynLPProcesseddata(string DiamondCode)
        {
            
            try
            {
                // The target connection is opened first, so it is open even when no source row is
                // found.
                SqlConnection SqlCon = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["GlobalFendevoConnectionString"]);
                SqlCon.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SqlCon;
                cmd.CommandType = CommandType.Text;
                // Column names differ between tables: TotalNumSpots maps to TotalNumberSpot and
                // RotationalSymScore to SymScore.
                cmd.CommandText = @"UPDATE [GlobalLightPerformance]
                                       SET [TotalNumberSpot] = @TotalNumberSpot
                                      ,[TotalBrightness] = @TotalBrightness
                                      ,[SymScore] = @SymScore
                                     FROM [GlobalLightPerformance]
                                    where [DiamondCode] = @DiamondCode";

                IDbConnection dbConn = MyDB.GetSqlConnection();
                IDbCommand dbCmd = MyDB.GetSqlCommand();
                dbConn.Open();
                dbCmd.Connection = dbConn;
                dbCmd.CommandType = CommandType.Text;
                dbCmd.CommandText = @"select [TotalNumSpots]
                                   ,[TotalBrightness]
                                   ,[RotationalSymScore]
                                   From [LightPerformance] where [DiamondCode] = @DiamondCode";
                int LpTotalNumSpots = 0;
                int LPTotalBrightness = 0;
                double LpRotationalSymScore = 0f;
                bool found = false;
                dbCmd.Parameters.Add(new SqlParameter("@DiamondCode", DiamondCode));
                IDataReader dr = dbCmd.ExecuteReader();
                // Only the first matching row is read. Each value goes through ToString and Parse,
                // so a NULL column becomes "" and throws FormatException. The double is parsed
                // with the current culture.
                if (dr.Read())
                {
                    found = true;
                    LpTotalNumSpots = int.Parse(dr["TotalNumSpots"].ToString());
                    LPTotalBrightness = int.Parse(dr["TotalBrightness"].ToString());
                    LpRotationalSymScore = double.Parse(dr["RotationalSymScore"].ToString());
                }
                dr.Close();
                // Returning here leaves GlobalLightPerformance untouched for a code with no source
                // row.
                if (!found)
                    return;
                cmd.Parameters.Add(new SqlParameter("@TotalNumberSpot", LpTotalNumSpots));
                cmd.Parameters.Add(new SqlParameter("@TotalBrightness", LPTotalBrightness));
                cmd.Parameters.Add(new SqlParameter("@SymScore", LpRotationalSymScore));
                cmd.Parameters.Add(new SqlParameter("@DiamondCode", DiamondCode));
                // Updates every target row with this code; when none match, nothing changes and no
                // error is raised.
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // The bare throw rethrows with the original stack, so callers see the real source
                // of the failure.
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Sets Printed to true on every LightPerformance row with this code; no matching row means
        /// zero rows are changed.
        /// </summary>
        public static void updateLP_Printed(string DiamondCode)
        {
            IDbConnection dbConn = MyDB.GetSqlConnection();
            IDbCommand dbCmd = MyDB.GetSqlCommand();
            dbCmd.Connection = dbConn;
            dbCmd.CommandType = CommandType.Text;
            dbCmd.CommandText = @"Update [LightPerformance] Set [Printed] = @Printed where [DiamondCode] = @DiamondCode";
            dbCmd.Parameters.Add(MyDB.GetSqlParameter("@Printed",true));
            dbCmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
            
            // The connection opens only after the command is fully built; if ExecuteNonQuery
            // throws, the Close below is not reached.
            dbConn.Open();
            dbCmd.ExecuteNonQuery();
            dbConn.Close();
        }


        /// <summary>
        /// Returns the cities for a zip code together with a state. The state is overwritten on
        /// each row, so the last row's state wins. With no rows, Cities is an empty list and State
        /// keeps its default.
        /// </summary>
        public static State_Cities_Zip getCityandStatebyZip(int zipcode)
        {
            State_Cities_Zip sczip = new State_Cities_Zip();
            IDbConnection dbConn = MyDB.GetSqlConnection();
            IDbCommand dbCmd = MyDB.GetSqlCommand();
            dbCmd.Connection = dbConn;
            dbCmd.CommandType = CommandType.Text;
            dbCmd.CommandText = "SELECT [State], [City] FROM [ZipcodeData] WHERE [Zipcode] = @Zipcode";
            dbCmd.Parameters.Add(MyDB.GetSqlParameter("@Zipcode", zipcode));
            dbConn.Open();
            // CloseConnection makes dr.Close also close dbConn, so no separate connection close is
            // needed.
            IDataReader dr = dbCmd.ExecuteReader(CommandBehavior.CloseConnection);
            sczip.Cities = new List<string>();
            while (dr.Read())
            {
                // The (string) casts throw InvalidCastException if State or City is NULL.
                sczip.State = (string)dr["State"];                
                string City = (string)dr["City"];
                sczip.Cities.Add(City);
            }
            dr.Close();
            return sczip;
        }



        /// <summary>
        /// Builds a GPRecord from the data returned for id and url and computes its features with
        /// the shape-category tolerance. It then saves it through SaveOldFendevoRecord.
        /// </summary>
        public static void PolaroidConvertIntoGP(string id,string url)
        {
            GPRecord gpadded = new GPRecord();
            PolaroidData pdata = GetPolaroidInfo(id,url);
            Bitmap gp = pdata.PolaroidGPImg;
            SourceItem si = new SourceItem(gp);
            si.CalculateRects();
            si.CreateAllShadows(ALRELIA.GP.Common.Config.getTolerance(pdata.ShapeCat));
            gpadded.GpImage = gp;
            // SaveOldFendevoRecord receives only the image and metadata, and it recomputes the
            // features itself with tolerance 0.
            gpadded.DistinctRays = si.raysList.ToArray();
            gpadded.DistinctShadows = ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(si.shadowsList.ToArray());
            gpadded.DistinctAngles = new byte[si.anglesList.Count * 8];
            gpadded.NbNeurons = si.blobMap.blobs.Length;
            gpadded.NbDistinct = si.shadowsList.Count;
            gpadded.NbBlocks8 = si.AvgNbBlocks8;
            // StoneNumber and DiamondCode both take RegistrationId, and FendevoedOn is used for
            // both the modified and the registered date.
            gpadded.StoneNumber = pdata.RegistrationId;
            gpadded.Weight = pdata.Weight;
            gpadded.LotNumber = "";
            gpadded.CertNo = "";
            gpadded.ShapeName = pdata.Shape;
            gpadded.ShapeCatName = pdata.ShapeCat;
            gpadded.Dimension1 = pdata.Dim1;
            gpadded.Dimension2 = pdata.Dim2;
            gpadded.Depth = pdata.Depth;
            gpadded.ReportLab = "";
            gpadded.DiamondCode = pdata.RegistrationId;
            gpadded.LocationCode = pdata.OutletCode;
            gpadded.DateModified = pdata.FendevoedOn;
            gpadded.DateRegistered = pdata.FendevoedOn;
            gpadded.VerifyResult = "";
            gpadded.LostStolen = true;
            gpadded.Registered = true;
            gpadded.Transferred = true;
            // -1 is passed below as both CaptureLaserLevel and CaptureLaserPower.
            gpadded.powerlevel = -1;
            // Argument order matters: GpImage goes in as both gpImage and RawImageCorrected, and
            // RoughWeight is 0. Scanner serial, firmware and comments are empty, pdata.StoneID
            // becomes NewStoneID, and DateModified fills both date parameters.
            DataManager.SaveOldFendevoRecord(ContextManager.CurrentUser,
                      gpadded.StoneNumber,
                      gpadded.GpImage,
                      gpadded.ShapeName,
                      gpadded.ShapeCatName,
                      gpadded.GpImage,
                      gpadded.LotNumber,
                      0,
                      "",
                      gpadded.Weight,
                      gpadded.Dimension1,
                      gpadded.Dimension2,
                      gpadded.Depth,
                      gpadded.LocationCode,
                      "",
                      "",
                      System.Environment.MachineName == null ? "" : Environment.MachineName,
          "",
                      ALRELIA.GP.Common.Config.RegisterOnSave,
                      gpadded.DiamondCode,
                      gpadded.ReportLab,
                      gpadded.powerlevel,
                      gpadded.powerlevel,
                      gpadded.DiamondCode,
                      pdata.StoneID,
                      gpadded.DateModified,
                      gpadded.DateModified);
        }

        /// <summary>
        /// Computes features from gpImage with tolerance 0 and inserts one row into Fendevos inside
        /// a RepeatableRead transaction. It commits, then sends a matching FendevoInfo through
        /// WSManager.SaveFendevo unless the configured location is "FBI1". Any exception is
        /// rethrown to the caller.
        /// </summary>
        public static void SaveOldFendevoRecord(User owner, string stoneNumber, Image gpImage,
                                        string shapeName, string shapeCatName, Bitmap RawImageCorrected,
                                        string LotNumber, decimal RoughWeight, string RoughID, decimal weight, decimal dim1, decimal dim2, decimal depth,
                                        string locationCode, string scannerSerialNumber, string firmwareVersion,
                                         string machineName, string comments, bool registerOnSave, string ReportNumber, string Reportlab, int CaptureLaserLevel, int CaptureLaserPower, string DiamondCode, int NewStoneID, DateTime DateCreated, DateTime DateModified)
        {

            
            // Declared outside the try so the catch can roll back whatever transaction was
            // started.
            IDbTransaction tran = null;
            try
            {
                #region Prepare

                #region old
                // Same boxed-holder scheme as fixNY02GPData: TotalPix, NbNeurons, NbDistinct and
                // NbBlocks8 must box an int for the later (int) casts.
                object TotalPix = null ;

                object NbNeurons = null;

                 object NbDistinct = null;

                 object NbBlocks8 = null;

                 object DistinctRays = null;

                 object DistinctShadows = null;

                 byte[] DistinctAngles = null;
                 

                 SourceItem si = new SourceItem((Bitmap)gpImage);
                int NbPix = si.LGpointsCount;
                
                
                si.CalculateRects();
                si.CreateAllShadows(0);
                TotalPix = NbPix;

                NbNeurons = si.blobMap.blobs.Length;

                NbDistinct = si.shadowsList.Count;

                NbBlocks8 = si.AvgNbBlocks8;

                DistinctRays = si.raysList.ToArray();

                DistinctShadows = ALRELIA.GP.GPMATCH.GPMATCH.Helper.GetBytes(si.shadowsList.ToArray());

                // 8 bytes per angle in platform byte order: 2 angles give 16 bytes, with the
                // second at offset 8.
                DistinctAngles = new byte[si.anglesList.Count * 8];   
                int ptr = 0;
                foreach (double ra in si.anglesList)
                {
                    byte[] angleBytes = BitConverter.GetBytes(ra);
                    angleBytes.CopyTo(DistinctAngles, ptr);
                    ptr += 8;
                }
                #endregion


                IDbConnection conn = MyDB.GetSqlConnection();
                conn.Open();
                IDbCommand cmd = MyDB.GetSqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                // The transaction covers only the insert; the web-service call runs after Commit.
                tran = conn.BeginTransaction(System.Data.IsolationLevel.RepeatableRead);
                cmd.Transaction = tran;


                #endregion

                #region Insert
                 // RegisteredOn is not a parameter. The SQL text gets getdate() when
                 // registerOnSave is true and NULL otherwise, while GemType 'Diamond' and IsActive
                 // 1 are literals.
                 cmd.Parameters.Clear();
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
			        ,@DateCreated
			        ,@CreatedBy
			        ,@MachineName
			        ,@ScannerSerialNumber
			        ,@DateModified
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

                // NewStoneID is written as StoneID, so the caller supplies the key value rather
                // than the database generating it.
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
                cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", owner.LoginName));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ModifiedBy", owner.LoginName));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@MachineName", machineName));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@ScannerSerialNumber", scannerSerialNumber));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Comments", comments));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DateCreated", DateCreated));
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DateModified", DateModified));
                MemoryStream MemStr = new MemoryStream();
                gpImage.Save(MemStr, ImageFormat.Bmp);
                // Prefix-then-BMP buffer; the same bytes are stored in the Image column and sent
                // as GpImage.
                byte[] buffer = new byte[ConfigManager.BitmapExtraBytes.Length + MemStr.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(buffer, 0);
                MemStr.ToArray().CopyTo(buffer, ConfigManager.BitmapExtraBytes.Length );

                cmd.Parameters.Add(MyDB.GetSqlParameter("@Image", buffer));


                cmd.Parameters.Add(MyDB.GetSqlParameter("@FrimwareVersion", firmwareVersion));
                // Registered is stored as 1 or 0, matching the getdate()/NULL choice for
                // RegisteredOn.
                cmd.Parameters.Add(MyDB.GetSqlParameter("@Registered", registerOnSave ? 1 : 0));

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


                cmd.ExecuteNonQuery();
                // Commit happens before the upload, so a failure in the steps below does not undo
                // the inserted row.
                tran.Commit();
                #endregion

                #region Add to WS

                FendevoServer.FendevoInfo fendevoInfo = new ALRELIA.GP.Web.FendevoServer.FendevoInfo();
                fendevoInfo.StoneID = NewStoneID;
                fendevoInfo.DiamondCode = DiamondCode;

                fendevoInfo.LocationCode = locationCode;
                fendevoInfo.StoneNumber = stoneNumber;
                fendevoInfo.GemType = "Diamond";
                fendevoInfo.IsActive = true;
                fendevoInfo.ReportNumber = ReportNumber;
                fendevoInfo.ReportLab = Reportlab;
                fendevoInfo.ShapeName = shapeName;
                fendevoInfo.ShapeCategoryName = shapeCatName;
                fendevoInfo.Weight = weight;
                fendevoInfo.Dimension1 = dim1;
                fendevoInfo.Dimension2 = dim2;
                fendevoInfo.Depth = depth;
                fendevoInfo.DateCreated = DateCreated;
                fendevoInfo.CreatedBy = owner.LoginName;

                fendevoInfo.MachineName = machineName;
                fendevoInfo.ScannerSerialNumber = scannerSerialNumber;
                fendevoInfo.DateModified = DateModified;
                fendevoInfo.ModifiedBy = owner.LoginName;
                // The capture laser level is appended as a tag, so comments "" with level -1
                // become "[PowerLevel]--1".
                fendevoInfo.Comments = comments + "[PowerLevel]-" + CaptureLaserLevel.ToString();

                fendevoInfo.GpImage = buffer;
                fendevoInfo.FrimwareVersion = firmwareVersion;
                // The sent info always has Registered false and RegisteredOn set to now, whatever
                // registerOnSave stored locally.
                fendevoInfo.Registered = false;
                fendevoInfo.RegisteredOn = DateTime.Now;



                #region temp data calc
                fendevoInfo.LotNumber = LotNumber;
                fendevoInfo.RoughId = RoughID;
                fendevoInfo.RoughWeight = RoughWeight;
                fendevoInfo.TotalPix = (int)TotalPix;
                fendevoInfo.NbNeurons = (int)NbNeurons;
                fendevoInfo.NbDistinct = (int)NbDistinct;
                fendevoInfo.DistinctRays = (byte[])DistinctRays;
                fendevoInfo.DistinctShadows = (byte[])DistinctShadows;
                fendevoInfo.NbBlocks8 = (int)NbBlocks8;
                // This replaces the locationCode argument set above, so the sent info carries this
                // machine's location code while the database row keeps the argument.
                fendevoInfo.LocationCode = Config.LocationCode;
                fendevoInfo.DistinctAngles = DistinctAngles;


                #endregion
                MemoryStream rawImageStream = new MemoryStream();


                // RawImageCorrected must not be null here; a null throws NullReferenceException
                // after the row is already committed.
                RawImageCorrected.Save(rawImageStream, ImageFormat.Bmp);
                fendevoInfo.RawImageCorrected = rawImageStream.ToArray();

                // For location "FBI1" the record is only saved locally.
                if (Config.LocationCode != "FBI1")
                    WS.WSManager.SaveFendevo(fendevoInfo);
                #endregion




            }
            catch (Exception ex)
            {
                // Rollback runs only while the transaction still has a connection. With SqlClient,
                // Connection becomes null after Commit, so errors in the upload step leave the
                // committed row in place.
                if (tran != null && tran.Connection != null)
                    tran.Rollback();
                throw ex;
            }
        }



    }
}
