/*
 * WCF service contract the client uses to call the global Fendevo server; every operation returns
 * a ResultCode and hands data back through out or ref parameters. Some take a hash as first
 * argument, while others, such as SendVerification, UpdateLabGrownFlag and Hello, take none. Each
 * operation's name on the wire is its method name, so names such as ComparOneToOne and
 * GetGlobalShapeCatergory must keep their spelling to match the server.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// The global Fendevo server's service contract. "hash" is WSHelper.GetMd5Hash of the
    /// sent data's GetCode() (GetCode_reginfo() for GetRegInfo).
    /// </summary>
    [ServiceContract]
    public interface IGPServer
    {
        // queued transactions
        [OperationContract]
        ResultCode SendFendevo(string hash, FendevoInfo gpInfo);

        /// <summary>
        /// The _New variants carry a second FendevoInfo in the same call, next to the first.
        /// </summary>
        [OperationContract]
        ResultCode SendFendevo_New(string hash, FendevoInfo gpInfo, FendevoInfo gpInfo2);

        [OperationContract]
        ResultCode UpdateFendevo(string hash, FendevoInfo gpInfo);

        [OperationContract]
        ResultCode UpdateFendevo_New(string hash, FendevoInfo gpInfo, FendevoInfo gpInfo2);

        [OperationContract]
        ResultCode SendRegistration(string hash, RegistrationInfo regInfo);

        [OperationContract]
        ResultCode UpdateRegistration(string hash, RegistrationInfo regInfo);

        [OperationContract]
        ResultCode SendGNCert(string hash, RegistrationInfo regInfo);

        [OperationContract]
        ResultCode SendLPEmail(string hash, RegistrationInfo regInfo);

        /// <summary>
        /// Takes no hash, unlike the sends above.
        /// </summary>
        [OperationContract]
        ResultCode SendVerification(VerificationInfo verifyInfo);

        [OperationContract]
        ResultCode SendCalibrationVerifyRecord(VerificationInfo verifyInfo);

        [OperationContract]
        ResultCode SendSimulant(SimulantInfo simInfo);

        [OperationContract]
        ResultCode SendLightPerformance(LightPerformanceInfo lpInfo);

        [OperationContract]
        ResultCode UpdateLabGrownFlag(string diamondCode);

        [OperationContract]
        ResultCode RaiseGPLaserWarning(string locationCode, string message);

        // direct calls
        [OperationContract]
        ResultCode ComparOneToOne(string hash, CompareInfo compInfo, out int score);

        [OperationContract]
        ResultCode SearchRequest(string hash, SearchInfo searchInfo);

        /// <summary>
        /// Results come back in the out list of lists; the extra arguments have the types of
        /// Config.SpotsRatio and its four tolerance settings.
        /// </summary>
        [OperationContract]
        ResultCode LiveSearch(string hash, SearchInfo searchInfo, double spotsRatio, decimal weightTolerance,
            decimal dim1Tolerance, decimal dim2Tolerance, decimal depthTolerance, out List<List<WSSearchResult>> searchResult);

        /// <summary>
        /// Same inputs as LiveSearch plus a searchID, but it returns only a ResultCode and no
        /// results.
        /// </summary>
        [OperationContract]
        ResultCode LiveSearch2(string hash, SearchInfo searchInfo, double spotsRatio, decimal weightTolerance,
            decimal dim1Tolerance, decimal dim2Tolerance, decimal depthTolerance, int searchID);

        [OperationContract]
        ResultCode ReportLost(string hash, LostInfo lostInfo);

        /// <summary>
        /// Both FendevoInfo objects travel to the server and the server's versions replace them on
        /// return, as WCF ref parameters do; read the answer from the variables after the call.
        /// </summary>
        [OperationContract]
        ResultCode GetFendevo_New(string hash, ref FendevoInfo gpInfo, ref FendevoInfo gpInfo2);

        /// <summary>
        /// The registration object sent is replaced by the server's one on return.
        /// </summary>
        [OperationContract]
        ResultCode GetRegInfo(string hash, ref RegistrationInfo regInfo);

        /// <summary>
        /// Sends query text and no hash; rows come back in the out list.
        /// </summary>
        [OperationContract]
        ResultCode GetGlobalInventory(string sqlCommand, out List<GlobalInventorySearchResult> searchResult);

        [OperationContract]
        ResultCode UpdateSecPhoto(SecPhotoInfo photoInfo);

        [OperationContract]
        ResultCode GetSecPhoto(ref SecPhotoInfo photoInfo);

        /// <summary>
        /// Takes the image bytes and the sender's identity as plain arguments rather than a data
        /// contract.
        /// </summary>
        [OperationContract]
        ResultCode SendCalibrationRecord(byte[] image, string locationCode, string scannerSerialNumber);

        [OperationContract]
        ResultCode GetLightPerformance(ref LightPerformanceInfo lpInfo);

        [OperationContract]
        ResultCode UpdatePolishedDate(string diamondCode, string polishedDate);

        [OperationContract]
        ResultCode GetPolishedDate(string diamondCode, out string polishedDate);

        [OperationContract]
        ResultCode CheckLabGrownFlag(string diamondCode, out bool isLabGrown);

        [OperationContract]
        ResultCode GetGlobalLocationCodes(out List<string> locationCodes);

        [OperationContract]
        ResultCode GetGlobalLostStonesDiamondCodes(out List<string> diamondCodes);

        [OperationContract]
        ResultCode GetGlobalShape(out List<string> shapes);

        [OperationContract]
        ResultCode GetGlobalShapeCatergory(out List<string> shapeCategories);

        [OperationContract]
        ResultCode Hello(string machineName, out int answer);

        [OperationContract]
        ResultCode GetGPUpdateInfo(string diamondCode, out List<GPUpdateInfo> updates);

        [OperationContract]
        ResultCode GetVerification(ref VerificationInfo verifyInfo);
    }
}
