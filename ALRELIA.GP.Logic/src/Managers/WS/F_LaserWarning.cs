/*
 * Carries a laser warning message for one location and sends it to the GP server through a channel
 * from WSManager's shared channel factory. A non-success result code becomes an exception whose
 * message is the code's name, and the channel is closed through WSHelper whether the call succeeds
 * or fails. GetFileName gives an XML file name built from the configured location and the class
 * name.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using ALRELIA.GP.Common;
using ALRELIA.GP.Web.FendevoServer;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Xml.Serialization;

namespace ALRELIA.GP.Logic.Managers.WS
{
    /// <summary>
    /// This Message for laser warnings
    /// </summary>
    [Serializable]
    public class F_LaserWarning : IGPSender
    {
        private string _locationCode;
        private string _message;

        public string locationCode
        {
            set
            {
                _locationCode = value;
            }

            get
            {
                return _locationCode;
            }
        }
        public string message
        {
            set
            {
                _message = value;
            }

            get
            {
                return _message;
            }
        }

        #region IGPSender Members

        /// <summary>
        /// Uses the configured location, not the locationCode property; location LOC1 gives
        /// "LOC1_F_LaserWarning.xml".
        /// </summary>
        public string GetFileName()
        {
            string file = Config.LocationCode + "_" + this.GetType().Name + ".xml";
            return file;
        }

        public void SendToGPServer()
        {
            IGPServer gpServer = WSManager.channelFactory.CreateChannel();
            try
            {
                // locationCode and message are passed as they stand, so both should be set before
                // sending.
                ResultCode rc = gpServer.RaiseGPLaserWarning(locationCode, message);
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
