/*
 * Stone and owner data in plain public fields. Measurements are decimals, but InsuredValue,
 * ZIPcode and Phone are strings, so no numeric check applies to them. DateAdded is the only date.
 */
using System;

namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// An owner's registration of a stone (table registrations, or the server's RegistrationInfo).
    /// </summary>
    public class GPRegisterInfo
    {
        public string LocationCode;
        public string RegisteredBy;
        public string DiamondCode;
        public string ShapeName;
        public decimal Weight;
        public decimal Dimension1;
        public decimal Dimension2;
        public decimal Depth;
        public string CertNumber;
        public string RefNumber;
        public string FirstName;
        public string LastName;
        public string Address1;
        public string Address2;
        public string City;
        public string State;
        public string ZIPcode;
        public string Country;
        public string Phone;
        public string Email;
        public string Store;
        public string InsuranceCo;
        public string InsuredValue;
        public DateTime DateAdded;
        public string Workstation;
        /// <summary>
        /// An attached PDF travels as raw bytes together with its file name; both are null when
        /// there is none.
        /// </summary>
        public byte[] PDFFileContent;
        public string PDFFileName;
    }
}
