/*
 * Data contract for one captured stone as sent to and read from the Fendevo server: its identity,
 * measurements, report and lot details, audit fields, two images and the stored fingerprint
 * features. Only [DataMember] properties are serialized, each under its own property name, so
 * renaming one changes what the server receives. GetCode builds the text the request hash is
 * computed from.
 */
using System;
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// A captured stone's record and fingerprint as the server stores it (GpImage: BitmapExtraBytes + BMP; RawImageCorrected: plain BMP).
    /// </summary>
    [DataContract]
    public class FendevoInfo
    {
        [DataMember]
        public int StoneID { get; set; }

        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public IDType StoneIDtype { get; set; }

        [DataMember]
        public string StoneNumber { get; set; }

        [DataMember]
        public string LocationCode { get; set; }

        [DataMember]
        public string ScannerSerialNumber { get; set; }

        [DataMember]
        public string GemType { get; set; }

        [DataMember]
        public string ShapeName { get; set; }

        [DataMember]
        public string ShapeCategoryName { get; set; }

        [DataMember]
        public decimal Weight { get; set; }

        [DataMember]
        public decimal Dimension1 { get; set; }

        [DataMember]
        public decimal Dimension2 { get; set; }

        [DataMember]
        public decimal Depth { get; set; }

        [DataMember]
        public string ReportNumber { get; set; }

        [DataMember]
        public string ReportLab { get; set; }

        [DataMember]
        public string LotNumber { get; set; }

        [DataMember]
        public string RoughId { get; set; }

        [DataMember]
        public decimal RoughWeight { get; set; }

        [DataMember]
        public DateTime DateCreated { get; set; }

        [DataMember]
        public string CreatedBy { get; set; }

        [DataMember]
        public DateTime DateModified { get; set; }

        [DataMember]
        public string ModifiedBy { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        /// <summary>
        /// Keep the spelling: the property name is the wire name the server expects.
        /// </summary>
        [DataMember]
        public string FrimwareVersion { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public bool IsActive { get; set; }

        [DataMember]
        public bool Registered { get; set; }

        [DataMember]
        public DateTime RegisteredOn { get; set; }

        [DataMember]
        public byte[] GpImage { get; set; }

        [DataMember]
        public byte[] RawImageCorrected { get; set; }

        [DataMember]
        public int TotalPix { get; set; }

        [DataMember]
        public int NbNeurons { get; set; }

        [DataMember]
        public int NbDistinct { get; set; }

        [DataMember]
        public int NbBlocks8 { get; set; }

        /// <summary>
        /// One ray-count byte per shadow, in the same order as the shadows in DistinctShadows, as
        /// SourceItem keeps raysList beside shadowsList.
        /// </summary>
        [DataMember]
        public byte[] DistinctRays { get; set; }

        /// <summary>
        /// 512 bytes per shadow in the Helper.GetBytes layout; Helper.ToShadows ignores trailing
        /// bytes short of a full shadow.
        /// </summary>
        [DataMember]
        public byte[] DistinctShadows { get; set; }

        [DataMember]
        public byte[] DistinctAngles { get; set; }

        /// <summary>The text the hash is made of: the stone and who sends it.</summary>
        public string GetCode()
        {
            // Null parts become empty text, so a missing DiamondCode gives "|LOC|SN" and so a
            // different hash rather than an exception.
            return DiamondCode + "|" + LocationCode + "|" + ScannerSerialNumber;
        }
    }
}
