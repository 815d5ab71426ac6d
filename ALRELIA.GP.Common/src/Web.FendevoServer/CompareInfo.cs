using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// A one-to-one comparison request: the features of a stone to compare with the stored DiamondCode.
    /// </summary>
    [DataContract]
    public class CompareInfo
    {
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public string LocationCode { get; set; }

        [DataMember]
        public string ScannerSerialNumber { get; set; }

        /// <summary>
        /// The server cannot check this value against the shadows, since it is sent as is.
        /// </summary>
        [DataMember]
        public int NbBlocks8 { get; set; }

        [DataMember]
        public byte[] DistinctRays { get; set; }

        [DataMember]
        public byte[] DistinctShadows { get; set; }

        /// <summary>The text the hash is made of: the stone and who asks.</summary>
        public string GetCode()
        {
            // The fields are joined in a fixed order with "|". The server must build the same text
            // for the hash to agree, so changing the order or the separator breaks it. A null
            // field adds nothing to the text.
            return DiamondCode + "|" + LocationCode + "|" + ScannerSerialNumber;
        }
    }
}
