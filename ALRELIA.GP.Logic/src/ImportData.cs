/*
 * Two plain data holders with no behavior: one carries a stone's shape, lot and rough identifiers,
 * weight, certificate number, three dimensions, color, clarity, report lab and a flag; the other
 * carries a client's identity, postal address, phone and email.
 */
namespace ALRELIA.GP.Logic
{
    public class ImportData
    {
        public ShapeObject shapeObject;
        /// <summary>
        /// LotNumber, RoughID, Color and Clarity start as empty strings and RoughWeight as zero;
        /// the other reference fields start null until set.
        /// </summary>
        public string LotNumber = "";
        public string RoughID = "";
        public decimal weight;
        public string CertNo;
        public decimal dim1;
        public decimal dim2;
        public decimal depth;
        public decimal RoughWeight = 0;
        public string Color = "";
        public string Clarity = "";
        public string ReportLab;
        public bool LG;
    }

    public class ImportClientInfo
    {
        public string ClientID;
        public string FirstName;
        public string LastName;
        public string Address;
        public string Address2;
        public string City;
        public string State;
        public string Zip;
        public string Country;
        public string Phone;
        public string emailAddress;
    }
}
