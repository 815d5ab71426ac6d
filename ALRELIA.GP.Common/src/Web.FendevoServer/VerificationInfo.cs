/*
 * Carries one verification over the service contract. Every property is a DataMember named after
 * the property, so renaming one changes the wire format. VerifyPerc and PowerLevel are ints,
 * VerifiedOn is a DateTime and VerifyResult is free text.
 */
using System;
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// A verification of a stone against its stored fingerprint (VerifyImage: BitmapExtraBytes + BMP).
    /// </summary>
    [DataContract]
    public class VerificationInfo
    {
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public string VerifyResult { get; set; }

        [DataMember]
        public int VerifyPerc { get; set; }

        [DataMember]
        public DateTime VerifiedOn { get; set; }

        [DataMember]
        public string VerifiedBy { get; set; }

        [DataMember]
        public int PowerLevel { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public string GPSerialNumber { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public byte[] VerifyImage { get; set; }
    }
}
