/*
 * Serialized pair: a stone's DiamondCode and the raw bytes of its secondary photo.
 */
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// A stone's secondary photo.
    /// </summary>
    [DataContract]
    public class SecPhotoInfo
    {
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public byte[] SecPhoto { get; set; }
    }
}
