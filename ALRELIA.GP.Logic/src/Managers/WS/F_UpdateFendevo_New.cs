/*
 * Sends two FendevoInfo records in one UpdateFendevo_New call, with an MD5 hash of the first
 * record's code, and turns any result other than OK into an exception. The channel is closed in
 * finally. The file name is built from the first record's DiamondCode and the class name.
 */
using System;

using ALRELIA.GP.Web.FendevoServer;

namespace ALRELIA.GP.Logic.Managers.WS
{
 [Serializable]
    public class F_UpdateFendevo_New : IGPSender
    {
        public FendevoInfo _gpInfo { get; set; }
        public FendevoInfo _gpInfo2 { get; set; }

        public string GetFileName()
        {

            string file = _gpInfo.DiamondCode + "_" +
            this.GetType().Name + ".xml";
            return file;
        }

        public void SendToGPServer()
        {
            IGPServer gm = WSManager.channelFactory.CreateChannel();

            try
            {
                ResultCode result = gm.UpdateFendevo_New(WSHelper.GetMd5Hash(_gpInfo.GetCode()), _gpInfo, _gpInfo2);
                if (result.Code != CodeType.OK) { throw new Exception(result.Code.ToString()); }
            }
            catch (Exception ex) { throw ex; }
            finally { WSHelper.CloseChannel(gm); }
        }
    }
}
