/*
 * Sends the held SimulantInfo through a channel from WSManager's shared factory, throws for any
 * result code other than OK, and closes the channel in every case.
 */
using System;
using ALRELIA.GP.Web.FendevoServer;
using System.Windows.Forms;
using System.Xml.Serialization;
using ALRELIA.GP.Logic.Managers;
using System.ServiceModel;

namespace ALRELIA.GP.Logic.Managers.WS
{
    [Serializable]
    public class F_SendSimulant : IGPSender
    {
        static private uint counter = 0;

        public SimulantInfo _simInfo { get; set; }

        public string GetFileName()
        {
            DateTime cd = DateTime.Now;
            // The static counter wraps modulo 100, so files named within one second differ by
            // suffix: the 99th call gives 099, the 100th gives 000.
            return cd.ToString("yyyyMMdd_HHmmss_") + ((++counter) % 100).ToString("000") + "_" + this.GetType().Name + ".xml";
        }
        public void SendToGPServer()
        {

            var channel = WSManager.channelFactory.CreateChannel();
            try
            {
                ResultCode serverResponse = channel.SendSimulant(_simInfo);
                // The exception message is the name of the returned code.
                if (serverResponse.Code != CodeType.OK) throw new Exception(serverResponse.Code.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                WSHelper.CloseChannel(channel);
            }
        }
    }
}
