/*
 * Sends one RegistrationInfo with an MD5 hash of its code, turns any result other than OK into an
 * exception, and closes the channel in finally.
 */
using System;

using ALRELIA.GP.Web.FendevoServer;

namespace ALRELIA.GP.Logic.Managers.WS
{
    public class F_UpdateRegistration : IGPSender
    {
        public RegistrationInfo _regInfo { get; set; }

        static uint counter = 0;
        public string GetFileName()
        {
            // The static counter is shared by all instances and the suffix wraps through 001 to
            // 099 and then 000. The 100th call gives 000 and the 101st gives 001 again.
            string file = DateTime.Now.ToString("yyyyMMdd_HHmmss_") + ((++counter) % 100).ToString("000") + "_" + this.GetType().Name + ".xml";
            return file;
        }

        public void SendToGPServer()
        {
            IGPServer gm = WSManager.channelFactory.CreateChannel();

            try
            {
                ResultCode result = gm.UpdateRegistration(WSHelper.GetMd5Hash(_regInfo.GetCode()), _regInfo);
                if (result.Code != CodeType.OK) { throw new Exception(result.Code.ToString()); }
            }
            catch (Exception ex) { throw ex; }
            finally { WSHelper.CloseChannel(gm); }
        }
    }
}
