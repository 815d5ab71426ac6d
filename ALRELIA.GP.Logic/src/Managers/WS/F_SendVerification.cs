/*
 * Sends verification info to the server as an IGPSender. GetFileName names an XML file, and
 * SendToGPServer sends the info over a new channel, throws on any result other than GP_SUCCESS and
 * closes the channel either way.
 */
using System;
using System.Xml.Serialization;
using ALRELIA.GP.Web.FendevoServer;

namespace ALRELIA.GP.Logic.Managers.WS
{
    [Serializable]
    public class F_SendVerification : IGPSender
    {
        public VerificationInfo _verifyInfo { get; set; }
        private static uint counter = 0;

        public string GetFileName()
        {
            DateTime dt = DateTime.Now;
            // A shared static counter adds a three-digit suffix that cycles 001 to 099, then 000.
            string filename = dt.ToString("yyyyMMdd_HHmmss_") + (++F_SendVerification.counter % 100).ToString("000") + "_" + this.GetType().Name + ".xml";
            return filename;
        }

        public void SendToGPServer()
        {
            IGPServer sc = WSManager.channelFactory.CreateChannel();
            try
            {
                ResultCode result = sc.SendVerification(_verifyInfo);
                if (result.Code != CodeType.GP_SUCCESS)
                    throw new Exception(result.Code.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                WSHelper.CloseChannel(sc);
            }
        }
    }
}
