using System.Drawing;
using System.IO;

namespace ALRELIA.GP.Logic.Managers
{
    public class BitmapHelper
    {
        /// <summary>
        /// The bitmap of stored or sent image bytes (ConfigManager.BitmapExtraBytes + BMP); null for null.
        /// </summary>
        public static Bitmap convertToBitmap(byte[] data)
        {
            if (data == null) return null;
            int skip = ConfigManager.BitmapExtraBytes.Length;
            // With the 54-byte prefix, a 1054-byte array gives a 1000-byte BMP read from offset
            // 54. Data shorter than the prefix gives a negative count and throws.
            return new Bitmap(new MemoryStream(data, skip, data.Length - skip));
        }
    }
}
