/*
 * Carries one calibration verification record as an XML-serializable job: GetFileName names its
 * file by timestamp and sequence, and SendToGPServer opens a channel from the shared WSManager
 * factory, submits the record, raises an exception for any non-OK result code and closes the
 * channel afterwards.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using ALRELIA.GP.Logic.Managers;
using ALRELIA.GP.Logic.Entities;
using System.Data.SqlServerCe;
using System.ServiceModel;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Web.FendevoServer;

namespace ALRELIA.GP.Logic.Managers.WS
{
    [Serializable]
    public class F_SendCalibrationRecord : IGPSender
    {
        private VerificationInfo _verifyInfo_;
        public VerificationInfo _verifyInfo
        {
            get { return _verifyInfo_; }
            set { _verifyInfo_ = value; }
        }

        static uint counter = 0;

        public string GetFileName()
        { 
            DateTime date = DateTime.Now;
            // The counter is incremented first, so the 101st call gives suffix 001.
            string fileName = date.ToString("yyyyMMdd_HHmmss_") + (++counter % 100).ToString("000") + "_" + this.GetType().Name
                + ".xml";
            return fileName;
        }

        public void SendToGPServer()
        {
            IGPServer proxy = WSManager.channelFactory.CreateChannel();

            ResultCode rCode = null;
            try
            {
                rCode = proxy.SendCalibrationVerifyRecord(_verifyInfo);
                // Non-OK codes surface as an exception carrying the code's name.
                if (rCode.Code != CodeType.OK) throw new Exception(rCode.Code.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                WSHelper.CloseChannel(proxy);
            }

        }
    }
}
