/*
 * Data contract for one entry of a stone's fingerprint update history, as GetGPUpdateInfo returns
 * it: who and where made the change and when, plus two original and two new images. Only the
 * [DataMember] properties cross the wire, each under its own property name, so renaming one breaks
 * the match with the server.
 */
using System;
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// One update of a stone's fingerprint on the server: the images before and after (BitmapExtraBytes + BMP).
    /// </summary>
    [DataContract]
    public class GPUpdateInfo
    {
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public string StockNumber { get; set; }

        [DataMember]
        public DateTime DateModified { get; set; }

        [DataMember]
        public string CreatedBy { get; set; }

        [DataMember]
        public string ModifiedBy { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public string ScannerSerialNumber { get; set; }

        [DataMember]
        public byte[] GPImgOriginal { get; set; }

        [DataMember]
        public byte[] GPImgOriginal2 { get; set; }

        [DataMember]
        public byte[] GPImgNew { get; set; }

        [DataMember]
        public byte[] GPImgNew2 { get; set; }
    }
}
