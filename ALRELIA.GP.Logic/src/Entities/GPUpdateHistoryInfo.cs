using System;
using System.Drawing;

namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// One update of a stone's fingerprint on the global server, with the images before and after.
    /// </summary>
    public class GPUpdateHistoryInfo
    {
        public string DiamondCode;
        public string StockNumber;
        public DateTime DateModified;
        public string CreatedBy;
        public string ModifiedBy;
        public string MachineName;
        public string ScannerSerialNumber;
        /// <summary>
        /// Each before and after image has a "2" partner, matching the two fingerprint sets of
        /// GPRecord.
        /// </summary>
        public Bitmap GPImgOriginal;
        public Bitmap GPImgOriginal2;
        public Bitmap GPImgNew;
        public Bitmap GPImgNew2;
    }
}
