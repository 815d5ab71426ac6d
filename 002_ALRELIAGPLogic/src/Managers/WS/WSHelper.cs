using System.Security.Cryptography;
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
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
