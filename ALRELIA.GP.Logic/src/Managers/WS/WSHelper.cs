using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;

namespace ALRELIA.GP.Logic.Managers.WS
{
    public class WSHelper
    {
        /// <summary>
        /// The hash the server checks a request by: MD5 of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                // null hashes the same as the empty string. Each of the 16 bytes becomes two hex
                // digits, 32 characters in all; e.g. byte 0x0A gives "0a".
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Ends a channel after its call: a faulted channel is aborted (Close would throw and hide the call's error), any other closed.
        /// </summary>
        public static void CloseChannel(object channel)
        {
            // Throws InvalidCastException for any object that is not a WCF communication object.
            ICommunicationObject communication = (ICommunicationObject)channel;
            if (communication.State == CommunicationState.Faulted)
                communication.Abort();
            else
                communication.Close();
        }
    }
}
