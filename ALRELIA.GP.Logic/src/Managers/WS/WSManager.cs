/*
 * Routes this client's calls to a remote IGPServer WCF service along two paths. Write-style
 * operations wrap their argument in an F_ object and pass it to GPSerializer.Serialize, so the
 * caller opens no channel. Read and query operations open a fresh channel from the shared static
 * channelFactory and make one call. They treat any result.Code other than CodeType.Success as an
 * exception and close the channel in a finally block. Start must run first, since it creates
 * channelFactory, initialises GPSerializer and starts the retry timer that signals
 * GPDeserializer.GoEvent. Failure handling varies: some methods rethrow, others log and return
 * null, false, an empty string or a partly filled object.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ALRELIA.GP.Web.FendevoServer;
using System.Data.SqlServerCe;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.Common;
using System.Configuration;
using System.Windows.Forms;
using System.Timers;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.GPMATCH.GPMATCH;

namespace ALRELIA.GP.Logic.Managers.WS
{
    public class WSManager
    {
        /// <summary>
        /// Shared factory for the global endpoint, set only by Start. Methods that copy it into a
        /// local and test it for null return a default value when Start has not run. Methods that
        /// call CreateChannel on the field directly throw NullReferenceException to their caller in
        /// that case, because that call sits before their try blocks.
        /// </summary>
        public static ChannelFactory<IGPServer> channelFactory;

        /// <summary>
        /// Must be called once before any member that talks to the server. The steps run in order,
        /// so if GPSerializer.Initialize throws, channelFactory is already set but no retry timer
        /// exists; the exception is logged and rethrown.
        /// </summary>
        public static void Start()
        {
            try
            {
                // The string names a client endpoint in the application configuration; WCF reads
                // binding and address from there, so a missing or misnamed entry makes this
                // constructor throw.
                channelFactory = new ChannelFactory<IGPServer>("FendevoGlobalServerHost");
                GPSerializer.Initialize();
                // The interval is in milliseconds: RetryInMinutes 5 gives 5 * 60 * 1000 = 300000
                // ms. Settings above 35791 minutes overflow the int product and give a wrong
                // interval. System.Timers.Timer repeats by default, so the handler fires every
                // interval until stopped.
                RetryTimer = new System.Timers.Timer(RetryInMinutes * 60 * 1000);
                RetryTimer.Elapsed += new ElapsedEventHandler(RetryTimer_Elapsed);
                // Elapsed is raised on a thread-pool thread, so RetryTimer_Elapsed runs
                // concurrently with UI and caller code.
                RetryTimer.Start();
            }
            catch (Exception ex)
            {
                // Logged here before the rethrow so the failure is recorded even if the caller
                // swallows it.
                Logging.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Stops GPSerializer, logging and rethrowing any failure; RetryTimer and channelFactory
        /// are not touched here.
        /// </summary>
        public static void Stop()
        {
            try
            {
                GPSerializer.Stop();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                throw ex;
            }
        }

        #region Delegage Methods
        /// <summary>
        /// Queued rather than sent: the record is wrapped in F_SendCalibrationRecord and handed to
        /// GPSerializer. The method returns once Serialize does, without opening a channel or
        /// learning whether the server accepted anything.
        /// </summary>
        public static void SendCalibrationVerityRecord(VerificationInfo verifyInfo)
        {
            GPSerializer.Serialize(new F_SendCalibrationRecord { _verifyInfo = verifyInfo });
        }

        /// <summary>
        /// Static initializer that runs when the type is initialised, before its static fields are
        /// first used. int.Parse throws if the RetryInMinutes app setting is absent or not an
        /// integer. That surfaces as a TypeInitializationException from whichever WSManager member
        /// is used, and every later use of the class throws the same way.
        /// </summary>
        static int RetryInMinutes = int.Parse(ConfigurationManager.AppSettings["RetryInMinutes"]);
        /// <summary>
        /// Held in a static field so the timer stays reachable and keeps firing after Start
        /// returns.
        /// </summary>
        private static System.Timers.Timer RetryTimer;

        /// <summary>
        /// Each tick only sets GPDeserializer.GoEvent; whatever waits on that event does the actual
        /// work, so this handler stays short and never touches the network itself.
        /// </summary>
        private static void RetryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            GPDeserializer.GoEvent.Set();
        }

        /// <summary>
        /// Same queued pattern as SendCalibrationVerityRecord, with one FendevoInfo carried in
        /// F_SendFendevo.
        /// </summary>
        public static void SaveFendevo(FendevoInfo gpInfo)
        {
            GPSerializer.Serialize(new F_SendFendevo { _gpInfo = gpInfo });
        }

        /// <summary>
        /// Queued variant carrying two FendevoInfo values in one F_SendFendevo_New item, so both
        /// travel together through GPSerializer.
        /// </summary>
        public static void SaveFendevo_New(FendevoInfo gpInfo,FendevoInfo gpInfo2)
        {
            GPSerializer.Serialize(new F_SendFendevo_New { _gpInfo = gpInfo,_gpInfo2=gpInfo2 });
        }

        /// <summary>
        /// Queued update of one FendevoInfo; like every queued call here it gives the caller no
        /// result.
        /// </summary>
        public static void UpdateFendevo(FendevoInfo gpInfo)
        {
            GPSerializer.Serialize(new F_UpdateFendevo { _gpInfo = gpInfo });
        }

        /// <summary>
        /// Two-record form of UpdateFendevo, queued as a single F_UpdateFendevo_New.
        /// </summary>
        public static void UpdateFendevo_New(FendevoInfo gpInfo,FendevoInfo gpInfo2)
        {
            GPSerializer.Serialize(new F_UpdateFendevo_New { _gpInfo = gpInfo,_gpInfo2 =gpInfo2});
        }

        /// <summary>
        /// The four RegistrationInfo methods from here on differ only in which F_ wrapper type
        /// carries the same RegistrationInfo into the queue.
        /// </summary>
        public static void SaveRegistration(RegistrationInfo regInfo)
        {
            GPSerializer.Serialize(new F_SendRegistration { _regInfo = regInfo });
        }

        public static void SendGNCert(RegistrationInfo regInfo)
        {
            GPSerializer.Serialize(new F_SendGNCert { _regInfo = regInfo });
        }

        public static void SendLPEmail(RegistrationInfo regInfo)
        {
            GPSerializer.Serialize(new F_SendLPEmail { _regInfo = regInfo });
        }

        public static void UpdateRegistration(RegistrationInfo regInfo)
        {
            GPSerializer.Serialize(new F_UpdateRegistration { _regInfo = regInfo });
        }
        #endregion

        #region Direct Methods

        /// <summary>
        /// Synchronous one-to-one comparison. The first argument is WSHelper.GetMd5Hash of the
        /// payload's GetCode() string, sent alongside the payload itself. A non-success code
        /// becomes an exception whose message is the code name and propagates, so callers must
        /// catch; on success the out score is returned.
        /// </summary>
        public static int ComparOneToOne(CompareInfo compInfo)
        {
            IGPServer client = channelFactory.CreateChannel();
            try
            {
                int score = 0;
                var result = client.ComparOneToOne(WSHelper.GetMd5Hash(compInfo.GetCode()), compInfo, out score);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());
                return score;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and failure alike, so no channel is left open whichever path the
                // method takes.
                WSHelper.CloseChannel(client);
            }
        }

        /// <summary>
        /// Search submission with no return value; a failed code or a transport error is rethrown
        /// to the caller after the channel is closed.
        /// </summary>
        public static void SearchRequest(SearchInfo searchInfo)
        {
            IGPServer client = channelFactory.CreateChannel();
            try
            {
                try
                {
                    // Same hash-plus-payload convention as ComparOneToOne, using
                    // searchInfo.GetCode().
                    var result = client.SearchRequest(WSHelper.GetMd5Hash(searchInfo.GetCode()), searchInfo);
                    if (result.Code != CodeType.Success)
                        throw new Exception(result.Code.ToString());
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        /// <summary>
        /// Searches either the shared global endpoint or a separately configured host, chosen by
        /// wsServer, and returns the matches grouped into 101 buckets by index.
        /// </summary>
        public static List<Result>[] LiveSearch(SearchInfo searchInfo, WSserver wsServer)
        {
            ChannelFactory<IGPServer> channelFactory = null;
            if (wsServer == WSserver.GIA_Global)
            {
                channelFactory = WSManager.channelFactory;
            }
            // For GIA_India a new factory is built on every call from the "FendevoServerHost"
            // endpoint configuration, with its address replaced by Config.Host_Server_URL; the
            // shared factory is not used.
            if (wsServer == WSserver.GIA_India)
            {
                EndpointAddress endpointAddress = new EndpointAddress(ALRELIA.GP.Common.Config.Host_Server_URL);
                channelFactory = new ChannelFactory<IGPServer>("FendevoServerHost", endpointAddress);
            }
            IGPServer client;
            // A null factory here comes either from a wsServer value other than the two tested, or
            // from a shared factory that Start never set; both give null without contacting a
            // server.
            if(channelFactory!=null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }

			
            try
            {
                List<List<WSSearchResult>> searchResult = null;
                // The spots ratio and the four tolerances are read from Config and sent with each
                // search; the server fills searchResult with one inner list per bucket.
                var result = client.LiveSearch(WSHelper.GetMd5Hash(searchInfo.GetCode()), searchInfo, 
                    Config.SpotsRatio, Config.WeightTolerance, Config.Dim1Tolerance, Config.Dim2Tolerance, Config.DepthTolerance, out searchResult);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                // 101 slots, indexes 0 to 100, one per server bucket. A slot stays null when its
                // bucket is empty, so callers must null-check each entry. Example: if
                // searchResult[37] holds two hits and searchResult[38] none, returnResult[37] is a
                // two-item list and returnResult[38] is null.
                List<Result>[] returnResult = new List<Result>[101];

                for (int i = 0; i < 101; i++)
                {
                    // Index i is read without a length check, so the server must return at least
                    // 101 inner lists; fewer makes this throw, and the exception is rethrown.
                    if (searchResult[i].Count > 0)
                    {
                        returnResult[i] = new List<Result>();

                        foreach (WSSearchResult wsResult in searchResult[i])
                        {
                            // Field-by-field copy from the contract type to the local Result.
                            // Result fields not listed here, score included, keep their defaults.
                            returnResult[i].Add(new Result
                            {
                                stoneNumber = wsResult.stoneNumber,
                                LocationCode = wsResult.LocationCode,
                                Shape = wsResult.Shape,
                                NbNeurons = wsResult.NbNeurons,
                                DateCreated = wsResult.DateCreated,
                                ShapeCat = wsResult.ShapeCat,
                                Weight = wsResult.Weight,
                                Dim1 = wsResult.Dim1,
                                Dim2 = wsResult.Dim2,
                                Depth = wsResult.Depth,
                                LostOrStolen = wsResult.LostOrStolen,
                            });
                        }
                    }
                }

                return returnResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }

        }

        /// <summary>
        /// Reports a lost stone synchronously; like SearchRequest it returns nothing and rethrows
        /// any failure after closing the channel.
        /// </summary>
        public static void ReportLost(LostInfo lostInfo)
        {
            IGPServer client = channelFactory.CreateChannel();
            try
            {
                try
                {
                    var result = client.ReportLost(WSHelper.GetMd5Hash(lostInfo.GetCode()), lostInfo);
                    if (result.Code != CodeType.Success)
                        throw new Exception(result.Code.ToString());
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        #endregion

        #region Data Retrieval Methods

        /// <summary>
        /// Fetches the stone's primary record and an optional second one in one GetFendevo_New
        /// call. Failures are logged, not thrown. Null comes back if the call fails. If an
        /// exception is raised after gpRecord is built, for example during image conversion, a
        /// partly filled record is returned.
        /// </summary>
        public static GPRecord GetGPRecord(string diamondCode, IDType stoneIDtype)
        {
            GPRecord gpRecord = null;
            FendevoInfo gpInfo = new FendevoInfo()
            {
                DiamondCode = diamondCode,
                ScannerSerialNumber = IsiDeviceManager.GetScannerSerialNumber(),
                LocationCode = Config.LocationCode
            };

            // Second request object with the same identifiers; the server fills it through ref,
            // and its image decides whether the second-record fields are copied.
            FendevoInfo gpInfo2 = new FendevoInfo()
            {
                DiamondCode = diamondCode,
                ScannerSerialNumber = IsiDeviceManager.GetScannerSerialNumber(),
                LocationCode = Config.LocationCode
            };
            // StoneIDtype goes only on the first object, and it is set before the hash below is
            // computed from gpInfo.GetCode().
            gpInfo.StoneIDtype = stoneIDtype;

            // Uses the static factory without a null check, so calling before Start throws to the
            // caller instead of being logged.
            IGPServer client = channelFactory.CreateChannel();
            try
            {
                // Both objects are passed by ref, so after this line gpInfo and gpInfo2 hold the
                // server's values rather than the ones built above.
                var result = client.GetFendevo_New(WSHelper.GetMd5Hash(gpInfo.GetCode()),ref gpInfo,ref gpInfo2);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                  
                // LocationCode comes from this machine's Config, not from the server's record; the
                // other fields mirror gpInfo as returned.
                gpRecord = new GPRecord()
                {
                    DiamondCode = gpInfo.DiamondCode,
                    StoneNumber = gpInfo.StoneNumber,
                    ShapeName = gpInfo.ShapeName,
                    ShapeCatName = gpInfo.ShapeCategoryName,
                    Weight = gpInfo.Weight,
                    Dimension1 = gpInfo.Dimension1,
                    Dimension2 = gpInfo.Dimension2,
                    Depth = gpInfo.Depth,
                    DistinctRays = gpInfo.DistinctRays,
                    DistinctShadows = gpInfo.DistinctShadows,
                    NbNeurons = gpInfo.NbNeurons,
                    NbBlocks8 = gpInfo.NbBlocks8,
                    NbDistinct = gpInfo.NbDistinct,
                    DistinctAngles = gpInfo.DistinctAngles,
                    LocationCode = ALRELIA.GP.Common.Config.LocationCode,
                };

                // A null or empty report number or lab becomes an empty string, so consumers can
                // use these without null checks.
                gpRecord.CertNo = string.IsNullOrEmpty(gpInfo.ReportNumber) ? "" : gpInfo.ReportNumber;
                gpRecord.ReportLab = string.IsNullOrEmpty(gpInfo.ReportLab) ? "" : gpInfo.ReportLab;

                byte[] imgBytes = gpInfo.GpImage;
                gpRecord.GpImage = BitmapHelper.convertToBitmap(imgBytes);

                // A null second image is taken to mean no second record; GpImage2 and every field
                // ending in 2 then keep their defaults.
                if (gpInfo2.GpImage != null)
                {
                    imgBytes = gpInfo2.GpImage;
                    gpRecord.GpImage2 = BitmapHelper.convertToBitmap(imgBytes);
                    gpRecord.DistinctRays2 = gpInfo2.DistinctRays;
                    gpRecord.DistinctShadows2 = gpInfo2.DistinctShadows;
                    gpRecord.NbNeurons2 = gpInfo2.NbNeurons;
                    gpRecord.NbBlocks82 = gpInfo2.NbBlocks8;
                    gpRecord.NbDistinct2 = gpInfo2.NbDistinct;
                    gpRecord.DistinctAngles2 = gpInfo2.DistinctAngles;
                }
            }
            catch (Exception ex) { Logging.LogException(ex); }
            finally
            {
                WSHelper.CloseChannel(client);
            }

            // Null means the call failed or threw before the record was built; the details are
            // only in the log.
            return gpRecord;
        }

        /// <summary>
        /// Fetches registration details for a diamond code, returning null after logging any
        /// failure.
        /// </summary>
        public static GPRegisterInfo GetRegInfo(string diamondCode)
        {
            GPRegisterInfo gpReg = null;

            RegistrationInfo regInfo = new RegistrationInfo()
            {
                DiamondCode = diamondCode,
                ScannerSerialNumber = IsiDeviceManager.GetScannerSerialNumber(),
                LocationCode = ALRELIA.GP.Common.Config.LocationCode
            };

            IGPServer client = channelFactory.CreateChannel();
            try
            {
                // This request hashes GetCode_reginfo() rather than GetCode(); regInfo is replaced
                // by the server's copy through ref.
                var result = client.GetRegInfo(WSHelper.GetMd5Hash(regInfo.GetCode_reginfo()), ref regInfo);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                

                // DiamondCode is taken from the argument, not from the returned object, and a null
                // CertNumber becomes empty; the remaining fields are copied as the server returned
                // them.
                gpReg = new GPRegisterInfo()
                {
                    DiamondCode = diamondCode,
                    ShapeName = regInfo.ShapeName,
                    Weight = regInfo.Weight,
                    Dimension1 = regInfo.Dimension1,
                    Dimension2 = regInfo.Dimension2,
                    Depth = regInfo.Depth,
                    CertNumber = string.IsNullOrEmpty(regInfo.CertNumber)?"":regInfo.CertNumber,
                    FirstName = regInfo.FirstName,
                    LastName = regInfo.LastName,
                    Address1 = regInfo.Address1,
                    Address2 = regInfo.Address2,
                    City = regInfo.City,
                    State = regInfo.State,
                    ZIPcode = regInfo.ZIPcode,
                    Country = regInfo.Country,
                    Phone = regInfo.Phone,
                    Email = regInfo.Email,
                    Store = regInfo.Store,
                    InsuranceCo = regInfo.InsuranceCo,
                    InsuredValue = regInfo.InsuredValue,
                };

            }
            catch (Exception e)
            { Logging.LogException(e); }
            finally
            {
                WSHelper.CloseChannel(client);
            }

            return gpReg;
        }

        /// <summary>
        /// Passes sqlcommand to the server unchanged and maps each returned row to
        /// GPGlobalInventorySearchResult. Returns null when Start has not run or on any failure,
        /// including a null searchResult, which makes the foreach throw. An empty server list gives
        /// an empty, non-null list.
        /// </summary>
        public static List<GPGlobalInventorySearchResult> GetGobalInventory(string sqlcommand)
        {
            // The field is read once into a local, so the null check and CreateChannel see the
            // same reference even if the static field changes in between.
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }


            try
            {
                List<GlobalInventorySearchResult> searchResult = null;
                List<GPGlobalInventorySearchResult> returnResult = new List<GPGlobalInventorySearchResult>();

                    var result = client.GetGlobalInventory(sqlcommand,out searchResult);
                    if (result.Code != CodeType.Success)
                        throw new Exception(result.Code.ToString());


                    foreach (GlobalInventorySearchResult inventory in searchResult)
                    {
                        returnResult.Add(new GPGlobalInventorySearchResult()
                        {
                            DiamondCode = inventory.DiamondCode,
                            StockNumber = inventory.StockNumber,
                            LocationCode = inventory.LocationCode,
                            Shape = inventory.Shape,
                            DateCreated = inventory.DateCreated,
                            ShapeCat = inventory.ShapeCat,
                            Weight = inventory.Weight,
                            Dim1 = inventory.Dim1,
                            Dim2 = inventory.Dim2,
                            Depth = inventory.Depth,
                            LostOrStolen = inventory.LostOrStolen,
                            Verified = inventory.Verified,
                            Registered = inventory.Registered,
                            FirstName = inventory.FirstName,
                            LastName = inventory.LastName,
                        });
                    }

                    return returnResult;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }
        #endregion


        //secondary Photo
        public static void UpdateSecPhoto(SecPhotoInfo photoinfo)
        {
            // Pushes a secondary photo record directly, not through the queue. Failures are only
            // logged, so the caller cannot tell whether the update took effect, and a missing
            // factory makes the call do nothing.
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return;
            }

            try
            {
                var result = client.UpdateSecPhoto(photoinfo);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());  
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        //send calibration record
        public static void SendCalibrationRecord(byte[] image)
        {
            // Sends calibration image bytes directly with this site's LocationCode and the scanner
            // serial number from Settings, unlike the queued SendCalibrationVerityRecord; errors
            // are logged and swallowed.
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return;
            }

            try
            {
                var result = client.SendCalibrationRecord(image, Config.LocationCode, Settings.ScannerSerialNumber);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        //light performance
        public static LightPerformanceInfo GetLPRecord(string diamondCode)
        {
            // Light-performance lookup. The object is returned even when the call throws or
            // reports a non-success code, holding whatever it contained at that point, so null
            // cannot be used to detect errors.
            LightPerformanceInfo lpInfo = new LightPerformanceInfo()
            {
                DiamondCode = diamondCode
            };

            // No null check on the factory here either; calling before Start throws
            // NullReferenceException to the caller.
            IGPServer client = channelFactory.CreateChannel();
            try
            {
                var result = client.GetLightPerformance(ref lpInfo);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());
            }
            catch (Exception e)
            { Logging.LogException(e); }
            finally
            {
                WSHelper.CloseChannel(client);
            }

            return lpInfo;
        }


        //secondary Photo
        public static SecPhotoInfo GetSecPhoto(string DiamondCode)
        {
            // The request object carries only the diamond code and the server fills the rest
            // through ref; null is returned when Start has not run or the call fails.
            SecPhotoInfo photoinfo = new SecPhotoInfo();
            photoinfo.DiamondCode = DiamondCode;
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }

            try
            {
                var result = client.GetSecPhoto(ref photoinfo);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.ToString());

                return photoinfo;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                return null;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        //update polished date
        public static void UpdatePolishedDate(string PolishedDate, string DiamondCode)
        {
            // The server receives DiamondCode first and then PolishedDate, the reverse of this
            // method's parameter order. The date is passed through as an unparsed string, and
            // failures are only logged.
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return;
            }

            try
            {
                var result = client.UpdatePolishedDate(DiamondCode, PolishedDate);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());
            }
            catch (Exception e)
            {
                Logging.LogException(e);
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        //get polished date
        public static string GetPolishedDate(string DiamondCode)
        {
            // An empty string is both the initial value and the failure result, so a failed lookup
            // reads the same as a stone with no stored date.
            String PolishedDate ="";

            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;
 
            IGPServer client; 
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return "";
            }

            try
            {
                // PolishedDate is overwritten by the out parameter; if the call throws, the catch
                // returns an empty string regardless.
                var result = client.GetPolishedDate(DiamondCode, out PolishedDate);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

               return PolishedDate;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                return "";
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        /// <summary>
        /// Queued, like the Save and Update calls above, whereas CheckLabGrownFlag below is a
        /// direct call.
        /// </summary>
        public static void UpdateLabGrownFlag(string DiamondCode)
        {
            GPSerializer.Serialize(new F_UpdateLabGrownFlag { _DiamondCode = DiamondCode });
        }

        //check labgrown flag
        public static bool CheckLabGrownFlag(string DiamondCode)
        {
            // False doubles as the failure value, so a connection or server error reads the same
            // as a stone that is not flagged.
            bool islabgrown = false;

            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return false;
            }

            try
            {
                var result = client.CheckLabGrownFlag(DiamondCode,out islabgrown);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                return islabgrown;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                return false;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        //get LocationCodes
        public static List<string> GetGlobalLocationCodes()
        {
            // Each of the four list lookups from here on follows one pattern. It makes a direct
            // call and returns the out list as the server sent it. It returns null when Start has
            // not run or anything fails.
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }

            try
            {
                List<string> reslist; 
                var result = client.GetGlobalLocationCodes(out reslist);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                return reslist;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        //get Lost/Stolen DiamondCodes
        public static List<string> GetGlobalLostStonesDiamondCodes()
        {
            // The lost or stolen codes list is returned without copying or null-checking.
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }

            try
            {
                List<string> reslist;
                var result = client.GetGlobalLostStonesDiamondCodes(out reslist);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                return reslist;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        //get shapes
        public static List<string> GetGlobalShape()
        {
            // Shape names, same pattern as GetGlobalLocationCodes.
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }

            try
            {
                List<string> reslist;
                var result = client.GetGlobalShape(out reslist);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                return reslist;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }


        //get shape categories
        public static List<string> GetGlobalShapeCatergory()
        {
            // Shape category names, same pattern as GetGlobalLocationCodes.
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }

            try
            {
                List<string> reslist;
                var result = client.GetGlobalShapeCatergory(out reslist);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                return reslist;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        /// <summary>
        /// Connectivity probe using the Hello operation with this machine's name; the out score is
        /// ignored.
        /// </summary>
        public static bool isConnected()
        {
            IGPServer client = channelFactory.CreateChannel();
            try
            {
                int score = 0;
                var result = client.Hello(Environment.MachineName, out score);
                if (result.Code == CodeType.Success)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any exception inside the try, such as a timeout or unreachable host, yields
                // false. CreateChannel sits before the try, though, so a null channelFactory still
                // throws to the caller.
                return false;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        /// <summary>
        /// Queued simulant record; returns once GPSerializer has taken it.
        /// </summary>
        public static void SaveSimulant(SimulantInfo simInfo)
        {
            GPSerializer.Serialize(new F_SendSimulant { _simInfo = simInfo});
        }

        /// <summary>
        /// Queued light-performance record, the write counterpart of the direct GetLPRecord.
        /// </summary>
        public static void SaveLightPerformance(LightPerformanceInfo lpInfo)
        {
            GPSerializer.Serialize(new F_SendLightPerformance { _lpInfo = lpInfo });
        }

        /// <summary>
        /// Queued verification record, the write counterpart of the direct GetVerificationInfo.
        /// </summary>
        public static void SaveVerification(VerificationInfo verifyInfo)
        {
            GPSerializer.Serialize(new F_SendVerification { _verifyInfo = verifyInfo });
        }

        /// <summary>
        /// Fetches a stone's update history and converts each entry's four image byte arrays to
        /// bitmaps via BitmapHelper. Any exception during the call or during a conversion discards
        /// the whole list and returns null.
        /// </summary>
        public static List<GPUpdateHistoryInfo> GetGPUpdateInfo(string DiamondCode)
        {
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }

            try
            {
                List<GPUpdateInfo> reslist;
                var result = client.GetGPUpdateInfo(DiamondCode,out reslist);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                List<GPUpdateHistoryInfo> returnresult = new List<GPUpdateHistoryInfo>();

                foreach (GPUpdateInfo info in reslist)
                {
                    GPUpdateHistoryInfo historyinfo = new GPUpdateHistoryInfo();
                    historyinfo.DiamondCode = info.DiamondCode;
                    historyinfo.StockNumber = info.StockNumber;    
                    historyinfo.DateModified = info.DateModified;
                    historyinfo.CreatedBy = info.CreatedBy;
                    historyinfo.ModifiedBy = info.ModifiedBy;
                    historyinfo.MachineName = info.MachineName;
                    historyinfo.ScannerSerialNumber = info.ScannerSerialNumber;
                    historyinfo.GPImgOriginal = BitmapHelper.convertToBitmap(info.GPImgOriginal);
                    historyinfo.GPImgOriginal2 = BitmapHelper.convertToBitmap(info.GPImgOriginal2);
                    historyinfo.GPImgNew = BitmapHelper.convertToBitmap(info.GPImgNew);
                    historyinfo.GPImgNew2 = BitmapHelper.convertToBitmap(info.GPImgNew2);

                    returnresult.Add(historyinfo);
                }

                return returnresult;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        /// <summary>
        /// The request object carries only DiamondCode; on success the server-filled copy from ref
        /// is returned, otherwise null.
        /// </summary>
        public static VerificationInfo GetVerificationInfo(string DiamondCode)
        {
            ChannelFactory<IGPServer> channelFactory = WSManager.channelFactory;

            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }

            try
            {
                VerificationInfo verifyInfo = new VerificationInfo();
                verifyInfo.DiamondCode = DiamondCode;
                var result = client.GetVerification(ref verifyInfo);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                return verifyInfo;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }
        }

        #region Energy Warning
        /// <summary>
        /// Queued warning tagged with Config.LocationCode as read at call time.
        /// </summary>
        public static void RaiseGPlaserPowerWarning(string Message)
        {
            GPSerializer.Serialize(new F_LaserWarning { locationCode = Config.LocationCode,  message = Message });
        }
        #endregion

        /// <summary>
        /// Chooses the endpoint exactly as LiveSearch does, but the server reply carries no result
        /// list; only its code is checked. The buckets are then filled from
        /// DataManager.getHighest20SearchResult, read with the same searchID that was sent to the
        /// server.
        /// </summary>
        public static List<Result>[] LiveSearch2(SearchInfo searchInfo, WSserver wsServer, int searchID)
        {
            ChannelFactory<IGPServer> channelFactory = null;
            if (wsServer == WSserver.GIA_Global)
            {
                channelFactory = WSManager.channelFactory;
            }
            if (wsServer == WSserver.GIA_India)
            {
                EndpointAddress endpointAddress = new EndpointAddress(ALRELIA.GP.Common.Config.Host_Server_URL);
                channelFactory = new ChannelFactory<IGPServer>("FendevoServerHost", endpointAddress);
            }
            IGPServer client;
            if (channelFactory != null)
            {
                client = channelFactory.CreateChannel();
            }
            else
            {
                return null;
            }


            try
            {
                var result = client.LiveSearch2(WSHelper.GetMd5Hash(searchInfo.GetCode()), searchInfo,
                    Config.SpotsRatio, Config.WeightTolerance, Config.Dim1Tolerance, Config.Dim2Tolerance, Config.DepthTolerance, searchID);
                if (result.Code != CodeType.Success)
                    throw new Exception(result.Code.ToString());

                // Each Result lands in the slot equal to its score, so score must lie in 0 to 100;
                // a value outside that range throws IndexOutOfRangeException, which is rethrown.
                // Example: scores 95, 95 and 80 give a two-item list at [95], one item at [80],
                // and null everywhere else.
                List<Result>[] returnResult = new List<Result>[101];
                List<Result> topResults = DataManager.getHighest20SearchResult(searchID);

                foreach(Result found in topResults)
                    {
                        // Lists are created lazily, so only scores that actually occur get a list;
                        // every other slot stays null, matching the shape LiveSearch returns.
                        if(returnResult[found.score]==null)
                        {
                             returnResult[found.score] =  new List<Result>();
                        }

                        returnResult[found.score].Add(found);

                    }

                return returnResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                WSHelper.CloseChannel(client);
            }

        }
	}
}
