using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// A stone reported lost or stolen.
    /// </summary>
    [DataContract]
    public class LostInfo
    {
        /// <summary>
        /// The report carries only these three fields, and all three feed the hash.
        /// </summary>
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public string LocationCode { get; set; }

        [DataMember]
        public string ScannerSerialNumber { get; set; }

        /// <summary>The text the hash is made of: the stone and who reports it.</summary>
        public string GetCode()
        {
            // This is the same format as CompareInfo and FendevoInfo, and it must stay identical
            // to what the server builds.
            return DiamondCode + "|" + LocationCode + "|" + ScannerSerialNumber;
        }
    }
}
