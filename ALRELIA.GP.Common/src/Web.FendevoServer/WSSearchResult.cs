/*
 * One live-search match, serialized member by member. DataMember uses each property's own name, so
 * stoneNumber goes out lower-case as written and must keep that case for the other side to read
 * it. LostOrStolen is a plain flag.
 */
using System;
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// One stone the server's live search found.
    /// </summary>
    [DataContract]
    public class WSSearchResult
    {
        [DataMember]
        public string stoneNumber { get; set; }

        [DataMember]
        public string LocationCode { get; set; }

        [DataMember]
        public string Shape { get; set; }

        [DataMember]
        public string ShapeCat { get; set; }

        [DataMember]
        public int NbNeurons { get; set; }

        [DataMember]
        public DateTime DateCreated { get; set; }

        [DataMember]
        public decimal Weight { get; set; }

        [DataMember]
        public decimal Dim1 { get; set; }

        [DataMember]
        public decimal Dim2 { get; set; }

        [DataMember]
        public decimal Depth { get; set; }

        [DataMember]
        public bool LostOrStolen { get; set; }
    }
}
