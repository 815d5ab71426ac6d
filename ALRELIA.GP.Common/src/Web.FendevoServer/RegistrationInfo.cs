/*
 * Data contract for an owner's registration of a stone: the stone, where it was registered, its
 * measurements and certificate, and the owner's contact and insurance details. It is used both to
 * send a registration and to ask for one back; GetCode and GetCode_reginfo build the two texts a
 * hash is made of.
 */
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// An owner's registration of a stone.
    /// </summary>
    [DataContract]
    public class RegistrationInfo
    {
        [DataMember]
        public string DiamondCode { get; set; }

        [DataMember]
        public string LocationCode { get; set; }

        [DataMember]
        public string ScannerSerialNumber { get; set; }

        [DataMember]
        public string ShapeName { get; set; }

        [DataMember]
        public decimal Weight { get; set; }

        [DataMember]
        public decimal Dimension1 { get; set; }

        [DataMember]
        public decimal Dimension2 { get; set; }

        [DataMember]
        public decimal Depth { get; set; }

        [DataMember]
        public string CertNumber { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string Address1 { get; set; }

        [DataMember]
        public string Address2 { get; set; }

        [DataMember]
        public string City { get; set; }

        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string ZIPcode { get; set; }

        [DataMember]
        public string Country { get; set; }

        [DataMember]
        public string Phone { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string Store { get; set; }

        [DataMember]
        public string InsuranceCo { get; set; }

        /// <summary>
        /// Travels as text, not decimal, so no number format is imposed on it.
        /// </summary>
        [DataMember]
        public string InsuredValue { get; set; }

        /// <summary>The text the hash of a sent registration is made of.</summary>
        public string GetCode()
        {
            // CertNumber sits second: code "D1", cert "C9", location "L", scanner "S" give
            // "D1|C9|L|S"; null parts become empty text.
            return DiamondCode + "|" + CertNumber + "|" + LocationCode + "|" + ScannerSerialNumber;
        }

        /// <summary>The text the hash of a GetRegInfo request is made of (only the stone and who asks).</summary>
        public string GetCode_reginfo()
        {
            // Leaves CertNumber out, so a request with only the stone and sender filled in gets
            // the same hash whatever cert it holds.
            return DiamondCode + "|" + LocationCode + "|" + ScannerSerialNumber;
        }
    }
}
