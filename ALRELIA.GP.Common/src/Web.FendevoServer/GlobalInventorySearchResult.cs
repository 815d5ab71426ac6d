/*
 * Data contract for one row of the server's global inventory as GetGlobalInventory returns it:
 * stone identity, location, shape, measurements, lost-or-stolen flag and an owner name. Only
 * [DataMember] properties cross the wire, under their own names.
 */
using System;
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// One row of the server's global inventory.
    /// </summary>
    [DataContract]
    public class GlobalInventorySearchResult
    {
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public string StockNumber { get; set; }

        [DataMember]
        public string LocationCode { get; set; }

        [DataMember]
        public string Shape { get; set; }

        [DataMember]
        public string ShapeCat { get; set; }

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

        /// <summary>
        /// Verified and Registered arrive as text rather than bool, so the client gets whatever
        /// string the server puts there.
        /// </summary>
        [DataMember]
        public string Verified { get; set; }

        [DataMember]
        public string Registered { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }
    }
}
