/*
 * Data contract for a stone's light-performance set: when it was made, mounted and printed flags,
 * and nine images. Only [DataMember] properties are serialized, under their own names.
 */
using System;
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// A stone's nine light-performance images (each BitmapExtraBytes + BMP).
    /// </summary>
    [DataContract]
    public class LightPerformanceInfo
    {
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public DateTime DateCreated { get; set; }

        [DataMember]
        public bool Mounted { get; set; }

        [DataMember]
        public bool Printed { get; set; }

        /// <summary>
        /// A plain DateTime, so a set never printed still carries a date: DateTime.MinValue unless
        /// the sender set one.
        /// </summary>
        [DataMember]
        public DateTime DatePrinted { get; set; }

        [DataMember]
        public byte[] ImgCenter { get; set; }

        [DataMember]
        public byte[] ImgTR { get; set; }

        [DataMember]
        public byte[] ImgMR { get; set; }

        [DataMember]
        public byte[] ImgBR { get; set; }

        [DataMember]
        public byte[] ImgBC { get; set; }

        [DataMember]
        public byte[] ImgBL { get; set; }

        [DataMember]
        public byte[] ImgML { get; set; }

        [DataMember]
        public byte[] ImgTL { get; set; }

        [DataMember]
        public byte[] ImgTC { get; set; }
    }
}
