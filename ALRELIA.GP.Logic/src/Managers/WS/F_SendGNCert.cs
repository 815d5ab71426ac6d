/*
 * Sends one RegistrationInfo through SendGNCert with the hash of its GetCode() value. Unlike the
 * other senders here, it accepts CodeType.Success rather than CodeType.OK and throws the code's
 * name otherwise. The channel is closed through WSHelper.CloseChannel in the finally block.
 */
using System;
using ALRELIA.GP.Web.FendevoServer;

namespace ALRELIA.GP.Logic.Managers.WS
{
    /// <summary>
    /// This Message for registrtions and Certificates
    /// </summary>
    [Serializable]
    public class F_SendGNCert : IGPSender
    {
        private RegistrationInfo regInfo;

        public RegistrationInfo _regInfo
        {
            set
            {
                regInfo = value;
            }

            get
            {
                return regInfo;
            }
        }

         #region IGPSender Members

        static uint counter = 0;
        /// <summary>
        /// The name is the local time to the second, then the call count modulo 100 as three
        /// digits, then the class name; the 101st call in the process gives the suffix 001.
        /// </summary>
        public string GetFileName()
        {
            DateTime dt = DateTime.Now;
            string file = dt.ToString("yyyyMMdd_HHmmss_") + (++counter % 100).ToString("000") + "_" + this.GetType().Name + ".xml";
            return file;
        }

        public void SendToGPServer()
        {
            IGPServer gpServer = WSManager.channelFactory.CreateChannel();
            try
            {
                ResultCode rc = gpServer.SendGNCert(WSHelper.GetMd5Hash(_regInfo.GetCode()), _regInfo);
                 if (rc.Code != CodeType.Success)
                {
                    throw new Exception(rc.Code.ToString());
                }
            }
            catch (Exception er)
            {
                throw er;
            }
            finally
            {
                WSHelper.CloseChannel(gpServer);
            }
        }

        #endregion
    }
}
