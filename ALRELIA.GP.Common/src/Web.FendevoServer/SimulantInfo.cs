/*
 * Serialized pair: a stone's DiamondCode and its simulant score, held as a double.
 */
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// A stone's simulant score.
    /// </summary>
    [DataContract]
    public class SimulantInfo
    {
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public double SimScore { get; set; }
    }
}
